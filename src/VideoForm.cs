/*
 * A Windows Forms window that sets up and runs one screen recording at a time. The user picks a
 * monitor, an optional area, a quality and the audio sources, and can set a keyboard shortcut that
 * MainForm registers. Start runs a three-second countdown, creates a VideoSession and hands it to
 * a watcher. The watcher stops the session if its Completion ends, or offers recovery if it
 * faults. Stop finalizes the session and repeats a save dialog until the file is saved or the user
 * cancels. The session field and the transitioning and finalizing flags keep start, stop and pause
 * requests from overlapping.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TotalScreenCatcher;

internal sealed class VideoForm : Form
{
    /// <summary>
    /// Item positions match the screens array, so SelectedIndex is used directly as an index into
    /// screens.
    /// </summary>
    private readonly ComboBox monitor = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 410 };
    private readonly ComboBox quality = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly CheckBox area = new() { Text = L.T("Seleccionar un área del monitor"), AutoSize = true };
    private readonly CheckBox systemAudio = new() { Text = L.T("Audio del equipo"), AutoSize = true };
    private readonly CheckBox microphone = new() { Text = L.T("Micrófono"), AutoSize = true };
    private readonly Button start = new() { Text = L.T("● Iniciar grabación"), AutoSize = true };
    private readonly Button pause = new() { Text = L.T("Pausar"), AutoSize = true, Enabled = false };
    private readonly Button stop = new() { Text = L.T("■ Detener y guardar"), AutoSize = true, Enabled = false };
    private readonly Label indicator = new()
    {
        Text = L.T("Listo · MP4 / H.264 / AAC · 30 FPS"), AutoSize = true,
        MaximumSize = new Size(510, 0)
    };
    /// <summary>
    /// Refreshes the elapsed time in the indicator four times a second; it runs only between a
    /// successful start and a stop or failure.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 250 };
    private readonly MainForm main;
    /// <summary>
    /// Read once when the form is built; the monitor list and SelectedIndex always refer to this
    /// snapshot.
    /// </summary>
    private readonly Screen[] screens = Screen.AllScreens;
    private VideoSession? session;
    /// <summary>
    /// True for the whole of StartAsync, including area selection and the countdown; pause, stop
    /// and toggle requests do nothing while it is set.
    /// </summary>
    private bool transitioning;
    /// <summary>
    /// Stays true from the start of StartAsync until the finally block of StopAsync, so ToggleAsync
    /// treats the countdown and finalizing as busy.
    /// </summary>
    public bool HasWork => transitioning || finalizing || session != null;
    /// <summary>
    /// Set while StopAsync runs so that WatchAsync neither stops the session a second time nor
    /// offers recovery when the session completes during finalizing.
    /// </summary>
    private bool finalizing;

    public VideoForm(MainForm main, Settings settings)
    {
        this.main = main; Text = L.T("Grabar vídeo · Total Screen Catcher"); AppTheme.Window(this);
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        var stack = AppTheme.Stack(22); stack.Dock = DockStyle.Fill;
        stack.Controls.Add(AppTheme.Text(L.T("Grabación de pantalla"), 540, 18, true));
        stack.Controls.Add(AppTheme.Text(L.T("Vídeo MP4 · H.264 + AAC · 30 FPS"), 540, 9, false, true));
        var target = new Surface(540);
        target.Controls.Add(AppTheme.Text(L.T("Pantalla y calidad"), 500, 10, true));
        AppTheme.Input(monitor, 504); AppTheme.Input(quality, 240); AppTheme.Check(area);
        // Each entry shows the monitor number and size, for example "Monitor 2 · 1920 × 1080", and
        // marks the primary screen.
        for (var i = 0; i < screens.Length; i++)
            monitor.Items.Add($"{L.T("Monitor")} {i + 1} · {screens[i].Bounds.Width} × {screens[i].Bounds.Height}{(screens[i].Primary ? " · " + L.T("principal") : "")}");
        // FindIndex returns -1 when no screen is primary, and Math.Max turns that into the first
        // monitor.
        monitor.SelectedIndex = Math.Max(0, Array.FindIndex(screens, s => s.Primary));
        quality.Items.AddRange(new object[] { L.T("720p · menor tamaño"), L.T("1080p · más detalle") });
        // Index 0 is passed later as 720 and index 1 as 1080; 1080 is the default.
        quality.SelectedIndex = 1; target.Controls.Add(monitor); target.Controls.Add(area); target.Controls.Add(quality); stack.Controls.Add(target);
        var audio = new Surface(540); audio.Controls.Add(AppTheme.Text(L.T("Elegí el audio"), 500, 10, true));
        AppTheme.Check(systemAudio); AppTheme.Check(microphone); var audioRow = Row();
        audioRow.Controls.Add(systemAudio); systemAudio.Margin = new Padding(0, 2, 24, 8); audioRow.Controls.Add(microphone);
        audio.Controls.Add(audioRow); audio.Controls.Add(AppTheme.Text(L.T("Ambos, uno o ninguno. Dispositivos de Windows."),500, 9, false, true)); stack.Controls.Add(audio);
        var shortcut = new Surface(540); shortcut.Controls.Add(AppTheme.Text(L.T("Atajo para iniciar / detener"), 500, 10, true));
        // These locals are captured by the closures below; edits reach MainForm only when Assign
        // is clicked, and settings is only read here.
        var field = new TextBox { ReadOnly = true, Width = 260 }; var modifiers = settings.VideoModifiers; var key = settings.VideoKey;
        void ShowShortcut()
        {
            // Modifiers are listed in a fixed order: Ctrl, Alt, Shift, then the key name; Ctrl and
            // Shift with R gives "Ctrl + Shift + R".
            field.Text = $"{((modifiers & Native.MOD_CONTROL) != 0 ? "Ctrl + " : "")}{((modifiers & Native.MOD_ALT) != 0 ? "Alt + " : "")}{((modifiers & Native.MOD_SHIFT) != 0 ? L.T("Shift") + " + " : "")}{(Keys)key}";
        }
        ShowShortcut(); field.KeyDown += (_, e) =>
        {
            // Suppressing the key press keeps it out of the text box; a lone modifier or Windows
            // key returns early, so the shortcut always needs a non-modifier key.
            e.SuppressKeyPress = true; if (e.KeyCode is Keys.ControlKey or Keys.Menu or Keys.ShiftKey or Keys.LWin or Keys.RWin) return;
            modifiers = (e.Control ? Native.MOD_CONTROL : 0) | (e.Alt ? Native.MOD_ALT : 0) | (e.Shift ? Native.MOD_SHIFT : 0); key = (uint)e.KeyCode; ShowShortcut();
        };
        AppTheme.Input(field, 330); field.Margin = new Padding(0, 7, 12, 0);
        var assign = new Button { Text = L.T("Asignar") }; AppTheme.Button(assign);
        // The bool from SetVideoShortcut only picks which message to show.
        assign.Click += (_, _) => indicator.Text = main.SetVideoShortcut(modifiers, key) ? L.T("Atajo de vídeo activado.") : L.T("Atajo ocupado o reservado. Elegí otro.");
        var shortcutRow = Row(); shortcutRow.Controls.Add(field); shortcutRow.Controls.Add(assign); shortcut.Controls.Add(shortcutRow); stack.Controls.Add(shortcut);
        AppTheme.Button(start, true); AppTheme.Button(pause);
        AppTheme.Button(stop); var row = Row(); row.Margin = new Padding(0, 0, 0, 12);
        row.Controls.Add(start); row.Controls.Add(pause); row.Controls.Add(stop); stack.Controls.Add(row);
        var status = new Surface(540) { Fill = AppTheme.Soft, Padding = new Padding(14, 10, 14, 10) };
        indicator.Font = new Font("Segoe UI Semibold", 9); indicator.Margin = Padding.Empty;
        status.Controls.Add(indicator); stack.Controls.Add(status); stack.Controls.Add(AppTheme.Text(
            L.T("Al detener elegís dónde guardar. Cancelar descarta el vídeo.\nLa X oculta los controles y la grabación continúa."), 540, 9, false, true));
        Controls.Add(stack);
        void OnLanguageChanged()
        {
            // Items.Clear resets the selection, so the old index is kept and clamped back into
            // range after the labels are rebuilt in the new language.
            ShowShortcut(); var last = monitor.SelectedIndex; monitor.Items.Clear();
            for (var i = 0; i < screens.Length; i++)
                monitor.Items.Add($"{L.T("Monitor")} {i + 1} · {screens[i].Bounds.Width} × {screens[i].Bounds.Height}{(screens[i].Primary ? " · " + L.T("principal") : "")}");
            monitor.SelectedIndex = Math.Clamp(last, 0, screens.Length - 1); UpdateIndicator();
        }
        // L.Changed is a static event, so the handler is removed on Disposed; otherwise it would
        // keep running against a disposed form.
        L.Changed += OnLanguageChanged;
        Disposed += (_, _) =>
        {
            L.Changed -= OnLanguageChanged;
        };
        start.Click += async (_, _) => await StartAsync();
        stop.Click += async (_, _) => await StopAsync();
        pause.Click += (_, _) =>
        {
            // If TogglePause throws, only the indicator changes; the button text keeps its last
            // state.
            if (session == null || transitioning || finalizing) return;
            try
            {
                session.TogglePause();
                pause.Text = session.IsPaused ? L.T("Reanudar") : L.T("Pausar");
                UpdateIndicator();
            }
            catch { indicator.Text = L.T("No se pudo cambiar la pausa."); }
        };
        timer.Tick += (_, _) => UpdateIndicator();
        // A user close only hides the window, so the recording and session continue; other close
        // reasons let the form close.
        FormClosing += (_, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
    }

    private static FlowLayoutPanel Row()
    {
        return new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
    }

    private void UpdateIndicator()
    {
        // When idle it returns, so messages such as "saved" or "discarded" stay visible.
        if (session == null) return;
        indicator.ForeColor = Color.Firebrick;
        indicator.Text = $"{(session.IsPaused ? L.T("Ⅱ Pausado") : L.T("● Grabando"))} · {session.Duration.Elapsed:hh\\:mm\\:ss} · {L.T("Equipo")}: {(systemAudio.Checked ? L.T("sí") : L.T("no"))} · Mic: {(microphone.Checked ? L.T("sí") : L.T("no"))}";
    }

    /// <summary>
    /// Called from finally blocks after awaits, so it returns if the form was disposed in the
    /// meantime; active disables setup and Start and enables Pause and Stop.
    /// </summary>
    private void SetControls(bool active)
    {
        if (IsDisposed) return;
        monitor.Enabled = area.Enabled = quality.Enabled = systemAudio.Enabled = microphone.Enabled = !active; start.Enabled = !active;
        pause.Enabled = stop.Enabled = active;
    }
    public async Task ToggleAsync()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        // The shortcut path: a busy form gets StopAsync, which itself ignores the request during a
        // start, so pressing the shortcut during the countdown has no effect.
        if (HasWork) await StopAsync(); else await StartAsync();
    }
    private async Task StartAsync()
    {
        if (HasWork || !Licenses.Require(this)) return;
        // SetControls(true) enables Pause and Stop, but they are disabled again until a session
        // actually exists.
        transitioning = true; SetControls(true); pause.Enabled = stop.Enabled = false;
        try
        {
            var selected = screens[monitor.SelectedIndex];
            Rectangle? crop = null;
            if (area.Checked)
            {
                // The form is hidden and the code waits 200 ms before copying the screen, giving
                // the window time to disappear.
                Hide(); await Task.Delay(200);
                using var source = new Bitmap(selected.Bounds.Width, selected.Bounds.Height);
                using (var graphics = Graphics.FromImage(source))
                {
                    graphics.CopyFromScreen(selected.Bounds.Location, Point.Empty, selected.Bounds.Size);
                }
                using var overlay = new CaptureOverlay(source, selected.Bounds, CaptureMode.Rectangle);
                // If the selection is cancelled, the finally block sees no session, resets the
                // controls and shows the form again.
                if (overlay.ShowDialog() != DialogResult.OK) return;
                crop = overlay.Selection;
                Show();
            }
            indicator.ForeColor = Color.Firebrick;
            // Counts 3, 2, 1 at one-second steps; if the form is disposed during a delay, the
            // method stops and the finally block skips the UI.
            for (var i = 3; i > 0; i--)
            {
                L.Set(indicator, "Grabación en {0}…", i); await Task.Delay(1000); if (IsDisposed) return;
            }
            session = new VideoSession(); session.Start(VideoSession.Options(selected.DeviceName, crop, quality.SelectedIndex == 0 ? 720 : 1080,
                systemAudio.Checked, microphone.Checked));
            // WatchAsync is started without being awaited; its own try/catch handles both normal
            // completion and faults.
            pause.Enabled = stop.Enabled = true; timer.Start(); UpdateIndicator(); main.SetRecordingIndicator(true); _ = WatchAsync(session);
        }
        catch (Exception)
        {
            // The session is cleared so that HasWork becomes false and the finally block restores
            // the idle controls.
            session?.Dispose(); session = null; MessageBox.Show(this, L.T("No se pudo iniciar la grabación."), L.T("Vídeo"));
        }
        finally
        {
            transitioning = false;
            if (!IsDisposed)
            {
                if (session == null)
                {
                    SetControls(false); indicator.Text = L.T("Listo · Grabación no iniciada");
                }
                Show();
            }
        }
    }
    private async Task WatchAsync(VideoSession current)
    {
        try
        {
            // ReferenceEquals keeps a stale session from stopping a newer one; the finalizing
            // check prevents a second StopAsync when finalizing itself ends the session.
            await current.Completion; if (!IsDisposed && ReferenceEquals(session, current) && !finalizing) await StopAsync();
        }
        catch
        {
            if (IsDisposed || !ReferenceEquals(session, current) || finalizing) return;
            // Recovery is offered on the live session before Dispose, then the form is reset to
            // idle just as the finally block of StopAsync does.
            OfferRecovery(current); current.Dispose(); session = null; timer.Stop(); SetControls(false); pause.Text = L.T("Pausar"); main.SetRecordingIndicator(false);
            indicator.Text = L.T("La grabación falló. Revisá audio, permisos y espacio en disco."); Show();
        }
    }
    public async Task StopAsync()
    {
        // The session is copied to current so that the finally block disposes exactly this
        // session.
        if (session == null || transitioning || finalizing) return; finalizing = true; pause.Enabled = stop.Enabled = false; timer.Stop(); var current = session;
        try
        {
            // If the form is disposed while finalizing, the method returns at once, but the
            // finally block still disposes the session.
            indicator.Text = L.T("Finalizando MP4…"); await current.StopAsync(); if (IsDisposed) return; main.SetRecordingIndicator(false);
            TopMost = false; Show(); Activate(); var saved = false;
            // The dialog repeats after an IO or permission error only when the user picks Retry;
            // Cancel in either dialog discards the recording. The file name is "Grabación" plus a
            // yyyyMMdd-HHmmss timestamp.
            while (!saved)
            {
                using var save = new SaveFileDialog { Filter = $"{L.T("Vídeo")} MP4|*.mp4", DefaultExt = "mp4", AddExtension = true,
                    OverwritePrompt = true, FileName = $"{L.T("Grabación")}-{DateTime.Now:yyyyMMdd-HHmmss}" };
                if (save.ShowDialog(this) != DialogResult.OK) { indicator.Text = L.T("Grabación descartada."); return; }
                try { current.Save(save.FileName); indicator.Text = L.T("Vídeo guardado."); saved = true; }
                catch (IOException)
                {
                    if (MessageBox.Show(this, L.T("No se pudo guardar. ¿Querés elegir otro destino?"), L.T("Vídeo"), MessageBoxButtons.RetryCancel) == DialogResult.Cancel) { indicator.Text = L.T("Grabación descartada."); return; }
                }
                catch (UnauthorizedAccessException)
                {
                    if (MessageBox.Show(this, L.T("No hay permiso para guardar ahí. ¿Querés elegir otro destino?"), L.T("Vídeo"), MessageBoxButtons.RetryCancel) == DialogResult.Cancel) { indicator.Text = L.T("Grabación descartada."); return; }
                }
            }
        }
        catch (Exception)
        {
            // This covers failures from current.StopAsync and any Save exception other than the
            // two handled above.
            if (!IsDisposed) { indicator.Text = L.T("No se pudo finalizar el vídeo."); OfferRecovery(current); }
        }
        finally
        {
            // Runs after a save, a discard or a failure: the session is always disposed and the
            // form returns to idle.
            current.Dispose(); session = null; finalizing = false; main.SetRecordingIndicator(false); SetControls(false); pause.Text = L.T("Pausar");
            indicator.ForeColor = SystemColors.ControlText;
        }
    }
    private void OfferRecovery(VideoSession current)
    {
        // No prompt is shown when the temporary file is missing.
        if (!File.Exists(current.FilePath)) return;
        if (MessageBox.Show(this, L.T("Conservar temporal para recuperación") + "?\n" + current.FilePath, L.T("Vídeo"), MessageBoxButtons.YesNo) == DialogResult.Yes)
            current.PreserveForRecovery();
    }
    protected override void Dispose(bool disposing)
    {
        // The IsDisposed check makes a repeated Dispose skip disposing the timer and session
        // again.
        if (disposing && !IsDisposed)
        {
            timer.Dispose(); session?.Dispose(); session = null;
        }
        base.Dispose(disposing);
    }
}
