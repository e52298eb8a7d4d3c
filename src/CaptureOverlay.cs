/*
 * Freezes the screen for a capture. The screenshot is drawn in a borderless topmost window over
 * the given bounds, and the user drags a rectangle or a freehand path, or clicks once in Window
 * mode. Mouse down starts a new drag, each move extends it and clips it to the bitmap, and mouse
 * up either closes the dialog with OK or clears it for another try. The caller reads Selection and
 * Outline after the dialog closes and passes them to Crop, which shifts the outline into the
 * cropped bitmap's coordinates.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace TotalScreenCatcher;

/// <summary>
/// In the order of MainForm's mode list.
/// </summary>
internal enum CaptureMode { Rectangle, Window, FullScreen, Freeform }

/// <summary>
/// A borderless topmost window over the captured area that shows the frozen screenshot. Selection
/// and Outline are in bitmap coordinates; Esc cancels, and an empty selection is not taken.
/// </summary>
internal sealed class CaptureOverlay : Form
{
    /// <summary>
    /// Only drawn and measured here; this form never disposes it.
    /// </summary>
    readonly Bitmap screenshot;
    readonly CaptureMode mode;
    readonly List<Point> points = new();
    Point start;
    bool dragging;
    public Rectangle Selection { get; private set; }
    public Point[] Outline => points.ToArray();

    public CaptureOverlay(Bitmap screenshot, Rectangle bounds, CaptureMode mode)
    {
        this.screenshot = screenshot; this.mode = mode;
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; Bounds = bounds; TopMost = true;
        ShowInTaskbar = false; DoubleBuffered = true; Cursor = Cursors.Cross;
        // Activating on show gives the overlay keyboard focus, so Esc reaches OnKeyDown.
        Shown += (_, _) => Activate();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel;
        base.OnKeyDown(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        // Window mode takes the window under the cursor, which MainForm finds once this closes.
        if (mode == CaptureMode.Window) { DialogResult = DialogResult.OK; return; }
        // Each press discards the previous path and selection.
        dragging = true; start = e.Location; points.Clear(); points.Add(e.Location); Selection = Rectangle.Empty;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!dragging) return;
        points.Add(e.Location);
        // In freeform mode, FromLTRB's right and bottom are exclusive, hence +1: points with X
        // from 5 to 10 give width 6. Dragging from (50,40) to (20,90) gives a rectangle at (20,40)
        // sized 30×50.
        var area = mode == CaptureMode.Freeform
            ? Rectangle.FromLTRB(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X) + 1, points.Max(p => p.Y) + 1)
            : Rectangle.FromLTRB(Math.Min(start.X, e.X), Math.Min(start.Y, e.Y), Math.Max(start.X, e.X), Math.Max(start.Y, e.Y));
        // Clipping to the bitmap keeps a drag that leaves the window within the screenshot.
        Selection = Rectangle.Intersect(area, new Rectangle(Point.Empty, screenshot.Size));
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!dragging) return;
        dragging = false;
        // Both sides must exceed one pixel, and a freehand path needs at least three points to
        // form a polygon; otherwise the overlay stays open.
        if (Selection.Width > 1 && Selection.Height > 1 && (mode != CaptureMode.Freeform || points.Count > 2)) DialogResult = DialogResult.OK;
        else { Selection = Rectangle.Empty; points.Clear(); Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.DrawImageUnscaled(screenshot, 0, 0);
        // The whole client area is dimmed except the path; with no selection, nothing is excluded
        // and everything is shaded.
        using var shade = new Region(ClientRectangle);
        using var path = new GraphicsPath();
        if (mode == CaptureMode.Freeform && points.Count > 2) path.AddPolygon(points.ToArray()); else if (!Selection.IsEmpty) path.AddRectangle(Selection);
        shade.Exclude(path);
        using var brush = new SolidBrush(Color.FromArgb(110, Color.Black));
        e.Graphics.FillRegion(brush, shade);
        using var pen = new Pen(AppTheme.Accent, 2);
        e.Graphics.DrawPath(pen, path);
    }

    /// <summary>
    /// A new bitmap of the selection; with an outline, what lies outside it is transparent.
    /// </summary>
    public static Bitmap Crop(Bitmap bitmap, Rectangle selection, Point[]? outline)
    {
        // Point (120,80) with the selection at (100,50) becomes (20,30) in the result, whose
        // origin is the selection's corner.
        var result = new Bitmap(selection.Width, selection.Height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(result);
        using var path = new GraphicsPath();
        if (outline is { Length: > 2 })
        {
            path.AddPolygon(outline.Select(p => new Point(p.X - selection.X, p.Y - selection.Y)).ToArray());
            graphics.SetClip(path);
        }
        // Copies the selection rectangle at 1:1 pixel scale into the full result.
        graphics.DrawImage(bitmap, new Rectangle(Point.Empty, selection.Size), selection, GraphicsUnit.Pixel);
        return result;
    }
}
