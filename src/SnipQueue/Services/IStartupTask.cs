/*
 * Abstracts a startup task's state, its enable request, and disabling it.
 */
using Windows.ApplicationModel;

namespace SnipQueue.Services;

internal interface IStartupTask
{
    StartupTaskState State { get; }
    Task<StartupTaskState> RequestEnableAsync();
    void Disable();
}
