/*
 * Starts the game-server panel as an HTTPS web application, either interactively or as a Windows
 * service. Main first handles two early exits: running the uninstall command, and handing off to a
 * panel that is already running. It then resolves data paths, the certificate and the port, and
 * registers singleton services, some of which also run as hosted background services. It
 * configures data protection, cookie authentication, permission policies and login rate limits.
 * After building the app it runs startup work, assembles the middleware pipeline and maps the API
 * endpoint groups before blocking in Run.
 */
using System.Net;
using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Backups;
using BRANEREL.GamePanel.Api;
using BRANEREL.GamePanel.Ftp;
using BRANEREL.GamePanel.Instances;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Jobs;
using BRANEREL.GamePanel.Licensing;
using BRANEREL.GamePanel.Monitoring;
using BRANEREL.GamePanel.Scheduling;
using BRANEREL.GamePanel.Steam;
using BRANEREL.GamePanel.Updates;
using BRANEREL.GamePanel.Workshop;
using BRANEREL.Install;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting.WindowsServices;
using System.Threading.RateLimiting;

internal class Program
{
    static void Main(string[] args)
    {
        // --uninstall est lancé par l'uninstall.exe pendant que le panel tourne :
        // il faut sortir AVANT de construire le panel (sinon port occupé → crash).
        if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase))
            Environment.Exit(UninstallCommand.Run(args));

        // Computed once and reused for the content root, the path setup and the update options, so
        // all three agree on whether the process runs under the service manager.
        var isService = WindowsServiceHelpers.IsWindowsService();

        // Lancé par l'utilisateur alors que le panel tourne déjà : ouvre le
        // panel existant au lieu de démarrer une instance en doublon.
        if (args.Length == 0 && !isService && Environment.UserInteractive
            && Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == null
            && AlreadyRunning.TryOpenPanel())
            return;

        // The content root is the executable directory whenever the environment variable is
        // anything other than Development, including unset; only in Development outside a service
        // does null keep the framework default.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            // Service Windows : la racine est le répertoire de l'exe (System32).
            ContentRootPath = isService || Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") != "Development"
                ? AppContext.BaseDirectory : null
        });

        builder.Host.UseWindowsService(o =>
        {
            // Nom de service (installeur).
            o.ServiceName = "MideZa";
        });
        // Added after the builder's default sources, so its keys override appsettings.json,
        // environment variables and command-line arguments; a missing file is ignored.
        builder.Configuration.AddJsonFile(
            Path.Combine(AppContext.BaseDirectory, "appsettings.local.json"), optional: true);

        // Paths are resolved after the local file is added, so that file can change them, and the
        // directories are created before the certificate lookup and key storage below, which both
        // take these paths.
        var paths = PanelPaths.Resolve(builder.Configuration, builder.Environment.ContentRootPath);
        paths.EnsureCreated(isService);

        // Falls back to 8443 when no configuration source sets Panel:Port.
        var port = builder.Configuration.GetValue("Panel:Port", 8443);

        // Certificat utilisateur si présent, sinon généré.
        var certificate = CertificateProvider.GetOrCreate(paths);

        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            // Binds every interface with HTTPS only; there is no plain HTTP endpoint, which
            // matters because the session cookie below is marked secure-only.
            kestrel.ListenAnyIP(port, listen => listen.UseHttps(certificate));
        });

        // Services
        builder.Services.AddSingleton(paths);
        builder.Services.AddSingleton<Database>();
        builder.Services.AddSingleton<UserStore>();
        builder.Services.AddSingleton<AuditLog>();
        builder.Services.AddSingleton<RoleStore>();
        builder.Services.AddSingleton<InstanceAccess>();
        builder.Services.AddSingleton<UserLimit>();
        builder.Services.AddSingleton<BrandSettings>();
        builder.Services.AddSingleton<SetupTokenService>();
        builder.Services.AddSingleton<TwoFactorService>();
        builder.Services.AddSingleton<SettingsStore>();
        builder.Services.AddSingleton<PanelSettings>();
        builder.Services.AddSingleton<JobManager>();
        builder.Services.AddSingleton<SteamService>();
        builder.Services.AddSingleton<SteamWorkshopApi>();
        builder.Services.AddSingleton<ModStore>();
        builder.Services.AddSingleton<WorkshopLibrary>();
        builder.Services.AddSingleton<ModDeployer>();
        builder.Services.AddSingleton<WorkshopSettings>();
        builder.Services.AddSingleton<WorkshopService>();
        builder.Services.AddSingleton<WorkshopUpdater>();
        // Registering the hosted service through a factory that resolves the singleton makes the
        // background runner and the injected instance the same object;
        // AddHostedService<WorkshopUpdater>() alone would construct a second instance.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WorkshopUpdater>());
        builder.Services.AddSingleton<InstanceStore>();
        builder.Services.AddSingleton<FirewallService>();
        builder.Services.AddSingleton<InstanceFolderSizes>();
        builder.Services.AddSingleton<InstanceLocks>();
        builder.Services.AddSingleton<InstanceSupervisor>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<InstanceSupervisor>());
        builder.Services.AddSingleton<GameServerService>();
        builder.Services.AddSingleton(TimeProvider.System);
        builder.Services.AddSingleton<ScheduleStore>();
        builder.Services.AddSingleton<ScheduleService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ScheduleService>());
        builder.Services.AddSingleton<BackupStore>();
        builder.Services.AddSingleton<BackupSettings>();
        builder.Services.AddSingleton<BackupService>();
        builder.Services.AddSingleton(certificate);
        builder.Services.AddSingleton<FtpAccountStore>();
        builder.Services.AddSingleton<FtpSettings>();
        builder.Services.AddSingleton<FtpServer>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<FtpServer>());
        builder.Services.AddSingleton<LicenseServerClient>();
        builder.Services.AddSingleton<LicenseManager>();
        // Same single-instance pattern: asking for ILicenseService returns the one LicenseManager
        // singleton.
        builder.Services.AddSingleton<ILicenseService>(sp => sp.GetRequiredService<LicenseManager>());
        // Unlike the hosted services above, these two are built by the host itself and are not
        // registered as injectable singletons.
        builder.Services.AddHostedService<LicenseChecker>();
        builder.Services.AddHostedService<UsageReporter>();
        builder.Services.AddSingleton<UpdateClient>();
        builder.Services.AddSingleton<IInstallerLauncher, ProcessInstallerLauncher>();
        builder.Services.AddSingleton(new UpdateOptions(
            SystemEndpoints.Version, isService,
            """
            -----BEGIN PUBLIC KEY-----
            MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAzOIzEoV42Rh+2HE28fvT
            mXOgZUYQ4gR9TU+thE1ziIVfiYiD7gc4NZ9Pe7Dz+6+E6b7WGBYSs+toiHmHp81/
            eh6OgCWo43ICUesO0QJPM3coqijoKUsIhFsMNK09TKNwg0j/+sW2ykWHjUfrvPUX
            cDb9VMONFws/kODNQrJ30jeOBHhg5C8yaenZlABPGw1U02tpt6qwX7V4ZJYQWhgR
            BdWL9gfsXYQVqCHzuk2/Fjkmdoesw9Ljx77CZtF9Nzj2lZ1uBvVPnuc1Ypggmcse
            u8AHcRfVZUv9BqifKtNUKSXTR3IH43zJGcoUFyvQbMz1t9mjkWHdtlZCdHZIodVn
            jT3C9rFPUy8mavTgo+Ju5s/n0zqZQ9UoPxaQeys/EMFVwkTwZn9uvT3OZksgN5TG
            6yD36QQy4RuBVJo3x6kfWYdxYGnacACQVhO3wfHjzULXK3L1upiXeg0zFP5u1TlF
            lN4xQLe4G/RW7TUbS4yo/mnfluGI+VVRnvSKvNV1nRYBAgMBAAE=
            -----END PUBLIC KEY-----
            """));
        builder.Services.AddSingleton<UpdateService>();
        builder.Services.AddHostedService<UpdateChecker>();
        builder.Services.AddSingleton<SystemMetrics>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<SystemMetrics>());

        // Key files live under KeysDir with a fixed application name, so cookies protected with
        // them stay readable across restarts and content-root changes.
        var dataProtection = builder.Services.AddDataProtection()
            .SetApplicationName("MideZa")
            .PersistKeysToFileSystem(new DirectoryInfo(paths.KeysDir));
        // On Windows the key files are encrypted with machine-scoped DPAPI: any account on this
        // machine can decrypt them, but copies moved to another machine cannot be decrypted. Other
        // systems store them unencrypted.
        if (OperatingSystem.IsWindows())
            dataProtection.ProtectKeysWithDpapi(protectToLocalMachine: true);

        builder.Services.AddAuthentication("Cookies")
            .AddCookie(options =>
            {
                options.Cookie.Name = "branerel_session";
                options.Cookie.HttpOnly = true;
                options.Cookie.SecurePolicy = CookieSecurePolicy.Always;
                options.Cookie.SameSite = SameSiteMode.Strict;
                // With sliding expiration the cookie is reissued when a request arrives after more
                // than half the lifetime. For example, a request at hour 7 extends the session to
                // hour 19, while 12 idle hours end it.
                options.ExpireTimeSpan = TimeSpan.FromHours(12);
                options.SlidingExpiration = true;
                // Pas de redirection MVC : on répond 401/403 pour la SPA.
                options.Events.OnRedirectToLogin = ctx =>
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return Task.CompletedTask;
                };
                options.Events.OnRedirectToAccessDenied = ctx =>
                {
                    ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return Task.CompletedTask;
                };
                // Every cookie-authenticated request goes through AuthEndpoints.ValidateSession
                // before it counts as signed in.
                options.Events.OnValidatePrincipal = AuthEndpoints.ValidateSession;
            });

        // Registered as IAuthorizationHandler so the authorization service invokes it when
        // evaluating the requirements added below.
        builder.Services.AddSingleton<IAuthorizationHandler, PermissionHandler>();
        builder.Services.AddAuthorization(options =>
        {
            options.AddPolicy("admin", policy => policy.RequireRole("admin"));
            // One policy per catalog entry, named by AuthPolicies.For. The foreach variable is
            // fresh on each iteration, so each lambda keeps its own permission key.
            foreach (var permission in Perm.Catalog)
                options.AddPolicy(AuthPolicies.For(permission.Key), policy => policy
                    .RequireAuthenticatedUser()
                    .AddRequirements(new PermissionRequirement([permission.Key])));
            // Unlike the catalog policies, this one puts three keys into a single requirement; how
            // they combine is decided by PermissionHandler.
            options.AddPolicy("perm:folders", policy => policy
                .RequireAuthenticatedUser()
                .AddRequirements(new PermissionRequirement(["panel.settings", "panel.steam", "panel.workshop"])));
        });

        builder.Services.AddRateLimiter(options =>
        {
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // Each policy gives a client IP 5 permits per fixed one-minute window, with no queue.
            // The sixth call from one address within a window gets 429 until the window resets,
            // and all clients whose IP is unknown share the single "inconnu" bucket.
            foreach (var policy in new[] { "auth", "2fa" })
                options.AddPolicy(policy, http => RateLimitPartition.GetFixedWindowLimiter(
                    ApiResults.ClientIp(http) ?? "inconnu",
                    _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = 5,
                        Window = TimeSpan.FromMinutes(1),
                    }));
        });

        var app = builder.Build();
        // These calls run synchronously after Build and before Run, so they finish before hosted
        // services start and before any request is accepted.
        app.Services.GetRequiredService<Database>().Migrate();
        app.Services.GetRequiredService<SetupTokenService>().EnsureIfNeeded();

        // Traitement au démarrage de l'état laissé par une mise à jour.
        app.Services.GetRequiredService<UpdateService>().ProcessStartup();

        // En-têtes de sécurité. CSP sans 'unsafe-inline' ; img-src autorise
        // l'avatar Steam.
        app.Use(async (context, next) =>
        {
            // Set before calling next, so every response passing through here carries these
            // headers, including static files and the 400 below.
            context.Response.Headers.ContentSecurityPolicy =
                "default-src 'self'; img-src 'self' data: "
                + "https://images.steamusercontent.com https://*.steamstatic.com "
                + "https://*.akamaihd.net; frame-ancestors 'none'; base-uri 'none'; "
                + "form-action 'self'";
            context.Response.Headers.XContentTypeOptions = "nosniff";
            context.Response.Headers.XFrameOptions = "DENY";
            context.Response.Headers["Referrer-Policy"] = "no-referrer";

            var request = context.Request;
            // State-changing API calls must send the custom header with value 1. A cross-site form
            // or simple request cannot add a custom header without a CORS preflight. The check
            // also runs before rate limiting and authentication, so rejected requests consume no
            // permits.
            if (request.Path.StartsWithSegments("/api") &&
                !HttpMethods.IsGet(request.Method) &&
                !HttpMethods.IsHead(request.Method) &&
                request.Headers["X-BRANEREL"] != "1")
            {
                await ApiResults.Error(400, "En-tête X-BRANEREL manquant.").ExecuteAsync(context);
                return;
            }
            await next();
        });

        // SPA servie : en production depuis l'assembly (fichiers embarqués),
        // en développement depuis wwwroot.
        IFileProvider webFiles = app.Environment.IsDevelopment()
            ? app.Environment.WebRootFileProvider
            : new ManifestEmbeddedFileProvider(typeof(SystemEndpoints).Assembly, "wwwroot");

        // UseDefaultFiles must precede UseStaticFiles: it rewrites a directory request such as /
        // to its default document, which static files then serves. Both run before authentication,
        // so the SPA assets need no login.
        app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = webFiles });
        app.UseStaticFiles(new StaticFileOptions { FileProvider = webFiles });
        // With no global limiter configured, only endpoints that name the "auth" or "2fa" policy
        // are limited.
        app.UseRateLimiter();
        app.UseAuthentication();
        // Authorization must follow authentication so policies see the user restored from the
        // cookie.
        app.UseAuthorization();

        app.MapAuthEndpoints();
        app.MapAccountEndpoints();
        app.MapUsersEndpoints();
        app.MapRoleEndpoints();
        app.MapBrandEndpoints();
        app.MapSettingsEndpoints();
        app.MapLicenseEndpoints();
        app.MapUpdateEndpoints();
        app.MapSteamEndpoints();
        app.MapInstanceEndpoints();
        app.MapBackupEndpoints();
        app.MapScheduleEndpoints();
        app.MapWorkshopEndpoints();
        app.MapFtpEndpoints();
        app.MapSystemEndpoints();
        app.MapJobEndpoints();

        // Any /api path that no mapped endpoint matched gets the ApiResults error; non-API paths
        // have no fallback.
        app.MapFallback("/api/{**path}", () => ApiResults.Error(404, "Route inconnue."));

        // The logged URL says localhost even though Kestrel listens on all interfaces.
        app.Logger.LogInformation("MideZa {Version} : https://localhost:{Port} (données : {DataDir})",
            SystemEndpoints.Version, port, paths.DataDir);

        app.Run();
    }
}
