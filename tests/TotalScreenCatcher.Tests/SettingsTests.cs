namespace TotalScreenCatcher.Tests;

public class SettingsTests
{
    [Fact]
    public void UnreadableSettingsGiveTheDefaultsAndSavedOnesComeBack()
    {
        var file = Path.Combine(Ui.Folder, "GarnoLin", "TotalScreenCatcher", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "{ not json");
        var settings = Settings.Load();
        Assert.Equal((true, false, "es-AR", 6u, (uint)Keys.R), (settings.Ask, settings.Ocr, settings.Language, settings.VideoModifiers, settings.VideoKey));
        Assert.True(Settings.ValidShortcut(settings.Modifiers, settings.Key));
        settings.Ocr = true; settings.Language = "it-IT"; settings.Key = (uint)Keys.F9;
        settings.Save();
        var loaded = Settings.Load();
        Assert.Equal((true, "it-IT", (uint)Keys.F9), (loaded.Ocr, loaded.Language, loaded.Key));
        File.Delete(file);
    }

    [Fact]
    public void ShortcutsNeedANonModifierKeyAndAModifierBesideLettersAndDigits()
    {
        Assert.True(Settings.ValidShortcut(6, (uint)Keys.R));
        Assert.True(Settings.ValidShortcut(0, (uint)Keys.F9));
        Assert.False(Settings.ValidShortcut(0, (uint)Keys.R));
        Assert.False(Settings.ValidShortcut(0, (uint)Keys.D5));
        Assert.False(Settings.ValidShortcut(2, (uint)Keys.ShiftKey));
        Assert.False(Settings.ValidShortcut(8, (uint)Keys.R));
        Assert.False(Settings.ValidShortcut(2, 0));
    }
}
