using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using BRANEREL.GamePanel.Api;
using BRANEREL.GamePanel.Infrastructure;

namespace BRANEREL.GamePanel.Licensing;

/// <summary>
/// Gère la licence du panel. C'est la seule porte : les instances demandent
/// à ce service si elles ont le droit d'exister.
///
/// Une fois la licence vérifiée localement (signature du jeton), elle reste
/// valable jusqu'à l'échéance du jeton, pour ne pas couper des serveurs de
/// jeu à cause d'une coupure du site de licences.
/// </summary>
public sealed partial class LicenseManager : ILicenseService
{
    /// <summary>
    /// Panel communautaire : utilisable sans licence, une instance de jeu,
    /// avec la mise à jour automatique des workshops et le multi-utilisateurs.
    /// </summary>
    public static readonly LicenseInfo Community = new(
        Edition: "Community",
        Licensee: null,
        MaxInstances: 1,
        ExpiresAt: null,
        Features: new[] { "dayz", "workshop-auto-update", "multi-user" },
        MaxUsers: 1);
    public const string DefaultServerUrl = "https://licences.example/panel";

    private const string KeyKey = "license_key";
    private const string TokenKey = "license_token";
    private const string ServerKey = "license_server";
    private const string CheckedKey = "license_checked_at";
    private const string MessageKey = "license_message";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly SettingsStore store;
    private readonly LicenseServerClient server;
    private readonly ILogger<LicenseManager> logger;

    // La licence est lue sur le chemin chaud (créer une instance, afficher le
    // tableau de bord). Le jeton vérifié est donc gardé en mémoire et ne repasse
    // par la base que sur changement ou au premier accès.
    private readonly object _gate = new();
    private LicenseToken? _token;
    private bool _loaded;

    public LicenseManager(SettingsStore store, LicenseServerClient server, ILogger<LicenseManager> logger)
    {
        this.store = store;
        this.server = server;
        this.logger = logger;
    }

    /// <summary>
    /// Keys are upper-cased before matching, so lower-case input is accepted. The pattern requires
    /// eight groups of 4-4-1-3-4-2-1-4 characters, and Mask relies on that count.
    /// </summary>
    [GeneratedRegex(@"^[A-Z2-9]{4}-[A-Z2-9]{4}-[A-Z2-9]-[A-Z2-9]{3}-[A-Z2-9]{4}-[A-Z2-9]{2}-[A-Z2-9]-[A-Z2-9]{4}$")]
    private static partial Regex KeyPattern();

    /// <summary>Licence active — communautaire si aucune clé valide.</summary>
    public LicenseInfo Current
    {
        get
        {
            var license = Token();
            // Falls back to Community when no token is stored, the stored token failed
            // verification, or the check time is past ValidUntil or ExpiresAt.
            if (license is null || !license.IsValidAt(DateTimeOffset.UtcNow))
            {
                return CommunityEdition();
            }
            return new LicenseInfo(license.Edition, license.Licensee, license.MaxInstances, license.ExpiresAt, license.Features, license.MaxUsers);
        }
    }

    private static LicenseInfo CommunityEdition() => Community;

    public bool Has(string feature) => Current.Features.Contains(feature);

    /// <summary>Date du dernier envoi réussi des usages anonymes au site.</summary>
    public DateTimeOffset? UsageLastSentAt =>
        DateTimeOffset.TryParse(store.Get(UsageLastSentKey), out var value) ? value : null;

    /// <summary>Site de licences utilisé : celui du réglage, sinon le site officiel.</summary>
    public string ServerUrl => store.Get(ServerKey) is { Length: > 0 } custom ? custom : DefaultServerUrl;

    public LicenseStatus Status()
    {
        var license = Token();
        var now = DateTimeOffset.UtcNow;
        var key = store.Get(KeyKey);
        var message = store.Get(MessageKey);

        // A valid token with a stored message means the last check could not reach the site. Save
        // clears the message, which brings the state back to active. A key without a valid token
        // reports inactive.
        var state = license is not null && license.IsValidAt(now)
            ? (message is null ? "active" : "grace")
            : (string.IsNullOrEmpty(key) ? "community" : "inactive");

        return new LicenseStatus(
            Current: Current,
            State: state,
            Message: message,
            MaskedKey: key is null ? null : Mask(key),
            ServerUrl: ServerUrl,
            LastCheckAt: DateTimeOffset.TryParse(store.Get(CheckedKey), out var checkedAt) ? checkedAt : null,
            ValidUntil: license?.ValidUntil,
            IsDefaultServer: store.Get(ServerKey) is not { Length: > 0 });
    }

    /// <summary>Active une clé. Retourne un message d'erreur, null en cas de succès.</summary>
    public async Task<string?> ActivateAsync(string rawKey, CancellationToken ct)
    {
        // A null key becomes empty, and the pattern then rejects it.
        var key = (rawKey ?? "").Trim().ToUpperInvariant();
        if (!KeyPattern().IsMatch(key))
        {
            return "Format de clé invalide : XXXX-XXXX-X-XXX-XXXX-XX-X-XXXX (lettres et chiffres, sans 0, 1, I ni O).";
        }

        var reply = await server.ActivateAsync(ServerUrl, key, SystemEndpoints.Version, ct);
        if (!reply.Ok)
        {
            return reply.Message ?? "Activation refusée.";
        }

        // Vérification locale en plus de la signature serveur : un jeton qui ne
        // passe pas ici n'est jamais enregistré et l'activation est annulée
        // côté site.
        LicenseToken? license = null;
        string? problem = null;
        if (reply.Token is { } served)
        {
            license = LicenseTrust.Verify(served, MachineIdentity.Id, out problem);
        }
        // The activation is released on the site so the machine is not left holding a key this
        // install refuses to store.
        if (license is null || reply.Token is null)
        {
            await server.DeactivateAsync(ServerUrl, key, SystemEndpoints.Version, ct);
            logger.LogWarning("Licence refusée à l'activation : {Problem}", problem);
            return "Le site de licences a renvoyé une licence que ce logiciel refuse"
                + (problem is null ? "." : " : " + problem)
                + ((problem?.StartsWith("Signature invalide", StringComparison.Ordinal) ?? false)
                    ? " Le logiciel et le site n'utilisent pas la même clé de signature : il faut une version du logiciel compilée avec la clé de ce site."
                    : "");
        }

        Save(key, reply.Token, license);
        logger.LogInformation("Licence {Edition} activée ({Instances} instances)", license.Edition, license.MaxInstances);
        return null;
    }

    /// <summary>Revalide la licence en cours. Retourne un message si elle est refusée.</summary>
    public async Task<string?> CheckAsync(CancellationToken ct)
    {
        var key = store.Get(KeyKey);
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }

        var reply = await server.CheckAsync(ServerUrl, key, SystemEndpoints.Version, ct);
        // The time is recorded before the reply is inspected, so LastCheckAt reflects the last
        // attempt, even a failed one.
        store.Set(CheckedKey, DateTimeOffset.UtcNow.ToString("O"));

        // Verification is bound to this machine's id. A token that fails it is treated like a
        // refusal unless the error is "network".
        if (reply.Ok && reply.Token is { } served && LicenseTrust.Verify(served, MachineIdentity.Id, out _) is { } license)
        {
            Save(key, served, license);
            return null;
        }

        // Site injoignable : la licence en cours reste valable jusqu'à son échéance.
        if (reply.Error == "network")
        {
            // The cached token is kept. The stored message makes Status report grace until
            // ValidUntil passes.
            var until = Token()?.ValidUntil;
            var message = until is null
                ? reply.Message
                : $"{reply.Message} La licence reste valable jusqu'au {until.Value.ToLocalTime():dd/MM/yyyy HH:mm}.";
            store.Set(MessageKey, message ?? "Site de licences injoignable.");
            return message;
        }

        // Refus explicite : on retire la licence.
        store.Remove(TokenKey);
        lock (_gate)
        {
            _token = null;
        }
        store.Set(MessageKey, reply.Message ?? "La licence n'est plus valide.");
        logger.LogWarning("Licence refusée par le site : {Error}", reply.Error);
        return reply.Message;
    }

    /// <summary>
    /// Libère la machine côté site puis retire la licence d'ici.
    /// Renvoie un avertissement si le site était injoignable.
    /// </summary>
    public async Task<string?> DeactivateAsync(CancellationToken ct)
    {
        string? warning = null;
        var key = store.Get(KeyKey);
        if (!string.IsNullOrEmpty(key))
        {
            var reply = await server.DeactivateAsync(ServerUrl, key, SystemEndpoints.Version, ct);
            if (!reply.Ok && reply.Error == "network")
            {
                warning = "Le site de licences était injoignable : la machine devra être libérée depuis le site.";
            }
        }

        // The local licence is removed even when the site could not be reached. The custom server
        // setting is kept.
        foreach (var name in new[] { KeyKey, TokenKey, MessageKey, CheckedKey })
        {
            store.Remove(name);
        }
        lock (_gate)
        {
            _token = null;
        }
        return warning;
    }

    /// <summary>
    /// Enregistre un autre site de licences (serveur privé) ; vide pour
    /// revenir au site officiel. Retourne un message d'erreur ou null.
    /// </summary>
    public string? SetServerUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            store.Remove(ServerKey);
            return null;
        }
        if (!NetworkRules.TryValidateServerUrl(url, "la clé de licence", out var uri, out var error))
        {
            return error;
        }
        // The trailing slash is trimmed so the stored URL has one canonical form.
        store.Set(ServerKey, uri.ToString().TrimEnd('/'));
        return null;
    }

    private void Save(string key, TokenEnvelope envelope, LicenseToken token)
    {
        store.Set(KeyKey, key);
        // The signed envelope is stored rather than the verified token, so the signature is
        // checked again on every load.
        store.Set(TokenKey, JsonSerializer.Serialize(envelope, Json));
        store.Set(CheckedKey, DateTimeOffset.UtcNow.ToString("O"));
        store.Remove(MessageKey);
        lock (_gate)
        {
            _token = token;
        }
    }

    private LicenseToken? Token()
    {
        lock (_gate)
        {
            // The store is read only once per process. Later changes go through Save, CheckAsync
            // and DeactivateAsync, which set _token directly. A stored token that is unreadable or
            // fails verification stays cached as null until one of them runs.
            if (_loaded)
            {
                return _token;
            }
            _loaded = true;
            if (store.Get(TokenKey) is { Length: > 0 } raw)
            {
                try
                {
                    var envelope = JsonSerializer.Deserialize<TokenEnvelope>(raw, Json);
                    _token = envelope is null ? null : LicenseTrust.Verify(envelope, MachineIdentity.Id, out _);
                }
                catch (JsonException)
                {
                    _token = null;
                }
            }
            return _token;
        }
    }

    private static string Mask(string key)
    {
        var parts = key.Split('-');
        // Example: ABCD-EFGH-J-KLM-NPQR-ST-U-VWXY becomes ABCD-••••-•-•••-••••-••-•-VWXY. Any
        // other group count is fully masked.
        if (parts.Length != 8)
        {
            return "••••";
        }
        return string.Join('-', parts.Select((p, i) => i == 0 || i == parts.Length - 1 ? p : new string('•', p.Length)));
    }

    public const string UsageLastSentKey = "usage_last_ping_at";
}
