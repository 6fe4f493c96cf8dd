/*
 * Abstracts persistence of website licence credentials: load, save and clear.
 */
namespace SnipQueue.Services;
internal interface IWebsiteCredentialStore
{
    WebsiteCredentials? Load();
    void Save(WebsiteCredentials credentials);
    void Clear();
}
