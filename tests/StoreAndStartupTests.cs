using SnipQueue.Services;
using Windows.ApplicationModel;
using Windows.Services.Store;
using Xunit;

namespace SnipQueue.Tests;

public sealed class StoreLicenseServiceTests
{
    /// <summary>
    /// now is a mutable field read through the lambda, so advancing it changes Allowed without a
    /// refresh.
    /// </summary>
    DateTimeOffset now = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
    readonly FakeStoreSource source = new();

    StoreLicenseService Service() => new(true, source: source, now: () => now);

    [Fact]
    public async Task NotPackaged_IsAllowedWithoutStore()
    {
        var service = new StoreLicenseService(false);
        await service.RefreshAsync();
        Assert.True(service.Allowed);
        Assert.Null(await service.BuyAsync());
    }

    [Fact]
    public async Task Entitlement_MustBeActiveAndUnexpired()
    {
        var service = Service();
        // Nothing is allowed before the first refresh.
        Assert.False(service.Allowed);
        source.Read = () => new(false, false, now.AddDays(1));
        await service.RefreshAsync();
        Assert.False(service.Allowed);
        source.Read = () => new(true, false, now.AddHours(1));
        await service.RefreshAsync();
        Assert.True(service.Allowed);
        // Expiry is exclusive. At exactly now + 1 h the entitlement no longer counts.
        now = now.AddHours(1);
        Assert.False(service.Allowed);
    }

    [Fact]
    public async Task FailedRead_KeepsEntitlementAndReportsError()
    {
        source.Read = () => new(true, false, now.AddDays(30));
        var service = Service();
        await service.RefreshAsync();
        // After a failed read, the last good entitlement stays in force, and Error explains the
        // failure.
        source.Read = () => throw new InvalidOperationException();
        await service.RefreshAsync();
        Assert.True(service.Allowed);
        Assert.Equal("Could not verify your license. Connect to Microsoft Store and try again.", service.Error);
    }

    [Fact]
    public void StoreChange_IsForwardedUntilDisposed()
    {
        var service = Service();
        var raised = 0;
        service.Invalidated += () => raised++;
        source.Raise();
        // Dispose stops forwarding Invalidated and disposes the source.
        service.Dispose();
        source.Raise();
        Assert.Equal(1, raised);
        Assert.True(source.Disposed);
    }

    /// <summary>
    /// A null status makes the source's BuyAsync throw. The message depends on the purchase status
    /// and the entitlement Read returns. Succeeded with an active entitlement gives null.
    /// AlreadyPurchased with an inactive one asks to try again.
    /// </summary>
    [Theory]
    [InlineData(StorePurchaseStatus.NotPurchased, true, "Purchase cancelled.")]
    [InlineData(StorePurchaseStatus.NetworkError, true, "Microsoft Store could not complete the purchase. Please try again.")]
    [InlineData(null, true, "Microsoft Store could not complete the purchase. Please try again.")]
    [InlineData(StorePurchaseStatus.Succeeded, true, null)]
    [InlineData(StorePurchaseStatus.AlreadyPurchased, false, "Purchase recorded. Try again to refresh your Store license.")]
    public async Task Buy_ReportsOutcome(StorePurchaseStatus? status, bool active, string? expected)
    {
        source.Buy = () => status ?? throw new InvalidOperationException();
        source.Read = () => new(active, false, now.AddDays(30));
        Assert.Equal(expected, await Service().BuyAsync());
    }
}

public sealed class StartupServiceTests
{
    static StartupService Service(FakeStartupTask task) =>
        new("/apps/SnipQueue.exe", isPackaged: () => true, getTask: () => Task.FromResult<IStartupTask>(task));

    [Fact]
    public async Task Enable_AsksWindowsOnlyWhenDisabled()
    {
        var task = new FakeStartupTask(StartupTaskState.Disabled);
        Assert.True((await Service(task).SetEnabledAsync(true)).Enabled);
        Assert.Equal(1, task.Requests);
        var blocked = new FakeStartupTask(StartupTaskState.DisabledByPolicy);
        Assert.Equal(StartupTaskState.DisabledByPolicy, (await Service(blocked).SetEnabledAsync(true)).State);
        Assert.Equal(0, blocked.Requests);
    }

    [Theory]
    [InlineData(StartupTaskState.Enabled, 1, StartupTaskState.Disabled)]
    [InlineData(StartupTaskState.EnabledByPolicy, 0, StartupTaskState.EnabledByPolicy)]
    public async Task Disable_LeavesPolicyAlone(StartupTaskState state, int disables, StartupTaskState after)
    {
        var task = new FakeStartupTask(state);
        Assert.Equal(after, (await Service(task).SetEnabledAsync(false)).State);
        Assert.Equal(disables, task.Disables);
    }

    [Theory]
    [InlineData(StartupTaskState.Enabled, true, null)]
    [InlineData(StartupTaskState.DisabledByUser, false, "Startup was disabled in Windows. Enable it in Task Manager's Startup apps.")]
    [InlineData(StartupTaskState.DisabledByPolicy, false, "Startup is disabled by your administrator.")]
    [InlineData(StartupTaskState.EnabledByPolicy, false, "Startup is enabled by your administrator.")]
    [InlineData((StartupTaskState)99, false, "Startup is unavailable.")]
    public void State_CanChangeOnlyWhenUserControlled(StartupTaskState state, bool canChange, string? reason)
    {
        var value = new StartupState(state);
        Assert.Equal(canChange, value.CanChange);
        Assert.Equal(reason, value.Reason);
    }
}
