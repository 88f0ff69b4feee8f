// Part of the stand-in for the app's backend (which can't be had here).

using System.Security.Cryptography;

namespace Synotec.Stubs.Server;

/// <summary>
/// Time-based one-time codes (RFC 6238: HMAC-SHA1, 30-second steps, 6 digits) from a base32
/// secret, as authenticator apps make them. A code of the step before or after is accepted too.
/// </summary>
public static class Totp
{
    private const int StepSeconds = 30;
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string NewSecret()
    {
        var bytes = RandomNumberGenerator.GetBytes(20);
        var text = new System.Text.StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in bytes)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                text.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        if (bits > 0)
        {
            text.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
        }
        return text.ToString();
    }

    public static string Code(string base32Secret, DateTime utc)
    {
        var counter = (long)Math.Floor((utc - DateTime.UnixEpoch).TotalSeconds / StepSeconds);
        return Code(DecodeBase32(base32Secret), counter);
    }

    public static bool Verify(string base32Secret, string code, DateTime utc)
    {
        if (string.IsNullOrWhiteSpace(base32Secret) || string.IsNullOrWhiteSpace(code))
        {
            return false;
        }
        var key = DecodeBase32(base32Secret);
        var counter = (long)Math.Floor((utc - DateTime.UnixEpoch).TotalSeconds / StepSeconds);
        var given = code.Replace(" ", string.Empty).Trim();
        for (var drift = -1; drift <= 1; drift++)
        {
            if (Code(key, counter + drift) == given)
            {
                return true;
            }
        }
        return false;
    }

    private static string Code(byte[] key, long counter)
    {
        var message = BitConverter.GetBytes(counter);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(message);
        }
        var hash = HMACSHA1.HashData(key, message);
        var offset = hash[^1] & 0x0F;
        var binary = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (binary % 1_000_000).ToString("D6");
    }

    private static byte[] DecodeBase32(string secret)
    {
        var clean = secret.Trim().TrimEnd('=').Replace(" ", string.Empty).ToUpperInvariant();
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in clean)
        {
            var value = Base32Alphabet.IndexOf(c);
            if (value < 0)
            {
                throw new FormatException("The TOTP secret is not base32.");
            }
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bytes.Add((byte)((buffer >> (bits - 8)) & 0xFF));
                bits -= 8;
            }
        }
        return bytes.ToArray();
    }
}
