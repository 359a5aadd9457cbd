using System.Windows;
using System.Windows.Threading;

namespace ZenviRix.AuditSystem.Helpers;

/// <summary>
/// Runs work on the UI thread from any thread.
/// </summary>
public static class UiThreadDispatcher
{
    public static void Run(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        // With no Application, for example in tests, or when already on the UI thread, the action
        // runs inline and synchronously.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        // After shutdown starts, the action is dropped silently, so callers must not depend on it
        // running.
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            return;
        }

        try
        {
            // Queued asynchronously at DataBind priority, so Run returns before the action
            // executes.
            dispatcher.BeginInvoke(DispatcherPriority.DataBind, action);
        }
        catch (InvalidOperationException)
        {
            // The UI may close between the shutdown check and queueing. In that
            // case there is no live view left to update.
        }
    }
}
