/*
 * Loads one JSON string catalog per listed language from embedded resources, looks up text for the
 * current language, and retranslates WinForms controls when the language changes. Set records each
 * control's key, arguments and rendered text in a weak table. Apply later walks a control tree: it
 * re-renders bound controls and otherwise reverse-looks up the displayed text across all catalogs
 * to find its key. Track hooks a form to Changed, so Change re-applies the form. Validate and
 * ValidateSource check catalog parity and source literals.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TotalScreenCatcher;

internal static class L
{
    public static readonly LanguageOption[] Languages = { new("es-AR", "Español"), new("en-US", "English"), new("pt-BR", "Português"), new("fr-FR", "Français"), new("de-DE", "Deutsch"), new("it-IT", "Italiano"), new("zh-CN", "简体中文") };
    /// <summary>
    /// Static initializers run in textual order, so Languages is already built when Load runs;
    /// moving this line above Languages would make Load enumerate null.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Catalogs = Load();
    /// <summary>
    /// A weak table, so a binding never keeps a closed control alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, Binding> Bindings = new();
    public static string Current { get; private set; } = "es-AR";
    public static event Action? Changed;
    public static bool Supported(string code) => Languages.Any(x => x.Code == code);
    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        var all = new Dictionary<string, Dictionary<string, string>>();
        foreach (var language in Languages)
        {
            // A missing resource throws inside the static initializer, so the first use of L
            // fails.
            using var stream = typeof(L).Assembly.GetManifestResourceStream("Locale." + language.Code + ".json") ?? throw new InvalidOperationException("Missing locale: " + language.Code);
            all.Add(language.Code, JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!);
        }
        return all;
    }
    /// <summary>
    /// A missing key shows the key itself rather than throwing.
    /// </summary>
    public static string T(string key) => Catalogs[Current].TryGetValue(key, out var text) ? text : key;
    /// <summary>
    /// Formats with CurrentCulture, which Change sets; for example, a template "{0} / {1}" with 3
    /// and 5 gives "3 / 5".
    /// </summary>
    public static string F(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, T(key), args);
    public static void Set(Control control, string key, params object[] args)
    {
        var rendered = F(key, args);
        // Add throws on an existing key, so any old binding is removed first.
        Bindings.Remove(control);
        Bindings.Add(control, new(key, args, rendered));
        control.Text = rendered;
    }
    public static void Change(string code)
    {
        if (!Supported(code)) throw new ArgumentOutOfRangeException(nameof(code));
        // Re-selecting the current language does nothing and raises no Changed event.
        if (Current == code) return;
        Current = code;
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(code);
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo(code);
        Changed?.Invoke();
    }
    private sealed record Binding(string Key, object[] Args, string Rendered);
    private static string? Resolve(string text)
    {
        // Text that is already an es-AR key is taken as its own key; otherwise the first catalog
        // value equal to the text gives the key.
        if (Catalogs["es-AR"].ContainsKey(text)) return text;
        foreach (var catalog in Catalogs.Values)
            foreach (var pair in catalog)
                if (pair.Value == text) return pair.Key;
        return null;
    }
    public static void Track(Form form)
    {
        Action apply = () => { if (!form.IsDisposed) Apply(form); };
        Changed += apply;
        // Applying on Load translates designer-set text before the form is first shown, as well as
        // on later language changes.
        form.Load += (_, _) => apply();
        form.Disposed += (_, _) => Changed -= apply;
    }
    public static void Apply(Control control)
    {
        control.SuspendLayout();
        try
        {
            // Text boxes and combo boxes keep their Text, since it holds user input or the current
            // selection.
            if (control is not TextBoxBase and not ComboBox)
            {
                // The stored binding is reused only if Text still equals what Set rendered; text
                // changed elsewhere since then falls back to reverse lookup.
                if (Bindings.TryGetValue(control, out var binding) && control.Text == binding.Rendered) Set(control, binding.Key, binding.Args);
                else if (Resolve(control.Text) is { } key) Set(control, key);
            }
            if (control is ComboBox combo)
            {
                var selectedIndex = combo.SelectedIndex;
                combo.BeginUpdate();
                try
                {
                    for (var i = 0; i < combo.Items.Count; i++)
                        if (combo.Items[i] is string text && Resolve(text) is { } itemKey)
                            combo.Items[i] = T(itemKey);
                    // Restores the previous selection index after item strings are replaced.
                    combo.SelectedIndex = selectedIndex;
                }
                finally { combo.EndUpdate(); }
            }
            foreach (Control child in control.Controls) Apply(child);
            if (control.ContextMenuStrip is not null) ApplyMenu(control.ContextMenuStrip);
            if (control is ToolStrip strip) ApplyItems(strip.Items);
        }
        finally { control.ResumeLayout(true); }
    }
    private static void ApplyItems(ToolStripItemCollection items)
    {
        foreach (ToolStripItem item in items)
        {
            if (Resolve(item.Text ?? "") is { } key) item.Text = T(key);
            if (item is ToolStripDropDownItem drop) ApplyItems(drop.DropDownItems);
        }
    }
    public static void ApplyMenu(ContextMenuStrip menu) => ApplyItems(menu.Items);
    public static void Validate()
    {
        var spanish = Catalogs["es-AR"];
        foreach (var (code, catalog) in Catalogs)
        {
            // Every catalog must have exactly the es-AR key set.
            if (!spanish.Keys.ToHashSet().SetEquals(catalog.Keys)) throw new Exception("Different locale keys: " + code);
            foreach (var (key, text) in catalog)
            {
                // Rejects blank text and text containing the Unicode replacement character.
                if (string.IsNullOrWhiteSpace(text) || text.Contains('�')) throw new Exception("Invalid translation: " + code + ": " + key);
                var source = spanish[key];
                // Placeholders are compared as sorted lists: "{1} {0}" matches "{0} {1}", but
                // "{0}" does not match "{0} {0}".
                var sourceArgs = Regex.Matches(source, @"\{\d+\}").Cast<Match>().Select(m => m.Value).Order().ToArray();
                var translatedArgs = Regex.Matches(text, @"\{\d+\}").Cast<Match>().Select(m => m.Value).Order().ToArray();
                if (!sourceArgs.SequenceEqual(translatedArgs)) throw new Exception("Different placeholders: " + code + ": " + key);
            }
        }
    }
    public static void ValidateSource(string directory)
    {
        foreach (var file in Directory.GetFiles(directory, "*.cs"))
        {
            // Files whose names contain "Checks", and DesignPreview.cs, are skipped.
            if (Path.GetFileName(file).Contains("Checks") || Path.GetFileName(file) == "DesignPreview.cs") continue;
            var text = File.ReadAllText(file);
            foreach (Match match in Regex.Matches(text, @"L\.(?:T|F)\(\s*(""(?:\\.|[^""\\])*"")"))
            {
                // The captured C# string literal is decoded as JSON to undo its escapes before the
                // key lookup.
                var key = JsonSerializer.Deserialize<string>(match.Groups[1].Value)!;
                if (!Catalogs["es-AR"].ContainsKey(key)) throw new Exception("Untranslated source key: " + Path.GetFileName(file) + ": " + key);
            }
            foreach (Match match in Regex.Matches(text, @"AppTheme\.Text\(\s*(""(?:\\.|[^""\\])*"")"))
            {
                var value = JsonSerializer.Deserialize<string>(match.Groups[1].Value)!;
                // Only these fixed literals may pass through AppTheme.Text untranslated.
                if (value is not ("" or "Total Screen Catcher" or "MP4 · 720p / 1080p"))
                    throw new Exception("UI literal must use L.T: " + Path.GetFileName(file) + ": " + value);
            }
        }
    }
}
