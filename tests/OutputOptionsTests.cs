using SnipQueue.Services;
using Xunit;

namespace SnipQueue.Tests;

public sealed class OutputOptionsTests : TempDirectory
{
    /// <summary>
    /// Number 42 pads to four digits, and 2024-03-05 shows the field order. The prefix "Shots"
    /// appears only with Custom. Other formats use "SnipQueue".
    /// </summary>
    [Theory]
    [InlineData(FilenameFormat.Default, "SnipQueue_0042")]
    [InlineData(FilenameFormat.YearMonthDay, "SnipQueue_2024-03-05_0042")]
    [InlineData(FilenameFormat.DayMonthYear, "SnipQueue_05-03-2024_0042")]
    [InlineData(FilenameFormat.MonthDayYear, "SnipQueue_03-05-2024_0042")]
    [InlineData(FilenameFormat.Custom, "Shots_0042")]
    public void BaseFilename_FollowsFormat(object format, string expected) =>
        Assert.Equal(expected, new OutputOptions(Filename: (FilenameFormat)format, Prefix: "Shots").BaseFilename(42, new DateTime(2024, 3, 5)));

    /// <summary>
    /// Reserved device names get a leading underscore, even with a space and extension. "Console"
    /// is not reserved. Invalid characters, tabs and the trailing dot are stripped. If nothing
    /// usable is left, the result is "SnipQueue".
    /// </summary>
    [Theory]
    [InlineData("con", "_con")]
    [InlineData("LPT1 .log", "_LPT1 .log")]
    [InlineData("Console", "Console")]
    [InlineData("a<b>:c|d?\t.", "abcd")]
    [InlineData(" ?* ", "SnipQueue")]
    public void SanitizePrefix_MakesAUsableName(string? prefix, string expected) =>
        Assert.Equal(expected, OutputOptions.SanitizePrefix(prefix!));

    [Fact]
    public void Settings_ScaleOutside50_75_100GivesDefaults()
    {
        var path = Path.Combine(Root, "output.json");
        var settings = new OutputSettings(path);
        var saved = new OutputOptions(true, 75, FilenameFormat.Custom, "Shots");
        settings.Save(saved);
        Assert.Equal(saved, settings.Load());
        // Editing the raw JSON relies on "75" appearing only as the scale value. An invalid scale
        // resets every option, not just Scale.
        File.WriteAllText(path, File.ReadAllText(path).Replace("75", "60"));
        Assert.Equal(new OutputOptions(), settings.Load());
        // Load tolerates an out-of-range scale, but Save rejects it.
        Assert.Throws<ArgumentOutOfRangeException>(() => settings.Save(saved with { Scale = 60 }));
    }
}
