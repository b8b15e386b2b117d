/*
 * Fetches JSON, text and files over a single shared HttpClient and unpacks zip archives.
 * DownloadFileAsync streams the body into a ".branerel-part" file beside the target and reports
 * percentages to the Job. It can verify a SHA-256 digest before moving the part file over the
 * target. ExtractZip uses the same write-then-move step for each entry and refuses any entry whose
 * resolved path leaves the destination folder.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using BRANEREL.GamePanel.Jobs;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Téléchargements (API JSON, fichiers publics) : HttpClient partagé, progression
/// dans un <see cref="Job"/>, écriture atomique (fichier temporaire + remplacement),
/// archives zip sûres (chemins contrôlés).
/// </summary>
public static class Downloads
{
    /// <summary>
    /// Built once when the type is first used and reused by every call, so connections are pooled
    /// across downloads.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // ConnectTimeout bounds only connection setup. Recycling pooled connections every 5
        // minutes lets a long-running panel pick up DNS changes.
        var client = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(20),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        });
        client.Timeout = TimeSpan.FromMinutes(45); // très gros fichiers (SteamCMD)
        client.DefaultRequestHeaders.UserAgent.ParseAdd("BRANEREL-GamePanel/1.0");
        return client;
    }

    public static async Task<JsonElement> GetJsonAsync(string url, CancellationToken ct)
    {
        using var response = await Http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        // Clone is required because the JsonDocument is disposed on return. The uncloned
        // RootElement would point into released memory.
        return document.RootElement.Clone();
    }

    public static async Task<string> GetTextAsync(string url, CancellationToken ct)
    {
        using var response = await Http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct);
    }

    /// <summary>Télécharge un fichier (avec progression) ; écriture atomique.</summary>
    public static async Task DownloadFileAsync(string url, string target, Job job, string label,
        string? sha256, CancellationToken ct)
    {
        // The path is resolved to a full path first, so a bare file name still yields a directory
        // to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        // Keeping the part file in the same directory keeps the final move on the same volume.
        var part = target + ".branerel-part";
        job.Log("Téléchargement : " + label + "…");
        try
        {
            // ResponseHeadersRead streams the body instead of buffering it. The block closes the
            // output stream before the hash reopens the file and before the move.
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                // A missing Content-Length gives 0, so no intermediate progress is reported and
                // only the final 100 is set.
                var total = response.Content.Headers.ContentLength ?? 0;
                await using var input = await response.Content.ReadAsStreamAsync(ct);
                await using var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[1024 * 256];
                long done = 0;
                var lastReport = DateTime.UtcNow;
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    // Progress is reported at most once per second. For example, 50 MB done out of
                    // 200 MB reports 25.
                    if (total > 0 && DateTime.UtcNow - lastReport > TimeSpan.FromSeconds(1))
                    {
                        job.SetProgress(100.0 * done / total);
                        lastReport = DateTime.UtcNow;
                    }
                }
            }
            // A null digest skips the check. The comparison ignores case because ToHexString
            // returns uppercase.
            if (sha256 != null)
            {
                await using var file = File.OpenRead(part);
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
                if (!hash.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Le fichier téléchargé est abîmé (somme de contrôle différente) : " + label + ".");
                }
            }
            File.Move(part, target, true);
        }
        finally
        {
            // After a successful move the part file no longer exists, so this only cleans up after
            // a failure. Only IOException is swallowed here.
            try { File.Delete(part); } catch (IOException)
            {
            }
        }
        // This is reached only on success, because any exception skips it.
        job.SetProgress(100);
    }

    /// <summary>Extrait un zip (option : dossier de premier niveau retiré).</summary>
    public static void ExtractZip(string zipPath, string destination, bool stripTop = false)
    {
        // The trailing separator stops a sibling such as "C:\dest2" from passing the prefix check
        // for "C:\dest".
        var destFull = Path.GetFullPath(destination).TrimEnd('\\') + '\\';
        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var entry in zip.Entries)
        {
            var relative = entry.FullName.Replace('/', '\\');
            if (stripTop)
            {
                var cut = relative.IndexOf('\\');
                // With stripTop, "pack/bin/a.dll" becomes "bin\a.dll". The top entry "pack/" and
                // any file at the archive root become empty and are skipped.
                relative = cut >= 0 ? relative[(cut + 1)..] : "";
            }
            if (relative.Length == 0)
            {
                continue;
            }
            var target = Path.GetFullPath(Path.Combine(destination, relative));
            // This rejects ".." escapes and rooted entries. Because it throws mid-loop, entries
            // already extracted stay on disk.
            if (!target.StartsWith(destFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Chemin refusé dans l'archive : " + entry.FullName);
            }
            // The directory test uses the original name, since zip folder entries end with '/'.
            if (entry.FullName.EndsWith('/'))
            {
                Directory.CreateDirectory(target);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                var part = target + ".branerel-part";
                // Writing to a part file and then moving it lets an existing file be replaced in
                // one step.
                entry.ExtractToFile(part, true);
                File.Move(part, target, true);
            }
        }
    }

    /// <summary>Message clair pour l'administrateur.</summary>
    public static string Explain(Exception e) => e switch
    {
        HttpRequestException h when h.StatusCode != null =>
            $"Le site de téléchargement a répondu « {(int)h.StatusCode} {h.StatusCode} ».",
        HttpRequestException =>
            "Le site de téléchargement est injoignable (vérifie la connexion Internet de la machine).",
        TaskCanceledException => "Le téléchargement a pris trop de temps.",
        InvalidDataException => e.Message,
        IOException => "Écriture impossible (disque plein ou dossier verrouillé) : " + e.Message,
        _ => e.Message
    };

    /// <summary>Erreurs « attendues » d'une opération réseau ou disque (à signaler proprement).</summary>
    public static bool IsDownloadError(Exception e) => e is
        HttpRequestException or TaskCanceledException or InvalidDataException
        or IOException or JsonException or UnauthorizedAccessException or KeyNotFoundException;
}
