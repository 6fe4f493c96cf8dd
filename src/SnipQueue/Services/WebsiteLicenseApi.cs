/*
 * Supports website licensing for unpackaged builds. `WebsiteCredentialStore` keeps the license key
 * and instance id as JSON, encrypted with DPAPI for the current Windows user. `WebsiteLicenseApi`
 * posts activate, validate or deactivate requests to the licensing server and reduces each reply
 * to Success, Rejected or Unavailable. Network errors, timeouts, oversized or malformed bodies and
 * missing fields all end as Unavailable. Rejected is returned only for an explicit refusal from
 * the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SnipQueue.Services;

internal static class LicenseDistribution
{
    internal const string ApiBase = "https://snipqueue-licensing.example/";
    internal const string CredentialFile = "website-license.dat";

    // Packaged builds use StoreLicenseService entitlements instead.
    internal static bool UsesWebsiteLicense(bool packaged, bool website) => !packaged && website;

    internal static bool WebsiteBuild => true;
}

internal sealed record WebsiteCredentials(string Key, string InstanceId);
internal sealed record WebsiteResult(
    WebsiteResultKind Kind,
    string? InstanceId = null,
    DateTimeOffset? Expires = null);

internal sealed class WebsiteCredentialStore : IWebsiteCredentialStore
{
    private readonly string path;

    internal WebsiteCredentialStore(string? path = null)
    {
        // The default location is a SnipQueue folder under the user's local application data.
        this.path = path ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "SnipQueue", "website-license.dat");
    }

    public WebsiteCredentials? Load()
    {
        if (!File.Exists(path))
        {
            return null;
        }
        var encrypted = File.ReadAllBytes(path);
        // Nothing here catches errors, so a file that can't be decrypted for this user or a body
        // that isn't valid JSON throws to the caller.
        var bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
        // The plaintext buffer is zeroed whether deserialization succeeds or throws.
        try { return JsonSerializer.Deserialize<WebsiteCredentials>(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public void Save(WebsiteCredentials credentials)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(credentials);
        try
        {
            var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a temporary file and then moving it over the target keeps an interrupted
            // save from leaving a half-written credential file.
            File.WriteAllBytes(path + ".tmp", encrypted);
            File.Move(path + ".tmp", path, overwrite: true);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public void Clear()
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}

internal sealed class WebsiteLicenseApi : IWebsiteLicenseApi, IDisposable
{
    private readonly HttpClient client;

    internal WebsiteLicenseApi(HttpMessageHandler? handler = null)
    {
        // Redirects are not followed, so a 3xx reply is parsed here instead of being re-posted to
        // another host.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false };
        client = new(handler);
        client.BaseAddress = new(LicenseDistribution.ApiBase);
        // A timeout throws, which the catch in `SendAsync` reports as Unavailable.
        client.Timeout = TimeSpan.FromSeconds(25);
        // A body larger than 64 KiB makes the read throw, which also ends as Unavailable.
        client.MaxResponseContentBufferSize = 64 * 1024;
    }

    public async Task<WebsiteResult> SendAsync(string action, string key, string device)
    {
        // Only the server's known routes are sent.
        if (action is not ("activate" or "validate" or "deactivate"))
        {
            return new(WebsiteResultKind.Unavailable);
        }
        try
        {
            // Activate sends the argument as `device_id`, while validate and deactivate send the
            // same argument as `instance_id`.
            using var response = await client.PostAsJsonAsync("license/" + action,
                action == "activate" ? new { key, device_id = device } as object :
                new { key, instance_id = device }).ConfigureAwait(false);
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new(WebsiteResultKind.Unavailable);
            }
            // Each action reports success under its own property name, e.g. validate is judged by
            // `valid`.
            var outcome = action switch
            {
                "activate" => "activated",
                "validate" => "valid",
                _ => "deactivated",
            };
            if (!root.TryGetProperty(outcome, out var success))
            {
                return new(WebsiteResultKind.Unavailable);
            }
            // Success needs both an HTTP 200 and a literal JSON true; a string "true" does not
            // count.
            if (response.StatusCode == HttpStatusCode.OK && success.ValueKind == JsonValueKind.True)
            {
                // Response identity is untrusted; malformed values are rejected rather than stored.
                var instance = action != "validate"
                    && root.TryGetProperty("instance_id", out var document_element)
                    && document_element.ValueKind == JsonValueKind.String
                    ? document_element.GetString()
                    : null;
                // Validate carries no instance id; deactivate must echo the device's own instance.
                if (action != "validate" && (!ValidField(instance) || action == "deactivate" && instance != device))
                {
                    return new(WebsiteResultKind.Unavailable);
                }
                // Activate and validate must also report status "active"; a non-string status
                // throws and ends as Unavailable.
                if (action != "deactivate" && (
                    !root.TryGetProperty("status", out var status) || status.GetString() != "active"))
                {
                    return new(WebsiteResultKind.Unavailable);
                }
                DateTimeOffset? expires = null;
                // A missing or null `expires_at` means no expiry; a value that is present but not
                // a parsable date string, e.g. the number 12345, makes the whole reply
                // Unavailable.
                if (root.TryGetProperty("expires_at", out var value)
                    && value.ValueKind != JsonValueKind.Null)
                {
                    if (value.ValueKind != JsonValueKind.String
                        || !DateTimeOffset.TryParse(value.GetString(), out var parsed))
                    {
                        return new(WebsiteResultKind.Unavailable);
                    }
                    expires = parsed;
                }
                return new(WebsiteResultKind.Success, instance, expires);
            }
            // Rejected is reached only with an explicit false, so a missing flag or a true flag on
            // a non-200 status stays Unavailable.
            if (success.ValueKind == JsonValueKind.False)
            {
                // A validate refusal counts only with a 200 reply and one of these listed
                // statuses; any other status falls through to Unavailable.
                if (action == "validate" && response.StatusCode == HttpStatusCode.OK
                    && root.TryGetProperty("status", out var status)
                    && status.GetString() is "invalid" or "inactive" or "disabled" or "expired" or "revoked")
                {
                    return new(WebsiteResultKind.Rejected);
                }
                // An activation refusal counts only with a 400 or 403 status.
                if (action == "activate"
                    && response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden)
                {
                    return new(WebsiteResultKind.Rejected);
                }
            }
        }
        catch (Exception)
        {
            // Network and server failures are reported as unavailable, not as a rejected key.
        }
        // This covers every other case, e.g. a validate false returned with status 500.
        return new(WebsiteResultKind.Unavailable);
    }

    /// <summary>
    /// Rejects blank values, values longer than 256 characters and any value with a control
    /// character, e.g. "abc\n".
    /// </summary>
    internal static bool ValidField(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 256 && !value.Any(char.IsControl);
    /// <summary>
    /// Disposing the client also disposes its handler, including one passed to the constructor.
    /// </summary>
    public void Dispose() => client.Dispose();
}
