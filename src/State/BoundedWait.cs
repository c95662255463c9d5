using Serilog;

namespace SelriLio.State;

/// <summary>
/// Waits for a task at most a given time and lets it run on afterwards, so a hung call
/// (a media session that never answers) cannot hold up what comes next.
/// </summary>
public static class BoundedWait
{
    /// <summary>True when the task finished within <paramref name="milliseconds"/>.</summary>
    public static async Task<bool> WithinAsync(Task task, int milliseconds)
    {
        // Nobody awaits the task once the wait gives up, so its fault is observed and logged here
        // instead of surfacing as an unobserved task exception.
        _ = task.ContinueWith(
            t => Log.Warning(t.Exception, "A task left to run past its bounded wait failed"),
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        return await Task.WhenAny(task, Task.Delay(milliseconds)) == task;
    }
}
