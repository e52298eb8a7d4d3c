namespace TotalScreenCatcher;

sealed record LanguageOption(string Code, string Name)
{
    /// <summary>
    /// Lets list controls display the name instead of the record text.
    /// </summary>
    public override string ToString() => Name;
}

static class Program
{
    [STAThread]
    static void Main()
    {
        // libgdiplus lists the installed fonts once, when Windows Forms starts, so the icon font
        // is registered before any control is made.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(SectionIcons).TypeHandle);
        // The forms call L.T in their field initialisers, so the saved language applies before any
        // form is made.
        var language = Settings.Load().Language;
        if (L.Supported(language)) L.Change(language);
        // A catalog fault fails here, at startup.
        L.Validate();
        Application.EnableVisualStyles();
        Application.Run(new MainForm());
    }
}
