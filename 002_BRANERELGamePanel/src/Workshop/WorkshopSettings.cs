/*
 * Stores the automatic-update settings as string key/values in the settings store. Missing or
 * unparsable values fall back to defaults, and ranges are validated before anything is written.
 * FormatCountdown turns seconds into text, and Fill puts that text, mod names and a version into
 * an announcement template.
 */
using System.Globalization;
using BRANEREL.GamePanel.Infrastructure;

namespace BRANEREL.GamePanel.Workshop;

/// <summary>
/// CheckMinutes is in minutes; GraceSeconds and NotifySeconds are in seconds; Save enforces their
/// limits.
/// </summary>
public sealed record WorkshopSettingsDto(
    bool AutoUpdateMods, bool AutoUpdateServer, int CheckMinutes,
    bool RestartRunning, int GraceSeconds, int NotifySeconds,
    string ModNotice, string ServerNotice);

///<summary>Réglages du suivi automatique des mises à jour Workshop.</summary>
public sealed class WorkshopSettings(SettingsStore store)
{
    public const string DefaultModNotice = "Redémarrage du serveur dans %COUNTDOWN% pour mettre à jour : %MODS%";
    public const string DefaultServerNotice = "Redémarrage du serveur dans %COUNTDOWN% pour appliquer une mise à jour de DayZ";
    private const int MaxNoticeLength = 120;

    public WorkshopSettingsDto Get()
    {
        var mod = Bool("wk_auto_mods", true);
        var server = Bool("wk_auto_server", true);
        var minutes = Int("wk_check_minutes", 10);
        var restart = Bool("wk_restart", true);
        var grace = Int("wk_grace", 120);
        var notify = Int("wk_notify", 60);
        // An empty stored message falls back to the default template.
        var modNotice = store.Get("wk_msg_mod") is { Length: > 0 } m ? m : DefaultModNotice;
        var serverNotice = store.Get("wk_msg_server") is { Length: > 0 } s ? s : DefaultServerNotice;
        return new WorkshopSettingsDto(mod, server, minutes, restart, grace, notify, modNotice, serverNotice);
    }

    ///<summary>Contrôle puis enregistre. Retourne le message d'erreur ou null.</summary>
    public string? Save(WorkshopSettingsDto dto)
    {
        // Every check runs before the first Set, so a rejected dto leaves all stored values
        // unchanged.
        if (dto.CheckMinutes is < 5 or > 1440)
            return "L'intervalle de vérification doit être compris entre 5 et 1440 minutes.";
        if (dto.GraceSeconds is < 0 or > 3600)
            return "Le délai avant redémarrage doit être compris entre 0 et 3600 secondes.";
        if (dto.NotifySeconds is < 10 or > 600)
            return "L'intervalle entre deux annonces doit être compris entre 10 et 600 secondes.";
        // char.IsControl rejects newlines and tabs. The length is checked before trimming.
        foreach (var message in new[] { dto.ModNotice, dto.ServerNotice })
            if (string.IsNullOrWhiteSpace(message) || message.Length > MaxNoticeLength || message.Any(char.IsControl))
                return $"Les annonces doivent faire entre 1 et {MaxNoticeLength} caractères, sur une seule ligne.";

        store.Set("wk_auto_mods", dto.AutoUpdateMods ? "1" : "0");
        store.Set("wk_auto_server", dto.AutoUpdateServer ? "1" : "0");
        store.Set("wk_check_minutes", dto.CheckMinutes.ToString(CultureInfo.InvariantCulture));
        store.Set("wk_restart", dto.RestartRunning ? "1" : "0");
        store.Set("wk_grace", dto.GraceSeconds.ToString(CultureInfo.InvariantCulture));
        store.Set("wk_notify", dto.NotifySeconds.ToString(CultureInfo.InvariantCulture));
        // Trimmed on save, so the stored text can be shorter than the text that was validated.
        store.Set("wk_msg_mod", dto.ModNotice.Trim());
        store.Set("wk_msg_server", dto.ServerNotice.Trim());
        return null;
    }

    ///<summary>Remplace les jetons <c>%COUNTDOWN%</c>, <c>%MODS%</c> et <c>%VERSION%</c> des annonces.</summary>
    public static string Fill(string template, string countdown, string mods = "", string version = "") =>
        template.Replace("%COUNTDOWN%", countdown).Replace("%MODS%", mods).Replace("%VERSION%", version);

    /// <summary>
    /// Examples: 0 gives "quelques instants", 45 gives "45 secondes", 120 gives "2 minutes", and 90
    /// gives "1 min 30 s".
    /// </summary>
    public static string FormatCountdown(int seconds) => seconds switch
    {
        <= 0 => "quelques instants",
        < 60 => $"{seconds} secondes",
        _ when seconds % 60 == 0 => seconds / 60 == 1 ? "1 minute" : $"{seconds / 60} minutes",
        _ => $"{seconds / 60} min {seconds % 60} s",
    };

    /// <summary>
    /// Any stored value other than "1" reads as false; only an absent key uses the fallback.
    /// </summary>
    private bool Bool(string key, bool fallback) => store.Get(key) is { } v ? v == "1" : fallback;

    /// <summary>
    /// Stored numbers are not re-checked against Save's ranges; only a missing or non-integer value
    /// falls back.
    /// </summary>
    private int Int(string key, int fallback) =>
        int.TryParse(store.Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;
}
