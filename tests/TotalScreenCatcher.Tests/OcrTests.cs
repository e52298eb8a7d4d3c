namespace TotalScreenCatcher.Tests;

public class OcrTests
{
    static Bitmap Text(string text)
    {
        var image = new Bitmap(520, 90);
        using var graphics = Graphics.FromImage(image);
        graphics.Clear(Color.White);
        using var font = new Font("DejaVu Sans", 26);
        graphics.DrawString(text, font, Brushes.Black, 12, 20);
        return image;
    }

    [Fact]
    public async Task ReadsTheLinesOfACaptureWithTheirBoxes()
    {
        using var image = Text("Total Screen 2026");
        var document = await OcrService.ReadDocumentAsync(image);
        Assert.Equal("Total Screen 2026", document.Text);
        var line = Assert.Single(document.Lines);
        Assert.True(new RectangleF(0, 0, 520, 90).Contains(line.Bounds) && line.Bounds.Width > 200);
        using var blank = new Bitmap(200, 60);
        Assert.Equal("", (await OcrService.ReadDocumentAsync(blank)).Text);
    }

    [Fact]
    public async Task WithoutTesseractOcrIsNotAvailable()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.GetTempPath());
        try
        {
            using var image = Text("x");
            await Assert.ThrowsAsync<InvalidOperationException>(() => OcrService.ReadDocumentAsync(image));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
