/*
 * Builds the help and about dialogs and the round icon buttons for the header. HeaderIconButton
 * paints a circle holding a globe-like outline for the label "Idioma", a question mark for "Ayuda"
 * or an i for any other label, and sets its accessible name and tooltip from L.T(label). Both
 * classes subscribe to L.Changed to refresh their texts and unsubscribe on Disposed.
 */
using System.Drawing.Drawing2D;

namespace TotalScreenCatcher;

// Header action buttons draw simple monochrome icons and expose
// an accessible name and tooltip for their label.
internal sealed class HeaderIconButton : Button
{
    private readonly string label;
    private readonly ToolTip tooltip = new();
    public HeaderIconButton(string label, string name)
    {
        this.label = label; Name = name; Text = ""; AutoSize = false; Size = new Size(34, 34); Margin = new Padding(4, 0, 0, 0);
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; BackColor = AppTheme.Canvas; ForeColor = AppTheme.Accent;
        FlatAppearance.MouseOverBackColor = AppTheme.Soft; FlatAppearance.MouseDownBackColor = AppTheme.Border; Cursor = Cursors.Hand; ApplyTranslation();
        // Unsubscribing on Disposed keeps the event source from holding on to the button or
        // calling it after disposal. The tooltip is released there too.
        L.Changed += ApplyTranslation; Disposed += (_, _) => { L.Changed -= ApplyTranslation; tooltip.Dispose(); };
    }
    private void ApplyTranslation()
    {
        AccessibleName = L.T(label); tooltip.SetToolTip(this, L.T(label));
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e); var graphics = e.Graphics; graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The icon spans 61% of the smaller side and is centred. Example: 34x34 gives a
        // 20.74-pixel circle at 6.63, 6.63.
        var size = Math.Min(Width, Height) * .61f;
        var rect = new RectangleF((Width - size) / 2, (Height - size) / 2, size, size);
        using var pen = new Pen(Enabled ? ForeColor : SystemColors.GrayText, 1.7f);
        graphics.DrawEllipse(pen, rect);
        // The untranslated label picks the icon, so the drawing does not change with the language.
        if (label == "Idioma") {
            graphics.DrawEllipse(pen, rect.X + rect.Width * .27f, rect.Y, rect.Width * .46f, rect.Height);
            graphics.DrawLine(pen, rect.Left, rect.Y + rect.Height / 2, rect.Right, rect.Y + rect.Height / 2);
            return;
        }
        // The glyph is 52% of the circle, set in pixels so it scales with the button size.
        using var font = new Font("Segoe UI", size * .52f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(pen.Color);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        graphics.DrawString(label == "Ayuda" ? "?" : "i", font, brush, rect, format);
    }
}

internal sealed class InformationForm : Form
{
    /// <summary>
    /// about picks between the logo and credits card and the tabbed help topics. Both layouts get
    /// the same close button and title refresh.
    /// </summary>
    public InformationForm(bool about)
    {
        Text = L.T(about ? "Acerca de" : "Ayuda") + " · Total Screen Catcher";
        AppTheme.Window(this);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        MaximizeBox = false;
        var layout = AppTheme.Stack(18);
        layout.Dock = DockStyle.Fill;
        layout.Controls.Add(AppTheme.Text(L.T(about ? "Acerca de" : "Ayuda"), 620, 18, true));
        if (about)
        {
            layout.Controls.Add(new PictureBox { Image = BrandAssets.Logo, Size = new Size(280, 114), SizeMode = PictureBoxSizeMode.Zoom, AccessibleName = "Total Screen Catcher" });
            var card = new Surface(620); card.Controls.Add(AppTheme.Text(L.T("Equipo del producto: GarnoLin"), 580, 12, true));
            var version = AppTheme.Text(L.T("Versión") + ": " + ProductInfo.Version + " · Windows x64", 580, 9);
            card.Controls.Add(version);
            // The version line is rebuilt when L.Changed fires, and the handler is removed once
            // the form is disposed.
            Action refreshVersion = () => version.Text = L.T("Versión") + ": " + ProductInfo.Version + " · Windows x64";
            L.Changed += refreshVersion; Disposed += (_, _) => L.Changed -= refreshVersion;
            card.Controls.Add(AppTheme.Text(L.T("Tecnología: .NET, Windows Forms y OCR de Windows."), 580));
            card.Controls.Add(AppTheme.Text(L.T("Grabación: ScreenRecorderLib — Alex Sample (MIT)."), 580));
            card.Controls.Add(AppTheme.Text(L.T("Iconos: Font Awesome Free 6.7.2 · Fonticons, Inc. (SIL OFL 1.1)."), 580));
            layout.Controls.Add(card); layout.Controls.Add(AppTheme.Copyright(ProductInfo.Version));
        }
        else
        {
            var topics = new TabControl { Size = new Size(620, 430), Multiline = true, Name = "HelpTopics" };
            foreach (var (title, key) in new[] {
                ("Capturas", "help.capture"), ("Vídeo y audio", "help.video"), ("Atajos y bandeja", "help.shortcuts"),
                ("Privacidad y archivos", "help.privacy"), ("Licencia", "help.license") })
            {
                var page = new TabPage(L.T(title)) { BackColor = Color.White, Padding = new Padding(16) };
                // UseMnemonic is off, so an ampersand in help text is shown as written instead of
                // turning into an access-key underline.
                var label = new Label { Dock = DockStyle.Fill, AutoSize = false, Font = new Font("Segoe UI", 10), ForeColor = AppTheme.Ink, UseMnemonic = false };
                L.Set(label, key); page.Controls.Add(label); topics.TabPages.Add(page);
            }
            layout.Controls.Add(topics);
        }
        var close = new Button { Text = L.T("Cerrar") };
        AppTheme.Button(close); close.Click += (_, _) => Close(); layout.Controls.Add(close);
        Controls.Add(layout);
        // The IsDisposed check stops a late event from setting Text on a disposed form.
        Action refreshTitle = () => { if (!IsDisposed) Text = L.T(about ? "Acerca de" : "Ayuda") + " · Total Screen Catcher"; };
        L.Changed += refreshTitle; Disposed += (_, _) => L.Changed -= refreshTitle;
    }
}
