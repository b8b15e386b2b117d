/*
 * Queries a game server on the local machine with the Steam A2S_INFO request over UDP and turns
 * the reply into a ServerInfo. QueryAsync sends the request and, if the server answers with a
 * challenge, sends it again with the 4 challenge bytes appended. It then hands the final packet to
 * Parse, which walks the null-terminated strings and fixed-size fields with ReadString. Timeouts,
 * socket errors and malformed packets give null rather than an exception.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BRANEREL.GamePanel.Instances;

/// <summary>
/// Protocole serveur Steam A2S (UDP). Gère la réponse
/// Source (0x49).
/// </summary>
public sealed record ServerInfo(string Name, string Map, int Players, int MaxPlayers, string Version);

public static class A2sQuery
{
    /// <summary>
    /// Four-byte prefix that starts the request and that Parse requires at the start of each reply.
    /// </summary>
    private static readonly byte[] Header = [0xFF, 0xFF, 0xFF, 0xFF];
    /// <summary>
    /// The request is 25 bytes: the 4-byte header, the 0x54 type byte and the 20-byte
    /// NUL-terminated query string.
    /// </summary>
    private static readonly byte[] InfoRequest =
        [.. Header, (byte)0x54, .. "Source Engine Query\0"u8];

    public static async Task<ServerInfo?> QueryAsync(int port, TimeSpan timeout)
    {
        // One token bounds the whole exchange, so the timeout covers the challenge round trip too.
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            using var udp = new UdpClient();
            udp.Connect(IPAddress.Loopback, port);
            await udp.SendAsync(InfoRequest, cts.Token);
            var result = await udp.ReceiveAsync(cts.Token);
            var packet = result.Buffer;

            // (0x41) = challenge à renvoyer
            if (packet.Length >= 9 && packet[4] == 0x41)
            {
                // Example: the 25-byte request plus the 4 challenge bytes copied from packet[5..8]
                // gives a 29-byte retry.
                var request = new byte[InfoRequest.Length + 4];
                InfoRequest.CopyTo(request, 0);
                Array.Copy(packet, 5, request, InfoRequest.Length, 4);
                await udp.SendAsync(request, cts.Token);
                packet = (await udp.ReceiveAsync(cts.Token)).Buffer;
            }

            return Parse(packet);
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or IOException)
        {
            return null;
        }
    }

    public static ServerInfo? Parse(byte[] packet)
    {
        if (packet.Length < 6 || !packet.AsSpan(0, 4).SequenceEqual(Header) || packet[4] != 0x49)
        {
            return null;
        }

        // Byte 5, the protocol version, is skipped, so reading starts at offset 6.
        var position = 6;
        try
        {
            var name = ReadString(packet, ref position);
            var map = ReadString(packet, ref position);
            ReadString(packet, ref position); // dossier
            ReadString(packet, ref position); // jeu
            position += 2; // appid
            // Player counts are single bytes, so they range from 0 to 255.
            var players = packet[position++];
            var maxPlayers = packet[position++];
            position += 5; // bots, type, env, password, vac
            var version = ReadString(packet, ref position);
            return new ServerInfo(name, map, players, maxPlayers, version);
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException)
        {
            return null;
        }
    }

    private static string ReadString(byte[] data, ref int position)
    {
        // Finds the NUL that ends the string starting at position, then moves position past it so
        // the next read begins on the following field.
        var end = Array.IndexOf(data, (byte)0, position);
        if (end < 0)
        {
            throw new ArgumentException("Chaîne non terminée.");
        }

        var text = Encoding.UTF8.GetString(data, position, end - position);
        position = end + 1;
        return text;
    }
}
