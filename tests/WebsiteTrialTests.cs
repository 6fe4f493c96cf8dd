using SnipQueue.Services;
using Xunit;

namespace SnipQueue.Tests;

public sealed class WebsiteTrialTests
{
    TimeSpan elapsed;
    readonly FakeTrialApi api = new();

    WebsiteTrialService Service() => new(api, () => elapsed);

    [Fact]
    public async Task ActiveTrial_AllowsAndCountsDown()
    {
        var trial = Service();
        await trial.StartAsync();
        Assert.Equal([true], api.Calls);
        Assert.True(trial.Allowed);
        Assert.Equal("Trial · 3d left", trial.Counter);
        // 4.5 hours remaining shows as "5h". Once elapsed reaches the remaining time, the counter
        // reads ended and access stops.
        api.Next = new("active", TimeSpan.FromHours(4.5));
        await trial.RefreshAsync();
        Assert.Equal("Trial · 5h left", trial.Counter);
        elapsed = TimeSpan.FromHours(4.5);
        Assert.Equal("Trial ended", trial.Counter);
        Assert.False(trial.Allowed);
    }

    [Fact]
    public async Task UnavailableCheck_KeepsLeaseWhichEndsAfter15Minutes()
    {
        var trial = Service();
        await trial.StartAsync();
        // The failed check keeps the last active result. Access lasts 15 minutes from the last
        // good reply, here 10 minutes before the failed one.
        api.Next = new("unavailable");
        elapsed = TimeSpan.FromMinutes(10);
        await trial.RefreshAsync();
        Assert.Equal("Unable to verify your trial. Connect to the internet and try again.", trial.Error);
        Assert.True(trial.Allowed);
        elapsed = TimeSpan.FromMinutes(15);
        Assert.False(trial.Allowed);
        // The counter still shows the last good reply after the lease runs out.
        Assert.Equal("Trial · 3d left", trial.Counter);
    }

    [Theory]
    [InlineData("unavailable", 1)]
    [InlineData("active", 5)]
    public async Task CheckForRefresh_RetriesUnavailableSooner(string status, int minutes)
    {
        var trial = Service();
        // CheckForRefresh does nothing before a first result.
        trial.CheckForRefresh();
        Assert.Empty(api.Calls);
        api.Next = new(status, TimeSpan.FromDays(3));
        await trial.StartAsync();
        // The next check is due 1 minute after an unavailable result and 5 minutes after an active
        // one. One second earlier, no call is made.
        elapsed = TimeSpan.FromMinutes(minutes) - TimeSpan.FromSeconds(1);
        trial.CheckForRefresh();
        Assert.Single(api.Calls);
        elapsed = TimeSpan.FromMinutes(minutes);
        trial.CheckForRefresh();
        Assert.Equal([true, false], api.Calls);
    }

    [Theory]
    [InlineData("expired", "Your 7-day trial has ended. Buy a licence, then activate it here to continue.")]
    [InlineData("identity_mismatch", "This Windows installation already has a trial bound to another key. Activate a licence or contact support.")]
    public async Task EndedTrial_ExplainsAndCannotRestart(string status, string sentence)
    {
        var trial = Service();
        await trial.StartAsync();
        api.Next = new(status);
        // The licence server answers 500, but with no credentials the outcome comes from the trial
        // status alone.
        using var licence = new WebsiteLicenseService(
            new WebsiteLicenseApi(new FakeHandler((_, _) => (500, "{}"))), new FakeCredentialStore(), () => DateTimeOffset.UnixEpoch, trial);
        await licence.RefreshAsync();
        Assert.False(licence.Allowed);
        // Expired and identity_mismatch cannot start a new trial, show no counter, and put their
        // sentence in Error.
        Assert.False(licence.CanStartTrial);
        Assert.Null(licence.TrialCounter);
        Assert.Equal(sentence, licence.Error);
    }
}

public sealed class WebsiteTrialApiTests
{
    const string Nonce = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    /// <summary>
    /// From started_at 1000 to expires_at 605800 is 604800 s, or 7 days. server_time 87400 is one
    /// day in, leaving 6 days.
    /// </summary>
    const string Active = """{"status":"active","active":true,"started_at":1000,"expires_at":605800,"server_time":87400}""";

    static FakeHandler Handler(string nonce, string answer) =>
        new((path, _) => (200, path == "trial/challenge" ? $$"""{"nonce":"{{nonce}}"}""" : answer));

    [Fact]
    public async Task Start_SignsTheChallenge()
    {
        var identity = new FakeIdentity();
        var handler = Handler(Nonce, Active);
        using var api = new WebsiteTrialApi(identity, handler);
        Assert.Equal(new TrialResult("active", TimeSpan.FromDays(6)), await api.SendAsync(true));
        // The signed text is newline separated: fixed prefix, action, nonce, then device.
        Assert.Equal($"SnipQueue-trial-v1\nstart\n{Nonce}\ndevice-1", identity.Signed);
        // The first request fetches the challenge. The second is the start call carrying the
        // signature.
        Assert.Equal("trial/start", handler.Requests[1].Path);
        Assert.Contains("\"signature\":\"signature-1\"", handler.Requests[1].Body);
    }

    [Theory]
    [InlineData("0123456789ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef", Active, "unavailable")]
    [InlineData("0123456789abcdef", Active, "unavailable")]
    [InlineData(Nonce, """{"status":"active","active":true,"started_at":1000,"expires_at":605801,"server_time":87400}""", "unavailable")]
    [InlineData(Nonce, """{"status":"active","active":true,"started_at":1000,"expires_at":605800,"server_time":605800}""", "unavailable")]
    [InlineData(Nonce, """{"status":"expired","active":false}""", "expired")]
    [InlineData(Nonce, """{"status":"active","active":false}""", "unavailable")]
    public async Task Validate_ChecksNonceAndTrialLength(string nonce, string answer, string expected)
    {
        using var api = new WebsiteTrialApi(new FakeIdentity(), Handler(nonce, answer));
        Assert.Equal(expected, (await api.SendAsync(false)).Status);
    }

    [Fact]
    public async Task Validate_WithoutIdentityIsNotStarted()
    {
        var handler = Handler(Nonce, Active);
        using var api = new WebsiteTrialApi(new FakeIdentity(exists: false), handler);
        // With no identity, no request is sent and the result is not_started.
        Assert.Equal("not_started", (await api.SendAsync(false)).Status);
        Assert.Empty(handler.Requests);
    }
}
