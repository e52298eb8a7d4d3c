using System.Text.Json;

namespace TotalScreenCatcher.Tests;

public class SettingsTests
{
    [Fact]
    public void UnreadableSettingsGiveTheDefaults()
    {
        var file = Path.Combine(Ui.Folder, "GarnoLin", "TotalScreenCatcher", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "{ not json");
        Assert.Equal(JsonSerializer.Serialize(new Settings()), JsonSerializer.Serialize(Settings.Load()));
        File.Delete(file);
    }

    [Fact]
    public void ShortcutsNeedANonModifierKeyAndAModifierBesideLettersAndDigits()
    {
        Assert.True(Settings.ValidShortcut(6, (uint)Keys.R));
        Assert.True(Settings.ValidShortcut(0, (uint)Keys.F9));
        Assert.False(Settings.ValidShortcut(0, (uint)Keys.R));
        Assert.False(Settings.ValidShortcut(2, (uint)Keys.ShiftKey));
        Assert.False(Settings.ValidShortcut(8, (uint)Keys.R));
        Assert.False(Settings.ValidShortcut(2, 0));
    }
}
