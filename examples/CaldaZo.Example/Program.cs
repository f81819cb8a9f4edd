/*
 * Feeds hand-built inputs to each clipboard policy in turn: a UTF-16 string ending in NULs, a 2 by
 * 2 32-bit DIB, Markdown, HTML, the fold policy with the pointer in and out, and an orb dock
 * layout.
 */
using System;
using System.Text;
using CaldaZo.View.Clipboard.Policies;

// Calls the clipboard window's rules on input built here and prints what comes back.
var utf16 = Encoding.Unicode.GetBytes("Hello clipboard\0\0");
Console.WriteLine("UTF-16 payload: " + ClipboardPlainTextDecoder.DecodeUnicodePayload(utf16));

// A 40-byte BITMAPINFOHEADER plus four 4-byte pixels makes 56 bytes.
var dib = new byte[40 + 2 * 2 * 4];
// Offsets 0, 4, 8 and 14 hold the header size, width, height and bits per pixel.
BitConverter.GetBytes(40).CopyTo(dib, 0);
BitConverter.GetBytes(2).CopyTo(dib, 4);
BitConverter.GetBytes(2).CopyTo(dib, 8);
BitConverter.GetBytes((short)32).CopyTo(dib, 14);
// Byte 2 of each BGRA pixel is red and is set to 200, while alpha stays 0.
for (var i = 40; i < dib.Length; i += 4) dib[i + 2] = 200;
ClipImageCapturePolicy.TryWrapDibAsBmp(dib, out var bmp);
// With a 14-byte file header in front, pixel data starts at 54, so byte 57 is the alpha of the
// first pixel.
Console.WriteLine($"DIB as BMP: {bmp.Length} bytes, kind {ClipImageCapturePolicy.DetectImageFileKind(bmp)}, first alpha {bmp[57]}");

Console.WriteLine("Markdown: " + LightweightMarkdownHtml.ToHtmlDocument("# Notes\n- **bold** item\n- `code`").Split(new[] { "<body>" }, StringSplitOptions.None)[1]);
Console.WriteLine("HTML text: " + ClipboardHtmlTextDecoder.Decode("<p>Fish &amp; chips</p><p>tea</p>").Replace(Environment.NewLine, " | "));

foreach (var inside in new[] { true, false })
{
    var input = new ClipFoldInput(true, isFolded: inside, isPinned: false, pointerInside: inside, layoutBusy: false,
        hostOverlayOpen: false, outsideClick: false, ignorePointerUntilLeave: false, DateTime.UtcNow, DateTime.MinValue);
    Console.WriteLine($"Fold state machine, pointer {(inside ? "in" : "out")}: {ClipWindowFoldPolicy.Evaluate(in input)}");
}

var layout = ClipboardOrbDockPlacement.ComputeDockedLayout(new DipRect(1800, 500, 48, 48), 400, 600, new DipRect(0, 0, 1920, 1040));
Console.WriteLine($"Orb panel docks {layout.Side} at ({layout.PanelRect.Left}, {layout.PanelRect.Top})");
