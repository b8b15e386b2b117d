using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Valve's Source RCon (the one Palworld speaks): TCP, a little-endian-framed packet layer —
/// size, id, type, body, two null bytes — authenticating with a type-3 packet then sending
/// type-2 commands. The reply to a command comes back on the same socket; only its first
/// packet is read.
/// </summary>
public static class SourceRcon
{
    /// <summary>Opens the console, sends the password, runs the command, returns the reply text;
    /// null on any failure — timeout, refused connection, bad password, malformed packet. Every
    /// caller has a degraded mode (skip the announcement, count no player).</summary>
    public static async Task<string?> RunAsync(int port, string password, string command, TimeSpan timeout)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            using var client = new TcpClient();
            await client.ConnectAsync("127.0.0.1", port, cts.Token);     // the console is local-only
            var stream = client.GetStream();
            const int authId = 1;
            await SendAsync(stream, authId, 3, password, cts.Token);
            // Valve's convention: some servers answer the auth packet with an empty reply first.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                // At most two packets are read. If neither is type 2 and neither carries id -1,
                // the command is still sent.
                var (id, type, _) = await ReadAsync(stream, cts.Token);
                if (id == -1) return null;                    // -1: the password is wrong
                if (type == 2) break;                         // the auth response
            }
            const int commandId = 2;
            await SendAsync(stream, commandId, 2, command, cts.Token);
            var (_, _, body) = await ReadAsync(stream, cts.Token);
            return body;
        }
        // Any failure is a reason to skip this announcement, count no player — not to interrupt the panel.
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or InvalidDataException) { return null; }
    }

    private static async Task SendAsync(NetworkStream stream, int id, int type, string body, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        var packet = new byte[12 + bytes.Length + 2];
        // Size counts id, type, body and the two trailing nulls, but not itself. For body "Save"
        // (4 bytes) the packet is 18 bytes and the size is 14. The two nulls are the zeroes the
        // new array already holds after the body.
        BitConverter.GetBytes(packet.Length - 4).CopyTo(packet, 0);     // size doesn't count itself
        BitConverter.GetBytes(id).CopyTo(packet, 4);
        BitConverter.GetBytes(type).CopyTo(packet, 8);
        bytes.CopyTo(packet, 12);
        await stream.WriteAsync(packet, ct);
    }

    private static async Task<(int Id, int Type, string Body)> ReadAsync(NetworkStream stream, CancellationToken ct)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct);
        var size = BitConverter.ToInt32(header);
        // 10 is the smallest legal size: id, type and the two nulls around an empty body. The
        // upper bound keeps a corrupt header from allocating an arbitrary buffer.
        if (size is < 10 or > 1_000_000) throw new InvalidDataException("paquet RCON invalide");
        var data = new byte[size];
        await stream.ReadExactlyAsync(data, ct);
        // This skips id and type and drops the two trailing nulls, so a size-10 packet yields "".
        return (BitConverter.ToInt32(data, 0), BitConverter.ToInt32(data, 4), Encoding.UTF8.GetString(data[8..^2]));
    }
}

/// <summary>
/// WebRcon — Rust's RCon: one WebSocket connection per command, at
/// "ws://127.0.0.1:port/password", then a single JSON text frame per command
/// ({Identifier,Message,Name}, matched against the reply's Identifier); replies arrive as
/// {Message,Identifier,Type,Stacktrace}. The socket is local-only and the password rides in
/// the URL.
/// </summary>
public static class WebRcon
{
    /// <summary>Connects, sends one command, returns the reply text (empty when the reply has no
    /// body); null on any failure — timeout, refused connection, bad password (which shows as a
    /// close before any reply). "quit" ends the process, so the closing exchange itself counts
    /// as an answer.</summary>
    public static async Task<string?> RunAsync(int port, string password, string command, TimeSpan timeout)
    {
        var sent = false;
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            using var socket = new ClientWebSocket();
            // The password travels as a URL path segment, so it has to be escaped.
            await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/{Uri.EscapeDataString(password)}"), cts.Token);
            // 4242 must stay equal to the Identifier checked on each reply below.
            var request = JsonSerializer.Serialize(new { Identifier = 4242, Message = command, Name = "BRANEREL" });
            await socket.SendAsync(Encoding.UTF8.GetBytes(request), WebSocketMessageType.Text, true, cts.Token);
            // This is set only once the frame is written, so a "quit" that fails to connect or
            // send still returns null and the stop counts as failed.
            sent = true;
            var buffer = new byte[65536];
            // Frames whose Identifier is not 4242 are skipped, including messages the server sends
            // on its own. The loop ends on a match, a close or the timeout.
            while (true)
            {
                var text = new StringBuilder();
                WebSocketReceiveResult frame;
                do
                {
                    frame = await socket.ReceiveAsync(buffer, cts.Token);
                    // A close frame yields "" rather than null, and the "quit" exchange relies on
                    // this to count as answered.
                    if (frame.MessageType == WebSocketMessageType.Close) return "";
                    text.Append(Encoding.UTF8.GetString(buffer, 0, frame.Count));
                } while (!frame.EndOfMessage);
                using var reply = JsonDocument.Parse(text.ToString());
                if (reply.RootElement.TryGetProperty("Identifier", out var id)
                    && id.GetInt32() == 4242)
                    return reply.RootElement.TryGetProperty("Message", out var message) ? message.GetString() ?? "" : "";
            }
        }
        // Any failure is a reason to skip this announcement — not to interrupt the panel. A
        // failure AFTER the send, on "quit", still ends the process the panel asked to stop.
        catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException or JsonException or InvalidOperationException)
        {
            return sent && command == "quit" ? "" : null;
        }
    }
}

/// <summary>
/// A telnet console: plain TCP, a banner asking for the password, one line to send it, then one
/// line per command. Replies are free text: unlike Source RCon there is no framing to parse,
/// only "what has come in since the command".
/// </summary>
public static class TelnetConsole
{
    /// <summary>One command: connect, authenticate, send, wait for what comes back, return that
    /// tail; null on any failure — timeout, refused connection, wrong password. An empty
    /// password skips the authentication. Every caller has a degraded mode (skip the
    /// announcement, count no player), never an exception to propagate.</summary>
    public static async Task<string?> RunAsync(int port, string password, string command, TimeSpan timeout)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            using var client = new TcpClient();
            await client.ConnectAsync("127.0.0.1", port, cts.Token);     // the console is local-only
            var stream = client.GetStream();
            var received = new StringBuilder();

            if (password.Length > 0)
            {
                if (!await ReadUntilAsync("password", stream, received, cts.Token)) return null;
                await WriteLineAsync(password, stream, cts.Token);
                // Without this text the read waits until the timeout, and that ends as null.
                if (!await ReadUntilAsync("Logon successful", stream, received, cts.Token)) return null;
            }
            else
                await Task.Delay(300, cts.Token);   // let the banner land, whatever it ends with

            // Banner and logon text are dropped, so only what follows the command is returned.
            received.Clear();
            await WriteLineAsync(command, stream, cts.Token);
            await Task.Delay(700, cts.Token);       // the reply can come in more than one segment
            var tail = new byte[8192];
            // Only what is already buffered after the 700 ms wait is read. Anything arriving later
            // is not part of the reply.
            while (stream.DataAvailable)
                received.Append(Encoding.UTF8.GetString(tail, 0, await stream.ReadAsync(tail, cts.Token)));
            return received.ToString();
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException) { return null; }
    }

    private static async Task<bool> ReadUntilAsync(string text, NetworkStream stream, StringBuilder received, CancellationToken ct)
    {
        var buffer = new byte[4096];
        // The whole text received so far is searched each time, case-insensitively, so a match
        // split across two reads is still found.
        while (!received.ToString().Contains(text, StringComparison.OrdinalIgnoreCase))
        {
            int read = await stream.ReadAsync(buffer, ct);
            if (read == 0) return false;     // the server hung up instead of answering
            received.Append(Encoding.UTF8.GetString(buffer, 0, read));
        }
        return true;
    }

    private static async Task WriteLineAsync(string line, NetworkStream stream, CancellationToken ct) =>
        await stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\r\n"), ct);
}
