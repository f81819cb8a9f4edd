/*
 * Classifies clipboard content for image capture and repairs raw image bytes. Format-name,
 * file-path and text/HTML checks feed ShouldPreferImage, which decides whether image data wins
 * over files, text or markup on the same clipboard. Byte-level helpers sniff file signatures,
 * locate an embedded PNG signature, and wrap a DIB payload into a BMP file. When a 32-bit image
 * has all-zero alpha but visible colour, that wrapping also forces alpha opaque. All members are
 * static, and the only shared data are read-only tables.
 */
using System;
using System.Collections.Generic;

namespace CaldaZo.View.Clipboard.Policies;

public static class ClipImageCapturePolicy
{
    public const string PngFormat = "PNG";
    public const string MimePngFormat = "image/png";
    public const string MimeJpegFormat = "image/jpeg";
    public const string WeChatScreenshotFormat = "WeChatScreenshotFormat";

    /// <summary>
    /// Windows clipboard image format names that carry encoded image bytes.
    /// </summary>
    public static readonly string[] EncodedImageFormatNames =
    {
        MimePngFormat,
        PngFormat,
        MimeJpegFormat,
        "image/jpg",
        "image/bmp",
        "image/gif",
        "image/webp",
    };

    /// <summary>
    /// Matched exactly and case-insensitively by IsImageClipboardFormat; names containing DIBV5 are
    /// accepted even when absent here.
    /// </summary>
    private static readonly string[] ImageFormatNames =
    {
        PngFormat,
        MimePngFormat,
        MimeJpegFormat,
        "image/jpg",
        "image/bmp",
        "image/gif",
        "image/webp",
        "Bitmap",
        "DeviceIndependentBitmap",
        "DeviceIndependentBitmapV5",
        "CF_DIBV5",
        "Format17",
    };

    /// <summary>
    /// Compared against Path.GetExtension, so only the last extension counts: "a.png.txt" is not an
    /// image file.
    /// </summary>
    private static readonly string[] ImageExtensions =
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp",
    };

    /// <summary>
    /// Lower-case, backslash-delimited fragments; IsEphemeralClipboardPath lower-cases and turns
    /// forward slashes into backslashes before the substring test, so "C:/X/ClipboardTmp/a.png"
    /// matches.
    /// </summary>
    private static readonly string[] EphemeralPathMarkers =
    {
        "\\tencent\\wetype\\clipboardtmp\\",
        "\\clipboardtmp\\",
        "\\sogouinput\\clipboard\\",
        "\\baidupinyin\\clipboardtmp\\",
    };

    /// <summary>
    /// Compared byte for byte by HasMagicAt; the two WEBP tables are checked at offsets 0 and 8.
    /// </summary>
    private static readonly byte[] PngMagic = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
    private static readonly byte[] JpegMagic = { 0xFF, 0xD8, 0xFF };
    private static readonly byte[] Gif87 = { (byte)'G', (byte)'I', (byte)'F', (byte)'8', (byte)'7', (byte)'a' };
    private static readonly byte[] Gif89 = { (byte)'G', (byte)'I', (byte)'F', (byte)'8', (byte)'9', (byte)'a' };
    private static readonly byte[] BmpMagic = { (byte)'B', (byte)'M' };
    private static readonly byte[] WebpRiff = { (byte)'R', (byte)'I', (byte)'F', (byte)'F' };
    private static readonly byte[] WebpWebp = { (byte)'W', (byte)'E', (byte)'B', (byte)'P' };

    /// <summary>
    /// Detects the actual image file format from file signatures.
    /// </summary>
    public static string? DetectImageFileKind(byte[]? bytes)
    {
        // Fewer than two bytes cannot hold even the shortest signature checked, the two-byte BMP
        // one.
        if (bytes is null || bytes.Length < 2)
        {
            return null;
        }

        // PNG is also accepted when its signature starts anywhere from offset 0 to 64, so a short
        // prefix before the PNG still reports png; every other kind must start at offset 0.
        if (HasMagicAt(bytes, 0, PngMagic) || TryFindMagic(bytes, PngMagic, maxOffset: 64) >= 0)
        {
            return "png";
        }

        if (HasMagicAt(bytes, 0, JpegMagic))
        {
            return "jpeg";
        }

        if (HasMagicAt(bytes, 0, Gif87) || HasMagicAt(bytes, 0, Gif89))
        {
            return "gif";
        }

        if (HasMagicAt(bytes, 0, BmpMagic))
        {
            return "bmp";
        }

        // Twelve bytes cover the RIFF tag, the four-byte size field and the WEBP tag at offset 8.
        if (bytes.Length >= 12 && HasMagicAt(bytes, 0, WebpRiff) && HasMagicAt(bytes, 8, WebpWebp))
        {
            return "webp";
        }

        return null;
    }

    /// <summary>
    /// Returns true when the byte stream begins with a valid PNG file signature.
    /// </summary>
    public static bool HasPngSignature(byte[]? bytes)
    {
        // Because this goes through DetectImageFileKind, a signature starting at any offset up to
        // 64 also counts.
        return DetectImageFileKind(bytes) == "png";
    }

    /// <summary>
    /// Normalizes 32-bit BGRA pixels when the alpha channel is unused (all zero)
    /// but RGB carries the visible image.
    /// </summary>
    public static bool TryFlattenUnusedBgraAlpha(byte[]? pixels)
    {
        // Only whole 4-byte pixels are accepted; a 6-byte buffer is rejected untouched.
        if (pixels is null || pixels.Length < 4 || pixels.Length % 4 != 0)
        {
            return false;
        }

        var hasVisibleAlpha = false;
        var hasNonBlackRgb = false;
        // The scan stops at the first non-zero alpha, so the colour flag reflects only earlier
        // pixels; that is harmless because any visible alpha already rejects the buffer.
        for (var i = 0; i < pixels.Length; i += 4)
        {
            if (pixels[i + 3] != 0)
            {
                hasVisibleAlpha = true;
                break;
            }

            if (pixels[i] != 0 || pixels[i + 1] != 0 || pixels[i + 2] != 0)
            {
                hasNonBlackRgb = true;
            }
        }

        // A buffer of all-zero bytes returns false and is left as is, since there is no colour to
        // reveal.
        if (hasVisibleAlpha || !hasNonBlackRgb)
        {
            return false;
        }

        // Changes the buffer in place. Example: {10,20,30,0, 0,0,0,0} becomes {10,20,30,255,
        // 0,0,0,255}.
        for (var i = 3; i < pixels.Length; i += 4)
        {
            pixels[i] = byte.MaxValue;
        }

        return true;
    }

    /// <summary>
    /// Wraps a classic Windows DIB payload (CF_DIB) in a complete BMP file.
    /// </summary>
    public static bool TryWrapDibAsBmp(byte[]? dib, out byte[] bmp)
    {
        // bmp is assigned on every path, empty on failure, so callers can rely on the return value
        // alone.
        bmp = Array.Empty<byte>();
        // The fields read by GetDibPixelDataOffset reach offset 36, so at least a 40-byte header
        // is required.
        if (dib is null || dib.Length < 40)
        {
            return false;
        }

        var headerSize = BitConverter.ToInt32(dib, 0);
        // The first Int32 is the header size; it must be at least 40 and fit inside the payload.
        if (headerSize < 40 || headerSize > dib.Length)
        {
            return false;
        }

        var pixelOffset = GetDibPixelDataOffset(dib);
        // An implausible computed offset falls back to pixels starting right after the header.
        if (pixelOffset < headerSize || pixelOffset > dib.Length)
        {
            pixelOffset = headerSize;
        }

        // The output is a 14-byte file header followed by the unchanged DIB; bytes 6 to 9 stay
        // zero from allocation.
        bmp = new byte[14 + dib.Length];
        bmp[0] = (byte)'B';
        bmp[1] = (byte)'M';
        // Offset 2 holds the total file size and offset 10 the pixel start measured from the file
        // start, hence the added 14. Example: a 40-byte header plus 1000 pixel bytes gives size
        // 1054 and offset 54.
        WriteInt32LittleEndian(bmp, 2, 14 + dib.Length);
        WriteInt32LittleEndian(bmp, 10, 14 + pixelOffset);
        Buffer.BlockCopy(dib, 0, bmp, 14, dib.Length);
        // This runs on the new array only, so the caller's dib array is not modified.
        TryFlattenUnusedAlphaInBmp(bmp);
        return true;
    }

    /// <summary>
    /// Reads bit count at 14, compression at 16 and colours used at 32, relative to the DIB start.
    /// Examples: 24-bit with a 40-byte header gives 40; 8-bit with colours used 0 gives 40 + 256 *
    /// 4 = 1064; compression 3 with a 40-byte header adds three 4-byte masks for 52.
    /// </summary>
    private static int GetDibPixelDataOffset(byte[] dib)
    {
        var headerSize = BitConverter.ToInt32(dib, 0);
        var bitsPerPixel = BitConverter.ToInt16(dib, 14);
        var compression = BitConverter.ToInt32(dib, 16);
        var declaredColorUsed = BitConverter.ToInt32(dib, 32);

        var extraMasksSize = headerSize;
        if (compression == 3 && headerSize == 40)
        {
            extraMasksSize += 12;
        }

        var colorEntries = declaredColorUsed;
        // Zero colours used implies a full palette only for 1 to 8 bits per pixel; deeper images
        // get no palette.
        if (colorEntries == 0 && bitsPerPixel > 0 && bitsPerPixel <= 8)
        {
            colorEntries = 1 << bitsPerPixel;
        }

        return extraMasksSize + (colorEntries * 4);
    }

    /// <summary>
    /// Offsets here are DIB offsets plus 14: bit count at 28, width at 18, height at 22; 54 bytes
    /// cover both headers.
    /// </summary>
    private static void TryFlattenUnusedAlphaInBmp(byte[] bmp)
    {
        if (bmp.Length < 54)
        {
            return;
        }

        var bitsPerPixel = BitConverter.ToInt16(bmp, 28);
        if (bitsPerPixel != 32)
        {
            return;
        }

        var width = BitConverter.ToInt32(bmp, 18);
        // A negative height marks top-down row order, which does not matter for a per-pixel alpha
        // pass, so only the magnitude is used.
        var height = Math.Abs(BitConverter.ToInt32(bmp, 22));
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var pixelOffset = BitConverter.ToInt32(bmp, 10);
        // For 32 bits this rounds to width * 4; for example, width 10 gives 40 bytes per row.
        var rowStride = ((width * 32) + 31) / 32 * 4;
        var pixelBytes = rowStride * height;
        // Skips images whose declared pixel block would run past the end of the buffer.
        if (pixelOffset < 0 || pixelOffset + pixelBytes > bmp.Length)
        {
            return;
        }

        if (rowStride != width * 4)
        {
            return;
        }

        // Flattening works on a copy, and only a successful flatten is written back into the BMP.
        var pixels = new byte[pixelBytes];
        Buffer.BlockCopy(bmp, pixelOffset, pixels, 0, pixelBytes);
        if (TryFlattenUnusedBgraAlpha(pixels))
        {
            Buffer.BlockCopy(pixels, 0, bmp, pixelOffset, pixelBytes);
        }
    }

    /// <summary>
    /// Writes the low byte first, independent of the host byte order.
    /// </summary>
    private static void WriteInt32LittleEndian(byte[] dest, int offset, int value)
    {
        dest[offset] = (byte)(value & 0xFF);
        dest[offset + 1] = (byte)((value >> 8) & 0xFF);
        dest[offset + 2] = (byte)((value >> 16) & 0xFF);
        dest[offset + 3] = (byte)((value >> 24) & 0xFF);
    }

    /// <summary>
    /// Returns the byte offset of the PNG signature inside <paramref name="bytes"/>,
    /// or -1 when absent.
    /// </summary>
    public static int PngSignatureOffset(byte[]? bytes)
    {
        if (bytes is null)
        {
            return -1;
        }

        // The offset-0 test is an early exit; TryFindMagic would also find offset 0.
        if (HasMagicAt(bytes, 0, PngMagic))
        {
            return 0;
        }

        return TryFindMagic(bytes, PngMagic, maxOffset: 64);
    }

    private static bool HasMagicAt(byte[] bytes, int offset, byte[] magic)
    {
        if (offset < 0 || offset + magic.Length > bytes.Length)
        {
            return false;
        }

        for (var i = 0; i < magic.Length; i++)
        {
            if (bytes[offset + i] != magic[i])
            {
                return false;
            }
        }

        return true;
    }

    private static int TryFindMagic(byte[] bytes, byte[] magic, int maxOffset)
    {
        // Tries offsets 0 through maxOffset inclusive, clipped so the signature fits; a buffer
        // shorter than the signature gives a negative limit and returns -1.
        var limit = Math.Min(maxOffset, bytes.Length - magic.Length);
        for (var offset = 0; offset <= limit; offset++)
        {
            if (HasMagicAt(bytes, offset, magic))
            {
                return offset;
            }
        }

        return -1;
    }

    public static bool IsImageClipboardFormat(string format)
    {
        if (string.IsNullOrWhiteSpace(format))
        {
            return false;
        }

        foreach (var name in ImageFormatNames)
        {
            if (string.Equals(format, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // Also accepts any other name that contains DIBV5 in any letter case.
        return format.IndexOf("DIBV5", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static bool HasWeChatScreenshotMarker(IEnumerable<string>? formats)
    {
        if (formats is null)
        {
            return false;
        }

        foreach (var format in formats)
        {
            // Only an exact, case-insensitive match with the marker constant counts; null entries
            // just fail to match.
            if (string.Equals(format, WeChatScreenshotFormat, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static bool HasImageBytes(IEnumerable<string>? formats)
    {
        if (formats is null)
        {
            return false;
        }

        foreach (var format in formats)
        {
            // Returns at the first qualifying format; null or whitespace entries count as
            // non-image.
            if (IsImageClipboardFormat(format))
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsImageFilePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var ext = System.IO.Path.GetExtension(path);
        foreach (var imageExt in ImageExtensions)
        {
            if (string.Equals(ext, imageExt, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsEphemeralClipboardPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var normalized = path.Replace('/', '\\').ToLowerInvariant();
        foreach (var marker in EphemeralPathMarkers)
        {
            if (normalized.Contains(marker))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Example: a trimmed URL or "C:\a.png" is not substantial, "two\nlines" is, and single-line
    /// text needs at least 40 characters.
    /// </summary>
    public static bool HasSubstantialText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        if (LooksLikeUrl(trimmed) || LooksLikeSinglePath(trimmed))
        {
            return false;
        }

        if (trimmed.IndexOf('\n') >= 0 || trimmed.IndexOf('\r') >= 0)
        {
            return true;
        }

        return trimmed.Length >= 40;
    }

    public static bool LooksLikeImageOnlyHtml(string? html, string? text)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return false;
        }

        if (HasSubstantialText(text))
        {
            return false;
        }

        // Newlines become spaces before the <img or data:image/ test, and markup without either is
        // never treated as image-only.
        var compact = html.Replace("\r", " ").Replace("\n", " ");
        if (compact.IndexOf("<img", StringComparison.OrdinalIgnoreCase) < 0 &&
            compact.IndexOf("data:image/", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return false;
        }

        var stripped = StripTags(compact);
        // The markup minus its tags must not be substantial; for example, "<p><img src=x></p>"
        // strips to empty.
        return !HasSubstantialText(stripped);
    }

    public static bool ShouldPreferImage(
        bool hasImageBytes,
        IReadOnlyList<string>? fileDropPaths,
        string? text,
        string? html)
    {
        var paths = fileDropPaths ?? Array.Empty<string>();
        var ephemeralImagePath = false;
        var otherFileDrop = false;
        // Each non-blank path is either a temporary image file or counts as some other file drop.
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            if (IsEphemeralClipboardPath(path) && IsImageFilePath(path))
            {
                ephemeralImagePath = true;
            }
            else
            {
                otherFileDrop = true;
            }
        }

        // Some image source is required: raw image formats or a temporary image file.
        if (!hasImageBytes && !ephemeralImagePath)
        {
            return false;
        }

        // Other files on the clipboard outrank the image unless the HTML is image-only.
        if (otherFileDrop && !LooksLikeImageOnlyHtml(html, text))
        {
            return false;
        }

        // Substantial plain text outranks the image.
        if (HasSubstantialText(text))
        {
            return false;
        }

        // HTML that carries real text also outranks the image; missing HTML is no obstacle.
        if (!string.IsNullOrWhiteSpace(html) && !LooksLikeImageOnlyHtml(html, text))
        {
            return false;
        }

        return true;
    }

    internal static bool LooksLikeUrl(string text)
    {
        return text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
               text.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
               text.StartsWith("www.", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool LooksLikeSinglePath(string text)
    {
        if (text.IndexOf('\n') >= 0)
        {
            return false;
        }

        // A drive-letter form like "C:\x" or a UNC prefix counts as a path; only '\n' splits lines
        // here, so a string with a lone '\r' can still count as a single path.
        return text.Length >= 3 && (text[1] == ':' || text.StartsWith(@"\\", StringComparison.Ordinal));
    }

    /// <summary>
    /// Drops everything from '&lt;' to the next '&gt;'; a stray '&gt;' is dropped too, and an
    /// unclosed '&lt;' hides the rest of the string.
    /// </summary>
    internal static string StripTags(string html)
    {
        var sb = new System.Text.StringBuilder(html.Length);
        var inTag = false;
        foreach (var ch in html)
        {
            if (ch == '<')
            {
                inTag = true;
                continue;
            }

            if (ch == '>')
            {
                inTag = false;
                continue;
            }

            if (!inTag)
            {
                sb.Append(ch);
            }
        }

        return sb.ToString();
    }
}
