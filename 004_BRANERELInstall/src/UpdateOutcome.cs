using System;
using System.Globalization;
using System.IO;
#if NET
using System.Text.Json;
#else
using System.Text.RegularExpressions;
#endif

namespace BRANEREL.Install;

/// <summary>
/// Résultat d'une mise à jour, laissé par l'installateur dans le dossier de données et lu par le
/// panneau à son redémarrage. Status vaut « success » ou « failed ».
/// </summary>
public sealed record UpdateOutcome(DateTimeOffset At, string? From, string To, string Status, string? Message)
{
    public static string PathIn(string dataDir) => Path.Combine(dataDir, "update-outcome.json");

    /// <summary>Null quand il n'y a pas de résultat ; un fichier illisible lève une exception.</summary>
    public static UpdateOutcome? Read(string dataDir)
    {
        var file = PathIn(dataDir);
        if (!File.Exists(file)) return null;
        var json = File.ReadAllText(file);
#if NET
        return JsonSerializer.Deserialize<UpdateOutcome>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web));
#else
        string? Field(string name) => Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"") is { Success: true } m
            ? Regex.Unescape(m.Groups[1].Value) : null;
        return new UpdateOutcome(DateTimeOffset.Parse(Field("at") ?? throw new FormatException(file), CultureInfo.InvariantCulture),
            Field("from"), Field("to") ?? "", Field("status") ?? "", Field("message"));
#endif
    }

    public void Write(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(PathIn(dataDir),
            "{\"at\":" + JsonText.Str(At.ToString("O", CultureInfo.InvariantCulture)) + ",\"from\":" + JsonText.Str(From) +
            ",\"to\":" + JsonText.Str(To) + ",\"status\":" + JsonText.Str(Status) + ",\"message\":" + JsonText.Str(Message) + "}");
    }

    public static void Delete(string dataDir) => File.Delete(PathIn(dataDir));
}
