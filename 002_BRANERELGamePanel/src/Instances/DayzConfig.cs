/*
 * Generates and updates a DayZ instance's serverDZ.cfg and its BattlEye BEServer_x64.cfg. WriteAll
 * builds both files from the instance's values. Apply keeps an existing serverDZ.cfg and only
 * rewrites the managed keys through SetValue and the template regex; if the file is missing, it
 * falls back to WriteAll. Both paths rewrite the BattlEye file afterwards. The whitelist switch is
 * read and set directly in serverDZ.cfg, and every write uses UTF-8 without a byte order mark.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace BRANEREL.GamePanel.Instances;

public static partial class DayzConfig
{
    /// <summary>
    /// UTF-8 without a byte order mark, shared by every file written here.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>
    /// Group 1 keeps the indentation and "template =" prefix, so only the quoted map name changes;
    /// unquoted values are not matched, and every matching line in the file is replaced.
    /// </summary>
    [GeneratedRegex("(?m)^(\\s*template\\s*=\\s*)\"[^\"\\r\\n]*\"")]
    private static partial Regex TemplateLine();

    /// <summary>
    /// Only a digits-only value followed by a semicolon matches; any other form makes
    /// IsWhitelistEnabled report false.
    /// </summary>
    [GeneratedRegex("(?m)^\\s*enableWhitelist\\s*=\\s*(\\d+)\\s*;")]
    private static partial Regex WhitelistLine();

    /// <summary>
    /// Finds the first line opening a class section, which is where missing keys are inserted so
    /// they stay at top level.
    /// </summary>
    [GeneratedRegex("(?m)^\\s*class\\s")]
    private static partial Regex FirstClass();

    public static void WriteAll(Instance i)
    {
        Directory.CreateDirectory(i.ProfilesDir);
        // Overwrites the whole file, so any hand edits made earlier are lost.
        File.WriteAllText(Path.Combine(i.Path, "serverDZ.cfg"), ServerCfg(i), Utf8);
        WriteBattleye(i);
    }

    public static void Apply(Instance i)
    {
        var file = Path.Combine(i.Path, "serverDZ.cfg");
        if (!File.Exists(file))
        {
            // No config yet: a full default file is generated instead of patching.
            WriteAll(i);
            return;
        }
        // Read, patch, write: lines the panel does not manage come back unchanged.
        File.WriteAllText(file, ApplyManaged(File.ReadAllText(file), i), Utf8);
        WriteBattleye(i);
    }

    // Les lignes que le panneau gère remplacent la valeur en place — autour, les commentaires, les
    // guillemets et l'inscription de chaque ligne restent ceux du fichier. S'il n'y a pas de ligne,
    // elle est ajoutée avant la première section (ou à la fin s'il n'y en a pas).
    public static string ApplyManaged(string cfg, Instance i)
    {
        cfg = SetValue(cfg, "hostname", Quote(i.Hostname));
        cfg = SetValue(cfg, "password", Quote(i.JoinPassword));
        cfg = SetValue(cfg, "passwordAdmin", Quote(i.AdminPassword));
        cfg = SetValue(cfg, "maxPlayers", i.MaxPlayers.ToString());
        cfg = SetValue(cfg, "steamQueryPort", i.QueryPort.ToString());
        cfg = SetValue(cfg, "instanceId", i.Id.ToString());
        // Unlike SetValue, nothing is added when no template line exists, so the map is then left
        // unset.
        return TemplateLine().Replace(cfg, m => m.Groups[1].Value + "\"" + i.Map + "\"");
    }

    public static bool IsWhitelistEnabled(Instance i)
    {
        var file = Path.Combine(i.Path, "serverDZ.cfg");
        if (!File.Exists(file)) return false;
        var match = WhitelistLine().Match(File.ReadAllText(file));
        // The text is compared, not the number: "enableWhitelist = 01;" reads as disabled.
        return match.Success && match.Groups[1].Value == "1";
    }

    // Liste blanche de DayZ : le panneau en gère seulement l'interrupteur, la liste elle-même
    // reste le fichier du serveur.
    public static void SetWhitelistEnabled(Instance i, bool enabled)
    {
        var file = Path.Combine(i.Path, "serverDZ.cfg");
        // With no file present the call does nothing, so the switch is not stored.
        if (File.Exists(file))
            File.WriteAllText(file, SetValue(File.ReadAllText(file), "enableWhitelist", enabled ? "1" : "0"), Utf8);
    }

    // BattlEye gère la RCon indépendamment du serveur : son mot de passe et son port vivent dans
    // un autre fichier que serverDZ.cfg.
    public static void WriteBattleye(Instance i)
    {
        var dir = Path.Combine(i.ProfilesDir, "BattlEye");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "BEServer_x64.cfg"), BattleyeCfg(i), Utf8);
    }

    private static string Quote(string value) => "\"" + value + "\"";

    private static string SetValue(string cfg, string key, string value)
    {
        // The key must start a line (after optional spaces) and be followed by "=", so "password"
        // does not match the "passwordAdmin" line. The value is either one quoted string or
        // anything up to ";". Example: "  maxPlayers=60; // x" becomes "  maxPlayers=10; // x".
        var line = new Regex("(?m)^(\\s*)" + Regex.Escape(key) + "(\\s*=\\s*)(?:\"[^\"\\r\\n]*\"|[^;\\r\\n]*);");
        if (line.IsMatch(cfg))
            return line.Replace(cfg, m => $"{m.Groups[1].Value}{key}{m.Groups[2].Value}{value};", 1);

        // Added lines use CRLF endings.
        var added = $"{key} = {value};\r\n";
        var cls = FirstClass().Match(cfg);
        // The new line goes before the first class, followed by a blank line; with no class, it is
        // appended after trimming trailing whitespace.
        return cls.Success
            ? cfg.Insert(cls.Index, added + "\r\n")
            : cfg.TrimEnd() + "\r\n" + added;
    }

    /// <summary>
    /// "$$" makes single braces literal for the class blocks, while {{ }} interpolates.
    /// </summary>
    private static string ServerCfg(Instance i) => $$"""
        // Fichier créé par BRANEREL GamePanel. Les réglages du panneau (nom, mots de passe, places, ports, carte)
        // sont remis à jour automatiquement ; le reste de ce fichier t'appartient.
        hostname = "{{i.Hostname}}";
        password = "{{i.JoinPassword}}";
        passwordAdmin = "{{i.AdminPassword}}";
        enableWhitelist = 0;
        maxPlayers = {{i.MaxPlayers}};
        verifySignatures = 2;
        forceSameBuild = 1;
        disableVoN = 0;
        vonCodecQuality = 20;
        disable3rdPerson = 0;
        disableCrosshair = 0;
        serverTime = "SystemTime";
        serverTimeAcceleration = 1;
        serverNightTimeAcceleration = 1;
        serverTimePersistent = 0;
        guaranteedUpdates = 1;
        loginQueueConcurrentPlayers = 5;
        loginQueueMaxPlayers = 500;
        instanceId = {{i.Id}};
        storageAutoFix = 1;
        steamQueryPort = {{i.QueryPort}};
        class Missions
        {
            class DayZ
            {
                template = "{{i.Map}}";
            };
        };
        """;

    /// <summary>
    /// The trailing empty line ends the file with a newline.
    /// </summary>
    private static string BattleyeCfg(Instance i) => $"""
        RConPassword {i.RconPassword}
        RConPort {i.RconPort}
        RestrictRCon 0

        """;
}
