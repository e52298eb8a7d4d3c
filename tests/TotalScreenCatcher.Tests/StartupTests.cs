namespace TotalScreenCatcher.Tests;

public class StartupTests
{
    [Fact]
    public void MainWindowStartsWithEveryPartAndKeepsItsPreferences() => Ui.Run(() =>
    {
        Ui.Trial();
        L.Validate();
        using (var form = new MainForm())
        {
            form.Show();
            Assert.True(form.IsHandleCreated);
            foreach (var name in new[] { "HeaderActions", "CaptureMode", "LicenseAction", "BuyMercadoPago", "BuyPayPal" }) Assert.Single(form.Controls.Find(name, true));
            Assert.True(Ui.Pump(() => Ui.All(form).Any(c => c.Text.StartsWith("Prueba: 14 días · "))));
            Ui.Find<CheckBox>(form, "Consultar qué hacer después de capturar").Checked = false;
        }
        Assert.False(Settings.Load().Ask);
        using var restarted = new MainForm();
        Assert.False(Ui.Find<CheckBox>(restarted, "Consultar qué hacer después de capturar").Checked);
        Ui.Find<CheckBox>(restarted, "Consultar qué hacer después de capturar").Checked = true;
    });

    [Fact]
    public void FirstStartOpensTheLicenceDialogWhereTheTrialNeedsTheTerms() => Ui.Run(() =>
    {
        Ui.FreshLicences();
        var seen = new List<string>();
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<LicenseForm>().FirstOrDefault() is not { } dialog) return;
            timer.Stop();
            var trial = Ui.Find<Button>(dialog, "Comenzar prueba de 15 días");
            string Status() => Ui.All(dialog).OfType<Label>().First(l => l.Font.Bold && l.Text.EndsWith(".") && l.Text != "Código de instalación").Text;
            seen.Add(Status());
            trial.PerformClick();
            seen.Add(Status());
            Ui.Find<Button>(dialog, "Copiar código").PerformClick();
            seen.Add(Clipboard.GetText());
            Ui.Find<CheckBox>(dialog, "Acepto los términos de la licencia.").Checked = true;
            Ui.All(dialog).OfType<TextBox>().Single(t => t.Multiline).Text = "not a serial";
            Ui.Find<Button>(dialog, "Activar").PerformClick();
            seen.Add(Status());
            trial.PerformClick();
        };
        timer.Start();
        using var form = new MainForm();
        form.Show();
        Assert.True(Ui.Pump(() => Licenses.Current.Status.Kind == LicenseKind.Trial));
        Assert.Equal(["Aceptá los términos para iniciar la prueba gratuita.", "Aceptá los términos para continuar.", Licenses.Current.InstallationCode, "Licencia inválida o alterada."], seen);
    });

    [Fact]
    public void LanguageChangeTranslatesOpenWindowsAndIsKept() => Ui.Run(() =>
    {
        var source = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(source, "src", "L.cs"))) source = Path.GetDirectoryName(source)!;
        L.ValidateSource(Path.Combine(source, "src"));
        Ui.Trial();
        using var form = new MainForm();
        form.Show();
        var help = new InformationForm(false);
        var about = new InformationForm(true);
        help.Show(form); about.Show(form);
        try
        {
            L.Change("de-DE");
            Assert.Contains(Ui.All(form), c => c.Text == "Nach der Aufnahme fragen, was geschehen soll");
            Assert.Equal("Hilfe · Total Screen Catcher", help.Text);
            Assert.Equal(["Aufnahmen", "Video und Audio", "Tastenkürzel und Infobereich", "Datenschutz und Dateien", "Lizenz"], Ui.All(help).OfType<TabPage>().Select(p => p.Text));
            Assert.Contains(Ui.All(about), c => c.Text == "Produktteam: GarnoLin");
            Assert.Equal("de-DE", Settings.Load().Language);
        }
        finally { L.Change("es-AR"); }
        Ui.Find<Button>(help, "Cerrar").PerformClick();
        Ui.Find<Button>(about, "Cerrar").PerformClick();
        Assert.True(help.IsDisposed && about.IsDisposed);
    });
}
