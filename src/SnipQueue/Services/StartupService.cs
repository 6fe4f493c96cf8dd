/*
 * Reads and changes whether the app starts at sign-in. Packaged runs use the Windows startup task
 * named by TaskId; unpackaged runs use a current-user Run registry value holding Command.
 * Constructor arguments can replace the executable path, key path, packaging check and task
 * factory. StartupState turns the resulting task state into enabled, changeable and
 * explanatory-text answers.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;

namespace SnipQueue.Services;

internal sealed class StartupService
{
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string TaskId = "SnipQueueStartup";
    private readonly string keyPath, executable;
    private readonly Func<bool> isPackaged;
    private readonly Func<Task<IStartupTask>> getTask;

    [DllImport("kernel32.dll")]
    private static extern int GetCurrentPackageFullName(ref uint length, nint name);

    internal StartupService(string? executable = null, string keyPath = RunKey, Func<bool>? isPackaged = null, Func<Task<IStartupTask>>? getTask = null)
    {
        // A missing executable and process path throws here, so no registry value is written with
        // an empty path.
        this.executable = executable ?? Environment.ProcessPath ?? throw new InvalidOperationException("Cannot locate SnipQueue.");
        this.keyPath = keyPath;
        this.isPackaged = isPackaged ?? (() => IsPackaged);
        this.getTask = getTask ?? (static async () => new WindowsStartupTask(await global::Windows.ApplicationModel.StartupTask.GetAsync(TaskId)));
    }

    internal string Command => $"\"{executable}\" --startup";

    private bool Enabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(keyPath);
            // Compared case-insensitively against the full command, so a value pointing at another
            // executable or missing --startup reads as disabled.
            return string.Equals(key?.GetValue(nameof(SnipQueue)) as string, Command, StringComparison.OrdinalIgnoreCase);
        }
    }

    private void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(keyPath, true)!;
        // DeleteValue with false does not throw when the value is already absent.
        if (enabled) key.SetValue(nameof(SnipQueue), Command, RegistryValueKind.String);
        else key.DeleteValue(nameof(SnipQueue), false);
    }

    internal async Task<StartupState> ReadAsync()
    {
        var state = isPackaged() ? (await getTask()).State : Enabled ? StartupTaskState.Enabled : StartupTaskState.Disabled;
        return new(state);
    }

    internal async Task<StartupState> SetEnabledAsync(bool enabled)
    {
        if (!isPackaged())
        {
            SetEnabled(enabled);
            // Re-reads the registry so the result reflects what was actually stored.
            return new(Enabled ? StartupTaskState.Enabled : StartupTaskState.Disabled);
        }
        var task = await getTask();
        // Enabling is only requested from plain Disabled, and the returned state is reported.
        // States such as DisabledByUser or set by policy are left unchanged and returned as they
        // are.
        if (enabled && task.State == StartupTaskState.Disabled) return new(await task.RequestEnableAsync());
        if (!enabled && task.State == StartupTaskState.Enabled) task.Disable();
        return new(task.State);
    }

    internal static bool IsPackaged
    {
        get
        {
            uint length = 0;
            // Called with zero length and no buffer, so only the return code matters: 122 means
            // packaged, 15700 means unpackaged, and any other code throws Win32Exception.
            var result = GetCurrentPackageFullName(ref length, 0);
            return result switch
            {
                122 => true,
                15700 => false,
                _ => throw new System.ComponentModel.Win32Exception(result)
            };
        }
    }

    internal static bool IsPackagedStartupLaunch()
    {
        // Any exception, including one from IsPackaged, is reported as not a startup launch.
        try { return IsPackaged && AppInstance.GetActivatedEventArgs()?.Kind == ActivationKind.StartupTask; }
        catch (Exception) { return false; }
    }

    private sealed class WindowsStartupTask(global::Windows.ApplicationModel.StartupTask task) : IStartupTask
    {
        public StartupTaskState State => task.State;
        public async Task<StartupTaskState> RequestEnableAsync() => await task.RequestEnableAsync();
        public void Disable() => task.Disable();
    }
}

internal readonly record struct StartupState(StartupTaskState State)
{
    internal bool Enabled => State is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy;
    /// <summary>
    /// Only the plain Enabled and Disabled states can be toggled by the app; Reason is null for
    /// exactly these states and gives text for all others.
    /// </summary>
    internal bool CanChange => State is StartupTaskState.Disabled or StartupTaskState.Enabled;
    internal string? Reason => State switch
    {
        StartupTaskState.DisabledByUser => "Startup was disabled in Windows. Enable it in Task Manager's Startup apps.",
        StartupTaskState.DisabledByPolicy => "Startup is disabled by your administrator.",
        StartupTaskState.EnabledByPolicy => "Startup is enabled by your administrator.",
        StartupTaskState.Disabled or StartupTaskState.Enabled => null,
        _ => "Startup is unavailable."
    };
}
