/*
 * Holds the review window of a capture, along with the text-layer line record and PdfOcr.Clean.
 * ResultForm copies the image, shows the text and offers copy, OCR and save actions. RunAsync runs
 * the slow work, OCR and saving, behind the IsBusy flag, which also blocks closing; Attempt runs
 * the quick clipboard copies directly. Saving chooses a format from the extension and builds the
 * file in memory on a worker thread before writing it.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace TotalScreenCatcher;

/// <summary>
/// A line of the PDF's searchable text layer; Bounds are in image pixels.
/// </summary>
internal sealed record PdfTextLine(string Text, RectangleF Bounds);

/// <summary>
/// After CleanXmlText, "  Total\t\tScreen\n" becomes "Total Screen".
/// </summary>
internal static class PdfOcr
{
    /// <summary>
    /// The line's text made safe for the PDF text layer: no control characters or lone surrogates,
    /// runs of white space folded.
    /// </summary>
    public static string Clean(string text) => Regex.Replace(ExportService.CleanXmlText(text), @"[\s\p{Cc}]+", " ").Trim();
}

/// <summary>
/// The review window of one capture: its own copy of the image, the recognised text, copies and
/// exports. A busy window (OCR or a save running) does not close.
/// </summary>
internal sealed class ResultForm : Form
{
    /// <summary>
    /// The form's own copy, so the caller may dispose its bitmap once the constructor returns. It
    /// is disposed with the form.
    /// </summary>
    readonly Bitmap image;
    readonly MediaProvenance provenance;
    readonly TextBox text;
    readonly Label status;
    /// <summary>
    /// Given at construction or set by OCR; its lines become the PDF text layer.
    /// </summary>
    OcrDocument? document;
    public bool IsBusy { get; private set; }

    /// <summary>
    /// The number appears in the title and in the default file name.
    /// </summary>
    public ResultForm(Bitmap image, string? text, MediaProvenance? provenance, OcrDocument? document, long number)
    {
        this.image = new Bitmap(image); this.provenance = provenance ?? MediaProvenance.Create("image/png"); this.document = document;
        AppTheme.Window(this); L.Set(this, "Captura {0}", number); AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; MaximizeBox = false;
        var stack = AppTheme.Stack(16); stack.Dock = DockStyle.Fill;
        stack.Controls.Add(new PictureBox { Image = this.image, Size = new Size(600, 340), SizeMode = PictureBoxSizeMode.Zoom, BackColor = AppTheme.Soft, Margin = new Padding(0, 0, 0, 10) });
        // Removing CR first and then expanding LF shows both "\r\n" and "\n" as single line
        // breaks.
        this.text = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Size = new Size(600, 110), Text = (text ?? "").Replace("\r", "").Replace("\n", Environment.NewLine) };
        stack.Controls.Add(this.text);
        var actions = AppTheme.Row();
        var copyImage = new Button { Text = L.T("Copiar imagen") }; AppTheme.Button(copyImage);
        copyImage.Click += (_, _) => Attempt(() => ClipboardImage.Copy(this.image, this.provenance), L.T("Captura copiada al portapapeles."));
        var copyText = new Button { Text = L.T("Copiar texto") }; AppTheme.Button(copyText);
        // An empty text box copies nothing and shows no status.
        copyText.Click += (_, _) => { if (this.text.Text.Length > 0) Attempt(() => Clipboard.SetText(this.text.Text), L.T("Texto copiado al portapapeles.")); };
        var recognize = new Button { Text = L.T("Reconocer texto"), Visible = document is null }; AppTheme.Button(recognize);
        recognize.Click += async (_, _) => await RunAsync(async () =>
        {
            this.document = await OcrService.ReadDocumentAsync(this.image);
            this.text.Text = this.document.Text.Replace("\n", Environment.NewLine); recognize.Visible = false;
        }, L.T("Texto reconocido"));
        var save = new Button { Text = L.T("Guardar…") }; AppTheme.Button(save, true);
        save.Click += async (_, _) => await SaveAsync(number);
        var close = new Button { Text = L.T("Cerrar") }; AppTheme.Button(close); close.Click += (_, _) => Close();
        actions.Controls.AddRange([save, copyImage, copyText, recognize, close]);
        stack.Controls.Add(actions);
        status = AppTheme.Text("", 600, 9, false, true); stack.Controls.Add(status);
        Controls.Add(stack);
        // With |=, a cancel set elsewhere is kept; a busy window stays open.
        FormClosing += (_, e) => e.Cancel |= IsBusy;
    }

    async Task SaveAsync(long number)
    {
        if (IsBusy) return;
        using var dialog = new SaveFileDialog { Filter = "PNG|*.png|TXT|*.txt|DOCX|*.docx|PDF|*.pdf", AddExtension = true, OverwritePrompt = true, FileName = $"{L.T("Captura")}-{number}" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var path = dialog.FileName;
        // The typed extension wins over the chosen filter: "notes.TXT" saves text even with PDF
        // selected. Only an unknown extension falls back to FilterIndex, which is 1-based in the
        // filter's order.
        var format = Path.GetExtension(path).ToLowerInvariant() switch { ".png" => 1, ".txt" => 2, ".docx" => 3, ".pdf" => 4, _ => dialog.FilterIndex };
        // Read on the UI thread, since the worker below must not touch the text box.
        var content = text.Text.Replace("\r\n", "\n");
        // An empty line list is passed as null.
        var lines = document?.Lines is { Count: > 0 } found ? found : null;
        await RunAsync(() => Task.Run(() =>
        {
            // The whole file is made in memory first, so a failed export leaves no partial file
            // behind.
            using var output = new MemoryStream();
            // Format 4, and any other value, gives a PDF.
            if (format == 1) MediaMetadata.Png(output, image, provenance);
            else if (format == 2) output.Write(Encoding.UTF8.GetBytes(content));
            else if (format == 3) ExportService.Docx(output, image, content, provenance);
            else ExportService.Pdf(output, image, provenance, lines);
            File.WriteAllBytes(path, output.ToArray());
        }), L.F("Guardado en {0}", path));
    }

    /// <summary>
    /// A second call while busy returns at once. Status changes only on success, errors are shown
    /// unless the form is already disposed, and the flag is cleared in every case.
    /// </summary>
    async Task RunAsync(Func<Task> work, string done)
    {
        if (IsBusy) return;
        IsBusy = true;
        try { await work(); status.Text = done; }
        catch (Exception ex) { if (!IsDisposed) MessageBox.Show(this, ex.Message, L.T("No se pudo completar")); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Synchronous and outside the busy flag, for the quick clipboard actions.
    /// </summary>
    void Attempt(Action action, string done)
    {
        try { action(); status.Text = done; }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, L.T("No se pudo completar")); }
    }

    protected override void Dispose(bool disposing)
    {
        // The picture box shows this bitmap, so it is disposed only with the form.
        if (disposing) image.Dispose();
        base.Dispose(disposing);
    }
}
