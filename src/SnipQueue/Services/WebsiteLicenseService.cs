/*
 * Tracks a website-issued licence for this device and falls back to an optional trial while no
 * licence is saved. Validation, activation and deactivation call the API while holding one
 * semaphore, so they never overlap, and each ends by raising Changed unless the service is
 * disposed. Saved credentials are loaded once in the constructor. A successful validation grants
 * use until the earlier of 24 hours ahead or the server's expiry. Callers poll CheckForRefresh,
 * which throttles background revalidation, and read Allowed, Error and TrialCounter for display.
 */
using System.IO;

namespace SnipQueue.Services;
internal sealed class WebsiteLicenseService : IDisposable
{
    private readonly IWebsiteLicenseApi api;
    private readonly IWebsiteCredentialStore store;
    private readonly Func<DateTimeOffset> now;
    private readonly WebsiteTrialService? trial;
    private readonly SemaphoreSlim operation = new(1);
    private WebsiteCredentials? credentials;
    private DateTimeOffset validUntil, nextCheck;
    private bool disposed;
    private string? error;
    /// <summary>
    /// Paid use is a time window that lapses on its own when validations stop succeeding; the
    /// default validUntil is never in the future.
    /// </summary>
    internal bool PaidAllowed => now() < validUntil;
    /// <summary>
    /// Parsed as (PaidAllowed || HasCredentials) ? PaidAllowed : trial. Once credentials exist the
    /// trial is ignored, so a rejected saved licence gives false even while a trial is running.
    /// </summary>
    internal bool Allowed => PaidAllowed || HasCredentials ? PaidAllowed : trial?.Allowed == true;
    /// <summary>
    /// The trial counter is shown only when neither a paid window nor saved credentials exist.
    /// </summary>
    internal string? TrialCounter => !PaidAllowed && !HasCredentials ? trial?.Counter : null;
    internal bool SupportsTrial => trial is not null;
    /// <summary>
    /// A trial can start only without credentials and when the last trial status is neither expired
    /// nor identity_mismatch.
    /// </summary>
    internal bool CanStartTrial => trial is { } && !HasCredentials && trial.Status is not "expired" and not "identity_mismatch";
    internal async Task StartTrialAsync() { if (trial is { } && !HasCredentials) { Error = null; await trial.StartAsync(); } }
    internal bool HasCredentials => credentials is not null;
    /// <summary>
    /// The service's own error takes precedence; the trial's error surfaces only when no
    /// credentials are held.
    /// </summary>
    internal string? Error { get => error ?? (HasCredentials ? null : trial?.Error); private set => error = value; }
    internal event Action? Changed;
    internal WebsiteLicenseService(
        IWebsiteLicenseApi? api = null, IWebsiteCredentialStore? store = null,
        Func<DateTimeOffset>? now = null, WebsiteTrialService? trial = null)
    {
        this.trial = trial;
        if (trial is not null) trial.Changed += TrialChanged;
        this.api = api ?? new WebsiteLicenseApi();
        this.store = store ?? new WebsiteCredentialStore();
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        // A failed load, or a saved key or instance id that fails field validation, discards the
        // credentials and sets an error, so construction does not throw and the service starts
        // unlicensed.
        try { credentials = this.store.Load();
            if (credentials is not null && (!WebsiteLicenseApi.ValidField(credentials.Key) || !WebsiteLicenseApi.ValidField(credentials.InstanceId))) throw new InvalidDataException(); }
        catch { credentials = null; Error = "Saved licence could not be read. Enter your key or contact support."; }
    }
    /// <summary>
    /// Trial updates are forwarded as Changed but suppressed after disposal.
    /// </summary>
    private void TrialChanged() { if (!disposed) Changed?.Invoke(); }
    internal void CheckForRefresh()
    {
        // The trial is polled only while no credentials are held.
        if (!HasCredentials) trial?.CheckForRefresh();
        if (!disposed && credentials is not null && now() >= nextCheck)
        { nextCheck = now().AddMinutes(15); _ = RefreshAsync(); }
    }
    internal async Task RefreshAsync()
    {
        await operation.WaitAsync();
        try
        {
            if (disposed) return;
            // Without credentials, a refresh is delegated to the trial.
            if (credentials is null) { if (trial is not null) await trial.RefreshAsync(); return; }
            var result = await api.SendAsync("validate", credentials.Key, credentials.InstanceId);
            // Success renews the window. Rejection ends it at once but keeps the credentials, so
            // Allowed stays false. An unavailable server leaves the current window running until
            // it lapses.
            if (result.Kind is WebsiteResultKind.Success) Grant(result.Expires);
            else if (result.Kind is WebsiteResultKind.Rejected) { validUntil = default; Error = "This licence or device is no longer active. Check your licence or contact support."; }
            else Error = "Unable to verify your licence. Check your connection and try again.";
            // Retries after 1 minute when the server was unreachable, otherwise after 15.
            nextCheck = now().AddMinutes(result.Kind == WebsiteResultKind.Unavailable ? 1 : 15);
        }
        catch { Error = "Unable to verify your licence. Please try again."; }
        finally { operation.Release(); if (!disposed) Changed?.Invoke(); }
    }
    internal async Task ActivateAsync(string? key)
    {
        // The key is checked before taking the lock, so invalid input is reported without waiting
        // on a running operation.
        if (!WebsiteLicenseApi.ValidField(key)) { Error = "Enter a valid licence key."; Changed?.Invoke(); return; }
        await operation.WaitAsync();
        try
        {
            if (disposed) return;
            // Only one licence per device: saved credentials must be deactivated first.
            if (credentials is not null) { Error = "Deactivate this device before activating another licence. Use Try again to validate the saved licence."; return; }
            // Each attempt sends a new random instance id, so a retry after a lost reply registers
            // as a separate instance.
            var result = await api.SendAsync("activate", key!.Trim(), "SnipQueue-" + Guid.NewGuid().ToString("N"));
            if (result.Kind is WebsiteResultKind.Success && WebsiteLicenseApi.ValidField(result.InstanceId))
            {
                // Credentials are held in memory before saving, so if the save fails they remain
                // for this session and DeactivateAsync can still release the slot.
                credentials = new(key.Trim(), result.InstanceId!);
                try { store.Save(credentials); }
                catch { Error = "Activation succeeded but could not be saved. Keep the app open and deactivate this device before retrying."; return; }
                // Activation alone grants nothing; a follow-up validate supplies the expiry passed
                // to Grant.
                var validation = await api.SendAsync("validate", credentials.Key, credentials.InstanceId);
                if (validation.Kind is WebsiteResultKind.Success) Grant(validation.Expires);
                else Error = validation.Kind == WebsiteResultKind.Rejected
                    ? "Activation recorded, but this licence is not active."
                    : "Activation saved. Unable to verify it yet; use Try again.";
                return;
            }
            Error = result.Kind == WebsiteResultKind.Rejected
                ? "Activation refused. Check your key and the two-device limit."
                : "Activation could not be confirmed. Check your connection. If it timed out, contact support before retrying to avoid consuming another device slot.";
        }
        catch { Error = "Activation could not be confirmed. Please contact support before retrying."; }
        finally { operation.Release(); if (!disposed) Changed?.Invoke(); }
    }
    internal async Task DeactivateAsync()
    {
        await operation.WaitAsync();
        try
        {
            if (disposed || credentials is null) return;
            var result = await api.SendAsync("deactivate", credentials.Key, credentials.InstanceId);
            if (result.Kind is WebsiteResultKind.Success)
            {
                // Paid use ends first. Credentials are dropped only after the store is cleared, so
                // a failed clear keeps them in memory.
                validUntil = default;
                try { store.Clear(); credentials = null; Error = "This device has been deactivated."; }
                catch { Error = "Device deactivated, but saved credentials could not be removed. Contact support."; }
            }
            else Error = "Deactivation could not be confirmed. Your saved licence has been retained; try again or contact support.";
        }
        catch { Error = "Unable to deactivate. Your saved licence has been retained."; }
        finally { operation.Release(); if (!disposed) Changed?.Invoke(); }
    }
    /// <summary>
    /// Example: with now at 10:00 and expiry at 18:00 the same day, validUntil is 18:00; with a
    /// null expiry it is 10:00 the next day.
    /// </summary>
    private void Grant(DateTimeOffset? expiry)
    {
        validUntil = now().AddHours(24);
        if (expiry is { } end && end < validUntil) validUntil = end;
        nextCheck = now().AddMinutes(15);
        Error = null;
    }
    /// <summary>
    /// Sets disposed so in-flight operations skip their work and stop raising Changed, then
    /// detaches from and disposes the trial, and the API when it is disposable.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        if (trial is not null) { trial.Changed -= TrialChanged; trial.Dispose(); }
        if (api is IDisposable disposable) disposable.Dispose();
    }
}
