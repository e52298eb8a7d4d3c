using System.IO.Compression;

namespace TotalScreenCatcher.Tests;

public class ExportTests
{
    [Fact]
    public void PdfTextLayerIsTheCleanedOcrText()
    {
        using var image = new Bitmap(400, 100);
        var path = Path.Combine(Ui.Folder, "capture.pdf");
        using (var file = File.Create(path)) ExportService.Pdf(file, image, null, [new PdfTextLine("Hola\u0007  mundo\t\uD800 ñandú 𝄞", new RectangleF(10, 10, 300, 30))]);
        Assert.Equal("Hola mundo ñandú 𝄞", Ui.Shell("pdftotext", $"\"{path}\" -").Trim());
    }

    [Fact]
    public void PdfRefusesAnEmptyOrMisplacedTextLayer()
    {
        using var image = new Bitmap(40, 40);
        Assert.Throws<InvalidOperationException>(() => ExportService.Pdf(new MemoryStream(), image, null, [new PdfTextLine(" \u0001 ", new RectangleF(1, 1, 5, 5))]));
        Assert.Throws<InvalidOperationException>(() => ExportService.Pdf(new MemoryStream(), image, null, [new PdfTextLine("a", new RectangleF(1, float.NaN, 5, 5))]));
        Assert.Throws<InvalidOperationException>(() => ExportService.Pdf(new MemoryStream(), image, null, [new PdfTextLine("a", new RectangleF(30, 1, 20, 5))]));
    }

    [Fact]
    public void DocxHoldsThePictureAndTheText()
    {
        using var image = new Bitmap(30, 20);
        using var stream = new MemoryStream();
        ExportService.Docx(stream, image, "a < b\r\nsegunda");
        using var zip = new ZipArchive(new MemoryStream(stream.ToArray()));
        Assert.NotNull(zip.GetEntry("word/media/capture.png"));
        var document = new StreamReader(zip.GetEntry("word/document.xml")!.Open()).ReadToEnd();
        Assert.Contains(">a &lt; b</w:t>", document);
        Assert.Contains(">segunda</w:t>", document);
    }

    [Fact]
    public void ReviewWindowSavesInTheFormatOfTheFileExtension() => Ui.Run(() =>
    {
        using var form = new MainForm();
        using (var image = new Bitmap(50, 40)) form.PresentCaptureResult(image, "texto reconocido", MediaProvenance.Create("image/png"), null);
        var review = Application.OpenForms.OfType<ResultForm>().Single();
        var path = Path.Combine(Ui.Folder, "captura.docx");
        using var answer = Ui.Answer(dialog => Ui.SaveAs(dialog, path));
        Ui.Find<Button>(review, "Guardar…").PerformClick();
        Assert.True(Ui.Pump(() => Ui.All(review).Any(c => c.Text == "Guardado en " + path)));
        using var zip = new ZipArchive(File.OpenRead(path));
        Assert.Contains(">texto reconocido</w:t>", new StreamReader(zip.GetEntry("word/document.xml")!.Open()).ReadToEnd());
    });

    [Fact]
    public void ExitAsksBeforeClosingReviewWindowsThatKeepTheirOwnImage() => Ui.Run(() =>
    {
        using var form = new MainForm();
        for (var i = 0; i < 2; i++)
        {
            var image = new Bitmap(50, 40);
            form.PresentCaptureResult(image, "texto", MediaProvenance.Create("image/png"), null);
            image.Dispose();
        }
        Ui.Pump(() => false, 1);
        var asked = 0;
        Assert.False(form.ClosePendingCaptures(count => { asked = count; return false; }));
        Assert.Equal((2, 2), (asked, form.PendingCaptureCount));
        Assert.True(form.ClosePendingCaptures(_ => true));
        Assert.Equal(0, form.PendingCaptureCount);
    });
}
