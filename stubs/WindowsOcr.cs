// Stand-in for the members of Windows.Graphics.Imaging and Windows.Media.Ocr (and the buffer and
// rectangle types they take) that OcrService calls; Windows only. Recognition hands on to Debian's
// tesseract (its TSV output gives words, lines and boxes), in the tesseract language that matches
// CurrentUICulture (the user's locale, as Windows takes the profile's languages), with English
// beside it.
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public readonly struct Rect(double x, double y, double width, double height)
    {
        public double X { get; } = x; public double Y { get; } = y; public double Width { get; } = width; public double Height { get; } = height;
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer { }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ByteBuffer(source);
        internal sealed class ByteBuffer(byte[] bytes) : IBuffer { public byte[] Bytes { get; } = bytes; }
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 = 87 }

    public sealed class SoftwareBitmap : IDisposable
    {
        SoftwareBitmap(byte[] pixels, int width, int height) { Pixels = pixels; PixelWidth = width; PixelHeight = height; }
        internal byte[] Pixels { get; }
        public int PixelWidth { get; }
        public int PixelHeight { get; }
        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height)
        {
            var bytes = ((System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.ByteBuffer)source).Bytes;
            if (format != BitmapPixelFormat.Bgra8 || bytes.Length < width * height * 4) throw new ArgumentException("Expected Bgra8 pixels", nameof(source));
            return new((byte[])bytes.Clone(), width, height);
        }
        public void Dispose() { }
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrWord(string text, Rect boundingRect) { public string Text { get; } = text; public Rect BoundingRect { get; } = boundingRect; }
    public sealed class OcrLine(IReadOnlyList<OcrWord> words)
    {
        public IReadOnlyList<OcrWord> Words { get; } = words;
        public string Text => string.Join(" ", Words.Select(word => word.Text));
    }
    public sealed class OcrResult(IReadOnlyList<OcrLine> lines) { public IReadOnlyList<OcrLine> Lines { get; } = lines; }

    public sealed class OcrEngine
    {
        readonly string languages;
        OcrEngine(string languages) => this.languages = languages;

        /// <summary>
        /// null where tesseract or every language it would need is missing.
        /// </summary>
        public static OcrEngine? TryCreateFromUserProfileLanguages()
        {
            var wanted = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
            {
                "es" => "spa", "pt" => "por", "fr" => "fra", "de" => "deu", "it" => "ita", "zh" => "chi_sim", _ => "eng"
            };
            try
            {
                var installed = Run("--list-langs", null).Split('\n').Select(line => line.Trim()).ToArray();
                var languages = new[] { wanted, "eng" }.Distinct().Where(installed.Contains).ToArray();
                return languages.Length == 0 ? null : new OcrEngine(string.Join("+", languages));
            }
            catch (Win32Exception) { return null; }
        }

        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => Task.Run(() =>
        {
            // The image goes to tesseract as a binary PPM, its transparent parts over white.
            var header = Encoding.ASCII.GetBytes($"P6\n{bitmap.PixelWidth} {bitmap.PixelHeight}\n255\n");
            var image = new byte[header.Length + bitmap.PixelWidth * bitmap.PixelHeight * 3];
            header.CopyTo(image, 0);
            for (int i = 0, o = header.Length; i < bitmap.PixelWidth * bitmap.PixelHeight * 4; i += 4, o += 3)
                for (var c = 0; c < 3; c++) image[o + c] = (byte)((bitmap.Pixels[i + 2 - c] * bitmap.Pixels[i + 3] + 255 * (255 - bitmap.Pixels[i + 3])) / 255);
            // TSV columns: level, page, block, paragraph, line, word, left, top, width, height,
            // confidence, text.
            var words = Run($"stdin stdout -l {languages} tsv", image).Split('\n').Skip(1).Select(row => row.Split('\t'))
                .Where(cells => cells.Length == 12 && cells[0] == "5" && cells[11].Trim().Length > 0).ToArray();
            return new OcrResult(words.GroupBy(cells => string.Join(".", cells.Skip(1).Take(4)))
                .Select(line => new OcrLine(line.Select(cells => new OcrWord(cells[11].Trim(),
                    new Rect(double.Parse(cells[6]), double.Parse(cells[7]), double.Parse(cells[8]), double.Parse(cells[9])))).ToArray())).ToArray());
        });

        static string Run(string arguments, byte[]? input)
        {
            using var process = Process.Start(new ProcessStartInfo("tesseract", arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8
            })!;
            var error = process.StandardError.ReadToEndAsync();
            var writer = Task.Run(() => { if (input is not null) process.StandardInput.BaseStream.Write(input, 0, input.Length); process.StandardInput.Close(); });
            var output = process.StandardOutput.ReadToEnd();
            writer.Wait();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException("tesseract: " + error.Result.Trim());
            return output;
        }
    }
}
