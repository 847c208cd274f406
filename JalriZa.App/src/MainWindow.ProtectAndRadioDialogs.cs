/*
 * Markup work is reloaded and undo or redo is routed for the open PDF, and two modal dialogs are
 * built for PDF protection and for creating a radio-button group. Markup and Record first compare
 * the source's fingerprint with the stored hash, so draft changes stop once the file on disk
 * differs. The shared saving flag keeps a reload from starting while one is running and blocks
 * undo or redo while it is set. The closed flag is checked after each await so nothing touches the
 * window after it shuts. Both dialogs send their work to the background worker from a deferred
 * primary-button handler, keep the dialog open on failure, and act on the result only after
 * ShowAsync returns.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using JalriZa.Core;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Core;
using WinRT.Interop;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Reloads the markup draft for the open document and rebuilds the source preview from it; a
    /// second call while one is running returns at once.
    /// </summary>
    private async Task Markup()
    {
        if (saving)
        {
            return;
        }
        try
        {
            saving = true;
            Busy();
            // A fingerprint that no longer matches the stored hash means the source changed on
            // disk, so the draft is not reloaded and the thrown error's text ends up in the status
            // line.
            if (await LocalStore.Fingerprint(source, token) != hash)
            {
                throw new IOException("原件已變更，請關閉後重新開啟批註。");
            }
            // Loading the draft runs on the thread pool with the document's page count, so the UI
            // thread stays free while it is read.
            var replacement = await Task.Run(
                () => drafts.Load(hash, document.Pages.Count), token);
            var next = await PdfSourcePreview.Prepare(
                source, replacement, store,
                delegate(WorkerRequest request, CancellationToken token)
                {
                    return worker.Request<PdfMarkupResult>(request, token);
                },
                token);
            // If the window closed during the awaits, the newly prepared preview is disposed here
            // because nothing else will own it.
            if (closed)
            {
                next?.Dispose();
                return;
            }
            // The new preview is stored before the old one is disposed, so sourcePreview never
            // points at a disposed object.
            var old = sourcePreview;
            sourcePreview = next;
            draft = replacement;
            old?.Dispose();
            if (!closed)
            {
                Okay(true);
            }
        }
        catch (Exception exception)
        {
            // Errors are only shown while the window is open; the early return skips the
            // invalidate and the second Okay call below.
            if (!closed)
            {
                status.Text = ProcessingErrors.Describe(exception);
            }
            return;
        }
        finally
        {
            // Clearing saving in finally lets the next reload or undo run even after a failure;
            // Busy is called once while saving is set and again after it is cleared.
            saving = false;
            if (!closed)
            {
                Busy();
            }
        }
        // This runs only on success, after the finally block, so the reader redraws with the
        // swapped preview.
        if (!closed)
        {
            reader.Invalidate();
            Okay(true);
        }
    }
    /// <summary>
    /// Builds the edited copy of item from the current editor controls; the kind is applied only
    /// when exactly one item is selected, otherwise null is passed.
    /// </summary>
    private PdfMarkupItem Selection(PdfMarkupItem[] selected, PdfMarkupItem item)
    {
        // Opacity is a percentage scaled to a fraction, so a slider value of 60 is passed as 0.6;
        // a stamp SelectedIndex of -1 is clamped to 0 and picks the first stamp key.
        return PdfReviewInteraction.Edit(item,
            selected.Length == 1
                ? kinds[kind.SelectedIndex] : null,
            SelectedColor(), opacity.Value / 100, markupWidth.Value,
            PdfReviewInteraction.OptionalText(contents.Text),
            PdfReviewInteraction.OptionalText(author.Text),
            stampKeys[Math.Max(0, stamp.SelectedIndex)],
            selected.Length == 1, stampText.Text);
    }
    /// <summary>
    /// Keyboard-accelerator handler for undo and redo; any action other than "undo" is checked
    /// against CanRedo.
    /// </summary>
    private async void History(string action,
        KeyboardAccelerator accelerator, KeyboardAcceleratorInvokedEventArgs args)
    {
        TextBox? editor = FocusManager.GetFocusedElement(panel.XamlRoot) as TextBox;
        // When an editable text box has focus, the handler returns without setting Handled, so the
        // text box keeps its own undo and redo.
        if (editor != null && !editor.IsReadOnly)
        {
            return;
        }
        args.Handled = true;
        // The accelerator is consumed even when nothing happens, so an empty history or a running
        // save does not pass the key on.
        if (saving || (action == "undo" ? !draft.CanUndo : !draft.CanRedo))
        {
            return;
        }
        await Apply(action, null, null);
    }
    /// <summary>
    /// Records one change to the draft store against the given revision, after the same source
    /// check Markup uses.
    /// </summary>
    private async Task<PdfMarkupDraft> Record(
        int revision, string action, PdfMarkupItem[] upserts, string[] removing)
    {
        if (await LocalStore.Fingerprint(source, token) != hash)
        {
            throw new IOException("原件已變更，未修改批註紀錄。");
        }
        // A cancelled token stops the change before anything is written to the store.
        token.ThrowIfCancellationRequested();
        return drafts.Change(
            hash, document.Pages.Count, revision, action, upserts, removing);
    }
    /// <summary>
    /// Shows the protection dialog; on success the worker's returned message is logged once the
    /// dialog closes.
    /// </summary>
    private async void ProtectPdf(object sender, RoutedEventArgs eventArgs)
    {
        var panel = new StackPanel { Spacing = 10, Width = 480 };
        var original = new PasswordBox { Header = "目前原件密碼（已知時填寫）" };
        var needsReader = new CheckBox
        {
            Content = "此 PDF 現在需要開啟密碼",
            IsChecked = true
        };
        var reader = new PasswordBox { Header = "目前開啟密碼" };
        var owner = new PasswordBox { Header = "新權限密碼" };
        var print = new CheckBox { Content = "允許列印", IsChecked = false };
        var edit = new CheckBox { Content = "允許編輯", IsChecked = false };
        var note = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };
        panel.Children.Add(original);
        panel.Children.Add(needsReader);
        panel.Children.Add(reader);
        panel.Children.Add(owner);
        panel.Children.Add(print);
        panel.Children.Add(edit);
        panel.Children.Add(note);
        TextBlock explanation = new()
        {
            Text = "權限密碼不是另一個開啟密碼；對方可能有辦法移除本次選定的權限。"
                + "此設定只會在本機處理中複寫至目前檔案，不會上傳或產生帳本記錄。",
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources[
                "TextFillColorSecondaryBrush"]
        };
        // The explanation is inserted at index 0 after the inputs are added, so it sits above
        // them.
        panel.Children.Insert(0, explanation);
        ContentDialog dialog = new()
        {
            Title = "保護 PDF",
            PrimaryButtonText = "複寫設定",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            Content = panel,
            XamlRoot = Content.XamlRoot,
            RequestedTheme = ((FrameworkElement)Content).ActualTheme == ElementTheme.Dark
                ? ElementTheme.Dark : ElementTheme.Light
        };
        // The primary button needs a new owner password, and also the current open password while
        // the checkbox says one is required; the open-password box is hidden otherwise.
        void Changed()
        {
            bool required = needsReader.IsChecked == true;
            reader.Visibility = required ? Visibility.Visible : Visibility.Collapsed;
            dialog.IsPrimaryButtonEnabled = owner.Password.Length > 0
                && (!required || reader.Password.Length > 0);
        }
        needsReader.Checked += delegate { Changed(); };
        needsReader.Unchecked += delegate { Changed(); };
        reader.PasswordChanged += delegate { Changed(); };
        owner.PasswordChanged += delegate { Changed(); };
        // Stays null unless the worker call completes, so cancelling or failing logs nothing.
        string? output = null;
        dialog.PrimaryButtonClick += async (button, args) =>
        {
            // The deferral holds the dialog open while the worker runs; Cancel on failure keeps it
            // open so the note can show the error.
            ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            try
            {
                // When the open-password checkbox is cleared, an empty string is sent as the open
                // password, whatever the hidden box still holds.
                PdfProtectionOptions options = new(
                    original.Password,
                    needsReader.IsChecked == true ? reader.Password : "",
                    owner.Password,
                    print.IsChecked == true,
                    edit.IsChecked == true);
                // Validate runs before the inputs are disabled, so a validation error leaves them
                // editable.
                options.Validate();
                // OfType<Control> picks out the password boxes and checkboxes; TextBlocks are not
                // Controls and are skipped.
                foreach (Control control in panel.Children.OfType<Control>())
                {
                    control.IsEnabled = false;
                }
                // The request passes its arguments by position, with 1600 in the seventh slot and
                // the protection options last; every other slot is null or false.
                output = await worker.Request<string>(new WorkerRequest("pdf-protect",
                    source, 0,
                    null, null, null, 1600,
                    null, null, null, null, null, null, null, null, null,
                    false,
                    null, null, null, null, null, null, null, null, null,
                    false,
                    null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null,
                    options));
            }
            catch (Exception exception)
            {
                args.Cancel = true;
                note.Text = ProcessingErrors.Describe(exception);
            }
            finally
            {
                // Inputs are re-enabled on both success and failure, and completing the deferral
                // lets the dialog close unless Cancel was set.
                foreach (Control control in panel.Children.OfType<Control>())
                {
                    control.IsEnabled = true;
                }
                deferral.Complete();
            }
        };
        await dialog.ShowAsync();
        if (output != null)
        {
            MessageLog(output);
        }
    }
    /// <summary>
    /// Shows the radio-group designer: the user drags boxes on rendered pages to place options,
    /// then names the group and saves it through the worker, and the output is opened afterwards.
    /// </summary>
    private async void DesignRadio(object sender, RoutedEventArgs eventArgs)
    {
        PdfDesignInfo state;
        try
        {
            // The current form fields and page count are fetched before any UI is built; on
            // failure the error goes to the status line and no dialog opens.
            state = await worker.Request<PdfDesignInfo>(
                new WorkerRequest("pdf-design-list", source, 0));
        }
        catch (Exception exception)
        {
            status.Text = ProcessingErrors.Describe(exception);
            return;
        }
        // The grid holds three columns: fixed-width inputs on the left, the page view in the
        // flexible middle, and a fixed-width option editor on the right.
        var body = new ScrollViewer { Width = 940, Height = 600 };
        var panel = new Grid();
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(168) });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(364) });
        body.Content = panel;
        TextBox name = new()
        {
            Header = "新群組名稱（字母、數字與句點）",
            PlaceholderText = "例如：Disposition"
        };
        TextBlock listTitle = new()
        {
            Text = "框列要修改的既有選項",
            Margin = new Thickness(0, 14, 0, 4)
        };
        ListView list = new()
        {
            Height = 92
        };
        ComboBox current = new()
        {
            Header = "目前群組預設大小"
        };
        // Slot 0 of both combo boxes is a "none" or "original" entry, so combo item i + 1 always
        // stands for options[i]; every add, rename and removal keeps this offset.
        current.Items.Add("無");
        current.SelectedIndex = 0;
        ComboBox preset = new()
        {
            Header = "新增預設大小"
        };
        preset.Items.Add("原始");
        preset.SelectedIndex = 0;
        TextBlock option = new()
        {
            Text = "睜開並拖曳要新增選項的位置",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 8)
        };
        TextBox rename = new() { Header = "選取選項名稱", IsEnabled = false };
        Button apply = new()
        {
            Content = "套用名稱",
            HorizontalAlignment = HorizontalAlignment.Right,
            IsEnabled = false
        };
        Button move = new()
        {
            Content = "拖曳位置",
            HorizontalAlignment = HorizontalAlignment.Right,
            IsEnabled = false
        };
        CheckBox hidden = new()
        {
            Content = "隱藏此選項",
            IsEnabled = false
        };
        Button remove = new()
        {
            Content = "移除選取選項",
            HorizontalAlignment = HorizontalAlignment.Right,
            IsEnabled = false
        };
        StackPanel pager = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0)
        };
        Button previous = new() { Content = "‹" };
        TextBlock pageLabel = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 112,
            TextAlignment = TextAlignment.Center
        };
        Button next = new() { Content = "›" };
        pager.Children.Add(previous);
        pager.Children.Add(pageLabel);
        pager.Children.Add(next);
        TextBlock note = new()
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources[
                "TextFillColorSecondaryBrush"]
        };
        StackPanel right = new()
        {
            Spacing = 10,
            Margin = new Thickness(0, 8, 0, 0)
        };
        right.Children.Add(option);
        right.Children.Add(rename);
        right.Children.Add(apply);
        right.Children.Add(move);
        right.Children.Add(hidden);
        right.Children.Add(remove);
        right.Children.Add(note);
        PdfDesignPage view = new();
        ScrollViewer overview = new()
        {
            MinHeight = 520,
            Content = view,
            HorizontalScrollBarVisibility =
                ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility =
                ScrollBarVisibility.Auto,
            ZoomMode = ZoomMode.Disabled,
        };
        StackPanel center = new() { Spacing = 8 };
        center.Children.Add(overview);
        center.Children.Add(pager);
        StackPanel left = new() { Spacing = 8 };
        left.Children.Add(name);
        left.Children.Add(listTitle);
        left.Children.Add(list);
        left.Children.Add(current);
        left.Children.Add(preset);
        Grid.SetColumn(left, 0);
        Grid.SetColumn(center, 1);
        Grid.SetColumn(right, 2);
        panel.Children.Add(left);
        panel.Children.Add(center);
        panel.Children.Add(right);
        ContentDialog dialog = new()
        {
            Title = "選項群組",
            PrimaryButtonText = "建立",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            Content = body,
            XamlRoot = Content.XamlRoot
        };

        // The placed options in list order; list rows and combo items mirror it index for index.
        List<PdfRadioPlacement> options = new();
        PdfNewRadioGroup? original = null;
        // Names of the fields already in the document, used below to reject a clashing group name.
        string[] used = state.Fields
            .Select(field => field.Name)
            .Where(n => n != original?.Original)
            .ToArray();
        // active is the token source of the latest render; lifetime is cancelled when the dialog
        // closes; revision numbers each render so stale results can be dropped.
        CancellationTokenSource? active = null;
        CancellationTokenSource lifetime = new();
        int revision = 0;
        int page = 0;
        // Index of the option whose box the next drag will replace, or -1 when a drag adds a new
        // option.
        int moving = -1;

        // Builds the group from the current controls; combo index 0 maps to null and any other
        // index n maps to option n - 1, so preset index 3 selects options[2].
        PdfNewRadioGroup Group()
        {
            string label = name.Text.Trim();
            PdfRadioPlacement[] all = options.ToArray();
            int? currentIndex =
                current.SelectedIndex <= 0 ? null
                    : current.SelectedIndex - 1;
            int? presetIndex =
                preset.SelectedIndex <= 0 ? null
                    : preset.SelectedIndex - 1;
            return new PdfNewRadioGroup(
                label, all, currentIndex, presetIndex,
                original?.Original);
        }
        // Redraws the option boxes and recomputes which controls are enabled from the current
        // selection and option count.
        void Refresh()
        {
            view.Fields = options
                .Select(item => new PdfDesignField(
                    item.Page, null, item.Bounds, item.Label, "", "",
                    item.Hidden == true, null, null, false))
                .ToArray();
            view.Selected = list.SelectedIndex;
            view.Draw();
            apply.IsEnabled = move.IsEnabled = rename.IsEnabled =
                hidden.IsEnabled = list.SelectedIndex >= 0;
            hidden.IsChecked = list.SelectedIndex >= 0
                && list.SelectedIndex < options.Count
                && options[list.SelectedIndex].Hidden == true;
            // Removal is always allowed without an original group; with one, at least two options
            // must remain afterwards.
            remove.IsEnabled = list.SelectedIndex >= 0
                && (original == null || options.Count > 2);
            // Saving needs two or more options and a name that neither equals an existing field
            // nor prefixes one with a dot; with a field "Disposition.Yes", the name "Disposition"
            // is rejected.
            dialog.IsPrimaryButtonEnabled = options.Count >= 2
                && name.Text.Trim().Length > 0
                && !used.Any(n => n == name.Text.Trim()
                    || n.StartsWith(name.Text.Trim() + ".", StringComparison.Ordinal));
        }
        // Shows page target and renders it in the background, cancelling the previous render first
        // so only the newest one runs.
        async Task Move(int target)
        {
            active?.Cancel();
            using CancellationTokenSource render =
                CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            active = render;
            // Each call takes a new revision number; a slower earlier render finds its number out
            // of date and its raster or error is ignored.
            int request = ++revision;
            view.Page = page = target;
            pageLabel.Text = $"{target + 1} / {state.Pages}";
            previous.IsEnabled = page > 0;
            next.IsEnabled = page + 1 < state.Pages;
            // The old raster is cleared at once so a stale page is not shown while the new one
            // renders.
            view.Show(null, null);
            try
            {
                PdfNewRadioGroup group = Group();
                if (original != null)
                {
                    group = group with { Name = original.Name };
                }
                // A plain render is used with fewer than two options, or without an original group
                // while the group cannot yet be saved; otherwise the worker draws the pending
                // group on the page.
                WorkerRequest work = options.Count < 2
                    || original == null && !dialog.IsPrimaryButtonEnabled
                    ? new WorkerRequest("render", source, target,
                        null, null, null, 1000)
                    : new WorkerRequest("pdf-design-preview", source, target,
                        null, null, null, 1000,
                        null, null, null, null, null, null, null, null, null,
                        false,
                        null, null, null, null, null, null, null, null, null,
                        false,
                        null, null, null, null, null, null, null, null, null, null, null,
                        new PdfDesignChanges(state.Fingerprint,
                            Array.Empty<PdfDesignField>(), group));
                Raster raster = await worker.Request<Raster>(work, render.Token);
                if (request == revision && !lifetime.IsCancellationRequested)
                {
                    view.Show(raster, Bitmap(raster));
                }
            }
            catch (Exception exception)
            {
                if (request == revision && !lifetime.IsCancellationRequested)
                {
                    note.Text = ProcessingErrors.Describe(exception);
                }
            }
            finally
            {
                // Only the render that is still current clears active, so a newer Move's token
                // source is not forgotten.
                if (active == render)
                {
                    active = null;
                }
            }
        }
        // Refreshes the list row and both combo entries for one changed option, then reselects it.
        void Changed(int selected)
        {
            // Replacing a combo item can change its selection, so both indexes are saved first and
            // restored after.
            int currentIndex = current.SelectedIndex;
            int presetIndex = preset.SelectedIndex;
            list.Items[selected] = RadioPageLabel(options[selected]);
            current.Items[selected + 1] = RadioLabel(options[selected]);
            preset.Items[selected + 1] = RadioLabel(options[selected]);
            current.SelectedIndex = currentIndex;
            preset.SelectedIndex = presetIndex;
            list.SelectedIndex = selected;
            Refresh();
        }
        previous.Click += async delegate
        {
            if (page > 0)
            {
                await Move(page - 1);
            }
        };
        next.Click += async delegate
        {
            if (page + 1 < state.Pages)
            {
                await Move(page + 1);
            }
        };
        // Loads the selected option's label into the rename box, or empties it when nothing valid
        // is selected.
        list.SelectionChanged += delegate
        {
            rename.Text = list.SelectedIndex >= 0 && list.SelectedIndex < options.Count
                ? options[list.SelectedIndex].Label : "";
            Refresh();
        };
        name.TextChanged += delegate { Refresh(); };
        // Arms move mode; the next drag on the page replaces this option's page and box instead of
        // adding one.
        move.Click += delegate
        {
            moving = list.SelectedIndex;
            note.Text = "翻到目的頁，在頁面拖曳框出選項的新位置。";
        };
        hidden.Click += async delegate
        {
            int selected = list.SelectedIndex;
            if (selected < 0)
            {
                return;
            }
            // Options are records, so the hidden flag is changed by replacing the element with a
            // modified copy, then the page is re-rendered.
            options[selected] = options[selected] with
            {
                Hidden = hidden.IsChecked == true
            };
            Changed(selected);
            await Move(page);
        };
        apply.Click += delegate
        {
            int selected = list.SelectedIndex;
            string label = rename.Text.Trim();
            if (selected < 0)
            {
                return;
            }
            // Labels must be non-empty and unique among the other options; a failed check leaves
            // the option unchanged and shows a note.
            if (label.Length == 0 || options
                .Where((item, index) => index != selected)
                .Any(item => item.Label == label))
            {
                note.Text = "請輸入唯一的選項名稱。";
                return;
            }
            options[selected] = options[selected] with { Label = label };
            Changed(selected);
        };
        remove.Click += async delegate
        {
            int selected = list.SelectedIndex;
            if (selected < 0)
            {
                return;
            }
            // The same index is removed from options, the list and both combos at the +1 offset,
            // keeping all four aligned.
            options.RemoveAt(selected);
            list.Items.RemoveAt(selected);
            current.Items.RemoveAt(selected + 1);
            preset.Items.RemoveAt(selected + 1);
            rename.Text = "";
            // Selection moves to the next option in place, or to the new last one; removing index
            // 2 of three selects index 1, and removing the only option gives -1.
            list.SelectedIndex = Math.Min(selected, options.Count - 1);
            Refresh();
            await Move(page);
        };
        // Handles a box dragged on the page: it relocates the armed option, or else adds a new one
        // on the current page.
        view.Placed += async delegate (Box box)
        {
            if (moving >= 0 && moving < options.Count)
            {
                options[moving] = options[moving] with
                {
                    Page = page,
                    Bounds = box,
                    Hidden = hidden.IsChecked == true
                };
                int selected = moving;
                // Move mode ends after one placement, so the next drag adds an option again.
                moving = -1;
                Changed(selected);
                await Move(page);
                return;
            }
            // New options are numbered from the count, so with two options the new one gets number
            // 3, and the current hidden checkbox state is copied onto it.
            options.Add(new PdfRadioPlacement($"選項 {options.Count + 1}", page, box,
                Hidden: hidden.IsChecked == true));
            list.Items.Add(RadioPageLabel(options[^1]));
            current.Items.Add(RadioLabel(options[^1]));
            preset.Items.Add(RadioLabel(options[^1]));
            list.SelectedIndex = options.Count - 1;
            Refresh();
            await Move(page);
        };
        string? output = null;
        dialog.PrimaryButtonClick += async (button, args) =>
        {
            // The deferral keeps the dialog open while the group is written; setting Cancel on
            // failure keeps it open so the error text in the note can be read.
            ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            try
            {
                // Group() is built at click time, so the save uses the options and combo choices
                // as they stand when the button is pressed.
                output = await worker.Request<string>(new WorkerRequest("pdf-design-save", source, 0,
                    FormDesign: new PdfDesignChanges(state.Fingerprint,
                        Array.Empty<PdfDesignField>(), Group())));
            }
            catch (Exception exception)
            {
                args.Cancel = true;
                note.Text = ProcessingErrors.Describe(exception);
            }
            finally
            {
                deferral.Complete();
            }
        };
        Refresh();
        // The first page render is started without awaiting, so the dialog opens while it loads;
        // Move handles its own errors.
        _ = Move(0);
        await dialog.ShowAsync();
        // Cancelling lifetime stops any render still running and makes late results be discarded
        // before the source is disposed.
        lifetime.Cancel();
        lifetime.Dispose();
        // output is set only when the worker wrote the group, so a cancelled or failed dialog
        // opens nothing.
        if (output != null)
        {
            await Open(output, read: true);
        }
    }
}
