/*
 * Declares one async call that takes an action, key and device.
 */
namespace SnipQueue.Services;
internal interface IWebsiteLicenseApi
{
    Task<WebsiteResult> SendAsync(string action, string key, string device);
}
