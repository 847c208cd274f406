/*
 * Creates keyboard-accelerator handlers for undo and redo. Editable text boxes get the shortcut
 * first. Otherwise the history action runs only when nothing is running and the matching button is
 * enabled.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml;
using System.Text.Json;
using JalriZa.Core;
using UiColors = Microsoft.UI.Colors;
using UiDispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private Windows.Foundation.TypedEventHandler<KeyboardAccelerator, KeyboardAcceleratorInvokedEventArgs> CreateHistoryAcceleratorHandler(
        string action, Func<bool> isRunning, Control undo, Control redo, Func<string, Task> runHistoryAction)
    {
        return async (accelerator, e) =>
        {
            // An editable TextBox keeps the shortcut for its own text undo; returning before
            // Handled is set lets the key reach it.
            if (FocusManager.GetFocusedElement(root.XamlRoot) is TextBox focused && !focused.IsReadOnly)
                return;
            // Set before the busy and enabled checks, so the key is consumed even when nothing
            // runs.
            e.Handled = true;
            if (isRunning())
                return;
            // Any action other than "undo" is checked against the redo control.
            if (action == "undo" ? undo.IsEnabled : redo.IsEnabled)
                await runHistoryAction(action);
        };
    }
}
