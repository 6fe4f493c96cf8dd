/*
 * Tracks whether a packaged build holds a valid Store license and lets the user buy one, while
 * unpackaged builds are always allowed and never touch the Store. The last successful read is
 * cached in `known`. A failed read only sets `Error` and keeps the cached value. `RefreshAsync`
 * and `BuyAsync` run their Store calls one at a time through a single-slot semaphore. The source's
 * license-change event is forwarded as `Invalidated`, and `Changed` fires after every refresh
 * attempt.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Services.Store;
using WinRT.Interop;

namespace SnipQueue.Services;

// Preserves the cached entitlement across Store failures and serializes verification and purchase.
internal sealed class StoreLicenseService : IDisposable
{
    /// <summary>
    /// Null only when unpackaged; the constructor always creates one for packaged builds, so the
    /// `source!` uses behind `Packaged` checks hold.
    /// </summary>
    private readonly IStoreLicenseSource? source;
    private readonly Func<DateTimeOffset> now;
    /// <summary>
    /// A single slot, not reentrant, which is why `BuyAsync` releases it before calling
    /// `RefreshAsync`; holding it would deadlock.
    /// </summary>
    private readonly SemaphoreSlim operation = new(1);
    /// <summary>
    /// Null until a read succeeds, so `Allowed` is false and `Trial` is false for a packaged build
    /// that has never verified.
    /// </summary>
    private StoreEntitlement? known;

    internal StoreLicenseService(
        bool packaged,
        Func<nint>? owner = null,
        IStoreLicenseSource? source = null,
        Func<DateTimeOffset>? now = null)
    {
        Packaged = packaged;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
#pragma warning disable CA1416 // packaged==true IS the Windows/APPX detection.
        // Without an owner callback the Store dialogs are initialized with a zero window handle.
        this.source = packaged ? source ?? new WindowsStoreLicenseSource(owner ?? (() => nint.Zero)) : null;
#pragma warning restore CA1416
        if (this.source is not null)
        {
            this.source.Invalidated += OnInvalidated;
        }
    }

    private void OnInvalidated() => Invalidated?.Invoke();

    internal bool Packaged { get; }
    /// <summary>
    /// Requires both the active flag and an expiry later than the clock, e.g. an active entitlement
    /// that expired one minute ago is not allowed.
    /// </summary>
    internal bool Allowed => Packaged
        ? known is { Active: true } value && value.Expires > now()
        : true;
    internal bool Trial => known?.Trial ?? false;
    internal string? Error { get; private set; }
    internal event Action? Changed;
    internal event Action? Invalidated;

    internal async Task RefreshAsync()
    {
        if (!Packaged)
        {
            return;
        }

        // Serializes with `BuyAsync` so a read and a purchase never overlap on the Store context.
        await operation.WaitAsync();
        try
        {
            known = await source!.ReadAsync();
            Error = null;
        }
        catch (Exception exception)
        {
            Trace.WriteLine("Store license check: " + exception);
            // `known` is left untouched here, so an earlier valid entitlement keeps the app usable
            // while offline.
            Error = "Could not verify your license. Connect to Microsoft Store and try again.";
        }
        finally { operation.Release(); }

        // Raised after the semaphore is released and on failure too, so handlers can read the new
        // `Error` and may call back into this service.
        Changed?.Invoke();
    }

    internal async Task<string?> BuyAsync()
    {
        if (!Packaged)
        {
            return null;
        }

        StorePurchaseStatus status;
        await operation.WaitAsync();
        try
        {
            status = await source!.BuyAsync();
        }
        catch (Exception exception)
        {
            Trace.WriteLine("Store purchase: " + exception);
            return "Microsoft Store could not complete the purchase. Please try again.";
        }
        finally { operation.Release(); }

        if (status is StorePurchaseStatus.Succeeded or StorePurchaseStatus.AlreadyPurchased)
        {
            // Runs after the `finally` has released the semaphore; the re-read is what makes the
            // new purchase visible to `Allowed`.
            await RefreshAsync();
            // A failed refresh reports its `Error`; a successful refresh that still isn't allowed
            // gets the fallback message.
            return Allowed ? null : Error ?? "Purchase recorded. Try again to refresh your Store license.";
        }

        return status == StorePurchaseStatus.NotPurchased
            ? "Purchase cancelled."
            : "Microsoft Store could not complete the purchase. Please try again.";
    }

    public void Dispose()
    {
        if (source is not null)
        {
            source.Invalidated -= OnInvalidated;
            source.Dispose();
        }
    }

    private sealed class WindowsStoreLicenseSource(Func<nint> owner) : IStoreLicenseSource, IDisposable
    {
        private StoreContext? context;
        /// <summary>
        /// Created on first Store call, then bound to the owner window and subscribed to license
        /// changes before use.
        /// </summary>
        private StoreContext Context => context ??= Initialize(StoreContext.GetDefault());

        public event Action? Invalidated;

        private void LicenseChanged(StoreContext sender, object args) => Invalidated?.Invoke();

        private StoreContext Initialize(StoreContext value)
        {
            // The owner callback runs at first use, not at construction, so it can supply a window
            // handle created later.
            InitializeWithWindow.Initialize(value, owner());
            value.OfflineLicensesChanged += LicenseChanged;
            return value;
        }

        public async Task<StoreEntitlement> ReadAsync()
        {
            var license = await Context.GetAppLicenseAsync();
            return new(license.IsActive, license.IsTrial, license.ExpirationDate);
        }

        public async Task<StorePurchaseStatus> BuyAsync()
        {
            var product = await Context.GetStoreProductForCurrentAppAsync();
            // Store errors are thrown so the caller's catch turns them into a user message.
            if (product.ExtendedError is not null)
            {
                throw product.ExtendedError;
            }
            if (product.Product is null)
            {
                throw new InvalidOperationException("Store product unavailable.");
            }
            var result = await Context.RequestPurchaseAsync(product.Product.StoreId);
            if (result.ExtendedError is not null)
            {
                throw result.ExtendedError;
            }
            return result.Status;
        }

        public void Dispose()
        {
            // Only unsubscribes when a context was ever created; nothing else needs releasing.
            if (context is not null)
            {
                context.OfflineLicensesChanged -= LicenseChanged;
            }
        }
    }
}
