using System.Text;

namespace TotalScreenCatcher.Tests;

public class CaptureTests
{
    [Fact]
    public void CaptureHotkeyPutsTheScreenOnTheClipboardAndOpensTheReview() => Ui.Run(() =>
    {
        Ui.Trial();
        using var form = new MainForm();
        form.Show();
        ((ComboBox)form.Controls.Find("CaptureMode", true)[0]).SelectedIndex = (int)CaptureMode.FullScreen;
        Ui.Pump(() => false, 1);
        Ui.Shell("xdotool", "key Print");
        Assert.True(Ui.Pump(() => form.PendingCaptureCount == 1));
        Assert.Contains(Ui.All(form), c => c.Text == "Captura copiada al portapapeles.");
        var review = Application.OpenForms.OfType<ResultForm>().Single();
        Assert.True(form.ClosePendingCaptures(_ => true));
        Assert.True(review.IsDisposed);
    });

    [Fact]
    public void HotkeysAreExclusiveAndNeedAnXKey() => Ui.Run(() =>
    {
        using var first = new Form();
        using var second = new Form();
        first.Show(); second.Show();
        Assert.True(Native.RegisterHotKey(first.Handle, 5, Native.MOD_CONTROL | Native.MOD_ALT, (uint)Keys.K));
        Assert.False(Native.RegisterHotKey(second.Handle, 5, Native.MOD_CONTROL | Native.MOD_ALT, (uint)Keys.K));
        Assert.False(Native.RegisterHotKey(first.Handle, 5, Native.MOD_SHIFT, (uint)Keys.F8));
        Assert.False(Native.RegisterHotKey(second.Handle, 6, Native.MOD_CONTROL, (uint)Keys.OemSemicolon));
        Assert.True(Native.UnregisterHotKey(first.Handle, 5));
        Assert.True(Native.RegisterHotKey(second.Handle, 5, Native.MOD_CONTROL | Native.MOD_ALT, (uint)Keys.K));
        Assert.True(Native.UnregisterHotKey(second.Handle, 5));
    });

    [Fact]
    public void WindowUnderTheCursorIsFoundWithItsScreenRectangle() => Ui.Run(() =>
    {
        using var window = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(130, 90, 320, 240), TopMost = true };
        window.Show();
        Ui.Pump(() => false, 1);
        var found = Native.GetAncestor(Native.WindowFromPoint(new Point(200, 150)), Native.GA_ROOT);
        Assert.True(Native.GetWindowRect(found, out var rect));
        // With no window manager the X window is the client area, without a frame.
        Assert.Equal(new Rectangle(window.Location, window.ClientSize), Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom));
    });

    [Fact]
    public void CropTakesTheSelectionAndLeavesOutsideTheOutlineTransparent()
    {
        using var screen = new Bitmap(100, 100);
        using (var graphics = Graphics.FromImage(screen)) graphics.Clear(Color.Red);
        screen.SetPixel(10, 20, Color.Blue);
        using var rectangle = CaptureOverlay.Crop(screen, new Rectangle(10, 20, 30, 40), null);
        Assert.Equal((new Size(30, 40), Color.Blue.ToArgb(), 255), (rectangle.Size, rectangle.GetPixel(0, 0).ToArgb(), (int)rectangle.GetPixel(29, 39).A));
        using var freeform = CaptureOverlay.Crop(screen, new Rectangle(10, 10, 40, 40), [new Point(10, 10), new Point(50, 10), new Point(10, 50)]);
        Assert.Equal((Color.Red.ToArgb(), 0), (freeform.GetPixel(5, 5).ToArgb(), (int)freeform.GetPixel(36, 36).A));
    }

    [Fact]
    public void PngCarriesTheCaptureProvenance()
    {
        var provenance = MediaProvenance.Create("image/png");
        Assert.DoesNotContain("(", provenance.Software);
        using var image = new Bitmap(8, 6);
        using var stream = new MemoryStream();
        MediaMetadata.Png(stream, image, provenance);
        var text = Encoding.GetEncoding(28591).GetString(stream.ToArray());
        Assert.Contains("tEXtSoftware\0Total Screen Catcher 1.0.0", text);
        Assert.Contains("tEXtCapture ID\0" + provenance.Id, text);
        Assert.Contains("tEXtCreation Time\0" + provenance.CreatedUtc.ToString("R"), text);
        stream.Position = 0;
        using var read = new Bitmap(stream);
        Assert.Equal(image.Size, read.Size);
    }
}
