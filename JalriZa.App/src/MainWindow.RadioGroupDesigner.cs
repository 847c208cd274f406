/*
 * Runs the dialog flow that creates or edits one PDF radio-button group. It reads the document's
 * form state through the worker, optionally lets the user pick an existing group to edit, and then
 * shows an editor where option boxes are dragged onto rendered pages. The options live in a local
 * list mirrored by the option list and by two combos whose entry 0 means no selection, so a combo
 * index is the option index plus one. Page renders carry a revision number so an older, slower
 * render never overwrites a newer one. Saving validates the group, asks for an output path and
 * sends one write request; after the dialog closes, the file is opened if that write succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private async Task DesignRadiosAsync()
    {
        // An already open PDF job reuses its source; otherwise the user picks a PDF, and a null
        // result ends the method.
        string? source = info?.Kind == "pdf" ? job?.Source : await Choose(".pdf");
        if (source == null) return;
        // The read supplies the page count, fields, reserved names, radio groups and the
        // fingerprint that the final write sends back.
        var state = await worker.Request<PdfDesignInfo>(
            new WorkerRequest("pdf-design-read", source, 0, MaxEdge: 1600));
        // Stays null for a new group; it is set only when an existing group is picked in the first
        // dialog.
        PdfNewRadioGroup? original = null;
        if (state.RadioGroups is { Length: > 0 })
        {
            ComboBox choice = new ComboBox { Header = "單選群組", HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (PdfNewRadioGroup group in state.RadioGroups) choice.Items.Add(group.Name);
            // The last entry stands for a new group, and its index equals RadioGroups.Length, so
            // the range check below leaves original null; with two groups, index 2 means a new
            // group.
            choice.Items.Add("新增群組");
            choice.SelectedIndex = 0;
            ContentDialog branch = new ContentDialog
            {
                XamlRoot = root.XamlRoot,
                Title = "設計 PDF 單選群組",
                Content = choice,
                PrimaryButtonText = "繼續",
                CloseButtonText = "取消"
            };
            if (await branch.ShowAsync() != ContentDialogResult.Primary) return;
            if (choice.SelectedIndex >= 0 && choice.SelectedIndex < state.RadioGroups.Length)
                original = state.RadioGroups[choice.SelectedIndex];
        }

        // Prefilled from the edited group; a new group starts empty and needs a name before any
        // drawn box is accepted.
        TextBox name = new TextBox
        {
            Header = "群組名稱",
            Text = original?.Name ?? ""
        };
        TextBox label = new TextBox { Header = "新增選項名稱" };
        PdfDesignPage view = new PdfDesignPage { Height = 280, Placing = true };
        ListView list = new ListView { MaxHeight = 104, SelectionMode = ListViewSelectionMode.Single };
        Button remove = new Button { Content = "移除選取的選項", IsEnabled = false };
        TextBox rename = new TextBox { Header = "選取的選項名稱" };
        CheckBox hidden = new CheckBox { Content = "在填表時隱藏此選項" };
        Button apply = new Button { Content = "套用名稱" };
        Button move = new Button { Content = "重新框選位置" };
        QueueActionPanel optionActions = new QueueActionPanel();
        optionActions.Children.Add(apply);
        optionActions.Children.Add(move);
        optionActions.Children.Add(remove);
        ComboBox current = new ComboBox { Header = "目前選取" };
        ComboBox preset = new ComboBox { Header = "重設表單後選取" };
        current.Items.Add("未選取");
        preset.Items.Add("未選取");
        // Entry 0 of both combos means no option, and option i sits at entry i + 1.
        current.SelectedIndex = preset.SelectedIndex = 0;
        Button previous = new Button { Content = "上一頁" };
        Button next = new Button { Content = "下一頁" };
        TextBlock pageLabel = Copy("", 12);
        TextBlock note = Copy("輸入選項名稱，再到對應頁面拖曳框出按鈕位置。", 12);
        QueueActionPanel pages = new QueueActionPanel();
        foreach (FrameworkElement item in new FrameworkElement[] { previous, pageLabel, next }) pages.Children.Add(item);
        QueueActionPanel choices = new QueueActionPanel();
        choices.Children.Add(current);
        choices.Children.Add(preset);
        StackPanel panel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                name, label, pages, view, note, list, rename, hidden, optionActions, choices
            }
        };
        ScrollViewer body = WindowLayout.Scroll(panel);
        body.MaxHeight = Math.Max(200, root.ActualHeight - 240);
        ContentDialog dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = "設計 PDF 單選群組",
            Content = body,
            PrimaryButtonText = "另存表單原文",
            CloseButtonText = "取消",
            IsPrimaryButtonEnabled = false
        };
        // Copied so edits stay local until the save builds a new group from this list.
        List<PdfRadioPlacement> options = original?.Options.ToList() ?? [];
        foreach (PdfRadioPlacement item in options)
        {
            list.Items.Add(RadioPageLabel(item));
            current.Items.Add(RadioLabel(item));
            preset.Items.Add(RadioLabel(item));
        }
        // A null stored index maps to entry 0; Selected = 2 selects entry 3, the third option.
        current.SelectedIndex = (original?.Selected ?? -1) + 1;
        preset.SelectedIndex = (original?.DefaultSelected ?? -1) + 1;
        // Index of the option whose box is being redrawn, or -1 when a drawn box adds a new
        // option.
        int moving = -1;
        // Names already taken in the document, passed to Reserve when a new option is added.
        string[] used = state.Reserved.Where(State).Concat(state.Fields.Select(f => f.Name)).ToArray();
        using CancellationTokenSource lifetime = new CancellationTokenSource();
        // Starts on the page of the edited group's first option, or on page 0 for a new group.
        int page = original?.Options[0].Page ?? 0;
        // Each render increments this, and its callback draws only if no later render has started.
        int revision = 0;
        // The last drawn box, re-highlighted on every render until the save clears it.
        Box? active = null;
        previous.Click += (_, _) =>
        {
            // The page is clamped to the document range and rendered by its 0-based index, the
            // same index the options record.
            Task<string?> renderTask = Render(page = Math.Clamp(page - 1, 0, state.Pages - 1), 0, 0);
            int drawing = ++revision;
            _ = Rendered(view, renderTask, (_, image, _) => {
                if (drawing != revision) return;
                view.Image = image;
                view.Active = active;
                view.SetBoxes(name.Text.Trim(),
                    options.Select((item, index) => new PdfDesignBox(Draw(item.Bounds), index == moving)).ToArray());
                pageLabel.Text = $"第 {page + 1} / {state.Pages} 頁";
            });
        };
        // Mirrors the previous button one page forward; on the last page the clamp re-renders the
        // same page.
        next.Click += (_, _) =>
        {
            Task<string?> renderTask = Render(page = Math.Clamp(page + 1, 0, state.Pages - 1), 0, 0);
            int drawing = ++revision;
            _ = Rendered(view, renderTask, (_, image, _) => {
                if (drawing != revision) return;
                view.Image = image;
                view.Active = active;
                view.SetBoxes(name.Text.Trim(),
                    options.Select((item, index) => new PdfDesignBox(Draw(item.Bounds), index == moving)).ToArray());
                pageLabel.Text = $"第 {page + 1} / {state.Pages} 頁";
            });
        };
        // Runs for each box the user draws. A rejection writes to the note and leaves the options
        // unchanged, but active is already set, so the rejected box stays highlighted.
        view.AddField = box =>
        {
            active = box;
            // In move mode the redrawn option takes the rename box text; otherwise the new option
            // takes the label box text.
            string optionName = moving >= 0 && moving < options.Count ? rename.Text.Trim() : label.Text.Trim();
            if (!Identifier(optionName)) { Error("選項名稱需為 1 至 80 個英數、底線或連字號，且開頭為英數。"); return; }
            // An edited group keeps its original name whatever is typed, so only a new group's
            // name is checked, and surrounding spaces are refused, not trimmed.
            string field = (original?.Name ?? name.Text).Trim();
            if (original == null && (!Identifier(field) || name.Text.Trim() != name.Text))
            { Error("群組名稱需為 1 至 96 個英數、底線或連字號，且開頭為英數。"); return; }
            if (moving < 0 && options.Any(item => item.Field == field && item.Label == optionName)) { Error("這個群組已有相同選項。"); return; }
            // For a new group, any existing group with that name conflicts. For an edited group, a
            // same-named group conflicts only if it has a label the edited group did not start
            // with, so the group never conflicts with itself.
            PdfNewRadioGroup? conflict = state.RadioGroups?.FirstOrDefault(group => group.Name == field &&
                (original == null || group.Options.Any(item => !original.Options.Any(old => old.Label == item.Label))));
            if (moving < 0 && conflict != null) { Error("此選項屬於現有群組，設計器不會套用部分勾選選取值；請選取「新增群組」後自行命名。"); return; }
            int moved = moving >= 0 ? moving : -1;
            // Only a new option's name passes through Reserve with the taken names.
            if (moved < 0) optionName = Reserve(field, optionName, used);
            // The box is recorded on the page now shown, with the checkbox's hidden flag.
            PdfRadioPlacement option = new PdfRadioPlacement(optionName, page, box, null,
                hidden.IsChecked is true, field);
            // The list and both combos are appended together so their indexes stay aligned.
            if (moved < 0) { options.Add(option); list.Items.Add(RadioPageLabel(option)); current.Items.Add(RadioLabel(option));
                preset.Items.Add(RadioLabel(option));
                // Selecting the first option fires the list's selection handler, which enables the
                // per-option buttons.
                if (options.Count == 1) list.SelectedIndex = 0; }
            else { options[moved] = option; list.Items[moved] = RadioPageLabel(option); current.Items[moved + 1] = RadioLabel(option);
                preset.Items[moved + 1] = RadioLabel(option); moving = -1; move.Content = "重新框選位置"; }
            view.SetBoxes(name.Text.Trim(), options.Select((item,i) => new PdfDesignBox(Draw(item.Bounds), i==moving)).ToArray());
        };
        move.Click += (_, _) => { if (moving >= 0) { moving = -1; move.Content = "重新框選位置";
                view.SetBoxes(name.Text.Trim(), options.Select((item,i) => new PdfDesignBox(Draw(item.Bounds), i==moving)).ToArray()); }
            else if (list.SelectedIndex >= 0) { moving = list.SelectedIndex; move.Content = "取消重框"; var item = options[moving];
            // A press in move mode cancels it. Otherwise move mode loads the option's values into
            // the editors and points both combos at it, and the next drawn box replaces it.
            name.Text = item.Field; label.Text = item.Label; rename.Text = item.Label; hidden.IsChecked = item.Hidden; current.SelectedIndex = moving + 1; preset.SelectedIndex = moving + 1; } };
        // The hidden flag is written to the selected option at once, without pressing apply.
        hidden.Click += (_, _) => { if (list.SelectedIndex >= 0) { var item = options[list.SelectedIndex]; options[list.SelectedIndex] = item with { Hidden = hidden.IsChecked is true };
                view.SetBoxes(name.Text.Trim(), options.Select((item,i) => new PdfDesignBox(Draw(item.Bounds), i==moving)).ToArray()); } };
        // An invalid name is ignored here without any message.
        apply.Click += (_, _) => { if (list.SelectedIndex >= 0 && Identifier(rename.Text.Trim()))
            { var old = options[list.SelectedIndex]; options[list.SelectedIndex] = old with { Label = rename.Text.Trim(), Hidden = hidden.IsChecked is true };
                list.Items[list.SelectedIndex] = RadioPageLabel(options[list.SelectedIndex]); current.Items[list.SelectedIndex + 1] = RadioLabel(options[list.SelectedIndex]);
                preset.Items[list.SelectedIndex + 1] = RadioLabel(options[list.SelectedIndex]); view.SetBoxes(name.Text.Trim(), options.Select((item,i) => new PdfDesignBox(Draw(item.Bounds), i==moving)).ToArray()); } };
        // Removal shifts every later index down by one, so both combos are reset to entry 0
        // instead of adjusted.
        remove.Click += (_, _) => { if (list.SelectedIndex >= 0) { int index = list.SelectedIndex; options.RemoveAt(index); list.Items.RemoveAt(index);
                current.Items.RemoveAt(index + 1); preset.Items.RemoveAt(index + 1);
                current.SelectedIndex = 0; preset.SelectedIndex = 0; if (options.Count == 0) rename.IsEnabled = apply.IsEnabled = move.IsEnabled = hidden.IsEnabled = remove.IsEnabled = false;
                moving = -1; move.Content = "重新框選位置"; view.SetBoxes(name.Text.Trim(), options.Select((item,i) => new PdfDesignBox(Draw(item.Bounds), i==moving)).ToArray()); } };
        // Selecting an option jumps to its page and loads its name and hidden flag; clearing the
        // selection only unchecks hidden.
        list.SelectionChanged += (_, _) => { bool enabled = list.SelectedIndex >= 0; remove.IsEnabled = rename.IsEnabled = apply.IsEnabled = move.IsEnabled = hidden.IsEnabled = enabled;
            if (enabled) { var item = options[list.SelectedIndex]; page = item.Page; rename.Text = item.Label; hidden.IsChecked = item.Hidden; _ = view.Draw(item.Page); } else hidden.IsChecked = false; };
        if (options.Count > 0) list.SelectedIndex = 0;
        ShowPage();
        // Attached after the initial selection is set, so that setting does not move the page;
        // later choices highlight the option's box and show its page.
        current.SelectionChanged += (_, _) => { if (current.SelectedIndex == 0) view.Active = null; else if (current.SelectedIndex <= options.Count)
            { view.Active = options[current.SelectedIndex - 1].Bounds; page = options[current.SelectedIndex - 1].Page; _ = view.Draw(page); } };
        // Renaming the group relabels the drawn boxes as the user types.
        name.TextChanged += (_, _) => { view.Label = name.Text.Trim(); view.SetBoxes(name.Text.Trim(), options.Select((item,i)=>new PdfDesignBox(Draw(item.Bounds),i==moving)).ToArray()); };
        string? output = null;
        Task<PdfDesignInfo>? write = null;
        dialog.PrimaryButtonClick += async (sender, args) => {
            // Clears the highlight before validating. The saved selection is the option chosen in
            // the current combo, and the default the one chosen in the reset combo.
            active = null; view.Active = null;
            string field = name.Text.Trim(), selectedName = current.SelectedIndex > 0 ? options[current.SelectedIndex - 1].Label : "";
            // Unlike AddField, the group name is checked here even for an edited group.
            if (!Identifier(field) || name.Text.Trim() != name.Text) { args.Cancel = true; Error("群組名稱需為 1 至 96 個英數、底線或連字號，且開頭為英數。"); return; }
            if (options.Count == 0) { args.Cancel = true; Error("至少需要一個單選項目。"); return; }
            if (!string.IsNullOrEmpty(selectedName) && !Identifier(selectedName)) { args.Cancel = true; Error("選取值需為 1 至 80 個英數、底線或連字號，且開頭為英數。"); return; }
            // A label shared by several options is refused, because the selection must resolve to
            // one option index.
            if (!string.IsNullOrEmpty(selectedName) && options.Count(item => item.Label == selectedName) != 1) { args.Cancel = true; Error("選取值必須對應一個選項。"); return; }
            // The suggested output name comes from the job source, or the chosen file when there
            // is no job, plus the configured output directory and the .rl-radio.pdf suffix.
            string suggested = OriginalName(job?.Source ?? source!, store.LoadSettings().OutputDirectory, ".rl-radio.pdf");
            // Cancel is set before the first await, so the dialog stays open while the path is
            // chosen and after the write starts.
            args.Cancel = true;
            output = await Choose(suggested);
            if (output == null) return;
            // Only the payload's bounds pass through Stored; the local options keep the form the
            // view supplied.
            PdfRadioPlacement[] payload = options.Select(item => item with { Bounds = Stored(item.Bounds) }).ToArray();
            // An edited group names its original, so the worker replaces it; a new group has none.
            // It carries a selected index only when exactly one option of this field has the
            // chosen label, and a default index when one is chosen in the reset combo.
            PdfNewRadioGroup group = new PdfNewRadioGroup(field, payload,
                options.Count(value => value.Field == field && value.Label == selectedName) == 1
                ? options.FindIndex(value => value.Field == field && value.Label == selectedName) : null,
                preset.SelectedIndex > 0 ? preset.SelectedIndex - 1 : null, original?.Original);
            // The write is not awaited here. Its continuation may run off the UI thread, which is
            // why the success notice is queued onto the dispatcher; the task is kept so the file is
            // opened only once it has been written.
            _ = (write = worker.Request<PdfDesignInfo>(new WorkerRequest("pdf-design-write", source!,
                Output: output, FormDesign: new PdfDesignChanges(state.Fingerprint, [], group)))).ContinueWith(completed => {
                // A faulted write reports code 61 with the innermost exception message, or a
                // fallback text, and skips the success notice.
                if (completed.IsFaulted)
                {
                    Error(61, completed.Exception?.GetBaseException().Message ?? "原生錯誤");
                    return;
                }
                DispatcherQueue.TryEnqueue(() => MutationQueue.Succeed("表單原文別名", output));
            });
        };
        // The view is sized at its first Ready after opening, when the dialog's layout sizes are
        // known.
        dialog.Opened += (_, args) =>
        {
            view.Ready += ready;
        };
        // Unsubscribes first, so the sizing runs only once.
        void ready(object? drawn, EventArgs state)
        {
            view.Ready -= ready;
            // The dialog's parent gives the available space; the view is 120 narrower than it, but
            // never below 200.
            FrameworkElement shell = (FrameworkElement)dialog.Parent!;
            view.Width = Math.Max(200, shell.ActualWidth - 120);
            // Sums the other rows, using the list's maximum height because its actual height
            // changes with items, plus the spacing of two panels and a 100 allowance.
            double fixedHeight = name.ActualHeight + label.ActualHeight + pages.ActualHeight + note.ActualHeight +
                list.MaxHeight + rename.ActualHeight + hidden.ActualHeight + (optionActions.ActualHeight + 8) +
                (choices.ActualHeight + 8) + 100;
            // The aspect height is capped by the space left, which is at least 220, and the result
            // by 80 from below. A width of 800 with a 600 by 400 image gives 533; a 900 shell with
            // 500 fixed leaves 400, so the view is 400 high.
            view.Height = Math.Max(80, Math.Min((view.Width * view.ActualHeight / view.ActualWidth), Math.Max(220, shell.ActualHeight - fixedHeight)));
        }
        // An edited group's own name does not count as taken.
        bool State(string reserved) => reserved != original?.Original;
        // A message, or a code and message from the worker, goes to the note. The worker's failure
        // arrives off the UI thread, so the note is written on the dispatcher.
        void Error(params object[] parts) { var message = string.Join("：", parts); DispatcherQueue.TryEnqueue(() => note.Text = message); }
        // Every call here passes 0 for both sizes, so renders use the 1600 default edge; the
        // lifetime token cancels a pending request when the dialog closes.
        async Task<string?> Render(int number, int width, int height) =>
            (await worker.Request<PdfDesignRender>(new WorkerRequest("pdf-design-render", source!, number, MaxEdge: Math.Max(width, height) > 0 ? Math.Max(width, height) : 1600), lifetime.Token)).PngB64;
        // Decodes the base64 PNG into an image for done, and a null PNG gives a null image.
        // Results arriving after closing are dropped, and other failures are described in the
        // note.
        async Task Rendered(PdfDesignPage target, Task<string?> render, Action<PdfDesignPage, Microsoft.UI.Xaml.Media.ImageSource?, string?> done)
        {
            try
            {
                var png = await render;
                if (lifetime.IsCancellationRequested) return;
                done(target, png is null ? null : await PngImage(Convert.FromBase64String(png)), png);
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { if (!lifetime.IsCancellationRequested) note.Text = ProcessingErrors.Describe(exception); }
        }
        // Renders the current page without moving it, under the same revision rule as the page
        // buttons.
        void ShowPage()
        {
            Task<string?> renderTask = Render(page, 0, 0);
            int drawing = ++revision;
            _ = Rendered(view, renderTask, (_, image, _) => {
                if (drawing != revision) return;
                view.Image = image;
                view.Active = active;
                view.SetBoxes(name.Text.Trim(),
                    options.Select((item, index) => new PdfDesignBox(Draw(item.Bounds), index == moving)).ToArray());
                pageLabel.Text = $"第 {page + 1} / {state.Pages} 頁";
            });
        }
        // Cancelling in finally stops pending renders however the dialog ends.
        try
        {
            await dialog.ShowAsync();
        }
        finally { lifetime.Cancel(); }
        // The saved file is opened read-only only when an output path was chosen and its write
        // has finished without failing; a failure was already reported in the note.
        if (output != null && write != null && await write.ContinueWith(written => written.IsCompletedSuccessfully)) await Open(output, read: true);
    }
}
