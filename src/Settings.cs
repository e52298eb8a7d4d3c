using System.Text.Json;

namespace TotalScreenCatcher;

/// <summary>
/// The user's preferences, as JSON beside the licensing folder; a missing or unreadable file gives
/// the defaults.
/// </summary>
internal sealed class Settings
{
    static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarnoLin", "TotalScreenCatcher", "settings.json");
    public bool Ask { get; set; } = true;
    public bool Ocr { get; set; }
    public uint Modifiers { get; set; }
    public uint Key { get; set; } = (uint)Keys.PrintScreen;
    public uint VideoModifiers { get; set; } = Native.MOD_CONTROL | Native.MOD_SHIFT;
    public uint VideoKey { get; set; } = (uint)Keys.R;
    public string Language { get; set; } = "es-AR";

    public static Settings Load()
    {
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }

    /// <summary>
    /// Modifiers only Alt 1 | Ctrl 2 | Shift 4; the key is no modifier itself, and a letter or
    /// digit needs at least one modifier.
    /// </summary>
    public static bool ValidShortcut(uint modifiers, uint key) =>
        (modifiers & ~7u) == 0 && key is > 0 and <= 0xFF &&
        (Keys)key is not (Keys.ShiftKey or Keys.ControlKey or Keys.Menu or Keys.LWin or Keys.RWin or Keys.LShiftKey or Keys.RShiftKey or Keys.LControlKey or Keys.RControlKey or Keys.LMenu or Keys.RMenu) &&
        (modifiers != 0 || (Keys)key is not (>= Keys.A and <= Keys.Z or >= Keys.D0 and <= Keys.D9));
}
