/*
 * Serves one FTP client connection. RunAsync sends a greeting, then reads CRLF-terminated command
 * lines under an idle timeout and passes each one to HandleAsync. HandleAsync dispatches to
 * per-command methods until QUIT, end of stream, a timeout or a fatal error. The control stream
 * starts as the plain socket stream, and AUTH TLS swaps it for an SslStream; until that swap and a
 * successful USER/PASS, only the commands in the first switch get a real answer. File commands map
 * client paths through Resolve to real paths under the logged-in instance's folder, while
 * transfers go from PassiveAsync (which stores one listener) to OpenDataAsync (which consumes it)
 * to RunTransferAsync (which wraps the copy in an inactivity timeout).
 */
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BRANEREL.GamePanel.Ftp;

/// <summary>
/// A client session: one TCP control connection, optionally upgraded to TLS then one short-lived
/// data connection per transfer, over passive mode only.
/// </summary>
internal sealed partial class FtpSession
{
    /// <summary>
    /// Caps a command line at 2048 bytes, counted after CR and LF are dropped; ReadLineAsync throws
    /// InvalidDataException past this, and RunAsync treats that as the end of the connection.
    /// </summary>
    private const int MaxLine = 2048;
    /// <summary>
    /// Used both as the chunk size rented for CopyAsync and as the FileStream buffer size for
    /// downloads.
    /// </summary>
    private const int BufferSize = 64 * 1024;
    /// <summary>
    /// RunAsync picks one of these per line read: 60 seconds while no login exists, 5 minutes once
    /// logged in.
    /// </summary>
    private static readonly TimeSpan PreLoginIdle = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan Idle = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Bounds the wait for the client to connect to the passive port after the 150 reply has been
    /// sent.
    /// </summary>
    private static readonly TimeSpan DataAccept = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Re-armed around each read and write of a transfer, so this limits silence, not total
    /// transfer time.
    /// </summary>
    private static readonly TimeSpan DataInactivity = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Applies to each handshake: the control upgrade and every data connection.
    /// </summary>
    private static readonly TimeSpan TlsHandshake = TimeSpan.FromSeconds(15);

    private readonly TcpClient _client;
    private readonly FtpServer _server;
    private readonly ILogger _log;
    /// <summary>
    /// Linked to the server stop token, so either a server shutdown or Abort cancels every await
    /// that uses it.
    /// </summary>
    private readonly CancellationTokenSource _abort;
    /// <summary>
    /// Both addresses are stored normalized so the data connection's source can be compared with
    /// _remoteIp directly.
    /// </summary>
    private readonly IPAddress _remoteIp;
    private readonly IPAddress _localIp;

    /// <summary>
    /// Raw control bytes: _inputPos is the next unread byte and _inputLen the count of valid ones,
    /// so bytes after a newline wait for the next ReadLineAsync.
    /// </summary>
    private readonly byte[] _input = new byte[4096];
    private int _inputPos;
    private int _inputLen;

    /// <summary>
    /// Every read and write goes through this field, so once AUTH TLS replaces it all later traffic
    /// uses the encrypted stream.
    /// </summary>
    private Stream _control;
    private bool _tls;
    /// <summary>
    /// Set only by PROT P after TLS; OpenDataAsync refuses every transfer while it is false, and
    /// AUTH TLS resets it.
    /// </summary>
    private bool _dataProtected;

    /// <summary>
    /// Holds the USER name until the next PASS consumes it.
    /// </summary>
    private string _pendingUser;
    /// <summary>
    /// Null until PASS succeeds; it gates the second command switch and selects the longer idle
    /// timeout.
    /// </summary>
    private FtpLogin _login;
    private FtpPaths _paths;
    /// <summary>
    /// Virtual current directory; "/" maps to the root of the instance folder.
    /// </summary>
    private string _cwd = "/";
    /// <summary>
    /// REST offset, valid for the single command that follows REST; HandleAsync clears it on any
    /// other command.
    /// </summary>
    private long _restart;
    private string _renameFrom;
    /// <summary>
    /// At most one open passive listener: a new PASV/EPSV disposes the previous one, and a transfer
    /// takes ownership of it.
    /// </summary>
    private PassiveListener _passive;
    /// <summary>
    /// Failed PASS count on this connection; the third failure closes the session.
    /// </summary>
    private int _badPasswords;

    public FtpSession(TcpClient client, FtpServer server, ILogger logger,
        CancellationToken serverStop)
    {
        _client = client;
        _server = server;
        _log = logger;
        // A separate source lets Abort cancel this session without touching the server's token.
        _abort = CancellationTokenSource.CreateLinkedTokenSource(serverStop);
        _control = client.GetStream();
        // An accepted TCP socket's endpoints are IPEndPoint, so the casts read the addresses
        // directly.
        _remoteIp = Normalize(((IPEndPoint)client.Client.RemoteEndPoint).Address);
        _localIp = Normalize(((IPEndPoint)client.Client.LocalEndPoint).Address);
        // Disables Nagle's algorithm so short replies go out at once.
        client.NoDelay = true;
    }

    /// <summary>
    /// Both ids are null before login and read through the current login.
    /// </summary>
    public long? AccountId => _login?.Account.Id;
    public long? InstanceId => _login?.Instance.Id;

    /// <summary>The bare IP, on any kind of socket: a client coming in over the IPv4 listener
    /// may still arrive as ::ffff:203.0.113.7. The data-connection source check needs one
    /// canonical form, whatever the transport.</summary>
    public static IPAddress Normalize(IPAddress address)
        => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    /// <summary>
    /// Callable from outside the session's task: cancelling wakes the pending read, and closing the
    /// socket ends the connection. The catches cover a session whose finally block already disposed
    /// these.
    /// </summary>
    public void Abort()
    {
        try { _abort.Cancel(); } catch (ObjectDisposedException) { }
        try { _client.Close(); } catch (ObjectDisposedException) { }
    }

    public async Task RunAsync()
    {
        try
        {
            await ReplyAsync(220, "MideZa : serveur FTP. Chiffrement obligatoire " +
                "(FTP explicite sur TLS).");
            while (!_abort.IsCancellationRequested)
            {
                // A new linked source per line restarts the idle clock at every command. Example:
                // a logged-in client is silent for 5 minutes, idle cancels while _abort does not,
                // so the filter matches, 421 is sent and the loop ends.
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token);
                idle.CancelAfter(_login is null ? PreLoginIdle : Idle);
                string line;
                try
                {
                    line = await ReadLineAsync(idle.Token);
                }
                catch (OperationCanceledException) when (!_abort.IsCancellationRequested)
                {
                    await ReplyAsync(421, "Délai d'inactivité dépassé.");
                    return;
                }
                // A null line means the peer closed the stream; false from HandleAsync means QUIT
                // or too many bad passwords.
                if (line is null || !await HandleAsync(line))
                {
                    break;
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or IOException
            or SocketException or ObjectDisposedException or AuthenticationException
            or InvalidDataException)
        {
            // These are the expected ways for a connection to end and are logged at debug level;
            // any other exception type leaves RunAsync.
            _log.LogDebug("FTP : connexion terminée ({Reason}).", e.GetType().Name);
        }
        finally
        {
            // Cleanup releases any unused listener, the token source and the control stream, which
            // after AUTH TLS is the SslStream that owns the socket stream.
            _passive?.Dispose();
            _passive = null;
            _abort.Dispose();
            try { _control.Dispose(); } catch (ObjectDisposedException) { }
        }
    }

    /// CRLF-terminated, capped: the command channel is the only data FTP lets anyone send
    /// before logging in, so it gets the same hard limit as every other line on the box.
    private async Task<string> ReadLineAsync(CancellationToken ct)
    {
        // Collects the line's bytes without CR or LF.
        var bytes = new List<byte>(64);
        while (true)
        {
            // Refills only when the buffer is used up; a zero-byte read is end of stream, so a
            // partial line is discarded and null is returned.
            if (_inputPos == _inputLen)
            {
                _inputLen = await _control.ReadAsync(_input, ct);
                _inputPos = 0;
                if (_inputLen == 0)
                {
                    return null;
                }
            }
            var b = _input[_inputPos++];
            if (b == (byte)'\n')
            {
                break;
            }
            // A CR anywhere in the line is dropped, not only one just before LF.
            if (b == (byte)'\r')
            {
                continue;
            }
            // The check runs before adding, so 2048 bytes are accepted and the 2049th throws.
            if (bytes.Count >= MaxLine)
            {
                throw new InvalidDataException("Ligne de commande trop longue.");
            }
            bytes.Add(b);
        }
        // Leading telnet IAC sequences (IAC + command, or IAC + negotiation + option) are dropped.
        while (bytes.Count >= 2 && bytes[0] == 255)
        {
            // 255 is telnet IAC; 251 to 254 (WILL, WONT, DO, DONT) carry an option byte, so three
            // bytes go, otherwise two. Example: FF F4 FF F2 "ABOR" loses two bytes twice and
            // leaves "ABOR".
            bytes.RemoveRange(0, bytes[1] is >= 251 and <= 254 && bytes.Count >= 3 ? 3 : 2);
        }
        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    /// A multi-line reply: every line but the last is joined with '-', the final one
    /// repeats the code — the framing FileZilla, WinSCP and `ftp` all rely on.
    private async Task ReplyAsync(int code, string text)
    {
        // Example: ReplyAsync(214, "a\nb") writes "214-a\r\n214 b\r\n"; text with no newline gives
        // a single "code text" line.
        var lines = text.Split('\n');
        var sb = new StringBuilder();
        for (var i = 0; i < lines.Length; i++)
        {
            sb.Append(code.ToString(CultureInfo.InvariantCulture))
                .Append(i < lines.Length - 1 ? '-' : ' ')
                .Append(lines[i])
                .Append("\r\n");
        }
        await WriteRawAsync(sb.ToString());
    }

    private async Task WriteRawAsync(string text)
    {
        // Each reply is flushed so it reaches the client, through TLS if active, before the next
        // command is read.
        await _control.WriteAsync(Encoding.UTF8.GetBytes(text), _abort.Token);
        await _control.FlushAsync(_abort.Token);
    }

    /// <summary>
    /// Shared 550 reply for paths that fail Resolve or do not exist.
    /// </summary>
    private Task DenyAsync(string reason = null)
        => ReplyAsync(550, reason ?? "Chemin refusé ou introuvable.");

    /// False once the session is over (QUIT or a fatal error).
    private async Task<bool> HandleAsync(string line)
    {
        // The command is the text before the first space, upper-cased; the argument is everything
        // after it, kept as sent. Example: "stor my file.txt" gives "STOR" and "my file.txt".
        var space = line.IndexOf(' ');
        var command = (space < 0 ? line : line[..space]).ToUpperInvariant();
        var argument = space < 0 ? "" : line[(space + 1)..];

        // These commands are answered in any state, before TLS and before login.
        switch (command)
        {
            case "QUIT":
                await ReplyAsync(221, "Au revoir.");
                return false;
            case "NOOP":
                await ReplyAsync(200, "OK.");
                return true;
            case "SYST":
                await ReplyAsync(215, "UNIX Type: L8");
                return true;
            case "FEAT":
                // Built by hand because feature lines start with a space instead of the reply
                // code, which ReplyAsync would add.
                await WriteRawAsync("211-Extensions supportées :\r\n AUTH TLS\r\n PBSZ" +
                    "\r\n PROT\r\n UTF8\r\n EPSV\r\n SIZE\r\n MDTM\r\n REST STREAM" +
                    "\r\n MLST type*;size*;modify*;perm*;\r\n211 Fin\r\n");
                return true;
            case "OPTS":
                if (argument.StartsWith("UTF8", StringComparison.OrdinalIgnoreCase))
                {
                    await ReplyAsync(200, "UTF-8 actif.");
                }
                else if (argument.StartsWith("MLST", StringComparison.OrdinalIgnoreCase))
                {
                    await ReplyAsync(200, "MLST type;size;modify;perm;");
                }
                else
                {
                    await ReplyAsync(501, "Option inconnue.");
                }
                return true;
            case "AUTH":
                await AuthTlsAsync(argument);
                return true;
            case "PBSZ":
                // With TLS, PBSZ gets 200 and "PBSZ=0" whatever size was sent.
                await ReplyAsync(_tls ? 200 : 503, _tls ? "PBSZ=0" :
                    "Envoie d'abord AUTH TLS.");
                return true;
            case "PROT":
                await ProtAsync(argument);
                return true;
            case "CCC":
                await ReplyAsync(534, "Le canal de contrôle reste chiffré.");
                return true;
            case "USER":
                await UserAsync(argument);
                return true;
            case "PASS":
                // Besides QUIT, only PASS in this switch can end the session, by returning false.
                return await PassAsync(argument);
        }

        // Every remaining command needs a login; the text points to AUTH TLS first if the channel
        // is still clear.
        if (_login is null)
        {
            await ReplyAsync(530, _tls
                ? "Connecte-toi d'abord (USER puis PASS)."
                : "Chiffrement obligatoire : utilise « FTP explicite sur TLS » (AUTH TLS).");
            return true;
        }

        // Keep the restart position and pending rename only for the command that
        // consumes them, whatever it is.
        var restart = _restart;
        // Example: REST 100 then RETR: REST stores 100, and RETR gets restart = 100 while the
        // field is cleared; a NOOP between them would have cleared it first.
        if (command != "REST")
        {
            _restart = 0;
        }
        // Same rule for renaming: only an RNTO sent right after RNFR sees the pending source.
        var renameFrom = _renameFrom;
        if (command != "RNFR")
        {
            _renameFrom = null;
        }

        switch (command)
        {
            case "PWD":
            case "XPWD":
                // Quotes inside the path are doubled, following the 257 reply convention.
                await ReplyAsync(257, "\"" + _cwd.Replace("\"", "\"\"") + "\" est le dossier courant.");
                break;
            case "CWD":
            case "XCWD":
                await CwdAsync(argument);
                break;
            case "XCUP":
            case "CDUP":
                // CDUP changes _cwd without Resolve or an existence check.
                _cwd = FtpPaths.Parent(_cwd);
                await ReplyAsync(250, "Dossier courant : " + _cwd);
                break;
            case "TYPE":
                // Each accepted type gets 200; the data is copied byte for byte whatever the type.
                await ReplyAsync(argument.ToUpperInvariant() is "A" or "I" or "L 8" or "A N"
                    ? 200 : 504, "Type de transfert accepté (toujours binaire).");
                break;
            case "MODE":
                await ReplyAsync(argument.Equals("S", StringComparison.OrdinalIgnoreCase)
                    ? 200 : 504, "Mode flux.");
                break;
            case "STRU":
                await ReplyAsync(argument.Equals("F", StringComparison.OrdinalIgnoreCase)
                    ? 200 : 504, "Structure fichier.");
                break;
            case "ALLO":
                // ALLO is acknowledged with no action.
                await ReplyAsync(200, "Pas besoin de réserver de place.");
                break;

            case "PASV":
                await PassiveAsync(false, argument);
                break;
            case "EPSV":
                await PassiveAsync(true, argument);
                break;
            case "PORT":
            case "EPRT":
                // The active command makes the server connect somewhere the client names :
                // that is never wanted here — it would let a client make the box connect
                // to an arbitrary host.
                await ReplyAsync(502, "Mode actif désactivé : utilise le mode passif (PASV/EPSV).");
                break;

            case "MLSD":
            case "LIST":
            case "NLST":
                await ListAsync(command, argument);
                break;
            case "MLST":
                await MlstAsync(argument);
                break;
            case "RETR":
                await RetrieveAsync(argument, restart);
                break;
            case "STOR":
                await StoreAsync(argument, false, restart);
                break;
            case "APPE":
                // APPE passes 0, so a pending REST offset does not apply to it.
                await StoreAsync(argument, true, 0);
                break;
            case "REST":
                // NumberStyles.None accepts digits only, with no sign or whitespace. Example:
                // "REST -5" gets 501 and leaves _restart at 0.
                if (!long.TryParse(argument, NumberStyles.None,
                        CultureInfo.InvariantCulture, out var offset))
                {
                    await ReplyAsync(501, "Position invalide.");
                    break;
                }
                _restart = offset;
                await ReplyAsync(350, $"Reprise à la position {offset}.");
                break;
            case "SIZE":
                await SizeAsync(argument);
                break;
            case "MDTM":
                await MdtmAsync(argument);
                break;

            case "MKD":
            case "XMKD":
                await MakeDirectoryAsync(argument);
                break;
            case "RMD":
            case "XRMD":
                await RemoveDirectoryAsync(argument);
                break;
            case "DELE":
                await DeleteAsync(argument);
                break;
            case "RNFR":
                await RenameFromAsync(argument);
                break;
            case "RNTO":
                await RenameToAsync(argument, renameFrom);
                break;
            case "ABOR":
                // Transfers in this server are synchronous: there is never one to cancel.
                await ReplyAsync(226, "Aucun transfert en cours.");
                break;
            case "HELP":
                await ReplyAsync(214, "Commandes : USER PASS PWD CWD CDUP LIST MLSD RETR" +
                    " STOR APPE DELE MKD RMD RNFR RNTO SIZE MDTM PASV EPSV QUIT");
                break;
            default:
                await ReplyAsync(502, "Commande non gérée.");
                break;
        }
        return true;
    }

    /// ---------------------------------------------------------------------
    /// TLS / login
    /// ---------------------------------------------------------------------

    private async Task AuthTlsAsync(string argument)
    {
        // A connection can be upgraded only once.
        if (_tls)
        {
            await ReplyAsync(503, "Le canal est déjà chiffré.");
            return;
        }
        // "TLS" and "TLS-C" are accepted in any case; any other mechanism gets 504 and the channel
        // stays clear.
        if (argument.ToUpperInvariant() is not ("TLS" or "TLS-C"))
        {
            await ReplyAsync(504, "Seul « AUTH TLS » est géré.");
            return;
        }
        // The 234 goes out in clear before the handshake, because the client starts TLS only after
        // reading it.
        await ReplyAsync(234, "Négociation TLS.");

        // The SslStream takes ownership of the current stream and closes it when disposed.
        var ssl = new SslStream(_control, leaveInnerStreamOpen: false);
        using var handshake = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token);
        handshake.CancelAfter(TlsHandshake);
        // A failed or timed-out handshake throws to RunAsync, which ends the session.
        await ssl.AuthenticateAsServerAsync(_server.NewTlsOptions(), handshake.Token);
        // The field is replaced only after a successful handshake, so replies from here on are
        // encrypted.
        _control = ssl;
        _tls = true;

        // Everything sent in clear before the upgrade is void.
        _login = null;
        _paths = null;
        _pendingUser = null;
        _dataProtected = false;
    }

    private async Task ProtAsync(string argument)
    {
        // PROT needs TLS; only P is accepted, C gets 534 and any other level 504.
        if (!_tls)
        {
            await ReplyAsync(503, "Envoie d'abord AUTH TLS.");
        }
        else if (argument.Equals("P", StringComparison.OrdinalIgnoreCase))
        {
            _dataProtected = true;
            await ReplyAsync(200, "Transferts chiffrés.");
        }
        else if (argument.Equals("C", StringComparison.OrdinalIgnoreCase))
        {
            // Letting files go out in clear defeats the whole point of this server.
            await ReplyAsync(534, "Les transferts doivent être chiffrés (PROT P).");
        }
        else
        {
            await ReplyAsync(504, "Niveau de protection inconnu.");
        }
    }

    private async Task UserAsync(string argument)
    {
        if (!_tls)
        {
            await ReplyAsync(530, "Chiffrement obligatoire : utilise « FTP explicite sur TLS »" +
                " (AUTH TLS) avant de t'identifier.");
            return;
        }
        if (_login is not null)
        {
            await ReplyAsync(503, "Tu es déjà connecté.");
            return;
        }
        // The name is trimmed; a second USER before PASS overwrites the first.
        _pendingUser = argument.Trim();
        await ReplyAsync(331, "Mot de passe requis.");
    }

    private async Task<bool> PassAsync(string password)
    {
        // PASS needs TLS and a pending USER; otherwise it gets 503 and the session continues.
        if (!_tls || _pendingUser is null)
        {
            await ReplyAsync(503, "Envoie USER d'abord (après AUTH TLS).");
            return true;
        }

        var username = _pendingUser;
        // Cleared before checking, so every PASS attempt needs its own USER.
        _pendingUser = null;

        // Checking the password may be slow — no point blocking this session's thread.
        var ip = _remoteIp.ToString();
        var error = "";
        // The lambda's out argument writes the captured local, so once the await returns, error
        // holds the message from Authenticate.
        var login = await Task.Run(() => _server.Authenticate(username, password, ip, out error));
        if (login is null)
        {
            // Slow guessers down a little, then drop the connection: repeated tries
            // from one control connection is not something anyone does legitimately.
            await Task.Delay(500, _abort.Token);
            // Example: the first and second failures get 530 with the error text; the third gets
            // 421 and false, which ends RunAsync's loop.
            if (++_badPasswords >= 3)
            {
                await ReplyAsync(421, "Trop d'essais, déconnexion.");
                return false;
            }
            await ReplyAsync(530, error);
            return true;
        }

        _login = login;
        // All later path resolution is rooted at this instance's folder.
        _paths = new FtpPaths(login.Instance.Path);
        // Each login starts at the virtual root.
        _cwd = "/";
        _log.LogInformation("FTP : {User} connecté ({Instance}, {Mode}) depuis {Ip}.",
            login.Account.Username, login.Instance.Name,
            login.Account.ReadOnly ? "lecture seule" : "lecture/écriture", ip);
        await ReplyAsync(230, login.Account.ReadOnly ? "Connecté (lecture seule)." : "Connecté.");
        return true;
    }

    /// <summary>
    /// Combines _cwd with the argument through NormalizeVirtual, then maps the result through
    /// _paths.ToReal; if either gives null, it returns false with both outs empty. It is only
    /// called after login, when _paths is set.
    /// </summary>
    private bool Resolve(string argument, out string virtualPath, out string realPath)
    {
        virtualPath = realPath = "";
        var normalized = FtpPaths.NormalizeVirtual(_cwd, argument);
        var real = normalized is null ? null : _paths.ToReal(normalized);
        if (real is null)
        {
            return false;
        }
        virtualPath = normalized;
        realPath = real;
        return true;
    }

    /// <summary>
    /// Dereferences _login, so it is valid only after login.
    /// </summary>
    private bool ReadOnly => _login.Account.ReadOnly;

    /// <summary>
    /// Returns true after sending 550, so callers just return.
    /// </summary>
    private async Task<bool> RefuseIfReadOnlyAsync()
    {
        if (!ReadOnly)
        {
            return false;
        }
        await ReplyAsync(550, "Ce compte est en lecture seule.");
        return true;
    }

    /// <summary>
    /// The filter used to turn filesystem errors into 550 replies instead of ending the session.
    /// </summary>
    private static bool IsIo(Exception e)
        => e is IOException or UnauthorizedAccessException;

    /// ---------------------------------------------------------------------
    /// Filesystem commands
    /// ---------------------------------------------------------------------

    private async Task CwdAsync(string argument)
    {
        // Existence is checked on the real path, but _cwd stores the virtual one.
        if (Resolve(argument, out var virtualPath, out var realPath) && Directory.Exists(realPath))
        {
            _cwd = virtualPath;
            await ReplyAsync(250, "Dossier courant : " + virtualPath);
        }
        else
        {
            await ReplyAsync(550, "Dossier introuvable.");
        }
    }

    private async Task SizeAsync(string argument)
    {
        if (!Resolve(argument, out _, out var realPath) || !File.Exists(realPath))
        {
            await DenyAsync("Fichier introuvable.");
            return;
        }
        try
        {
            // 213 with the file's length in bytes.
            await ReplyAsync(213, new FileInfo(realPath).Length.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception e) when (IsIo(e))
        {
            await DenyAsync("Fichier inaccessible.");
        }
    }

    private async Task MdtmAsync(string argument)
    {
        if (!Resolve(argument, out _, out var realPath) || !File.Exists(realPath))
        {
            await DenyAsync("Fichier introuvable.");
            return;
        }
        try
        {
            // Formatted as 14 digits, from year to second, in UTC.
            await ReplyAsync(213, File.GetLastWriteTimeUtc(realPath)
                .ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
        }
        catch (Exception e) when (IsIo(e))
        {
            await DenyAsync("Fichier inaccessible.");
        }
    }

    /// LIST as used by WinSCP/FileZilla carries display options (often `-a`) — strip
    /// leading dash-words before treating the rest as a path.
    private static string StripOptions(string argument)
    {
        // Drops each leading word that starts with '-'. Example: "-a -l logs" becomes "logs", and
        // "-la" becomes "".
        while (argument.StartsWith('-'))
        {
            var space = argument.IndexOf(' ');
            argument = space < 0 ? "" : argument[(space + 1)..];
        }
        return argument;
    }

    private static List<FileSystemInfo> Enumerate(string directory)
    {
        var entries = new List<FileSystemInfo>();
        foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
        {
            // Reparse points and temp names are skipped, so listings leave them out.
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0
                || FtpPaths.IsTempName(entry.Name))
            {
                continue;
            }
            entries.Add(entry);
        }
        entries.Sort((a, b) =>
        {
            // Directories first: with a as a directory and b as a file, false.CompareTo(true) is
            // -1, so a sorts first; ties are broken by name, ignoring case.
            var dir = (b is DirectoryInfo).CompareTo(a is DirectoryInfo);
            return dir != 0 ? dir : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        });
        return entries;
    }

    private string UnixLine(FileSystemInfo entry)
    {
        var dir = entry is DirectoryInfo;
        // Permission bits reflect the account's access, not the file's attributes.
        var mode = dir ? (ReadOnly ? "dr-xr-xr-x" : "drwxr-xr-x") : (ReadOnly ? "-r--r--r--" : "-rw-r--r--");
        var size = dir ? 0 : ((FileInfo)entry).Length;
        var modified = entry.LastWriteTimeUtc;
        // Follows the ls convention: entries modified in the last 180 days show the time, older
        // ones show the year.
        var date = modified > DateTime.UtcNow.AddDays(-180)
            ? modified.ToString("MMM dd HH:mm", CultureInfo.InvariantCulture)
            : modified.ToString("MMM dd  yyyy", CultureInfo.InvariantCulture);
        // Owner and group are fixed as "ftp"; the size is right-aligned in 12 columns.
        return $"{mode} 1 ftp ftp {size,12} {date} {entry.Name}";
    }

    /// RFC 3659 facts, parsed independently of any server locale — unlike the classic
    /// LIST lines above.
    private string Facts(FileSystemInfo entry)
    {
        var dir = entry is DirectoryInfo;
        // RFC 3659 perm letters: a directory can be entered and listed, plus created in, mkdir,
        // deleted, renamed and purged when writable; a file can be read, plus appended, deleted,
        // renamed and written.
        var perm = dir ? (ReadOnly ? "el" : "elcmdfp") : (ReadOnly ? "r" : "radfw");
        var size = dir ? "" : $"size={((FileInfo)entry).Length};";
        return $"type={(dir ? "dir" : "file")};{size}modify={entry.LastWriteTimeUtc:yyyyMMddHHmmss};perm={perm};";
    }

    private async Task ListAsync(string command, string argument)
    {
        // MLSD takes its argument verbatim as a path; LIST and NLST strip dash options first.
        if (command != "MLSD")
        {
            argument = StripOptions(argument);
        }
        // An empty argument lists the current directory.
        if (!Resolve(argument.Length == 0 ? _cwd : argument, out var virtualPath, out var realPath))
        {
            await DenyAsync();
            return;
        }

        List<FileSystemInfo> entries;
        try
        {
            if (Directory.Exists(realPath))
            {
                entries = Enumerate(realPath);
            }
            else if (File.Exists(realPath) && command != "MLSD")
            {
                // LIST or NLST on a file lists that one file; MLSD needs a directory.
                entries = new List<FileSystemInfo> { new FileInfo(realPath) };
            }
            else
            {
                await DenyAsync(command == "MLSD" ? "Ce n'est pas un dossier." : "Introuvable.");
                return;
            }
        }
        catch (Exception e) when (IsIo(e))
        {
            await DenyAsync("Dossier inaccessible.");
            return;
        }

        // The whole listing is built before the data connection opens, so enumeration errors
        // become 550 rather than a failed transfer.
        var listing = new StringBuilder();
        foreach (var entry in entries)
        {
            listing.Append(command switch
            {
                "NLST" => entry.Name,
                "MLSD" => Facts(entry) + " " + entry.Name,
                _ => UnixLine(entry),
            });
            listing.Append("\r\n");
        }
        var bytes = Encoding.UTF8.GetBytes(listing.ToString());

        // RunTransferAsync has already replied when it returns false, so 226 is sent only on
        // success.
        if (await RunTransferAsync("Envoi de la liste.", async (stream, cts) =>
            await stream.WriteAsync(bytes, cts.Token)))
        {
            await ReplyAsync(226, "Liste envoyée.");
        }
    }

    private async Task MlstAsync(string argument)
    {
        if (!Resolve(argument.Length == 0 ? _cwd : argument, out var virtualPath, out var realPath))
        {
            await DenyAsync();
            return;
        }
        FileSystemInfo entry = Directory.Exists(realPath) ? new DirectoryInfo(realPath)
            : File.Exists(realPath) ? new FileInfo(realPath) : null;
        if (entry is null)
        {
            await DenyAsync("Introuvable.");
            return;
        }
        // MLST answers on the control channel; the facts line starts with a space as RFC 3659
        // requires.
        await WriteRawAsync($"250-Détails de {virtualPath}\r\n {Facts(entry)} {virtualPath}\r\n250 Fin\r\n");
    }

    /// ---------------------------------------------------------------------
    /// Passive data connections
    /// ---------------------------------------------------------------------

    private async Task PassiveAsync(bool extended, string argument)
    {
        // EPSV ALL is acknowledged without changing any state.
        if (extended && argument.Equals("ALL", StringComparison.OrdinalIgnoreCase))
        {
            await ReplyAsync(200, "EPSV ALL accepté.");
            return;
        }

        // PASV can only carry an IPv4 address: refuse rather than lie about one.
        IPAddress advertised = null;
        if (!extended)
        {
            // PASV can only advertise an IPv4 address, so a missing or IPv6 address gets 501.
            advertised = _server.PassiveAddress(_localIp);
            if (advertised is null || advertised.AddressFamily != AddressFamily.InterNetwork)
            {
                await ReplyAsync(501, "PASV indisponible sur cette connexion : utilise EPSV.");
                return;
            }
        }

        // The previous listener is released before a new one is opened, keeping at most one per
        // session.
        _passive?.Dispose();
        _passive = null;
        // Null means no passive port is free; the session continues after the 425.
        var listener = _server.OpenPassive();
        if (listener is null)
        {
            await ReplyAsync(425, "Aucun port de données libre pour le moment, réessaie.");
            return;
        }
        _passive = listener;

        if (extended)
        {
            // EPSV carries only the port; the client reuses the control connection's address.
            await ReplyAsync(229, $"Mode passif étendu (|||{listener.Port}|)");
        }
        else
        {
            var bytes = advertised.GetAddressBytes();
            // The port is split into high and low bytes. Example: 50001 gives 195 and 81, because
            // 195 × 256 + 81 = 50001.
            await ReplyAsync(227, $"Mode passif ({bytes[0]},{bytes[1]},{bytes[2]},{bytes[3]}" +
                $",{listener.Port / 256},{listener.Port % 256})");
        }
    }

    /// <summary>The single data connection a transfer is allowed, or null (with the reply
    /// already sent).</summary>
    private async Task<DataChannel> OpenDataAsync(string opening)
    {
        // Transfers require PROT P; the check comes before the listener is taken, so it stays
        // available after this refusal.
        if (!_dataProtected)
        {
            await ReplyAsync(522, "Les transferts doivent être chiffrés : envoie PBSZ 0 puis PROT P.");
            return null;
        }
        // Taking the listener here means it serves one transfer attempt, whatever the outcome.
        var passive = _passive;
        _passive = null;
        if (passive is null)
        {
            await ReplyAsync(425, "Utilise PASV ou EPSV avant ce transfert.");
            return null;
        }

        // The listener is disposed when this method returns; an accepted data connection outlives
        // it.
        using (passive)
        {
            // 150 is sent before accepting, since the client connects only after seeing it.
            await ReplyAsync(150, opening);

            TcpClient data = null;
            try
            {
                using (var accept = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token))
                {
                    accept.CancelAfter(DataAccept);
                    // Waits at most DataAccept, or less if the session is aborted.
                    data = await passive.Listener.AcceptTcpClientAsync(accept.Token);
                }

                // PASV is not a secret channel: only the control connection's own
                // address may use the data port it was opened on.
                if (!Normalize(((IPEndPoint)data.Client.RemoteEndPoint).Address).Equals(_remoteIp))
                {
                    data.Dispose();
                    await ReplyAsync(425, "Connexion de données refusée (adresse différente" +
                        " de la connexion de contrôle).");
                    return null;
                }

                data.NoDelay = true;
                // The data connection gets its own server-side TLS handshake with fresh options
                // from the server.
                var ssl = new SslStream(data.GetStream(), leaveInnerStreamOpen: false);
                using var handshake = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token);
                handshake.CancelAfter(TlsHandshake);
                await ssl.AuthenticateAsServerAsync(_server.NewTlsOptions(), handshake.Token);
                return new DataChannel(data, ssl);
            }
            catch (Exception e) when (e is OperationCanceledException or IOException
                or SocketException or AuthenticationException or ObjectDisposedException)
            {
                data?.Dispose();
                // If the whole session was cancelled, the exception is rethrown so RunAsync ends;
                // otherwise the client gets 425 and the session continues.
                if (_abort.IsCancellationRequested)
                {
                    throw;
                }
                await ReplyAsync(425, "Impossible d'ouvrir la connexion de données.");
                return null;
            }
        }
    }

    /// The data connection of one transfer: its TLS stream and the socket under it,
    /// closed together.
    private sealed class DataChannel : IDisposable
    {
        private readonly TcpClient _connection;
        private readonly SslStream _ssl;

        public DataChannel(TcpClient client, SslStream stream)
        {
            _connection = client;
            _ssl = stream;
        }

        /// <summary>
        /// Callers only ever see the TLS stream.
        /// </summary>
        public Stream Stream => _ssl;

        /// <summary>
        /// Sends the TLS close_notify, then half-closes the socket so the client sees the end of
        /// the data.
        /// </summary>
        public async Task FinishAsync()
        {
            try
            {
                await _ssl.ShutdownAsync();
                _connection.Client.Shutdown(SocketShutdown.Send);
            }
            catch (Exception e) when (e is IOException or SocketException
                or InvalidOperationException)
            {
                // The peer may already have gone: the transfer bytes were all it needed.
            }
        }

        /// <summary>
        /// The SslStream is disposed before the socket under it.
        /// </summary>
        public void Dispose()
        {
            _ssl.Dispose();
            _connection.Dispose();
        }
    }

    /// Runs one transfer inside its data connection, always closing it and reporting
    /// a failure the client can see (426) instead of a bare 226.
    private async Task<bool> RunTransferAsync(string opening,
        Func<Stream, CancellationTokenSource, Task> body)
    {
        // Null means OpenDataAsync has already sent its reply.
        using var data = await OpenDataAsync(opening);
        if (data is null)
        {
            return false;
        }
        // Two clocks: _abort has none, so a data connection the peer stopped draining
        // (or never read at all) would block this task forever — and with it the whole
        // control session. Re-armed after every chunk by the copy loop.
        using var inactivity = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token);
        try
        {
            // Initial arming; copy bodies re-arm it after each step.
            inactivity.CancelAfter(DataInactivity);
            await body(data.Stream, inactivity);
            // FinishAsync runs only after the body succeeds; the using then closes the connection
            // on every path.
            await data.FinishAsync();
            return true;
        }
        catch (FtpReplyException e)
        {
            // Lets a body end the transfer with its own code and message.
            await ReplyAsync(e.Code, e.Message);
        }
        catch (OperationCanceledException) when (!_abort.IsCancellationRequested)
        {
            // The filter separates an inactivity timeout from a session abort, which propagates to
            // RunAsync.
            await ReplyAsync(426, "Transfert abandonné : plus aucune activité.");
        }
        catch (Exception e) when (e is IOException or SocketException
            or AuthenticationException or ObjectDisposedException or UnauthorizedAccessException)
        {
            await ReplyAsync(426, "Transfert interrompu.");
        }
        // False after the failure reply, so the caller does not add a 226.
        return false;
    }

    private static async Task CopyAsync(Stream source, Stream destination,
        CancellationTokenSource inactivity, long limit = long.MaxValue)
    {
        // A rented buffer can be larger than requested, so reads use buffer.Length, capped by
        // limit.
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            // Example: with limit 100000 and a 65536-byte buffer, the first read asks for 65536
            // and the next for 34464.
            while (limit > 0)
            {
                // Re-armed before the read and again before the write, so each step gets the full
                // DataInactivity.
                inactivity.CancelAfter(DataInactivity);
                var read = await source.ReadAsync(buffer.AsMemory(
                    0, (int)Math.Min(buffer.Length, limit)), inactivity.Token);
                // Zero bytes means the source has ended.
                if (read == 0)
                {
                    break;
                }
                inactivity.CancelAfter(DataInactivity);
                await destination.WriteAsync(buffer.AsMemory(0, read), inactivity.Token);
                limit -= read;
            }
        }
        finally
        {
            // The buffer goes back to the pool even when the copy throws.
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// ---------------------------------------------------------------------
    /// Transfers and file manipulation
    /// ---------------------------------------------------------------------

    private async Task RetrieveAsync(string argument, long offset)
    {
        // Temp names cannot be downloaded, just as they are left out of listings.
        if (!Resolve(argument, out _, out var realPath) || !File.Exists(realPath)
            || FtpPaths.IsTempName(Path.GetFileName(realPath)))
        {
            await DenyAsync("Fichier introuvable.");
            return;
        }

        FileStream file;
        try
        {
            // Share Write/Delete: the game server rewrites its files while downloads run.
            file = new FileStream(realPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite
                | FileShare.Delete, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        }
        catch (Exception e) when (IsIo(e))
        {
            await DenyAsync("Fichier inaccessible.");
            return;
        }

        await using (file)
        {
            // An offset equal to the length is accepted and sends zero bytes; a larger one gets
            // 554.
            if (offset > file.Length)
            {
                await ReplyAsync(554, "Position de reprise invalide.");
                return;
            }
            // Position is set before the transfer, so the copy starts at the REST offset.
            file.Position = offset;
            if (await RunTransferAsync("Envoi de " + Path.GetFileName(realPath) + ".",
                (stream, cts) => CopyAsync(file, stream, cts)))
            {
                await ReplyAsync(226, "Transfert terminé.");
            }
        }
    }

    private async Task MakeDirectoryAsync(string argument)
    {
        if (await RefuseIfReadOnlyAsync())
        {
            return;
        }
        // The root cannot be created, and temp names are refused.
        if (!Resolve(argument, out var virtualPath, out var realPath) || virtualPath == "/"
            || FtpPaths.IsTempName(Path.GetFileName(realPath)))
        {
            await DenyAsync();
            return;
        }
        if (Directory.Exists(realPath) || File.Exists(realPath))
        {
            await DenyAsync("Ce nom existe déjà.");
            return;
        }
        // The parent must already exist, so only one level is created per MKD even though
        // CreateDirectory would create missing parents.
        if (!Directory.Exists(Path.GetDirectoryName(realPath)))
        {
            await DenyAsync("Le dossier parent n'existe pas.");
            return;
        }
        try
        {
            Directory.CreateDirectory(realPath);
            await ReplyAsync(257, "\"" + virtualPath.Replace("\"", "\"\"") + "\" créé.");
        }
        catch (Exception e) when (IsIo(e))
        {
            await DenyAsync("Impossible de créer ce dossier.");
        }
    }

    private async Task RemoveDirectoryAsync(string argument)
    {
        if (await RefuseIfReadOnlyAsync())
        {
            return;
        }
        if (!Resolve(argument, out var virtualPath, out var realPath)
            || virtualPath == "/" || !Directory.Exists(realPath))
        {
            await DenyAsync("Dossier introuvable.");
            return;
        }
        try
        {
            // Non-recursive, so a non-empty directory throws IOException and gets 550.
            Directory.Delete(realPath, recursive: false);
            await ReplyAsync(250, "Dossier supprimé.");
        }
        catch (Exception e) when (IsIo(e))
        {
            await DenyAsync("Impossible de supprimer ce dossier (il n'est pas vide ?).");
        }
    }

    private async Task DeleteAsync(string argument)
    {
        if (await RefuseIfReadOnlyAsync())
        {
            return;
        }
        if (!Resolve(argument, out _, out var realPath) || !File.Exists(realPath))
        {
            await DenyAsync("Fichier introuvable.");
            return;
        }
        try
        {
            File.Delete(realPath);
            await ReplyAsync(250, "Fichier supprimé.");
        }
        catch (Exception e) when (IsIo(e))
        {
            await DenyAsync("Impossible de supprimer ce fichier (utilisé par le serveur de jeu ?).");
        }
    }

    private async Task RenameFromAsync(string argument)
    {
        if (await RefuseIfReadOnlyAsync())
        {
            return;
        }
        if (!Resolve(argument, out var virtualPath, out var realPath) || virtualPath == "/"
            || (!File.Exists(realPath) && !Directory.Exists(realPath)))
        {
            await DenyAsync("Introuvable.");
            return;
        }
        // Stores the virtual path; RNTO resolves it again against the filesystem.
        _renameFrom = virtualPath;
        await ReplyAsync(350, "Indique le nouveau nom (RNTO).");
    }

    private async Task RenameToAsync(string argument, string from)
    {
        if (await RefuseIfReadOnlyAsync())
        {
            return;
        }
        if (from is null)
        {
            await ReplyAsync(503, "Envoie RNFR d'abord.");
            return;
        }
        // The source is resolved again, and the root is refused as a destination.
        if (!Resolve(from, out _, out var fromReal)
            || !Resolve(argument, out var toVirtual, out var toReal) || toVirtual == "/")
        {
            await DenyAsync();
            return;
        }
        var isFile = File.Exists(fromReal);
        var newName = Path.GetFileName(toReal);
        // && binds tighter than ||, so a file with a forbidden name is refused, and any file or
        // directory whose new name is a temp name is refused.
        if (isFile && FtpPaths.IsForbiddenFile(newName) || FtpPaths.IsTempName(newName))
        {
            await ReplyAsync(553, "Nom refusé : les programmes et scripts (.exe, .dll, .bat," +
                " .ps1…) ne sont pas autorisés.");
            return;
        }
        // Renaming does not overwrite: an existing file or directory at the destination gets 550.
        if (File.Exists(toReal) || Directory.Exists(toReal))
        {
            await DenyAsync("La destination existe déjà.");
            return;
        }
        // The destination's parent must already exist; no directories are created by RNTO.
        if (!Directory.Exists(Path.GetDirectoryName(toReal)))
        {
            await DenyAsync("Le dossier de destination n'existe pas.");
            return;
        }
        try
        {
            if (isFile)
            {
                File.Move(fromReal, toReal);
            }
            else
            {
                Directory.Move(fromReal, toReal);
            }
            await ReplyAsync(250, "Renommé.");
        }
        catch (Exception e) when (IsIo(e))
        {
            await DenyAsync("Impossible de renommer (utilisé par le serveur de jeu ?).");
        }
    }
}
