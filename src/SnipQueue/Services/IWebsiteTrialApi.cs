/*
 * Declares one disposable async call taking a start flag, returning TrialResult.
 */
namespace SnipQueue.Services;
internal interface IWebsiteTrialApi : IDisposable
{
    Task<TrialResult> SendAsync(bool start);
}
