using SnipQueue.Services;
using Xunit;

namespace SnipQueue.Tests;

public sealed class WebsiteLicenseTests
{
    const string Valid = """{"valid":true,"status":"active"}""";
    /// <summary>
    /// Mutable so tests can move the licence clock between checks.
    /// </summary>
    DateTimeOffset now = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);

    WebsiteLicenseService Service(FakeHandler handler, FakeCredentialStore store, WebsiteTrialService? trial = null) =>
        new(new WebsiteLicenseApi(handler), store, () => now, trial);

    static FakeCredentialStore Saved() => new(new("KEY-1", "inst-1"));

    [Theory]
    [InlineData(2)]
    [InlineData(30)]
    public async Task Activation_GrantEndsAtExpiryOrAfterADay(int expiresHours)
    {
        var expires = now.AddHours(expiresHours);
        var handler = new FakeHandler((path, _) => (200, path == "license/activate"
            ? """{"activated":true,"instance_id":"inst-1","status":"active"}"""
            : $$"""{"valid":true,"status":"active","expires_at":"{{expires:O}}"}"""));
        var store = new FakeCredentialStore();
        var service = Service(handler, store);
        // The key is trimmed before it is sent and saved.
        await service.ActivateAsync(" KEY-1 ");
        Assert.Equal(new WebsiteCredentials("KEY-1", "inst-1"), store.Saved);
        // The validate call after activation carries the instance id that activation returned.
        Assert.Contains("\"instance_id\":\"inst-1\"", handler.Requests[1].Body);
        Assert.Null(service.Error);
        // Still allowed one second before the end. Paid access stops at the end itself.
        now = now.AddHours(Math.Min(expiresHours, 24)).AddSeconds(-1);
        Assert.True(service.Allowed);
        now = now.AddSeconds(1);
        Assert.False(service.PaidAllowed);
    }

    [Fact]
    public async Task Activation_RefusedByServer()
    {
        var store = new FakeCredentialStore();
        // A 403 refusal saves nothing and names the two-device limit.
        var service = Service(new FakeHandler((_, _) => (403, """{"activated":false}""")), store);
        await service.ActivateAsync("KEY-1");
        Assert.Equal("Activation refused. Check your key and the two-device limit.", service.Error);
        Assert.Null(store.Saved);
        Assert.False(service.HasCredentials);
    }

    [Fact]
    public async Task Activation_UnreachableServerIsNotARefusal()
    {
        // A thrown request gets a connection message, not the refusal text, and still saves
        // nothing.
        var service = Service(new FakeHandler((_, _) => throw new HttpRequestException()), new());
        await service.ActivateAsync("KEY-1");
        Assert.StartsWith("Activation could not be confirmed. Check your connection.", service.Error);
        Assert.False(service.HasCredentials);
    }

    [Fact]
    public async Task Activation_EmptyKeyIsNotSent()
    {
        var handler = new FakeHandler((_, _) => (200, Valid));
        var service = Service(handler, new());
        // A whitespace-only key fails locally, and no request is made.
        await service.ActivateAsync("  ");
        Assert.Equal("Enter a valid licence key.", service.Error);
        Assert.Empty(handler.Requests);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SavedLicence_UnreadableIsReported(bool throws)
    {
        // A store that throws and a blank instance id both report the same unreadable-licence
        // error.
        var store = throws ? new FakeCredentialStore(broken: true) : new(new("KEY-1", " "));
        var service = Service(new FakeHandler((_, _) => (200, Valid)), store);
        Assert.False(service.HasCredentials);
        Assert.Equal("Saved licence could not be read. Enter your key or contact support.", service.Error);
    }

    [Fact]
    public async Task Validation_UnreachableKeepsGrant_RejectedEndsIt()
    {
        string? reply = Valid;
        var trial = new WebsiteTrialService(new FakeTrialApi(), () => TimeSpan.Zero);
        await trial.RefreshAsync();
        // reply set to null makes the handler throw, simulating no network.
        var service = Service(new FakeHandler((_, _) => (200, reply ?? throw new HttpRequestException())), Saved(), trial);
        await service.RefreshAsync();
        Assert.True(service.PaidAllowed);
        reply = null;
        // Twelve hours on is still inside the 24 h grant, so paid access survives the failed
        // check.
        now = now.AddHours(12);
        await service.RefreshAsync();
        Assert.True(service.PaidAllowed);
        Assert.Equal("Unable to verify your licence. Check your connection and try again.", service.Error);
        reply = """{"valid":false,"status":"revoked"}""";
        // Rejection ends all access, including the running trial, but keeps the saved credentials.
        await service.RefreshAsync();
        Assert.False(service.Allowed);
        Assert.Null(service.TrialCounter);
        Assert.True(service.HasCredentials);
        Assert.StartsWith("This licence or device is no longer active.", service.Error);
    }

    [Fact]
    public async Task Deactivation_KeepsLicenceUnlessServerConfirmsThisInstance()
    {
        // Deactivation clears the licence only when the server echoes this device's instance id.
        // Any other id keeps the credentials.
        var reply = """{"deactivated":true,"instance_id":"other"}""";
        var store = Saved();
        var service = Service(new FakeHandler((_, _) => (200, reply)), store);
        await service.DeactivateAsync();
        Assert.False(store.Cleared);
        Assert.True(service.HasCredentials);
        Assert.StartsWith("Deactivation could not be confirmed.", service.Error);
        reply = """{"deactivated":true,"instance_id":"inst-1"}""";
        await service.DeactivateAsync();
        Assert.True(store.Cleared);
        Assert.False(service.HasCredentials);
        Assert.Equal("This device has been deactivated.", service.Error);
    }

    [Fact]
    public async Task Refresh_WithoutLicenceChecksTheTrial()
    {
        var elapsed = TimeSpan.Zero;
        var trialApi = new FakeTrialApi();
        var handler = new FakeHandler((_, _) => (200, Valid));
        var service = Service(handler, new(), new WebsiteTrialService(trialApi, () => elapsed));
        // Without credentials, refresh validates the trial and never calls the licence server.
        await service.RefreshAsync();
        Assert.Equal([false], trialApi.Calls);
        Assert.True(service.Allowed);
        Assert.Equal("Trial · 3d left", service.TrialCounter);
        // Five minutes is the refresh interval for an active trial, so CheckForRefresh validates
        // again.
        elapsed = TimeSpan.FromMinutes(5);
        service.CheckForRefresh();
        Assert.Equal([false, false], trialApi.Calls);
        Assert.Empty(handler.Requests);
    }
}

public sealed class WebsiteLicenseApiTests
{
    [Theory]
    [InlineData("validate", 500, """{"valid":true,"status":"active"}""")]
    [InlineData("validate", 200, """{"valid":true,"status":"inactive"}""")]
    [InlineData("validate", 500, """{"valid":false,"status":"revoked"}""")]
    [InlineData("activate", 500, """{"activated":false}""")]
    [InlineData("activate", 200, """{"instance_id":"inst-1","status":"active"}""")]
    [InlineData("activate", 200, """{"activated":true,"instance_id":"","status":"active"}""")]
    [InlineData("validate", 200, """{"valid":true,"status":"active","expires_at":"soon"}""")]
    [InlineData("deactivate", 200, """{"deactivated":true,"instance_id":"other"}""")]
    [InlineData("reset", 200, """{"deactivated":true,"instance_id":"inst-1"}""")]
    [InlineData("validate", 200, "<html>")]
    public async Task Response_BreakingARuleIsUnavailable(string action, int status, string body)
    {
        using var api = new WebsiteLicenseApi(new FakeHandler((_, _) => (status, body)));
        Assert.Equal(WebsiteResultKind.Unavailable, (await api.SendAsync(action, "KEY-1", "inst-1")).Kind);
    }
}
