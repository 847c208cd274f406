using Microsoft.UI.Dispatching;

namespace JalriZa.App;

/// <summary>Small helpers for controls built in code.</summary>
internal static class UiExtensions
{
    /// <summary>Runs the action on the queue's thread; the task ends once it has run and carries its exception.</summary>
    public static Task EnqueueAsync(this DispatcherQueue queue, Action action)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!queue.TryEnqueue(() => { try { action(); done.SetResult(); } catch (Exception error) { done.SetException(error); } }))
            done.SetException(new InvalidOperationException("視窗已關閉，無法執行。"));
        return done.Task;
    }
}
