using System.Text;

namespace SolviLia.Helpers;

/// <summary>Hex string / byte array / ASCII conversions for the UART ViewModel.</summary>
public static class UartByteFormat
{
    /// <summary>Converts bytes to a space-separated uppercase hex string.</summary>
    public static string BytesToHex(byte[] bytes)
        => string.Join(" ", bytes.Select(b => $"{b:X2}"));

    /// <summary>Parses a space-separated hex string into bytes. Returns empty on failure.</summary>
    public static byte[] HexToBytes(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return [];
        // Only spaces separate tokens, and repeated spaces are ignored; tabs, commas or a "0x"
        // prefix make the token fail to parse.
        string[] parts = hex.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var list = new List<byte>(parts.Length);
        foreach (string p in parts)
        {
            // One bad or out-of-range token, such as "1FF", rejects the whole input, so the result
            // is either complete or empty.
            if (!byte.TryParse(p, System.Globalization.NumberStyles.HexNumber, null, out byte b))
                return [];
            list.Add(b);
        }
        return [.. list];
    }

    /// <summary>Converts bytes to a printable ASCII string (CR/LF escaped, other non-printable → '.').</summary>
    public static string BytesToAscii(byte[] bytes)
    {
        var sb = new StringBuilder();
        foreach (byte b in bytes)
        {
            // CR and LF become two-character escapes, so the text can be longer than the input.
            // {0x41, 0x0D, 0x0A} gives the five characters A\r\n.
            if (b == (byte)'\r') sb.Append("\\r");
            else if (b == (byte)'\n') sb.Append("\\n");
            else if (b >= 32 && b < 127) sb.Append((char)b);
            else sb.Append('.');
        }
        return sb.ToString();
    }

    /// <summary>Converts an ASCII string (without escape sequences) to bytes.</summary>
    public static byte[] AsciiToBytes(string text)
        => (text ?? string.Empty).Select(c => (byte)(c & 0xFF)).ToArray();
}
