using SnipQueue.Services;
using SnipQueue.Utilities;
using Xunit;

namespace SnipQueue.Tests;

public sealed class WelcomeStateTests : TempDirectory
{
    [Fact]
    public void ClaimLaunch_FirstThenNoneThenUpdated()
    {
        var directory = Path.Combine(Root, "state");
        Assert.Equal(Onboarding.First, new WelcomeState(directory, "1.0").ClaimLaunch());
        Assert.Equal(Onboarding.None, new WelcomeState(directory, "1.0").ClaimLaunch());
        Assert.Equal(Onboarding.Updated, new WelcomeState(directory, "1.1").ClaimLaunch());
        Assert.Equal(Onboarding.None, new WelcomeState(directory, "1.1").ClaimLaunch());
    }
}

public sealed class TemporaryFileManagerTests : TempDirectory
{
    [Fact]
    public void CleanStale_DeletesOnlyFoldersOlderThanADay()
    {
        var files = new TemporaryFileManager(Root);
        var stale = files.CreateFolder();
        var fresh = files.CreateFolder();
        // Writing the file changes the folder's write time, so the times are set only after it is
        // written.
        File.WriteAllText(Path.Combine(stale, "1.png"), "x");
        // The cut-off is one day. 24 h 1 min old is deleted, 23 h old is kept, and the folder is
        // deleted with its contents.
        Directory.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddDays(-1).AddMinutes(-1));
        Directory.SetLastWriteTimeUtc(fresh, DateTime.UtcNow.AddHours(-23));
        files.CleanStale();
        Assert.False(Directory.Exists(stale));
        Assert.True(Directory.Exists(fresh));
    }
}

public sealed class CaptureKeysTests
{
    [Theory]
    [InlineData(0x5B, 0xA0)]
    [InlineData(0x5C, 0xA1)]
    [InlineData(0x5B, 0x10)]
    public void Chord_NeedsWinShiftAndA(int win, int shift)
    {
        var keys = new CaptureKeys();
        // Each row uses a different pair of win and shift codes with the same third key.
        int[] chord = [win, shift, 0x41];
        foreach (var key in chord) keys.Update(key, true);
        Assert.True(keys.ChordDown);
        foreach (var key in chord)
        {
            // Releasing any one key clears the chord. Pressing it again restores the full chord
            // before the next key is tried.
            keys.Update(key, false);
            Assert.False(keys.ChordDown);
            keys.Update(key, true);
        }
    }
}
