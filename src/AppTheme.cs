/*
 * Provides the shared look of the windows: a colour palette, the embedded brand icon and logo,
 * factory methods for stacked panels, rows, wrapping labels and styled buttons, and the version
 * string read from the assembly. Resource opens the embedded streams behind BrandIcon,
 * BrandAssets.Logo and SectionIcons. SectionIcons copies the glyph font to a temporary file and
 * loads it from there before any heading is built. Static members load once, on first use, and are
 * then shared by every window.
 */
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace TotalScreenCatcher;

internal static class AppTheme
{
    /// <summary>
    /// Canvas is the window background and Soft the picture background. Accent fills primary
    /// buttons, colours heading glyphs and outlines capture selections, and Ink is the normal text
    /// colour.
    /// </summary>
    public static readonly Color Canvas = Color.FromArgb(246, 248, 252), Soft = Color.FromArgb(234, 240, 251), Accent = Color.FromArgb(28, 92, 196),
        Border = Color.FromArgb(207, 217, 233), Ink = Color.FromArgb(27, 35, 51);
    /// <summary>
    /// Private, so it is reached only through Text with secondary set.
    /// </summary>
    static readonly Color Secondary = Color.FromArgb(88, 99, 120);
    public static Icon BrandIcon { get; } = new(Resource("Brand.Icon.ico"));
    /// <summary>
    /// Names are manifest resource names; GetManifestResourceStream returns null for an unknown
    /// name, and the ! only silences the compiler.
    /// </summary>
    internal static Stream Resource(string name) => typeof(AppTheme).Assembly.GetManifestResourceStream(name)!;

    /// <summary>
    /// The window's font, colours, icon and start position; its texts follow L.Change.
    /// </summary>
    public static void Window(Form form)
    {
        form.Font = new Font("Segoe UI", 9); form.BackColor = Canvas; form.ForeColor = Ink; form.Icon = BrandIcon;
        form.StartPosition = FormStartPosition.CenterScreen; L.Track(form);
    }
    /// <summary>
    /// Auto-sizes in both directions to its children; the gap pads all four sides.
    /// </summary>
    public static FlowLayoutPanel Stack(int gap) => new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(gap) };
    /// <summary>
    /// Has no margin, so a row nested in a stack lines up with the stack's padding.
    /// </summary>
    public static FlowLayoutPanel Row() => new() { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty };
    /// <summary>
    /// MaximumSize with height 0 makes the auto-sized label wrap at the width and grow in height.
    /// With UseMnemonic off, an ampersand shows as itself, and bold and italic combine as style
    /// flags.
    /// </summary>
    public static Label Text(string text, int width, float size = 9, bool bold = false, bool secondary = false, bool italic = false) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(width, 0), UseMnemonic = false, Margin = new Padding(0, 0, 0, 6),
        Font = new Font("Segoe UI", size, (bold ? FontStyle.Bold : FontStyle.Regular) | (italic ? FontStyle.Italic : FontStyle.Regular)), ForeColor = secondary ? Secondary : Ink
    };
    public static void Input(Control control, int width) { control.Width = width; control.Margin = new Padding(0, 4, 0, 10); }
    /// <summary>
    /// A primary button is filled with Accent and has white text; the others are white with Accent
    /// text and border. Minimum width 0 leaves the width to AutoSize, with a height of at least 34.
    /// </summary>
    public static void Button(Button button, bool primary = false)
    {
        button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = primary ? Accent : Border; button.BackColor = primary ? Accent : Color.White;
        button.ForeColor = primary ? Color.White : Accent; button.AutoSize = true; button.MinimumSize = new Size(0, 34); button.Padding = new Padding(10, 0, 10, 0);
        button.Margin = new Padding(0, 4, 8, 8); button.Cursor = Cursors.Hand;
    }
    public static void Check(CheckBox checkBox) { checkBox.AutoSize = true; checkBox.ForeColor = Ink; checkBox.Margin = new Padding(0, 2, 0, 6); }
    public static Label Copyright(string version) => Text($"© 2026 GarnoLin · Total Screen Catcher {version}", 640, 8, false, true);
}

/// <summary>
/// A panel that stacks its children top-down at a fixed width; Fill is its background.
/// </summary>
internal sealed class Surface : FlowLayoutPanel
{
    /// <summary>
    /// Equal minimum and maximum widths fix the width, so only the height follows the children.
    /// </summary>
    public Surface(int width)
    {
        FlowDirection = FlowDirection.TopDown; WrapContents = false; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        MinimumSize = new Size(width, 0); MaximumSize = new Size(width, 0); Padding = new Padding(15); Margin = new Padding(0, 0, 0, 12); Fill = Color.White;
    }
    public Color Fill { get => BackColor; set => BackColor = value; }
}

/// <summary>
/// Section headings with a glyph of Font Awesome Free 6.7.2 Solid (SIL OFL 1.1), embedded as
/// FontAwesome.Solid.ttf.
/// </summary>
internal static class SectionIcons
{
    /// <summary>
    /// Load runs once, when SectionIcons is first used, and writes a file as a side effect.
    /// </summary>
    static readonly Font Glyphs = Load();
    /// <summary>
    /// libgdiplus (Mono) draws a private font only once fontconfig knows its file too, and then by
    /// name.
    /// </summary>
    [DllImport("libfontconfig.so.1")] static extern bool FcConfigAppFontAddFile(IntPtr config, string file);
    /// <summary>
    /// File.Create overwrites any earlier copy under the same versioned name. On Unix the file is
    /// registered with fontconfig before the collection loads it, and the font is built by family
    /// name, not from the family object.
    /// </summary>
    static Font Load()
    {
        var path = Path.Combine(Path.GetTempPath(), "TotalScreenCatcher-" + ProductInfo.Version + "-FontAwesome.Solid.ttf");
        using (var file = File.Create(path)) AppTheme.Resource("FontAwesome.Solid.ttf").CopyTo(file);
        var unix = Environment.OSVersion.Platform == PlatformID.Unix;
        if (unix) FcConfigAppFontAddFile(IntPtr.Zero, path);
        var fonts = new PrivateFontCollection();
        fonts.AddFontFile(path);
        return unix ? new Font(fonts.Families[0].Name, 13) : new Font(fonts.Families[0], 13);
    }
    public static Control Heading(string key, string glyph, int width)
    {
        var row = AppTheme.Row(); row.Margin = new Padding(0, 0, 0, 6);
        row.Controls.Add(new Label { Text = glyph, Font = Glyphs, ForeColor = AppTheme.Accent, AutoSize = true, Margin = new Padding(0, 2, 6, 0) });
        // The heading text gets 36 pixels less than the full width, leaving room for the glyph.
        row.Controls.Add(AppTheme.Text(L.T(key), width - 36, 12, true));
        return row;
    }
}

/// <summary>
/// The provider name is both the caption and the key that PurchaseLinks.For accepts.
/// </summary>
internal sealed class PaymentButton : Button
{
    public PaymentButton(string provider) { Text = provider; AppTheme.Button(this); }
}

internal static class PurchaseLinks
{
    /// <summary>
    /// Only the two listed names map to a link; any other throws.
    /// </summary>
    public static string For(string provider) => provider switch
    {
        "Mercado Pago" => "https://ventas.example/comprar/mercadopago",
        "PayPal" => "https://ventas.example/comprar/paypal",
        _ => throw new ArgumentOutOfRangeException(nameof(provider))
    };
}

internal static class BrandAssets
{
    public static Image Logo { get; } = Image.FromStream(AppTheme.Resource("Brand.Logo.png"));
}

internal static class ProductInfo
{
    public static string Version => typeof(ProductInfo).Assembly.GetName().Version!.ToString(3);
}
