using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace TotalScreenCatcher;

/// <summary>
/// Text is the lines joined by new lines; each line's bounds are in image pixels.
/// </summary>
internal sealed record OcrDocument(string Text, IReadOnlyList<PdfTextLine> Lines);

internal static class OcrService
{
    /// <summary>
    /// Windows OCR in the user's languages; with no engine for them it throws.
    /// </summary>
    public static async Task<OcrDocument> ReadDocumentAsync(Bitmap bitmap)
    {
        var engine = OcrEngine.TryCreateFromUserProfileLanguages() ?? throw new InvalidOperationException(L.T("OCR local no disponible"));
        var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var pixels = new byte[data.Stride * data.Height];
        try { Marshal.Copy(data.Scan0, pixels, 0, pixels.Length); }
        finally { bitmap.UnlockBits(data); }
        using var software = SoftwareBitmap.CreateCopyFromBuffer(pixels.AsBuffer(), BitmapPixelFormat.Bgra8, bitmap.Width, bitmap.Height);
        var result = await engine.RecognizeAsync(software);
        var lines = result.Lines.Where(line => line.Words.Count > 0).Select(line => new PdfTextLine(line.Text,
            line.Words.Select(word => new RectangleF((float)word.BoundingRect.X, (float)word.BoundingRect.Y, (float)word.BoundingRect.Width, (float)word.BoundingRect.Height)).Aggregate(RectangleF.Union))).ToArray();
        return new(string.Join("\n", lines.Select(line => line.Text)), lines);
    }
}
