using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using BRANEREL.GamePanel.Api;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.Update;

namespace BRANEREL.GamePanel.Updates;

/// <summary>
/// Client du canal de mises à jour : consulte le manifeste pour savoir si une version plus récente existe,
/// et télécharge l'installateur annoncé en contrôlant sa taille et son empreinte SHA256.
/// </summary>
/// <remarks>
/// Les échecs réseau de <see cref="FetchManifestAsync"/> deviennent un <see cref="ManifestResult"/> ; ceux de
/// <see cref="DownloadAsync"/> deviennent une <see cref="UpdateException"/>.
/// </remarks>
public sealed class UpdateClient
{
    /// <summary>Plafond dur de taille de l'installateur téléchargé (1 Gio).</summary>
    public const long MaxInstallerBytes = 1L * 1024 * 1024 * 1024;

    /// <summary>Plafond de taille du manifeste (64 Kio) : au-delà, la réponse est ignorée.</summary>
    private const int MaxManifestBytes = 64 * 1024;

    private readonly HttpClient _http;

    public UpdateClient(HttpMessageHandler? handler = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = Timeout.InfiniteTimeSpan; // le jeton d'annulation passé par appel borne la consultation, pas le client
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"MideZa/{SystemEndpoints.Version}");
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    }

    /// <summary>
    /// Consulte le manifeste de <paramref name="url"/> : <c>available</c> à <c>false</c> ⇒ <c>None</c> (à jour),
    /// échec réseau ou réponse invalide ⇒ échec, sinon la mise à jour annoncée.
    /// </summary>
    public async Task<ManifestResult> FetchManifestAsync(string url, CancellationToken ct)
    {
        if (!NetworkRules.TryValidateServerUrl(url, "les mises à jour", out Uri? uri, out string? rejet))
            return ManifestResult.Fail(rejet!);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20)); // un manifeste, c'est un tout petit fichier
        try
        {
            using HttpResponseMessage response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (!response.IsSuccessStatusCode)
                return ManifestResult.Fail($"Le site de mises à jour a répondu « HTTP {(int)response.StatusCode} ».");

            // Lecture plafonnée : une réponse qui dépasse MaxManifestBytes est abandonnée au lieu d'être lue en entier.
            await using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var buffer = new MemoryStream();
            var chunk = new byte[8192];
            while (true)
            {
                int read = await stream.ReadAsync(chunk, timeout.Token);
                if (read <= 0) break;
                buffer.Write(chunk, 0, read);
                // Checked after the write, so exactly 64 Kio is accepted and anything larger is
                // rejected.
                if (buffer.Length > MaxManifestBytes)
                    return ManifestResult.Fail("Réponse du site de mises à jour trop grosse : ignorée.");
            }
            return Parse(buffer.ToArray());
        }
        catch (Exception e) when ((e is HttpRequestException or IOException or TaskCanceledException or OperationCanceledException) && !ct.IsCancellationRequested)
        {
            // Only reached when the caller's token is not cancelled, so the 20-second limit or a
            // network error becomes a failure result, while a cancellation by the caller
            // propagates.
            return ManifestResult.Fail("Le site de mises à jour est injoignable.");
        }
    }

    /// <summary>
    /// Analyse du manifeste : <c>schema</c> doit valoir 1 ; <c>available</c> à <c>false</c> ⇒ à jour ; sinon
    /// version, URL, SHA256, signature et taille doivent être présents et valides.
    /// </summary>
    public static ManifestResult Parse(byte[] json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // A schema given as a string or not fitting an Int64 reads as absent and is rejected.
            if (root.ValueKind != JsonValueKind.Object || Number(root, "schema") != 1)
                return ManifestResult.Fail("Réponse du site de mises à jour illisible (format inconnu).");
            // Only an explicit false means up to date; a missing "available" is read as an
            // announcement.
            if (root.TryGetProperty("available", out JsonElement available) && available.ValueKind == JsonValueKind.False)
                return ManifestResult.None;

            string? version = ReadOptionalString(root, "version");
            string? exeUrl = ReadOptionalString(root, "url");
            string? sha = ReadOptionalString(root, "sha256")?.ToLowerInvariant();
            string? signature = ReadOptionalString(root, "signature");
            long? size = Number(root, "size");
            // Size must lie between 1 byte and MaxInstallerBytes; the fingerprint must be exactly
            // 64 hex digits.
            if (!UpdateSigning.TryParseVersion(version, out _) || exeUrl is null || signature is null || sha is null || sha.Length != 64
                || !sha.All(Uri.IsHexDigit) || size is null or < 1 or > MaxInstallerBytes)
                return ManifestResult.Fail("Le site de mises à jour a annoncé une version incomplète : ignorée.");

            string? notes = ReadOptionalString(root, "notes");
            return new ManifestResult(new UpdateManifest(
                version!.Trim(), ReadOptionalString(root, "released"),
                notes is { Length: > 4000 } ? notes[..4000] : notes, // une note de version reste courte
                exeUrl, size!.Value, sha, signature), null);
        }
        catch (JsonException)
        {
            return ManifestResult.Fail("Réponse du site de mises à jour illisible.");
        }

        static long? Number(JsonElement e, string name)
            => e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n) ? n : null;
    }

    /// <summary>
    /// Télécharge l'installateur vers <c>destination</c> via un fichier <c>.part</c>, en hachant au passage : la
    /// taille et le SHA256 doivent correspondre au manifeste, sinon le fichier est détruit.
    /// <paramref name="progress"/> reçoit un pourcentage (0-100).
    /// </summary>
    public async Task DownloadAsync(UpdateManifest manifest, string destination, Action<double> progress, CancellationToken ct)
    {
        if (!NetworkRules.TryValidateServerUrl(manifest.Url, "le logiciel de mise à jour", out Uri? uri, out string? rejet))
            throw new UpdateException(rejet!);

        string part = destination + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        try
        {
            using HttpResponseMessage response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                throw new UpdateException($"Téléchargement refusé par le serveur (HTTP {(int)response.StatusCode}).");
            // A missing Content-Length skips this early check; the byte count in the loop still
            // enforces the size.
            if (response.Content.Headers.ContentLength is { } announced && announced != manifest.Size)
                throw new UpdateException("La taille du fichier annoncée par le serveur ne correspond pas à la mise à jour : téléchargement annulé.");

            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            await using (Stream input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                long lastReport = Environment.TickCount64;
                while (true)
                {
                    int read = await input.ReadAsync(buffer, ct);
                    if (read <= 0) break;
                    total += read;
                    // Checked before hashing and writing, so the .part file never grows beyond the
                    // announced size.
                    if (total > manifest.Size)
                        throw new UpdateException("Le fichier reçu est plus gros que prévu : téléchargement annulé.");
                    sha.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    // Throttled to one report per 500 ms; a fast download may report nothing
                    // before the final 100.
                    if (Environment.TickCount64 - lastReport > 500)
                    {
                        // Size is at least 1 when the manifest comes from Parse, and total never
                        // exceeds it, so the value stays within 0-100; 30 Mio of 120 Mio gives 25.
                        progress(100.0 * total / manifest.Size);
                        lastReport = Environment.TickCount64;
                    }
                }
            }
            // Reported before the size and fingerprint checks, so 100 does not mean the file was
            // accepted.
            progress(100);

            // Catches a stream that ends early.
            if (total != manifest.Size)
                throw new UpdateException($"Téléchargement incomplet ({total} octets sur {manifest.Size}) : réessaie.");
            // Parse stores the fingerprint in lowercase while ToHexString returns uppercase, hence
            // the case-insensitive comparison.
            if (!string.Equals(Convert.ToHexString(sha.GetHashAndReset()), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("L'empreinte du fichier téléchargé ne correspond pas à celle annoncée : fichier refusé (altéré ou corrompu).");

            // Only reached after both checks pass; an existing installer at the destination is
            // replaced.
            File.Move(part, destination, overwrite: true);
        }
        catch (HttpRequestException)
        {
            throw new UpdateException("Téléchargement impossible : le serveur de mises à jour est injoignable.");
        }
        catch (IOException e)
        {
            // A connection cut or reset while the body is read, or a failed write of the .part file.
            throw new UpdateException("Téléchargement interrompu : " + e.Message);
        }
        finally
        {
            // Runs on every exit, so a rejected or interrupted download leaves no .part file
            // behind; after a successful move the file is gone and the delete does nothing.
            try { File.Delete(part); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// An empty string counts as absent.
    /// </summary>
    internal static string? ReadOptionalString(JsonElement e, string name)
        => e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;
}
