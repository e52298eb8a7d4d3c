using System.Text;

namespace TotalScreenCatcher.Tests;

public class CaptureTests
{
    [Fact]
    public void CaptureHotkeyOutlastsAHeldNewShortcutAndPutsTheScreenOnTheClipboard() => Ui.Run(() =>
    {
        Ui.Trial();
        using var form = new MainForm();
        form.Show();
        ((ComboBox)form.Controls.Find("CaptureMode", true)[0]).SelectedIndex = (int)CaptureMode.FullScreen;
        var field = Ui.All(form).OfType<TextBox>().Single();
        Ui.Pump(() => false, 1);
        var point = field.PointToScreen(new Point(field.Width / 2, field.Height / 2));
        Ui.Shell("xdotool", $"mousemove {point.X} {point.Y} click 1 key ctrl+alt+k");
        Assert.True(Ui.Pump(() => Ui.All(form).Any(c => c.Text == "Ctrl + Alt + K")));
        // Meanwhile another window takes the combination.
        using var other = new Form();
        other.Show();
        Assert.True(Native.RegisterHotKey(other.Handle, 1, Native.MOD_CONTROL | Native.MOD_ALT, (uint)Keys.K));
        Ui.Find<Button>(form, "Asignar atajo").PerformClick();
        Native.UnregisterHotKey(other.Handle, 1);
        Assert.Contains(Ui.All(form), c => c.Text == "El atajo está ocupado o reservado por Windows. Se conserva el anterior.");
        Ui.Pump(() => false, 1);
        Ui.Shell("xdotool", "key Print");
        Assert.True(Ui.Pump(() => form.PendingCaptureCount == 1));
        Assert.Contains(Ui.All(form), c => c.Text == "Captura copiada al portapapeles.");
        Assert.Contains("PIXMAP", Ui.Shell("xclip", "-selection clipboard -o -t TARGETS", true));
        var review = Application.OpenForms.OfType<ResultForm>().Single();
        Assert.True(form.ClosePendingCaptures(_ => true));
        Assert.True(review.IsDisposed);
    });

    [Fact]
    public void WindowModeTakesExactlyTheWindowUnderTheCursor() => Ui.Run(() =>
    {
        Ui.Trial();
        using var window = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(130, 90, 320, 240), BackColor = Color.Lime, TopMost = true };
        window.Show();
        using var form = new MainForm();
        form.Show();
        ((ComboBox)form.Controls.Find("CaptureMode", true)[0]).SelectedIndex = (int)CaptureMode.Window;
        using var click = new System.Windows.Forms.Timer { Interval = 100 };
        click.Tick += (_, _) =>
        {
            if (!Application.OpenForms.OfType<CaptureOverlay>().Any(overlay => overlay.Visible)) return;
            click.Stop();
            Ui.Shell("xdotool", "mousemove 200 150 click 1");
        };
        click.Start();
        Ui.Find<Button>(form, "＋  Nueva captura").PerformClick();
        Assert.True(Ui.Pump(() => form.PendingCaptureCount == 1));
        var image = (Bitmap)Ui.All(Application.OpenForms.OfType<ResultForm>().Single()).OfType<PictureBox>().Single().Image;
        Assert.Equal(window.ClientSize, image.Size);
        Assert.Equal((Color.Lime.ToArgb(), Color.Lime.ToArgb()), (image.GetPixel(0, 0).ToArgb(), image.GetPixel(image.Width - 1, image.Height - 1).ToArgb()));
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
