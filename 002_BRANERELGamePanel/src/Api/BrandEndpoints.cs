using System.Security.Claims;
using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Licensing;

namespace BRANEREL.GamePanel.Api;

/// <summary>
/// Only an explicit true removes the logo; null or false keeps it.
/// </summary>
public sealed record BrandRequest(string? Name, string? Logo, bool? RemoveLogo);

public static class BrandEndpoints
{
    public static void MapBrandEndpoints(this WebApplication app)
    {
        // Public (sans session) : lu avant la connexion pour le titre et le logo.
        app.MapGet("/api/brand", (BrandSettings brand) =>
        {
            var b = brand.Current;
            return Results.Ok(new { name = b.Name, logo = b.Logo });
        });

        // The public GET above stays outside this group and needs no session.
        var settings = app.MapGroup("/api/brand/settings").RequireAuthorization(AuthPolicies.For("panel.settings"));

        settings.MapGet("/", (BrandSettings brand) => Results.Ok(Describe(brand)));

        settings.MapPut("/", (BrandRequest body, BrandSettings brand, AuditLog audit, ClaimsPrincipal principal, HttpContext http) =>
        {
            // Save returns an error message, or null on success; a failed save writes no audit
            // entry.
            var problem = brand.Save(body.Name, body.Logo, body.RemoveLogo == true);
            if (problem is not null) return ApiResults.Error(400, problem);

            // The audit detail is the name after saving.
            audit.Write(ApiResults.UserId(principal), "brand.save", brand.Current.Name, ApiResults.ClientIp(http));
            return Results.Ok(Describe(brand));
        });

        settings.MapDelete("/", (BrandSettings brand, AuditLog audit, ClaimsPrincipal principal, HttpContext http) =>
        {
            brand.Reset();
            audit.Write(ApiResults.UserId(principal), "brand.reset", null, ApiResults.ClientIp(http));
            return Results.Ok(Describe(brand));
        });
    }

    // `licensed` dit à l'interface si le branding est modifiable ; sans cette
    // option, les réglages y sont grisés plutôt que de se perdre au clic.
    private static object Describe(BrandSettings brand)
    {
        // This shows the saved values, while the public GET reads Current.
        var saved = brand.Saved();
        return new { licensed = brand.Licensed, name = saved.Name, logo = saved.Logo, custom = saved.Custom, @default = "BRANEREL GamePanel" };
    }
}
