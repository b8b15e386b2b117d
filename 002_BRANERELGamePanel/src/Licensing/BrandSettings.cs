using System.Text.RegularExpressions;
using BRANEREL.GamePanel.Infrastructure;

namespace BRANEREL.GamePanel.Licensing;

/// <summary>
/// Marque blanche : nom et logo affichés dans la barre du panel, à la place
/// de « BRANEREL GamePanel ». Réglage stocké dans le SettingsStore, accessible
/// sous licence Hébergeur.
/// </summary>
public sealed partial class BrandSettings
{
    public const string DefaultName = "BRANEREL GamePanel";
    private const string NameKey = "brand_name";
    private const string LogoKey = "brand_logo";
    private const int MaxLogoBytes = 300 * 1024;

    private readonly SettingsStore _store;
    private readonly ILicenseService _license;

    public BrandSettings(SettingsStore store, ILicenseService license)
    {
        _store = store;
        _license = license;
    }

    /// <summary>
    /// Group 1 is the declared image type and group 2 the base64 payload. The pattern is anchored
    /// at both ends, so no parameters or extra text are accepted.
    /// </summary>
    [GeneratedRegex(@"^data:image/(png|jpeg|webp);base64,([A-Za-z0-9+/=]+)$")]
    private static partial Regex DataUrl();

    /// <summary>La marque blanche est-elle accessible (licence Hébergeur) ?</summary>
    public bool Licensed => _license.Has("white-label");

    /// <summary>La marque affichée : réglée si licencié, défaut sinon.</summary>
    public BrandInfo Current => Licensed ? Saved() : new BrandInfo(DefaultName, null, false);

    /// <summary>La marque telle que réglée, qu'elle soit active ou non.</summary>
    public BrandInfo Saved()
    {
        var name = _store.Get(NameKey);
        var logo = _store.Get(LogoKey);
        // With nothing saved, the last field is false and the brand counts as not customised.
        if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(logo))
            return new BrandInfo(DefaultName, null, false);
        // With only one of the two saved, the name falls back to the default and the logo to null,
        // and the brand still counts as customised.
        return new BrandInfo(string.IsNullOrEmpty(name) ? DefaultName : name,
            string.IsNullOrEmpty(logo) ? null : logo, true);
    }

    /// <summary>
    /// Enregistre nom et logo (data url). Texte en retour si invalide.
    /// Le nom vide remet le nom par défaut.
    /// </summary>
    public string? Save(string? name, string? logo, bool removeLogo)
    {
        // Refused before any write, so an unlicensed call never changes the store.
        if (!Licensed) return "La marque blanche est une option de la licence Hébergeur : " +
                              "elle n'est pas incluse dans ta licence actuelle.";
        var cleanName = (name ?? "").Trim();
        // The length is counted after trimming, in UTF-16 chars.
        if (cleanName.Length > 40 || cleanName.Any(char.IsControl))
            return "Le nom doit faire 40 caractères au maximum, sans caractère de contrôle.";
        // A given logo wins over removeLogo. A null logo keeps the stored one unless removeLogo is
        // set.
        if (logo is not null)
        {
            // The logo is checked before anything is written, so an invalid logo leaves both name
            // and logo unchanged.
            var error = ValidateLogo(logo);
            if (error is not null) return error;
            _store.Set(LogoKey, logo);
        }
        else if (removeLogo) _store.Remove(LogoKey);
        // An empty name removes the key, so Saved falls back to the default name.
        if (cleanName.Length == 0) _store.Remove(NameKey);
        else _store.Set(NameKey, cleanName);
        return null;
    }

    /// <summary>
    /// This runs with or without a licence. Afterwards Saved reports the default brand as not
    /// customised.
    /// </summary>
    public void Reset()
    {
        _store.Remove(NameKey);
        _store.Remove(LogoKey);
    }

    /// <summary>Un logo : une data url image bien formée, de 300 Ko au plus.</summary>
    public static string? ValidateLogo(string dataUrl)
    {
        var m = DataUrl().Match(dataUrl);
        if (!m.Success) return "Logo non reconnu : utilise une image PNG, JPEG ou WebP.";
        byte[] bytes;
        // The regex limits the characters, but bad length or padding can still throw here.
        try { bytes = Convert.FromBase64String(m.Groups[2].Value); }
        catch (FormatException) { return "Logo illisible."; }
        // The limit applies to decoded bytes, 300 * 1024 = 307200. The base64 text is about a
        // third longer.
        if (bytes.Length > MaxLogoBytes) return "Logo trop lourd (300 Ko au maximum).";
        // L'octet de signature doit correspondre au type déclaré, pour ne
        // stocker que de vraies images sous un logo.
        var ok = m.Groups[1].Value switch
        {
            "png"  => bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47,
            "jpeg" => bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF,
            "webp" => bytes.Length > 12 && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46
                   && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50,
            _ => false,
        };
        return ok ? null : "Le contenu de l'image ne correspond pas à son type.";
    }
}
