/*
 * Turns clipboard text payloads into strings. A payload that is already a string is returned
 * unchanged. Otherwise ReadBytes pulls bytes from a byte array or stream, and each decoder applies
 * its encoding and trims trailing NUL characters. Null, unreadable or failing payloads produce an
 * empty string, not an exception.
 */
using System;
using System.IO;
using System.Text;

namespace CaldaZo.View.Clipboard.Policies;

public static class ClipboardPlainTextDecoder
{
    public static string DecodeUnicodePayload(object? payload)
    {
        if (payload is string text)
        {
            return text;
        }

        var bytes = ReadBytes(payload);
        if (bytes == null || bytes.Length < 2)
        {
            return string.Empty;
        }

        // An odd length drops the final byte so UTF-16 code units stay whole; a 5-byte payload is
        // cut to 4 bytes, two characters.
        if ((bytes.Length % 2) == 1)
        {
            var trimmed = new byte[bytes.Length - 1];
            Buffer.BlockCopy(bytes, 0, trimmed, 0, trimmed.Length);
            bytes = trimmed;
        }

        try
        {
            var decoded = Encoding.Unicode.GetString(bytes).TrimEnd('\0');
            // GetString keeps a leading byte order mark, so it is removed here.
            if (decoded.Length > 0 && decoded[0] == '\uFEFF')
            {
                decoded = decoded.Substring(1);
            }

            return decoded;
        }
        catch
        {
            return string.Empty;
        }
    }

    public static string DecodeUtf8Payload(object? payload)
    {
        if (payload is string text)
        {
            return text;
        }

        var bytes = ReadBytes(payload);
        if (bytes == null || bytes.Length == 0)
        {
            return string.Empty;
        }

        try
        {
            return Encoding.UTF8.GetString(bytes).TrimEnd('\0');
        }
        catch
        {
            return string.Empty;
        }
    }

    public static string DecodeAnsiPayload(object? payload)
    {
        if (payload is string text)
        {
            return text;
        }

        var bytes = ReadBytes(payload);
        if (bytes == null || bytes.Length == 0)
        {
            return string.Empty;
        }

        try
        {
            // The result follows whatever code page Encoding.Default uses on the running runtime.
            return Encoding.Default.GetString(bytes).TrimEnd('\0');
        }
        catch
        {
            return string.Empty;
        }
    }

    public static byte[]? ReadBytes(object? payload)
    {
        switch (payload)
        {
            case null:
                return null;
            case byte[] bytes:
                // Returned as is, not copied, so the caller gets the same array it passed in.
                return bytes;
            case MemoryStream ms:
                // ToArray copies the whole buffer regardless of the current position.
                return ms.ToArray();
            case Stream stream:
                // Seekable streams are rewound so their full content is read; others are read from
                // their current position, and the source stream is left open.
                if (stream.CanSeek)
                {
                    stream.Position = 0;
                }

                using (var copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    return copy.ToArray();
                }
            default:
                return null;
        }
    }
}
