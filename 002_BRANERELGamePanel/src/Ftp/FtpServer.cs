using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Instances;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BRANEREL.GamePanel.Ftp;

/// <summary>Login résolu pour un compte FTP.</summary>
public sealed record FtpLogin(FtpAccount Account, Instance Instance);

/// <summary>État exposé à l'interface d'administration.</summary>
public sealed record FtpStatus(
    bool Running,
    int? Port,
    int Connections,
    string? Error,
    string Firewall,
    string CertificateSha256,
    bool Licensed);

/// <summary>Port passif réservé : listener et port alloués.</summary>
internal sealed class PassiveListener(TcpListener listener, int port) : IDisposable
{
    public TcpListener Listener { get; } = listener;
    public int Port { get; } = port;

    /// <summary>Relâche le port passif.</summary>
    public void Dispose() => Listener.Stop();
}

/// <summary>
/// Serveur FTP(S) des instances : un compte = une instance, enfermé dans
/// son dossier par <see cref="FtpPaths"/>.
///
/// Toujours en TLS implicite sur le port de contrôle : les mots de passe ne
/// doivent pas circuler en clair. Le certificat est créé une fois puis
/// conservé, son empreinte SHA-256 est affichée aux utilisateurs pour qu'ils
/// la vérifient dans leur client.
/// </summary>
public sealed class FtpServer : IHostedService, IDisposable
{
    public string CertificateSha256 { get; }

    private readonly FtpSettings _settings;
    private readonly FtpAccountStore _accounts;
    private readonly InstanceStore _instances;
    private readonly FirewallService _firewallService;
    private readonly AuditLog _audit;
    private readonly X509Certificate2 _certificate;
    private readonly BRANEREL.GamePanel.Licensing.ILicenseService _licenses;
    private readonly ILogger<FtpServer> _logger;

    // Un maximum de connexions par IP plafonne le nombre de handshakes TLS qu'une seule
    // source peut imposer au serveur, bien avant que le maximum global ne soit atteint.
    private const int MaxConnections = 40;
    private const int MaxConnectionsPerIp = 8;
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    private readonly ConcurrentDictionary<long, FtpSession> _sessions = new();
    private readonly ConcurrentDictionary<string, int> _perIp = new();

    // Brute force : après 5 échecs en 10 minutes, l'IP est bloquée. La comparaison
    // de mots de passe est coûteuse : sans ce garde-fou,
    // quelques connexions suffisent à saturer le processeur du serveur.
    private const int MaxFailures = 5;
    private static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(10);
    private readonly ConcurrentDictionary<string, Failures> _failures = new();
    private readonly Lazy<string> _dummyHash = new(() => PasswordHasher.Hash("branerel-ftp-dummy-password"));

    private sealed class Failures
    {
        private readonly object _lock = new();
        private int _count;
        private DateTime _first;

        public bool IsBlocked(DateTime now)
        {
            lock (_lock)
            {
                // The window runs from the first failure, not the last. Five failures at minute 0
                // block the address only until minute 10, however many refused attempts follow.
                if (now - _first > FailureWindow) _count = 0;
                return _count >= MaxFailures;
            }
        }

        public void Register(DateTime now)
        {
            lock (_lock)
            {
                // A count of zero after Reset starts a new window at this failure, even if the old
                // window has not run out.
                if (_count == 0 || now - _first > FailureWindow)
                {
                    _first = now;
                    _count = 0;
                }

                _count++;
            }
        }

        public void Reset()
        {
            lock (_lock) _count = 0;
        }

        public bool IsStale(DateTime now)
        {
            // A Failures object that has never registered a failure still has its default _first,
            // so it is stale at once. Entries created only for successful logins can therefore be
            // pruned.
            lock (_lock) return now - _first > FailureWindow;
        }
    }

    // Config en cours d'exécution : la page d'administration la change sans redémarrer,
    // le port réel reste celui décidé au démarrage.
    private TcpListener? _listener;
    private CancellationTokenSource? _stop;
    private Task? _accepting;
    /// <summary>
    /// These defaults are used only until the first ApplyAsync reads the settings.
    /// </summary>
    private FtpConfig _config = new(false, FtpSettings.DefaultPort, FtpSettings.DefaultPasvStart, FtpSettings.DefaultPasvEnd, "");
    private string? _error;
    private string _firewall = "off";
    private long _nextSessionId;
    private int _connections;

    // La licence est lue à chaque connexion (sessions), mais le serveur ne démarre ou ne s'arrête
    // que sur ApplyAsync (changement d'option, reprise). Sans ce suivi, obtenir la licence FTP
    // l'applique aux connexions tout de suite (« ftp not included » affiché à la connexion suivante)
    // tandis que le listener reste arrêté : le menu d'administration, piloté par Has("ftp"), prête
    // alors à confusion. L'état est relevé à la fin de chaque ApplyAsync, et un moniteur rafraîchit
    // quand il change.
    private bool _licensedAtApply;
    private CancellationTokenSource? _monitorStop;
    private Task? _monitor;

    // L'adresse publique n'a besoin d'être résolue que pour le PASV : pas de lookup DNS
    // à chaque transfert, mais un changement d'adresse publique est pris en compte en moins de 5 min.
    private (string Host, IPAddress Address, DateTime At) _publicCache;

    public FtpServer(
        FtpSettings settings,
        FtpAccountStore accounts,
        InstanceStore instances,
        FirewallService firewall,
        AuditLog audit,
        X509Certificate2 certificate,
        BRANEREL.GamePanel.Licensing.ILicenseService licenses,
        ILogger<FtpServer> logger)
    {
        _settings = settings;
        _accounts = accounts;
        _instances = instances;
        _firewallService = firewall;
        _audit = audit;
        _licenses = licenses;
        _certificate = certificate;
        _logger = logger;
        // The hash bytes become hex pairs joined by colons. For example, bytes AB 01 2F give
        // "AB:01:2F", and a 32-byte SHA-256 hash gives 95 characters.
        CertificateSha256 = Convert.ToHexString(certificate.GetCertHash(
                System.Security.Cryptography.HashAlgorithmName.SHA256))
            .Chunk(2).Select(pair => new string(pair)).Aggregate((a, b) => a + ":" + b);
    }

    public bool Licensed => _licenses.Has("ftp");

    public FtpStatus Status() => new(
        Running: _listener is not null,
        Port: _listener is not null ? _config.Port : null,
        Connections: _sessions.Count,
        Error: _error,
        Firewall: _firewall,
        CertificateSha256: CertificateSha256,
        Licensed: Licensed);

    /// <summary>Démarrage automatique ; un moniteur applique ensuite les changements de licence.</summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await ApplyAsync();
        _monitorStop = new CancellationTokenSource();
        var token = _monitorStop.Token;
        _monitor = Task.Run(() => MonitorLicenseAsync(token), CancellationToken.None);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The monitor is cancelled before the lock is awaited, so no new tick starts a refresh
        // while the service shuts down.
        _monitorStop?.Cancel();
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            await StopListeningAsync();
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Applique la configuration courante. Idempotent : appelé au démarrage et
    /// après chaque modification depuis l'interface.
    /// </summary>
    public async Task ApplyAsync()
    {
        await _lifecycle.WaitAsync();
        try
        {
            // The old listener and sessions are stopped first, so every call starts from a clean
            // state. This runs under _lifecycle, so two calls cannot interleave.
            await StopListeningAsync();

            _config = _settings.Get();
            _error = null;
            // The licence state is recorded before the early return, so the monitor also notices a
            // licence arriving while the server is stopped.
            _licensedAtApply = Licensed;

            // Licence absente (ou serveur non activé) : le serveur reste arrêté.
            if (!_config.Enabled || !_licensedAtApply)
            {
                if (_config.Enabled)
                    _logger.LogInformation("FTP : l'option « Accès FTP » n'est pas incluse dans la licence, le serveur reste arrêté.");
                _firewall = "off";
                // The firewall ports are closed whenever the server does not run, including when
                // only the licence is missing.
                await _firewallService.CloseFtpAsync();
                return;
            }

            var listener = NewListener(_config.Port);
            try
            {
                listener.Start(backlog: 64);
            }
            catch (SocketException ex)
            {
                // Stop releases the socket of a listener that could not start. _listener stays
                // null, so Status reports the server as not running and shows the error, and the
                // firewall ports opened by an earlier start are closed.
                listener.Stop();
                _firewall = "off";
                await _firewallService.CloseFtpAsync();
                _error = ex.SocketErrorCode == SocketError.AddressAlreadyInUse
                    ? $"Le port {_config.Port} est déjà utilisé par un autre programme."
                    : $"Impossible d'écouter sur le port {_config.Port} : {ex.Message}";
                _logger.LogError("FTP : {Error}", _error);
                return;
            }

            _listener = listener;
            _stop = new CancellationTokenSource();
            var token = _stop.Token;
            // The loop receives the listener and token as locals, so the fields being replaced by
            // a later ApplyAsync does not affect a loop that is already running.
            _accepting = Task.Run(() => AcceptLoopAsync(listener, token));

            _logger.LogInformation(
                "Serveur FTP (TLS) en écoute sur le port {Port}, ports passifs {Start}-{End}.",
                _config.Port, _config.PasvStart, _config.PasvEnd);

            bool firewallOk = await _firewallService.OpenFtpAsync(
                _config.Port, _config.PasvStart, _config.PasvEnd,
                message => _logger.LogInformation("{Message}", message));
            // "manual" means the listener is up, but the ports could not be opened automatically.
            _firewall = firewallOk ? "ok" : "manual";
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>Réapplique la configuration si l'option « Accès FTP » de la licence a changé
    /// depuis le dernier <see cref="ApplyAsync"/>.</summary>
    public async Task RefreshLicenseAsync()
    {
        if (Licensed != _licensedAtApply)
            await ApplyAsync();
    }

    /// <summary>S'exécute en tâche de fond jusqu'à l'arrêt du service.</summary>
    private async Task MonitorLicenseAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                // A failed refresh is only logged, and the monitor tries again on the next
                // 30-second tick.
                try { await RefreshLicenseAsync(); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { _logger.LogWarning(ex, "FTP : échec du rafraîchissement après changement de licence."); }
            }
        }
        catch (OperationCanceledException) { /* arrêt normal du moniteur */ }
    }

    private async Task StopListeningAsync()
    {
        _stop?.Cancel();
        try { _listener?.Stop(); } catch (SocketException) { /* déjà fermé */ }

        // Les sessions en cours sont coupées net.
        foreach (var session in _sessions.Values)
            session.Abort();

        if (_accepting is not null)
        {
            // The wait for the accept loop is capped at 3 seconds so a stuck loop cannot block a
            // stop or a reapply.
            try { await _accepting.WaitAsync(TimeSpan.FromSeconds(3)); }
            catch (Exception ex) when (ex is TimeoutException or OperationCanceledException) { /* boucle stoppée */ }
        }

        // Clearing _listener makes Status report the server as stopped and its port as null.
        _listener = null;
        _accepting = null;
        _stop?.Dispose();
        _stop = null;
    }

    public void Dispose()
    {
        // This is a synchronous wait for the same lock as ApplyAsync and StopAsync, so Dispose
        // cannot overlap a lifecycle change.
        _lifecycle.Wait();
        try { StopListeningAsync().GetAwaiter().GetResult(); }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Compte effacé ou mot de passe changé par un administrateur : on ne laisse
    /// pas une session ouverte survivre au changement.
    /// </summary>
    public void KickAccount(long accountId)
    {
        foreach (var session in _sessions.Values.Where(s => s.AccountId == accountId))
            session.Abort();
    }

    public void KickInstance(long instanceId)
    {
        foreach (var session in _sessions.Values.Where(s => s.InstanceId == instanceId))
            session.Abort();
    }

    /// <summary>
    /// Adresse d'écoute : IPv6 (en double pile) si le système le permet, sinon IPv4.
    /// </summary>
    private static IPAddress AnyAddress =>
        Socket.OSSupportsIPv6 ? IPAddress.IPv6Any : IPAddress.Any;

    private static TcpListener NewListener(int port)
    {
        var listener = new TcpListener(AnyAddress, port);
        if (Socket.OSSupportsIPv6)
            listener.Server.DualMode = true;
        // Exclusive use stops another socket from binding the same port while this one listens.
        listener.ExclusiveAddressUse = true;
        return listener;
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(ct);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex)
            {
                _logger.LogWarning("FTP : connexion entrante refusée ({Message}).", ex.Message);
                // A failure on a single accept does not end the loop; only cancellation or
                // disposal does.
                continue;
            }

            // This is not awaited. HandleClientAsync catches its own exceptions and cleans up in
            // its finally block.
            _ = Task.Run(() => HandleClientAsync(client, ct));
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken serverStop)
    {
        // Clients with no remote endpoint all share the IPAddress.None entry.
        var ip = FtpSession.Normalize(((IPEndPoint?)client.Client.RemoteEndPoint)?.Address ?? IPAddress.None)
            .ToString();
        var sessionId = Interlocked.Increment(ref _nextSessionId);
        // The counter is raised before the limit check and lowered in the finally block, so it
        // includes this connection. With a limit of 8, the eighth connection from an address is
        // accepted and the ninth gets 421.
        var forIp = _perIp.AddOrUpdate(ip, 1, (_, n) => n + 1);
        var total = Interlocked.Increment(ref _connections);

        FtpSession? session = null;
        try
        {
            // The connection count is raised before this check like the per-address one, so at most
            // 40 sessions pass it at once. A rejected connection still goes through the finally
            // block, which lowers both counters again.
            if (total > MaxConnections || forIp > MaxConnectionsPerIp)
            {
                await client.GetStream().WriteAsync(
                    "421 Trop de connexions, réessaie plus tard.\r\n"u8.ToArray(), serverStop);
                return;
            }

            session = new FtpSession(client, this, _logger, serverStop);
            _sessions[sessionId] = session;
            await session.RunAsync();
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
            // Chute réseau en plein transfert : ce n'est pas une erreur de configuration.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "FTP : erreur inattendue sur une connexion.");
        }
        finally
        {
            _sessions.TryRemove(sessionId, out _);
            // The counter is taken back down by one, and the entry is removed once it reaches
            // zero, so addresses that have disconnected do not stay in the dictionary.
            // Only an entry still at zero is removed, so a connection opened meanwhile keeps its count.
            if (_perIp.AddOrUpdate(ip, 0, (_, n) => n - 1) <= 0) _perIp.TryRemove(KeyValuePair.Create(ip, 0));
            Interlocked.Decrement(ref _connections);
            client.Dispose();

            // Sweep opportuniste : sans ça, chaque IP de passage ou inconnue des comptes laisserait une entrée pour toujours.
            if (_failures.Count > 1000) PruneFailures();
        }
    }

    /// <summary>
    /// Vérifie les identifiants d'un compte FTP et résout l'instance qui lui est rattachée.
    /// </summary>
    /// <returns><c>null</c> si la connexion est refusée ; <paramref name="error"/> en donne la raison.</returns>
    internal FtpLogin? Authenticate(string username, string password, string ip, out string error)
    {
        error = "Identifiant ou mot de passe incorrect.";

        // Blocage d'IP (échecs trop fréquents)
        var failures = _failures.GetOrAdd(ip, _ => new Failures());
        if (failures.IsBlocked(DateTime.UtcNow))
        {
            error = "Trop d'échecs de connexion depuis cette adresse : réessaie dans quelques minutes.";
            return null;
        }

        // Le hachage est testé même pour un identifiant inconnu : le temps de réponse
        // ne révèle donc pas si l'adresse correspond à un compte.
        var account = _accounts.Find(username);
        // A disabled account is checked only after the hash comparison. Its response therefore
        // takes as long as a wrong password, and it also counts as a failure.
        var valid = PasswordHasher.Verify(password, account?.PasswordHash ?? _dummyHash.Value);

        if (account is null || !valid || account.Disabled)
        {
            failures.Register(DateTime.UtcNow);
            // The username is cut to 64 characters so a client cannot write arbitrarily long text
            // into the audit log.
            _audit.Write(null, "ftp.login_failed", username.Length > 64 ? username[..64] : username, ip);
            return null;
        }

        // A missing instance or folder neither records a failure nor resets the counter. Correct
        // credentials are not held against the address.
        var instance = _instances.Get(account.InstanceId);
        if (instance is null || !Directory.Exists(instance.Path))
        {
            error = "L'instance de ce compte est introuvable.";
            return null;
        }

        // The counter is reset only after a complete success, so failed attempts are not cleared
        // by a correct password for an account whose instance is missing.
        failures.Reset();
        _accounts.TouchLogin(account.Id, ip);
        _audit.Write(null, "ftp.login", $"{account.Username} → {instance.Name}", ip);
        return new FtpLogin(account, instance);
    }

    /// <summary>Retire les entrées d'IP dont la fenêtre d'échecs est entièrement écoulée.</summary>
    private void PruneFailures()
    {
        var now = DateTime.UtcNow;
        foreach (var (ip, f) in _failures)
        {
            if (f.IsStale(now)) _failures.TryRemove(ip, out _);
        }
    }

    /// <summary>Authentification côté serveur : c'est lui qui présente le certificat.</summary>
    internal SslServerAuthenticationOptions NewTlsOptions() => new()
    {
        ServerCertificate = _certificate,
        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
        ClientCertificateRequired = false,
        CertificateRevocationCheckMode = X509RevocationMode.NoCheck
    };

    /// <summary>
    /// Port passif unique, aléatoire dans la plage configurée (une tentative par port en partant
    /// d'un point aléatoire).
    /// </summary>
    internal PassiveListener? OpenPassive()
    {
        // With the range 50000–50099, size is 100. Each port is tried once, starting from a random
        // offset: start 37 tries 50037…50099, then 50000…50036. If PasvEnd is below PasvStart,
        // size is zero or less, the loop does not run and null is returned.
        var size = _config.PasvEnd - _config.PasvStart + 1;
        var start = size > 0 ? Random.Shared.Next(size) : 0;
        for (var i = 0; i < size; i++)
        {
            var port = _config.PasvStart + (start + i) % size;
            var listener = NewListener(port);
            try
            {
                // backlog 1 : une seule connexion de données est attendue.
                listener.Start(backlog: 1);
                // The returned object owns the listener, and disposing it frees the port.
                return new PassiveListener(listener, port);
            }
            catch (SocketException)
            {
                listener.Stop();
            }
        }

        return null;
    }

    /// <summary>Adresse annoncée par PASV / EPSV.</summary>
    internal IPAddress? PassiveAddress(IPAddress controlLocal)
    {
        var configured = _config.PublicHost; // paramétrée à la main

        if (configured.Length == 0)
        {
            // Pas d'adresse publique : IPv4 seulement, une IPv6 ne passe pas dans PASV.
            return controlLocal.AddressFamily == AddressFamily.InterNetwork ? controlLocal : null;
        }

        if (IPAddress.TryParse(configured, out var literal))
            return literal;

        // The lookup runs again when the configured name changes or the cached result is older
        // than 5 minutes. A failed lookup, or a name with no IPv4 address, also caches null for
        // those 5 minutes.
        if (_publicCache.Host != configured || DateTime.UtcNow - _publicCache.At > TimeSpan.FromMinutes(5))
        {
            IPAddress? resolved = null;
            try
            {
                // Nom d'hôte public résolu par DNS, adresse gardée en cache.
                resolved = Dns.GetHostAddresses(configured).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (SocketException)
            {
                _logger.LogWarning("FTP : l'adresse publique « {Host} » ne se résout pas.", configured);
            }

            _publicCache = (configured, resolved!, DateTime.UtcNow);
        }

        return _publicCache.Address;
    }
}
