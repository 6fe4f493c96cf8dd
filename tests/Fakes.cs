using System.Net;
using System.Text;
using SnipQueue.Services;
using Windows.ApplicationModel;
using Windows.Services.Store;

namespace SnipQueue.Tests;

/// <summary>
/// Records every request and answers from respond(path, body). Tests make respond throw to simulate
/// an unreachable server.
/// </summary>
sealed class FakeHandler(Func<string, string, (int Status, string Body)> respond) : HttpMessageHandler
{
    public List<(string Path, string Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // Drops the leading slash so tests can match paths such as "license/activate".
        var path = request.RequestUri!.AbsolutePath.TrimStart('/');
        // A request with no content is recorded with an empty body.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(token);
        Requests.Add((path, body));
        var (status, text) = respond(path, body);
        return new((HttpStatusCode)status) { Content = new StringContent(text, Encoding.UTF8, "application/json") };
    }
}

sealed class FakeCredentialStore(WebsiteCredentials? saved = null, bool broken = false) : IWebsiteCredentialStore
{
    public WebsiteCredentials? Saved { get; private set; } = saved;
    public bool Cleared { get; private set; }
    /// <summary>
    /// When broken, Load throws IOException to simulate an unreadable saved licence.
    /// </summary>
    public WebsiteCredentials? Load() => broken ? throw new IOException("unreadable") : Saved;
    public void Save(WebsiteCredentials credentials) => Saved = credentials;
    public void Clear() { Cleared = true; Saved = null; }
}

sealed class FakeTrialApi : IWebsiteTrialApi
{
    /// <summary>
    /// The default reply is an active trial with 3 days left. Counter assertions such as "Trial ·
    /// 3d left" depend on it.
    /// </summary>
    public TrialResult Next { get; set; } = new("active", TimeSpan.FromDays(3));
    public List<bool> Calls { get; } = [];
    public bool Disposed { get; private set; }
    /// <summary>
    /// Records true for a start call and false for a validation call.
    /// </summary>
    public Task<TrialResult> SendAsync(bool start) { Calls.Add(start); return Task.FromResult(Next); }
    public void Dispose() => Disposed = true;
}

sealed class FakeIdentity(bool exists = true) : ITrialIdentity
{
    public string? Signed { get; private set; }
    public bool Exists => exists;
    public string Device => "device-1";
    public string PublicKey => "public-key";
    public string Sign(string message) { Signed = message; return "signature-1"; }
}

sealed class FakeStoreSource : IStoreLicenseSource
{
    /// <summary>
    /// Returns a default entitlement until a test sets Read. The tests expect that to be not
    /// allowed.
    /// </summary>
    public Func<StoreEntitlement> Read { get; set; } = () => default;
    public Func<StorePurchaseStatus> Buy { get; set; } = () => StorePurchaseStatus.NotPurchased;
    public event Action? Invalidated;
    public Task<StoreEntitlement> ReadAsync() => Task.FromResult(Read());
    public Task<StorePurchaseStatus> BuyAsync() => Task.FromResult(Buy());
    public bool Disposed { get; private set; }
    public void Raise() => Invalidated?.Invoke();
    public void Dispose() => Disposed = true;
}

sealed class FakeStartupTask(StartupTaskState state, StartupTaskState granted = StartupTaskState.Enabled) : IStartupTask
{
    public StartupTaskState State { get; private set; } = state;
    public int Requests { get; private set; }
    public int Disables { get; private set; }
    /// <summary>
    /// Each request counts and moves State to the granted value.
    /// </summary>
    public Task<StartupTaskState> RequestEnableAsync() { Requests++; return Task.FromResult(State = granted); }
    public void Disable() { Disables++; State = StartupTaskState.Disabled; }
}

public abstract class TempDirectory : IDisposable
{
    /// <summary>
    /// A fresh GUID folder per instance keeps test classes from sharing files.
    /// </summary>
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "SnipQueueTests-" + Guid.NewGuid().ToString("N"));
    protected TempDirectory() => Directory.CreateDirectory(Root);
    public void Dispose() { if (Directory.Exists(Root)) Directory.Delete(Root, true); GC.SuppressFinalize(this); }
}
