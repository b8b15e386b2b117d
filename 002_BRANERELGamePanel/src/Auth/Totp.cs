using System;
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BRANEREL.GamePanel.Auth;

/// <summary>
/// RFC 6238 TOTP (HMAC-SHA1, 6 digits, 30 s) for two-step logins.
/// Compatible with common authenticator apps through a base32 shared secret.
/// </summary>
public static class Totp
{
    public const int Digits = 6;
    public const int PeriodSeconds = 30;

    /// <summary>20 random bytes: the conventional TOTP / RFC 4226 HOTP shared-secret length.</summary>
    public static byte[] NewSecret() => RandomNumberGenerator.GetBytes(20);

    /// <summary>
    /// Returns the matching time-step when the code is valid in the step window around <paramref name="now"/>
    /// (current, plus/minus 1 for clock drift), or null. The caller remembers the step to prevent code reuse.
    /// </summary>
    public static long? Match(byte[] secret, string code, DateTimeOffset now)
    {
        // This rejects wrong lengths and non-ASCII digits before any HMAC work.
        if (code.Length != Digits || !code.All(char.IsAsciiDigit)) return null;
        // For example, Unix time 1,000,000,015 / 30 gives step 33,333,333.
        var current = now.ToUnixTimeSeconds() / PeriodSeconds;
        var input = Encoding.ASCII.GetBytes(code);
        // Steps current-1 to current+1 accept a code for up to about 90 seconds.
        for (var step = current - 1; step <= current + 1; step++)
        {
            if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Compute(secret, step)), input)) return step;
        }
        return null;
    }

    public static string Compute(byte[] secret, long step)
    {
        Span<byte> counter = stackalloc byte[8];
        // The counter is the 8-byte big-endian step, as HOTP requires.
        BinaryPrimitives.WriteInt64BigEndian(counter, step);
        Span<byte> hash = stackalloc byte[20];
        HMACSHA1.HashData(secret, counter, hash);
        // Dynamic truncation (RFC 4226): 4 bytes at the offset given by the low nibble of the last byte.
        int offset = hash[^1] & 0x0F;
        // The offset is at most 15, so the 4 bytes end within the 20-byte hash. Masking the top
        // bit keeps the value non-negative.
        int binary = BinaryPrimitives.ReadInt32BigEndian(hash.Slice(offset, 4)) & 0x7FFFFFFF;
        // The modulus and D6 must follow Digits. D6 keeps leading zeros, so 42 becomes "000042".
        return (binary % 1_000_000).ToString("D6");
    }

    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>RFC 4648 base32, unpadded: the encoding authenticator apps expect for the shared secret.</summary>
    public static string ToBase32(ReadOnlySpan<byte> data)
    {
        // The capacity is the bit count divided by 5, rounded up. For example, 20 bytes give 160
        // bits, which is 32 characters.
        var sb = new StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
            // Keeping only the bits not yet emitted stops the int from overflowing on long input.
            buffer &= (1 << bits) - 1;
        }
        // A final partial group is padded with zero bits on the right. No '=' padding is added.
        if (bits > 0) sb.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }
}
