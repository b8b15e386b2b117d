/*
 * Speaks BattlEye RCON over UDP to a server on the loopback interface. ConnectAsync creates the
 * client and logs in; it disposes the socket and returns null when the login is rejected, times
 * out or fails. After login, SendAsync and the helpers built on it issue commands. Build frames
 * each outgoing packet, and ReceiveAsync checks each incoming one against the "BE" prefix and a
 * CRC-32 that uses a table built once when the type loads. While waiting for a reply, SendAsync
 * tags its command with a one-byte sequence number and acknowledges any server message packets it
 * receives.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BRANEREL.GamePanel.Instances;

/// <summary>
/// Client du protocole RCON BattlEye, au-dessus d'UDP.
/// Format d'un paquet : "BE" + CRC32 + 0xFF + type(1) + payload.
/// </summary>
public sealed class BattlEyeClient : IDisposable
{
    /// <summary>
    /// The type byte follows the 0xFF marker and selects login, command or server-message handling.
    /// </summary>
    private const byte TypeLogin = 0x00;
    private const byte TypeCommand = 0x01;
    private const byte TypeMessage = 0x02;

    /// <summary>
    /// Lookup table for the reflected CRC-32 polynomial 0xEDB88320, shared by all instances.
    /// </summary>
    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>
    /// Byte arithmetic wraps, so after sequence 255 the next command uses 0.
    /// </summary>
    private byte _sequence;
    private readonly UdpClient _udp = new();

    private BattlEyeClient(int port)
    {
        _udp.Connect(IPAddress.Loopback, port);
    }

    public static async Task<BattlEyeClient?> ConnectAsync(int port, string password, TimeSpan timeout)
    {
        var client = new BattlEyeClient(port);
        try
        {
            if (await client.LoginAsync(password, timeout))
            {
                return client;
            }
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException)
        {
        }

        client.Dispose();
        return null;
    }

    /// <summary>
    /// Envoie une commande et assemble les réponses (multi-paquets).
    /// </summary>
    public async Task<string> SendAsync(string command, TimeSpan timeout)
    {
        var sequence = _sequence++;

        // A command payload is type 0x01, then the sequence byte, then the UTF-8 command text.
        var payload = new List<byte> { TypeCommand, sequence };
        payload.AddRange(Encoding.UTF8.GetBytes(command));
        await _udp.SendAsync(Build(payload.ToArray()));

        // Keyed by fragment index, so fragments that arrive out of order are joined in index
        // order, and a repeated index overwrites the earlier fragment instead of counting twice.
        var parts = new SortedDictionary<int, byte[]>();
        var total = 1;
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            while (true)
            {
                var response = await ReceiveAsync(cts.Token);
                if (response is null || response.Length < 2)
                {
                    continue;
                }

                if (response[0] == TypeMessage)
                {
                    // ACK d'un paquet de message serveur
                    await _udp.SendAsync(Build([TypeMessage, response[1]]));
                    continue;
                }

                // Replies carrying another sequence number, such as a late answer to an earlier
                // command, are dropped.
                if (response[0] != TypeCommand || response[1] != sequence)
                {
                    continue;
                }

                // A 0x00 in the third byte marks a fragmented reply. Example: with total 3, the
                // loop ends once indexes 0, 1 and 2 are all stored.
                if (response.Length > 4 && response[2] == 0x00)
                {
                    // multi-paquet : [3] total, [4] index, payload
                    total = response[3];
                    parts[response[4]] = response[5..];
                    if (parts.Count < total)
                    {
                        continue;
                    }

                    break;
                }
                else
                {
                    // A single-packet reply is everything after the type and sequence bytes.
                    return Encoding.UTF8.GetString(response, 2, response.Length - 2);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // délai écoulé, on retourne ce qui a été reçu
        }

        // On timeout, returns whatever parts arrived, or an empty string. The parts are joined
        // before decoding, so a character split between two packets stays whole.
        return Encoding.UTF8.GetString(parts.Values.SelectMany(p => p).ToArray());
    }

    /// <summary>Message global à tous les joueurs.</summary>
    public Task<string> SayAllAsync(string message) =>
        SendAsync($"say -1 {message}", TimeSpan.FromSeconds(1.5));

    /// <summary>
    /// Demande un arrêt propre à Arma (commande BattlEye
    /// officielle « #shutdown »).
    /// </summary>
    public Task<string> ShutdownAsync() =>
        SendAsync("#shutdown", TimeSpan.FromSeconds(1.5));

    /// <summary>
    /// Noms de joueurs connectés (commande « players », BattlEye).
    /// Les lignes réponse ont la forme « N  ip:port  ping  GUID (Nom) ».
    /// </summary>
    public async Task<IReadOnlyList<string>> PlayerNamesAsync()
    {
        // Lines are trimmed, filtered on their status markers, and cut after the first ')' so that
        // only the trailing name text remains.
        var response = await SendAsync("players", TimeSpan.FromSeconds(3));
        return response.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && char.IsDigit(l[0]) && l.Contains("(OK)") || l.Contains("(?)"))
            .Select(l => l[(l.IndexOfAny([')']) + 1)..].Trim())
            .Where(n => n.Length > 0)
            .ToList();
    }

    public void Dispose() => _udp.Dispose();

    /// <summary>
    /// The login payload has no sequence byte. A reply of type 0x00 with 0x01 in its second byte
    /// means success; any other value there means the password was refused.
    /// </summary>
    private async Task<bool> LoginAsync(string password, TimeSpan timeout)
    {
        var payload = new List<byte> { TypeLogin };
        payload.AddRange(Encoding.UTF8.GetBytes(password));
        await _udp.SendAsync(Build(payload.ToArray()));

        using var cts = new CancellationTokenSource(timeout);
        try
        {
            while (true)
            {
                var response = await ReceiveAsync(cts.Token);
                // Packets that arrive before the login answer are ignored until the token expires.
                if (response is { Length: >= 2 } && response[0] == TypeLogin)
                {
                    return response[1] == 0x01;
                }
            }
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    private async Task<byte[]?> ReceiveAsync(CancellationToken ct)
    {
        var result = await _udp.ReceiveAsync(ct);
        var buffer = result.Buffer;
        // The minimum length is 8 bytes: "BE", four CRC bytes, the 0xFF marker and a type byte.
        if (buffer.Length < 8 || buffer[0] != 0x42 || buffer[1] != 0x45 || buffer[6] != 0xFF)
        {
            return null;
        }

        // The checksum covers everything from the 0xFF marker onward, the same span that Build
        // checksums.
        var crcSpan = buffer.AsSpan(6);
        if (BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(2)) != Crc32(crcSpan))
        {
            return null;
        }

        // Callers receive the type byte first, then the payload, with the framing stripped.
        return crcSpan[1..].ToArray();
    }

    /// <summary>
    /// Example: a 9-byte login payload becomes a 10-byte body and a 16-byte packet.
    /// </summary>
    private static byte[] Build(byte[] payload)
    {
        var body = new byte[payload.Length + 1];
        body[0] = 0xFF;
        payload.CopyTo(body, 1);

        var packet = new byte[body.Length + 6];
        packet[0] = 0x42; // B
        packet[1] = 0x45; // E
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(2), Crc32(body));
        body.CopyTo(packet, 6);
        return packet;
    }

    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        // Standard CRC-32: start with all bits set, fold in one byte per table lookup, and invert
        // the result at the end.
        var crc = 0xFFFFFFFF;
        foreach (var b in data)
        {
            crc = CrcTable[((int)crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        return ~crc;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var value = i;
            for (var j = 0; j < 8; j++)
            {
                value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
            }

            table[i] = value;
        }

        return table;
    }
}
