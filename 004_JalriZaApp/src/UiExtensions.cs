using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace JalriZa.App;

/// <summary>Small helpers for controls built in code.</summary>
internal static class UiExtensions
{
    /// <summary>
    /// Runs the handler on every click and returns the button, so rows can be built inline. A failure
    /// is shown in a flyout on the button; a cancellation shows nothing.
    /// </summary>
    public static Button Run(this Button button, Func<Task> handler)
    {
        button.Click += async (_, _) =>
        {
            try { await handler(); }
            catch (OperationCanceledException) { }
            catch (Exception error) { new Flyout { Content = new TextBlock { Text = UiOperation.ErrorMessage(error), TextWrapping = TextWrapping.Wrap, MaxWidth = 360 } }.ShowAt(button); }
        };
        return button;
    }

    /// <summary>Runs the action on the queue's thread; the task ends once it has run and carries its exception.</summary>
    public static Task EnqueueAsync(this DispatcherQueue queue, Action action)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!queue.TryEnqueue(() => { try { action(); done.SetResult(); } catch (Exception error) { done.SetException(error); } }))
            done.SetException(new InvalidOperationException("視窗已關閉，無法執行。"));
        return done.Task;
    }
}
