/*
 * Runs a two-step signed exchange with the licensing server to start or check a device trial. A
 * challenge request sends the device hash, public key and action and gets back a nonce. The nonce
 * is signed with the device key and posted to the action's endpoint, and that reply is checked
 * before the remaining time is reported. Network errors, timeouts, missing JSON properties and
 * malformed replies all collapse to the status unavailable.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace SnipQueue.Services;
/// <summary>
/// Status carries the server status string; Remaining stays zero unless the status is active.
/// </summary>
internal sealed record TrialResult(string Status, TimeSpan Remaining = default);
internal sealed class WebsiteTrialApi : IWebsiteTrialApi
{
    private readonly ITrialIdentity identity;
    private readonly HttpClient client;
    public bool HasIdentity => identity.Exists;
    internal WebsiteTrialApi(ITrialIdentity? identity = null, HttpMessageHandler? handler = null) { this.identity = identity ?? new WindowsTrialIdentity();
        // Redirects are not followed, at most 8,192 response bytes are buffered, and each request
        // also has a 15-second client timeout.
        client = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        { BaseAddress = new("https://licensing.snipqueue.example/"), Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 8192 }; }
    public async Task<TrialResult> SendAsync(bool start)
    {
        try
        {
            // Validating without a stored key returns not_started without any network call;
            // starting reads PublicKey, which creates the key when it is missing.
            if (!start && !HasIdentity) return new("not_started");
            var action = start ? "start" : "validate";
            var device = identity.Device;
            var publicKey = identity.PublicKey;
            // One 20-second token spans both requests together.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var challenge = await client.PostAsJsonAsync(
                "trial/challenge", new { device, public_key = publicKey, action }, timeout.Token).ConfigureAwait(false);
            if (!challenge.IsSuccessStatusCode) return new("unavailable");
            using var challengeJson = JsonDocument.Parse(await challenge.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false));
            var nonce = challengeJson.RootElement.GetProperty("nonce").GetString();
            // The nonce must be exactly 64 lowercase hex characters.
            if (nonce is not { Length: 64 } || !nonce.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
                return new("unavailable");
            // The signed text joins a fixed prefix, the action, the nonce and the device with
            // newlines.
            var signature = identity.Sign($"SnipQueue-trial-v1\n{action}\n{nonce}\n{device}");
            using var response = await client.PostAsJsonAsync(
                "trial/" + action, new { device, public_key = publicKey, nonce, signature }, timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return new("unavailable");
            using var document = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false));
            var root = document.RootElement;
            var status = root.GetProperty("status").GetString();
            var active = root.GetProperty("active").GetBoolean();
            // Known inactive statuses pass through; any other inactive or non-active combination
            // is reported as unavailable.
            if (!active && (status is "expired" or "not_started" or "identity_mismatch")) return new(status!);
            if (!active || status != "active") return new("unavailable");
            var started = root.GetProperty("started_at").GetInt64();
            var expires = root.GetProperty("expires_at").GetInt64();
            var serverTime = root.GetProperty("server_time").GetInt64();
            // Times are in seconds. The trial must span exactly 604,800 seconds (seven days) and
            // must not have ended by server time.
            if (started <= 0 || serverTime < started || expires - started != 604_800 || expires <= serverTime)
                return new("unavailable");
            // Remaining is measured against server time, not the local clock: with serverTime =
            // started + 86,400 it is 518,400 seconds, six days.
            return new("active", TimeSpan.FromSeconds(expires - serverTime));
        }
        catch { return new("unavailable"); }
    }
    public void Dispose() => client.Dispose();
}
