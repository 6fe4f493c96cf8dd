/*
 * Immutable record struct with value equality, holding two flags and a DateTimeOffset.
 */
using Windows.Services.Store;

namespace SnipQueue.Services;

internal readonly record struct StoreEntitlement(bool Active, bool Trial, DateTimeOffset Expires);
