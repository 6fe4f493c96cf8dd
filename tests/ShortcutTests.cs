using SnipQueue.Services;
using Xunit;

namespace SnipQueue.Tests;

public sealed class ShortcutTests : TempDirectory
{
    /// <summary>
    /// Parsing ignores case and spacing, writes "Control" as "Ctrl", and joins parts with " + ".
    /// Rows with null expect rejection: duplicate modifiers, two keys, no key, a punctuation key,
    /// and the specific chords listed.
    /// </summary>
    [Theory]
    [InlineData("win+shift+a", "Win + Shift + A")]
    [InlineData("Control + Alt + 7", "Ctrl + Alt + 7")]
    [InlineData("ctrl+shift+v", "Ctrl + Shift + V")]
    [InlineData("F11", "F11")]
    [InlineData("Ctrl + V", null)]
    [InlineData("Shift + A", null)]
    [InlineData("F12", null)]
    [InlineData("Ctrl + ,", null)]
    [InlineData("Ctrl + Ctrl + A", null)]
    [InlineData("Ctrl + A + B", null)]
    [InlineData("Ctrl + Shift", null)]
    public void TryParse_AcceptsOnlyUsableShortcuts(string text, string? expected)
    {
        // The returned flag is checked on every row. The parsed value is inspected only when it
        // was accepted.
        Assert.Equal(expected is not null, Shortcut.TryParse(text, out var shortcut));
        if (expected is not null) Assert.Equal(expected, shortcut.ToString());
    }

    [Fact]
    public void Settings_RoundTripAndFallBackToDefaults()
    {
        // The "sub" folder does not exist yet, so Save must create it. Load before any save gives
        // the defaults.
        var path = Path.Combine(Root, "sub", "hotkeys.json");
        var settings = new HotkeySettings(path);
        Assert.Equal(ShortcutOptions.Defaults, settings.Load());
        var saved = new ShortcutOptions(new(2 | 1, 0x51), new(0, 0x74));
        settings.Save(saved);
        Assert.Equal(saved, settings.Load());
        // Capture and paste may not share a shortcut. A rejected Save leaves the file as it was.
        Assert.Throws<ArgumentException>(() => settings.Save(new(saved.Capture, saved.Capture)));
        Assert.Equal(saved, settings.Load());
        // The JSON here is well formed but holds shortcuts that fail validation, and it falls back
        // to the defaults as a whole.
        File.WriteAllText(path, """{"Capture":{"Modifiers":2,"Key":123},"Paste":{"Modifiers":6,"Key":66}}""");
        Assert.Equal(ShortcutOptions.Defaults, settings.Load());
        File.WriteAllText(path, "{not json");
        Assert.Equal(ShortcutOptions.Defaults, settings.Load());
    }
}
