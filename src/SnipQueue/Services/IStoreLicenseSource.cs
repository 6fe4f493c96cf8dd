/*
 * Abstracts store licensing: reading entitlement, buying, and signalling invalidation.
 */
using Windows.Services.Store;

namespace SnipQueue.Services;
internal interface IStoreLicenseSource : IDisposable
{
    event Action? Invalidated;
    Task<StoreEntitlement> ReadAsync();
    Task<StorePurchaseStatus> BuyAsync();
}
