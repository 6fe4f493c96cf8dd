/*
 * Keeps the trial state returned by WebsiteTrialApi and decides locally whether the trial may be
 * used. Time comes from a monotonic elapsed-time source, so changing the system clock moves
 * neither the expiry nor the 15-minute lease that each successful check renews. Start and refresh
 * share one semaphore-guarded update, and Changed fires after each update unless the service is
 * disposed.
 */
namespace SnipQueue.Services;
internal sealed class WebsiteTrialService : IDisposable
{
    private readonly SemaphoreSlim operation = new(1);
    private readonly IWebsiteTrialApi api;
    private readonly Func<TimeSpan> elapsed;
    internal string Status { get; private set; } = "not_started";
    private TimeSpan expiry, lease, nextCheck;
    private bool disposed;
    internal string? Error { get; private set; }
    internal event Action? Changed;
    /// <summary>
    /// Requires both the trial end and a lease renewed within the last 15 minutes; unavailable
    /// checks keep the old lease until it runs out.
    /// </summary>
    internal bool Allowed => !disposed && elapsed() < expiry && elapsed() < lease;
    /// <summary>
    /// Null until an active result sets an expiry, and again after a result clears it.
    /// </summary>
    internal string? Counter => expiry == TimeSpan.Zero ? null : FormatRemaining(expiry - elapsed());
    /// <summary>
    /// Rounds up: 90 minutes gives ceil(1.5) = 2, so "2h left"; 30 hours gives ceil(1.25) = 2, so
    /// "2d left".
    /// </summary>
    internal static string FormatRemaining(TimeSpan remaining) => remaining <= TimeSpan.Zero ? "Trial ended" :
        remaining < TimeSpan.FromDays(1) ? $"Trial · {Math.Ceiling(remaining.TotalHours):0}h left" :
        $"Trial · {Math.Ceiling(remaining.TotalDays):0}d left";
    internal WebsiteTrialService(IWebsiteTrialApi? api = null, Func<TimeSpan>? elapsed = null)
    {
        this.api = api ?? new WebsiteTrialApi();
        this.elapsed = elapsed ?? (() => TimeSpan.FromMilliseconds(Environment.TickCount64));
    }
    internal void CheckForRefresh()
    {
        // Polling does nothing until a status other than not_started exists; nextCheck moves a
        // minute ahead first so polls do not stack refreshes.
        if (!disposed && Status != "not_started" && elapsed() >= nextCheck)
        { nextCheck = elapsed() + TimeSpan.FromMinutes(1); _ = RefreshAsync(); }
    }
    internal Task RefreshAsync() => UpdateAsync(false);
    internal Task StartAsync() => UpdateAsync(true);
    private async Task UpdateAsync(bool start)
    {
        await operation.WaitAsync();
        try
        {
            if (disposed) return;
            // Captured before the request, so network delay shortens the local expiry instead of
            // extending it.
            var before = elapsed();
            var result = await api.SendAsync(start);
            // Results that arrive after disposal are dropped.
            if (disposed) return;
            Status = result.Status;
            // Only an active result with remaining time above zero and at most seven days grants
            // use.
            if (result.Status == "active" && result.Remaining > TimeSpan.Zero && result.Remaining <= TimeSpan.FromDays(7))
            { expiry = before + result.Remaining; lease = before + TimeSpan.FromMinutes(15); Error = null; }
            else if (result.Status != "unavailable")
            {
                // Any other definite status, including an active result out of range, clears
                // expiry and lease; not_started leaves no error.
                expiry = lease = default;
                Error = result.Status == "expired" ? "Your 7-day trial has ended. Buy a licence, then activate it here to continue." :
                        result.Status == "identity_mismatch" ? "This Windows installation already has a trial bound to another key. Activate a licence or contact support." : null;
            }
            else Error = "Unable to verify your trial. Connect to the internet and try again.";
            // Checks again after 1 minute when unavailable, otherwise after 5.
            nextCheck = elapsed() + TimeSpan.FromMinutes(result.Status == "unavailable" ? 1 : 5);
        }
        catch { Status = "unavailable"; Error = "Unable to verify your trial. Please try again."; nextCheck = elapsed() + TimeSpan.FromMinutes(1); }
        finally { operation.Release(); if (!disposed) Changed?.Invoke(); }
    }
    public void Dispose()
    {
        disposed = true;
        if (api is IDisposable disposable) disposable.Dispose();
    }
}
