/*
 * Runs a tray-resident main window that builds its whole interface in the constructor and
 * registers two system-wide hotkeys on its window handle. One hotkey captures the screen and the
 * other toggles video recording. A capture goes through CaptureAsync: it hides the window, copies
 * the virtual screen and lets an overlay pick a region unless the mode is full screen. It then
 * crops, puts the image on the clipboard and optionally runs OCR, after which PresentCaptureResult
 * opens a tracked ResultForm. The flags capturing, exiting and exitPromptOpen gate re-entry.
 * Hotkeys, the recorder and new captures are ignored while an exit is under way, and exiting is
 * refused while a capture, recording or busy result is still working.
 */
using System.Diagnostics;

namespace TotalScreenCatcher;

internal sealed class MainForm : Form
{
    /// <summary>
    /// WM_HOTKEY carries the registration id in WParam, so these two ids must stay distinct for
    /// WndProc to tell the hotkeys apart.
    /// </summary>
    private const int CaptureHotkeyId = 1;
    private const int VideoHotkeyId = 2;

    private readonly Settings settings;
    private readonly CheckBox ask = new() { Text = L.T("Consultar qué hacer después de capturar"), AutoSize = true };
    private readonly CheckBox ocr = new() { Text = L.T("Reconocer caracteres en la imagen (OCR local)"), AutoSize = true };
    private readonly ComboBox mode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 205 };
    private readonly TextBox shortcut = new() { ReadOnly = true, Width = 205 };
    private readonly Label status = new() { AutoSize = true, MaximumSize = new Size(660, 0) };
    private readonly NotifyIcon tray;
    /// <summary>
    /// Set for the whole of CaptureAsync and cleared only in FinishCapture. It blocks a second
    /// capture and makes ExitApplication refuse to quit.
    /// </summary>
    private bool capturing;
    /// <summary>
    /// Set just before Close so that OnFormClosing lets the close through instead of hiding the
    /// window.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// True only while the exit confirmation is showing. It makes hotkeys, ShowVideo, CaptureAsync
    /// and a nested ExitApplication do nothing until the user answers.
    /// </summary>
    private bool exitPromptOpen;
    /// <summary>
    /// Pre-incremented for each ResultForm, so the first review window gets number 1.
    /// </summary>
    private long captureNumber;
    /// <summary>
    /// Review windows still open. Each one removes itself from this set when it is disposed.
    /// </summary>
    private readonly HashSet<ResultForm> pendingResults = new();
    /// <summary>
    /// Kept so that a language change can rebuild the tray tooltip for the current recording state.
    /// </summary>
    private bool recordingActive;
    private VideoForm? video;
    private readonly System.Windows.Forms.Timer licenseTimer = new() { Interval = 1000 };
    /// <summary>
    /// The combination shown in the shortcut box. It becomes the real hotkey only after Assign
    /// registers it successfully.
    /// </summary>
    private uint pendingModifiers;
    private uint pendingKey;

    internal int PendingCaptureCount => pendingResults.Count;

    public MainForm()
    {
        // Loaded first because later controls and the pending shortcut read their initial values
        // from it.
        settings = Settings.Load();
        Text = "Total Screen Catcher";
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        MaximizeBox = false;
        AppTheme.Window(this);

        var page = AppTheme.Stack(20);
        page.Dock = DockStyle.Fill;

        var brand = AppTheme.Row();
        brand.Margin = new Padding(0, 0, 0, 12);
        brand.Controls.Add(new PictureBox
        {
            Image = BrandAssets.Logo,
            Size = new Size(250, 102),
            SizeMode = PictureBoxSizeMode.Zoom,
            Margin = new Padding(0, 0, 24, 0),
            AccessibleName = "Total Screen Catcher"
        });
        var copy = AppTheme.Stack(0);
        copy.Margin = new Padding(0, 18, 0, 0);
        copy.Controls.Add(AppTheme.Text(L.T("Capturá. Grabá."), 330, 14, true));
        copy.Controls.Add(AppTheme.Text(L.T("Convertí tu pantalla en imagen,\nvídeo o texto editable."), 330, 9, false, true));
        brand.Controls.Add(copy);
        page.Controls.Add(brand);
        var headerActions = new FlowLayoutPanel
        {
            Name = "HeaderActions",
            Size = new Size(640, 36),
            AutoSize = false,
            WrapContents = false,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Padding(0, 0, 0, 4)
        };
        var help = new HeaderIconButton("Ayuda", "HelpAction");
        help.Click += (_, _) => new InformationForm(false).Show(this);
        var about = new HeaderIconButton("Acerca de", "AboutAction");
        about.Click += (_, _) => new InformationForm(true).Show(this);
        var language = new HeaderIconButton("Idioma", "LanguageAction");
        var languageMenu = new ContextMenuStrip();
        foreach (var option in L.Languages)
        {
            var item = new ToolStripMenuItem(option.Name)
            {
                Tag = option.Code,
                Checked = option.Code == L.Current
            };
            // Each iteration captures its own option, so every menu item switches to its own
            // language code.
            item.Click += (_, _) => L.Change(option.Code);
            languageMenu.Items.Add(item);
        }
        // Opens the menu just below the button's lower-left corner.
        language.Click += (_, _) => languageMenu.Show(language, new Point(0, language.Height));
        // The menu is not a child control, so it would otherwise outlive the button.
        language.Disposed += (_, _) => languageMenu.Dispose();
        headerActions.Controls.Add(language);
        headerActions.Controls.Add(about);
        headerActions.Controls.Add(help);
        page.Controls.Add(headerActions);
        // Added after the brand row but moved to index 0 so the header buttons appear above the
        // logo.
        page.Controls.SetChildIndex(headerActions, 0);

        var actions = AppTheme.Row();
        var capturePanel = new Surface(374)
        {
            Margin = new Padding(0, 0, 12, 12),
            MinimumSize = new Size(374, 200)
        };
        capturePanel.Controls.Add(SectionIcons.Heading("Captura de pantalla", "\uF030", 344));
        capturePanel.Controls.Add(AppTheme.Text(L.T("Una imagen al portapapeles, al instante."), 330, 9, false, true));
        // CaptureAsync casts SelectedIndex directly to CaptureMode, so this item order has to
        // match that enum's values.
        mode.Items.AddRange([L.T("Rectángulo"), L.T("Ventana visible"), L.T("Pantalla completa"), L.T("Forma libre")]);
        mode.SelectedIndex = 0;
        AppTheme.Input(mode, 344);
        mode.Name = "CaptureMode";
        capturePanel.Controls.Add(mode);
        var capture = new Button
        {
            Text = L.T("＋  Nueva captura")
        };
        AppTheme.Button(capture, true);
        capture.MinimumSize = new Size(344, 36);
        // CaptureAsync handles its own exceptions, so awaiting it here cannot surface an error
        // into the event loop.
        capture.Click += async (_, _) => await CaptureAsync();
        capturePanel.Controls.Add(capture);
        Shown += (_, _) => capture.Focus();
        actions.Controls.Add(capturePanel);

        var recordingPanel = new Surface(254)
        {
            Fill = AppTheme.Soft,
            MinimumSize = new Size(254, 200)
        };
        recordingPanel.Controls.Add(SectionIcons.Heading("Vídeo con audio", "\uF03D", 224));
        recordingPanel.Controls.Add(AppTheme.Text(L.T("Grabá tu pantalla y elegí qué audio incluir."), 220, 9, false, true));
        recordingPanel.Controls.Add(AppTheme.Text("MP4 · 720p / 1080p", 220, 8, false, true));
        var recordVideo = new Button
        {
            Text = L.T("Abrir grabador  →")
        };
        AppTheme.Button(recordVideo, false);
        recordVideo.MinimumSize = new Size(224, 36);
        recordVideo.Click += (_, _) => ShowVideo();
        recordingPanel.Controls.Add(recordVideo);
        actions.Controls.Add(recordingPanel);
        page.Controls.Add(actions);

        var preferences = new Surface(640);
        preferences.Controls.Add(AppTheme.Text(L.T("Después de capturar"), 608, 10, true));
        ask.Checked = settings.Ask;
        ocr.Checked = settings.Ocr;
        AppTheme.Check(ask);
        AppTheme.Check(ocr);
        ocr.Text = L.T("Reconocer texto en la imagen (OCR local)");
        preferences.Controls.Add(ask);
        preferences.Controls.Add(ocr);
        preferences.Controls.Add(AppTheme.Text(L.T("PNG, TXT, DOCX y PDF desde la vista de revisión."), 600, 9, false, true));
        page.Controls.Add(preferences);

        var shortcutPanel = new Surface(640);
        shortcutPanel.Controls.Add(AppTheme.Text(L.T("Tu atajo de captura"), 608, 10, true));
        var row = AppTheme.Row();
        AppTheme.Input(shortcut, 320);
        shortcut.Margin = new Padding(0, 7, 12, 0);
        var assign = new Button { Text = L.T("Asignar atajo") };
        AppTheme.Button(assign, false);
        row.Controls.Add(shortcut);
        row.Controls.Add(assign);
        shortcutPanel.Controls.Add(row);
        shortcutPanel.Controls.Add(AppTheme.Text(L.T("Hacé clic en el campo y presioná una tecla o combinación."), 600, 9, false, true));
        page.Controls.Add(shortcutPanel);
        pendingModifiers = settings.Modifiers;
        pendingKey = settings.Key;
        UpdateShortcut();
        shortcut.KeyDown += (_, e) =>
        {
            e.SuppressKeyPress = true;
            // A bare modifier press returns early so that holding Ctrl alone is not stored as the
            // key. The Windows keys are ignored and never become part of the combination.
            if (e.KeyCode is Keys.ControlKey or Keys.Menu or Keys.ShiftKey or Keys.LWin or Keys.RWin) return;
            // For example, pressing Ctrl+Shift+S gives MOD_CONTROL | MOD_SHIFT with key Keys.S.
            pendingModifiers = (e.Control ? Native.MOD_CONTROL : 0) | (e.Alt ? Native.MOD_ALT : 0) | (e.Shift ? Native.MOD_SHIFT : 0);
            pendingKey = (uint)e.KeyCode;
            UpdateShortcut();
        };
        assign.Click += (_, _) =>
        {
            // An invalid combination is ignored without any message, and the old hotkey stays
            // registered.
            if (!Settings.ValidShortcut(pendingModifiers, pendingKey)) return;
            // The current registration is removed first so that registering the same or an
            // overlapping combination does not collide with itself.
            Native.UnregisterHotKey(Handle, CaptureHotkeyId);
            // MOD_NOREPEAT stops a held key from sending repeated WM_HOTKEY messages and starting
            // several captures.
            if (Native.RegisterHotKey(Handle, CaptureHotkeyId, pendingModifiers | Native.MOD_NOREPEAT, pendingKey))
            {
                settings.Modifiers = pendingModifiers;
                settings.Key = pendingKey;
                SaveSettings();
                status.Text = L.T("Atajo activado. Funciona mientras la aplicación está abierta o minimizada.");
            }
            else
            {
                // When the new combination is taken, the saved one is registered again. If that
                // also fails, no capture hotkey is active and the message says so.
                var restored = Native.RegisterHotKey(Handle, CaptureHotkeyId, settings.Modifiers | Native.MOD_NOREPEAT, settings.Key);
                status.Text = restored
                    ? L.T("El atajo está ocupado o reservado por Windows. Se conserva el anterior.")
                    : L.T("No hay un atajo activo. Elegí otra combinación.");
            }
        };
        // Each toggle is saved at once rather than on exit.
        ask.CheckedChanged += (_, _) => { settings.Ask = ask.Checked; SaveSettings(); };
        ocr.CheckedChanged += (_, _) => { settings.Ocr = ocr.Checked; SaveSettings(); };

        var statusPanel = new Surface(640)
        {
            Fill = AppTheme.Soft,
            Padding = new Padding(14, 10, 14, 10)
        };
        status.Text = L.T("Listo para capturar · Imagen al portapapeles por defecto");
        status.ForeColor = AppTheme.Accent;
        // Narrowed from the field's 660 so the wrapped text fits inside the 640-wide panel and its
        // padding.
        status.MaximumSize = new Size(608, 0);
        status.Font = new Font("Segoe UI", 9.0F);
        status.Margin = Padding.Empty;
        statusPanel.Controls.Add(status);
        page.Controls.Add(statusPanel);

        var license = new Surface(640)
        {
            Fill = AppTheme.Soft,
            Padding = new Padding(12)
        };
        var licenseRow = AppTheme.Row();
        var licenseState = AppTheme.Text("", 608, 9, true);
        licenseState.Margin = new Padding(0, 0, 0, 8);
        var activate = new Button { Text = L.T("Activar"), Name = "LicenseAction" };
        AppTheme.Button(activate, false);
        activate.Click += (_, _) =>
        {
            // The dialog is modal, and the using declaration disposes it once it closes.
            using var form = new LicenseForm();
            form.ShowDialog(this);
        };
        license.Controls.Add(licenseState);
        licenseRow.Controls.Add(activate);
        foreach (var provider in new[] { "Mercado Pago", "PayPal" })
        {
            var buy = new PaymentButton(provider) { Name = provider == "PayPal" ? "BuyPayPal" : "BuyMercadoPago" };
            buy.Click += (_, _) =>
            {
                try
                {
                    // UseShellExecute is needed for the operating system to open a link with its
                    // default handler. If that fails, the link is shown so the user can copy it.
                    Process.Start(new ProcessStartInfo(PurchaseLinks.For(provider)) { UseShellExecute = true });
                }
                catch
                {
                    MessageBox.Show(this,
                        L.T("No se pudo abrir el enlace de compra. Intentá nuevamente desde tu navegador.")
                        + Environment.NewLine + PurchaseLinks.For(provider),
                        "Total Screen Catcher");
                }
            };
            licenseRow.Controls.Add(buy);
        }
        license.Controls.Add(licenseRow);
        page.Controls.Add(license);

        // The timer tick and the language event can arrive while the form is being torn down, so
        // the label is updated only while the form is alive.
        void RefreshLicense()
        {
            if (!IsDisposed)
                licenseState.Text = LicensePresentation.Describe(Licenses.Current.Status);
        }

        licenseTimer.Tick += (_, _) => RefreshLicense();
        licenseTimer.Start();
        RefreshLicense();
        // The handler is removed on Disposed so the event source does not keep calling into a
        // disposed form.
        L.Changed += RefreshLicense;
        Disposed += (_, _) => L.Changed -= RefreshLicense;
        // The license dialog opens automatically once, on first show, only when licensing has not
        // started.
        Shown += (_, _) =>
        {
            if (Licenses.Current.Status.Kind == LicenseKind.NotStarted)
            {
                using var form = new LicenseForm();
                form.ShowDialog(this);
            }
        };

        page.Controls.Add(AppTheme.Text(L.T("Procesamiento local  ·  La X mantiene la app en la bandeja"), 640, 9, false, true));
        page.Controls.Add(AppTheme.Copyright(ProductInfo.Version));
        Controls.Add(page);

        var menu = new ContextMenuStrip();
        // Show alone would leave a window restored from the tray minimized, so the state is reset
        // and the window activated.
        menu.Items.Add(L.T("Abrir"), null, (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); });
        menu.Items.Add(L.T("Capturar"), null, async (_, _) => await CaptureAsync());
        menu.Items.Add(L.T("Grabación de vídeo"), null, (_, _) => ShowVideo());
        menu.Items.Add(L.T("Salir"), null, (_, _) => ExitApplication());
        tray = new NotifyIcon
        {
            Icon = AppTheme.BrandIcon,
            Text = "Total Screen Catcher",
            ContextMenuStrip = menu,
            Visible = true
        };
        tray.DoubleClick += (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); };

        // Saves the chosen language and rebuilds the texts built in code rather than at
        // construction: the Shift label in the shortcut box, the tray tooltip and the menu check
        // marks.
        void OnLanguageChanged()
        {
            settings.Language = L.Current;
            SaveSettings();
            UpdateShortcut();
            SetRecordingIndicator(recordingActive);
            foreach (ToolStripMenuItem item in languageMenu.Items)
                item.Checked = (string?)item.Tag == L.Current;
            L.ApplyMenu(menu);
        }

        L.Changed += OnLanguageChanged;
        Disposed += (_, _) => L.Changed -= OnLanguageChanged;
        L.ApplyMenu(menu);

        // Minimizing sends the window to the tray instead of the taskbar.
        Resize += (_, _) => { if (WindowState == FormWindowState.Minimized) Hide(); };
    }

    internal void ExitApplication()
    {
        // Blocks a second exit attempt, for example from the tray menu while the confirmation is
        // already open.
        if (exiting || exitPromptOpen) return;
        if (capturing)
        {
            tray.ShowBalloonTip(3000, "Total Screen Catcher",
                L.T("Esperá a que termine la captura antes de salir."), ToolTipIcon.Info);
            return;
        }
        // HasWork covers an unsaved or running recording. The recorder is brought forward and owns
        // the message so the user sees what is blocking.
        if (video?.HasWork == true)
        {
            ShowVideo();
            MessageBox.Show(video, L.T("Detené y guardá o descartá la grabación antes de salir."), L.T("Grabación en curso"));
            return;
        }
        // El OCR/guardado de una captura puede estar corriendo aunque ninguna
        // pantalla de trabajo mantenga bloqueada la aplicación. Esperar aquí
        // evita que la bandeja y el proceso se cierren durante el reconocimiento.
        var busy = pendingResults.FirstOrDefault(x => x.IsBusy);
        if (busy is not null)
        {
            MessageBox.Show(busy, L.T("Esperá a que terminen el OCR o el guardado de las capturas antes de salir."),
                "Total Screen Catcher");
            return;
        }
        // Set before the dialog so hotkeys pressed while it is modal are ignored. The finally
        // clears it whether or not the exit goes ahead.
        exitPromptOpen = true;
        try
        {
            // La X cierra la aplicación completa, así que no puede dejar sin
            // explicación ventanas de captura con sesiones descartables abiertas.
            if (!ClosePendingCaptures(count => MessageBox.Show(
                L.F("Hay {0} capturas abiertas. ¿Cerrar todas y salir? Los recortes que no guardaste se perderán.", count),
                "Total Screen Catcher", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes))
                return;
            // Must come before Close, or OnFormClosing would cancel the close and hide the window.
            exiting = true;
            Close();
        }
        finally { exitPromptOpen = false; }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close without exiting set is turned into hide-to-tray. Other close reasons,
        // such as shutdown or Application.Exit, go ahead.
        if (!exiting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            WindowState = FormWindowState.Minimized;
            Hide();
        }
        base.OnFormClosing(e);
    }

    internal void ShowVideo()
    {
        if (exiting || exitPromptOpen) return;
        // One recorder instance is reused and is created again only after it has been disposed.
        if (video is null || video.IsDisposed) video = new VideoForm(this, settings);
        video.Show(); video.WindowState = FormWindowState.Normal; video.Activate();
    }

    internal void SetRecordingIndicator(bool active)
    {
        if (IsDisposed) return;
        recordingActive = active;
        // The warning system icon stands in as the tray's recording indicator.
        tray.Icon = active ? SystemIcons.Warning : AppTheme.BrandIcon;
        tray.Text = active ? L.T("● Grabando") + " · Total Screen Catcher" : "Total Screen Catcher";
    }

    /// <summary>
    /// Works like the capture Assign button. It returns true only when the new combination is
    /// registered and saved. On failure it registers the saved combination again and ignores
    /// whether that succeeds.
    /// </summary>
    internal bool SetVideoShortcut(uint modifiers, uint key)
    {
        if (!Settings.ValidShortcut(modifiers, key)) return false;
        Native.UnregisterHotKey(Handle, VideoHotkeyId);
        if (Native.RegisterHotKey(Handle, VideoHotkeyId, modifiers | Native.MOD_NOREPEAT, key))
        {
            settings.VideoModifiers = modifiers;
            settings.VideoKey = key;
            SaveSettings();
            return true;
        }
        Native.RegisterHotKey(Handle, VideoHotkeyId, settings.VideoModifiers | Native.MOD_NOREPEAT, settings.VideoKey);
        return false;
    }

    private void UpdateShortcut()
    {
        // Modifiers always appear in the order Ctrl, Alt, Shift. For example, MOD_CONTROL |
        // MOD_ALT with key 0x50 shows "Ctrl + Alt + P".
        shortcut.Text = $"{((pendingModifiers & Native.MOD_CONTROL) != 0 ? "Ctrl + " : "")}{((pendingModifiers & Native.MOD_ALT) != 0 ? "Alt + " : "")}{((pendingModifiers & Native.MOD_SHIFT) != 0 ? L.T("Shift") + " + " : "")}{(Keys)pendingKey}";
    }

    private void SaveSettings()
    {
        // Only file-system and permission errors are turned into a status message. Any other
        // exception reaches the caller.
        try { settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            status.Text = L.T("No se pudo guardar la configuración.");
        }
    }

    /// <summary>
    /// RegisterHotKey needs a window handle, so both hotkeys are registered once the handle exists.
    /// The capture message is written last, so it wins when both registrations fail.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (!Native.RegisterHotKey(Handle, VideoHotkeyId,
            settings.VideoModifiers | Native.MOD_NOREPEAT, settings.VideoKey))
            status.Text = L.T("Atajo de vídeo ocupado; podés cambiarlo en Grabar vídeo.");
        if (!Native.RegisterHotKey(Handle, CaptureHotkeyId,
            settings.Modifiers | Native.MOD_NOREPEAT, settings.Key))
            status.Text = L.T("Atajo ocupado o reservado. Asigná otra combinación.");
    }

    protected override void WndProc(ref Message m)
    {
        // Hotkeys are dropped during an exit but still passed on to base processing.
        if (!exiting && !exitPromptOpen && m.Msg == Native.WM_HOTKEY)
        {
            if ((int)m.WParam == CaptureHotkeyId) _ = CaptureAsync();
            else if ((int)m.WParam == VideoHotkeyId)
            {
                ShowVideo();
                // ShowVideo returns early only when exiting or exitPromptOpen is set. Both are
                // false here, so video has been assigned by the time it is used.
                _ = video!.ToggleAsync();
            }
        }
        base.WndProc(ref m);
    }

    private async Task CaptureAsync()
    {
        // Refuses to run alongside another capture or during an exit. Every later return passes
        // through the finally, which clears capturing.
        if (capturing || exiting || exitPromptOpen) return;
        capturing = true;
        try
        {
            Hide();
            // When the license check fails, the method simply returns, and FinishCapture still
            // runs.
            if (!Licenses.Require(null)) return;
            // The mode is read before any await, so a change made while the overlay or the delay
            // runs does not affect this capture.
            var selectedMode = (CaptureMode)mode.SelectedIndex;
            // Mantenerla oculta durante una transición y controlar su visibilidad
            // final evita conservar un fantasma sobre el escritorio y la bandeja.
            Hide();
            // La pausa permite que la ventana oculta salga completamente del
            // compositor antes de copiar la imagen de la pantalla.
            await Task.Delay(220);
            // The form can be disposed during the delay, and the later steps need it alive.
            if (IsDisposed) return;

            // The virtual screen spans all monitors and may have a negative origin. The long
            // multiply avoids int overflow. For example, 23040 × 4320 = 99,532,800 passes, while
            // 30720 × 4320 = 132,710,400 is rejected.
            var bounds = SystemInformation.VirtualScreen;
            if ((long)bounds.Width * bounds.Height > 100_000_000L)
                throw new InvalidOperationException(L.T("El escritorio supera el límite de 100 megapíxeles."));
            using var screenshot = new Bitmap(bounds.Width, bounds.Height);
            using (var g = Graphics.FromImage(screenshot))
            {
                // The virtual-screen origin is copied to bitmap (0,0), so bitmap coordinates equal
                // screen coordinates minus bounds.Location.
                g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            }
            var captureProvenance = MediaProvenance.Create("image/png");

            // The default covers the whole bitmap and is used unchanged for full-screen mode.
            Rectangle selection = new(Point.Empty, bounds.Size);
            Point[]? outline = null;
            if (selectedMode != CaptureMode.FullScreen)
            {
                using var overlay = new CaptureOverlay(screenshot, bounds, selectedMode);
                // A cancelled overlay ends the capture without touching the clipboard.
                if (overlay.ShowDialog() != DialogResult.OK) return;
                selection = overlay.Selection;
                if (selectedMode == CaptureMode.Freeform) outline = overlay.Outline;
                if (selectedMode == CaptureMode.Window)
                {
                    // Window mode uses the top-level window under the cursor when the overlay
                    // closes, not the overlay's rectangle.
                    var point = Cursor.Position;
                    var hwnd = Native.GetAncestor(Native.WindowFromPoint(point), Native.GA_ROOT);
                    if (hwnd == IntPtr.Zero || !Native.GetWindowRect(hwnd, out var windowRect))
                        throw new InvalidOperationException(L.T("No se pudo seleccionar esa ventana."));
                    // Converts the window's screen rectangle into bitmap coordinates and clips it
                    // to the desktop. For example, with bounds.Left = -1920, a window at Left =
                    // -100 starts at x = 1820.
                    selection = Rectangle.Intersect(new Rectangle(
                        windowRect.Left - bounds.Left,
                        windowRect.Top - bounds.Top,
                        windowRect.Right - windowRect.Left,
                        windowRect.Bottom - windowRect.Top),
                        new Rectangle(Point.Empty, bounds.Size));
                    if (selection.Width < 1 || selection.Height < 1)
                        throw new InvalidOperationException(L.T("La ventana está fuera de la pantalla."));
                }
            }

            // The outline is non-null only in freeform mode, so the other modes crop a plain
            // rectangle.
            using var captured = CaptureOverlay.Crop(screenshot, selection, outline);

            // The image goes to the clipboard before OCR, so it is there even if recognition
            // fails. Non-blank recognized text then replaces the clipboard contents.
            ClipboardImage.Copy(captured, captureProvenance);
            status.Text = L.T("Captura copiada al portapapeles.");
            // Starts as an empty string rather than null, and stays empty when OCR is off or
            // fails.
            string? text = "";
            OcrDocument? document = null;
            if (settings.Ocr)
            {
                try
                {
                    document = await OcrService.ReadDocumentAsync(captured);
                    text = document.Text;
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        Clipboard.SetText(text);
                        status.Text = L.T("Texto reconocido y copiado al portapapeles.");
                    }
                    else
                        status.Text = L.T("No se detectó texto. La imagen sigue en el portapapeles.");
                }
                catch (Exception)
                {
                    MessageBox.Show(L.T("La imagen se copió. No se pudo usar OCR local: revisá los idiomas y la compatibilidad de Windows."),
                        L.T("OCR local no disponible"));
                }
            }
            PresentCaptureResult(captured, text, captureProvenance, document);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, L.T("No se pudo completar la captura")); }
        finally { FinishCapture(); }
    }

    /// <summary>
    /// When Ask is off, only the main window is hidden and no review window is created.
    /// </summary>
    internal void PresentCaptureResult(Bitmap image, string? text,
        MediaProvenance? provenance, OcrDocument? document)
    {
        if (IsDisposed) return;
        Hide();
        if (!settings.Ask) return;

        // Las invocaciones nuevas son independientes: el usuario sigue pudiendo
        // tomar capturas nuevas con la principal oculta.
        var result = new ResultForm(image, text, provenance, document, ++captureNumber);
        // The result is tracked so exit can wait for it or close it. The Disposed handler keeps
        // the set in step with the windows that are still alive.
        pendingResults.Add(result);
        result.Disposed += (_, _) => pendingResults.Remove(result);
        try { result.Show(); }
        catch { result.Dispose(); throw; }
    }

    // Cada revisión sigue siendo una captura independiente y conserva su
    // propio guardado/exportación.
    internal bool ClosePendingCaptures(Func<int, bool> confirm)
    {
        // A busy result makes the whole call fail at once, so nothing is closed partway.
        if (pendingResults.Any(x => x.IsBusy)) return false;
        if (pendingResults.Count > 0 && !confirm(pendingResults.Count)) return false;
        // The loop walks a copy because closing a result disposes it, and its Disposed handler
        // removes it from the set during the loop.
        foreach (var result in pendingResults.ToArray()) result.Close();
        // Returns true only if every result actually closed. A result whose close was cancelled
        // remains and blocks the exit.
        return pendingResults.Count == 0;
    }

    /// <summary>
    /// Called from the finally of CaptureAsync, so capturing is cleared on every path, including
    /// cancel and error.
    /// </summary>
    internal void FinishCapture()
    {
        if (!IsDisposed) Hide();
        capturing = false;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !IsDisposed)
        {
            // The loop walks a copy for the same reason as in ClosePendingCaptures: each Dispose
            // removes its result from the set.
            foreach (var result in pendingResults.ToArray()) result.Dispose();
            pendingResults.Clear();
            licenseTimer.Dispose();
            // Handle is read only when it already exists, so disposal never creates a window just
            // to unregister hotkeys.
            if (IsHandleCreated)
            {
                Native.UnregisterHotKey(Handle, CaptureHotkeyId);
                Native.UnregisterHotKey(Handle, VideoHotkeyId);
            }
            video?.Dispose();
            // The icon is hidden before disposal so it does not stay in the notification area.
            tray.Visible = false;
            tray.ContextMenuStrip?.Dispose();
            tray.Dispose();
        }
        base.Dispose(disposing);
    }
}
