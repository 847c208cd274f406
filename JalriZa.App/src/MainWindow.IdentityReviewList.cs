/*
 * Two dialogs on the main window: a review list of detected identities for the open document, and
 * a check for interrupted save records. ChooseReview gets rows from the worker for the document
 * captured at the start. It builds filter controls, a multi-select list and a detail area, and
 * hands them to IdentityListPanel. It then keeps showing the dialog, assigning an identity
 * whenever a closed dialog leaves an assignment key. ShowInterruptedWork asks the worker for the
 * interrupted record, shows its progress, and lets the user retry or open its folder. After each
 * await, code that acts on the document checks that it is still the current job and that the
 * window is open.
 */
namespace JalriZa.App;

using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using JalriZa.Core;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Printing;
using Windows.Management.Deployment;
using Windows.Media.Capture;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Point = Windows.Foundation.Point;
using Brush = Microsoft.UI.Xaml.Media.Brush;
using Path = Microsoft.UI.Xaml.Shapes.Path;

public sealed partial class MainWindow : Window
{
    async Task ChooseReview()
    {
        // Without a document there is nothing to list, and while busy another operation owns the
        // current document.
        if (job is null || busy) return;
        // Copy the captured value so a newly selected document cannot
        // assign this document's identity.
        var document = job;
        var rows = await worker.Request<IdentityListRow[]>(new("identity-list", document.Source, 0, null, null, document, 1600));
        // If another document was opened while the worker ran, these rows describe a stale
        // document, so no dialog is shown.
        if (document != job) return;
        var query = new TextBox { PlaceholderText = "搜尋原文、代號或角色" };
        var category = ReviewKindPicker(true);
        category.Header = "資料類別";
        // The height is clamped from the root height, for example 700 gives 340, 500 hits the
        // floor of 180, and 900 hits the cap of 420.
        var list = new ListView
        {
            SelectionMode = ListViewSelectionMode.Multiple,
            Height = Math.Clamp(root.ActualHeight - 360, 180, 420),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = (DataTemplate)XamlReader.Load("<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">\n  <StackPanel Spacing=\"3\" Padding=\"4,6\">\n    <TextBlock TextWrapping=\"Wrap\" Text=\"{Binding MappingLabel}\" FontWeight=\"SemiBold\"/>\n    <TextBlock TextWrapping=\"Wrap\" FontSize=\"12\" Text=\"{Binding ReviewLabel}\"/>\n  </StackPanel>\n</DataTemplate>")
        };
        var details = new StackPanel { Spacing = 8 };
        var info = Copy("每人或每項資料只列一次。勾選項目後可批次保留或遮蔽；單選一項可指定角色與查看位置。", 12);
        // The box starts checked only when at least one row carries an IdentityReviewReason.
        var attention = new CheckBox { IsChecked = rows.Any(r => r.IdentityReviewReason is not null) };
        var actionRow = new QueueActionPanel();
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(info);
        content.Children.Add(query);
        content.Children.Add(category);
        content.Children.Add(attention);
        content.Children.Add(actionRow);
        content.Children.Add(list);
        content.Children.Add(details);
        var scroll = WindowLayout.Scroll(content);
        scroll.MaxHeight = Math.Max(120, root.ActualHeight - 180);
        // MaxWidth follows the root width minus 32 within 320 to 1000, for example 600 gives 568
        // and 1200 gives 1000.
        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = "轉換清單",
            Content = scroll,
            CloseButtonText = "完成",
            MaxWidth = Math.Max(320, Math.Min(1000, root.ActualWidth - 32))
        };
        // The dialog's rows, filters and the panel of one selected row live in IdentityListPanel.
        var panel = new IdentityListPanel { list = list, query = query, attention = attention, category = category, details = details, info = info, rows = rows, visible = [], mainWindow = this, document = document, dialog = dialog };
        // visible starts empty; ApplyFilter runs once before the dialog is first shown.
        var selectAll = panel.selectAll = Button("全選結果", panel.SelectAll);
        var redact = panel.redact = new Button { Content = "遮蔽選取項目" };
        var keep = panel.keep = new Button { Content = "保留選取項目" };
        var selectedCount = panel.selectedCount = Copy("", 12);
        // The document's own analysis settings win over the stored ones. settings is changed
        // locally by the unit action, while displaySettings only advances after a successful save.
        var settings = document.AnalysisSettings ?? store.LoadSettings();
        var displaySettings = settings;
        // The type picked in the detail panel, read when the item is applied.
        IEnumerable<object?> ReviewSelections = details.Children.OfType<ComboBox>().Select(picker => picker.SelectedItem);
        void Notify(string text, Exception? error) => info.Text = error is null ? text : text + " " + ProcessingErrors.Describe(error);
        void Status(string text) { status.Text = text; info.Text = text; }
        void Reset() { details.Children.Clear(); list.SelectedItems.Clear(); }
        // The row reload is started through Guard and not awaited, so the refresh runs first.
        void ApplyCard() { Refresh(); _ = Guard(panel.ReloadRows); }
        async Task OpenReference(ReviewOccurrence occurrence)
        {
            // Hiding the dialog makes the ShowAsync in the loop below return before the page is
            // shown.
            dialog.Hide();
            await Show(occurrence.Page);
        }
        // The approved card takes effect in the preview while the list stays open.
        async Task ImportAndPreview(string? key, bool approved, ContentDialog owner)
        {
            // Only an approved card with a key reloads the rows and the text preview.
            if (key is null || !approved) return;
            await panel.ReloadRows();
            await UpdateTextPreview();
        }
        UIElement InlineGroup(string note, Button action) { var group = new StackPanel { Spacing = 4 }; group.Children.Add(Copy(note, 12)); group.Children.Add(action); return group; }
        // Organizations the settings already allow under this label approve the template.
        string[]? CompanyApprovals(string label, Settings current) =>
            current.AllowedOrganizations?.Where(name => name.Contains(label, StringComparison.Ordinal)).ToArray() is { Length: > 0 } approved ? approved : null;
        // Saving is synchronous and wrapped in a Task. On failure the error is shown, false is
        // returned and displaySettings keeps the last saved values.
        Task<bool> SaveSettings()
        {
            try { store.SaveSettings(settings); displaySettings = settings; return Task.FromResult(true); }
            catch (Exception error) { Notify("設定未保存：", error); return Task.FromResult(false); }
        }
        redact.Click += panel.RedactSelectedClick;
        keep.Click += panel.KeepSelectedClick;
        actionRow.Children.Add(selectAll);
        actionRow.Children.Add(selectedCount);
        actionRow.Children.Add(redact);
        actionRow.Children.Add(keep);
        attention.Checked += panel.AttentionChecked;
        attention.Unchecked += panel.AttentionUnchecked;
        query.TextChanged += panel.QueryChanged;
        category.SelectionChanged += panel.CategoryChanged;
        list.SelectionChanged += (sender, e) =>
        {
            // A selected row of the list shows its own panel (role, places, case person).
            if (list.SelectedItem is not JalriZa.Core.ReviewGroup) { panel.ListSelectionChanged(sender, e); return; }
            // Details are rebuilt only for exactly one selected group, and not while the panel is
            // filtering.
            if (panel.filtering || list.SelectedItems.Count != 1 || list.SelectedItem is not JalriZa.Core.ReviewGroup group) return;
            details.Children.Clear();
            var chip = Copy(group.OwnerEntityId is null ? group.Canonical : $"角色：{group.Canonical}", 13);
            details.Children.Add(chip);
            if (group.Category == IdentityCategory.Unknown)
            {
                details.Children.Add(Copy("遮蔽時需選擇類型；類型錯誤可能影響後續文件整理。", 12));
                var kind = ReviewKindPicker();
                // Preselects the item whose Tag equals the key before '#', so key "x#3" selects
                // the item tagged "x". With no match the last item is chosen.
                kind.SelectedItem = kind.Items.Cast<ComboBoxItem>()
                    .FirstOrDefault(i => (string)i.Tag! == group.Key.Split('#')[0]) ?? kind.Items[^1];
                details.Children.Add(kind);
            }
            var values = new TextBox { Header = "遮蔽文字", Text = string.Join(" 或 ", group.Values), MinHeight = 64, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true };
            details.Children.Add(values);
            var show = Button(group.Category == IdentityCategory.Unknown ? "選取類型後遮蔽項目" : "遮蔽第一個可標示項目", async () =>
            {
                // Pressed later, the button first checks that its document is still current and
                // nothing else is running.
                if (document != job || busy) return;
                if (group.Category == IdentityCategory.Unknown)
                {
                    // The first picked item's Tag is the type. With none picked, nothing is
                    // assigned.
                    if (ReviewSelections.OfType<ComboBoxItem>().FirstOrDefault()?.Tag is not string selection)
                    { Notify("請在「類型」選取一種遮蔽項目後再套用。", null); return; }
                    // The assignment key is sent as the picked type, '#', then the panel's
                    // assignment key.
                    await AssignIdentity(group.Occurrences[0].Mask, $"{selection}#{panel.assignmentKey}");
                    dialog.Hide();
                    return;
                }
                await OpenReference(group.Occurrences[0]);
            });
            // The button is enabled only if some occurrence of the group has a mask.
            show.IsEnabled = group.Occurrences.Any(o => o.Mask is not null);
            details.Children.Add(show);
            var apply = Button("遮蔽此項目", async () =>
            {
                if (document != job) return;
                // The card is written with IdentityApproved set before the rows and preview
                // reload.
                await worker.Request<object?>(new("card-write", panel.assignmentKey, 0, settings with { IdentityApproved = true }));
                if (document != job || windowClosed) return;
                await ImportAndPreview(panel.assignmentKey, true, dialog);
            });
            details.Children.Add(InlineGroup("表格資料格只比對整格文字。長文字、重複文字或極短文字可能過於寬鬆，請先確認。", apply));
            var company = Button("遮蔽此雛形單位間的所有結果", async () =>
            {
                if (document != job || busy) return;
                // Both a saved file path and no open revision session are required before a unit
                // is built.
                if (documentPath is null)
                { Notify("請先另存文件後可套用雛形單位。", null); return; }
                if (ActiveRevisionSession is not null)
                { Notify("請先儲存目前修訂，再建立雛形單位。", null); return; }
                // An unowned group uses its canonical text; an owned one joins its entity forms
                // after the first with " || ".
                string form = group.OwnerEntityId is null
                    ? group.Canonical
                    : string.Join(" || ", (group.EntityForms ?? [])[1..]);
                // Only when every form matches the canonical name exactly can all results be
                // handled as one unit.
                if (!EntityTransfer.PlaceholderMatchesExact(form, group.Canonical))
                {
                    Notify("此單位的其他寫法不同；請逐一遮蔽，不能作為同一雛形單位套用。", null);
                    return;
                }
                var approvals = CompanyApprovals(group.Canonical, settings);
                // Without an allowed organization for this name the action stops silently.
                if (approvals is null) return;
                // For Unknown groups only the part of the key before '#' is stored.
                string unsaved = group.Category == IdentityCategory.Unknown ? group.Key.Split('#')[0] : group.Key;
                // The check reads displaySettings, the last saved classifications, not the pending
                // local ones.
                if (!EntityTransfer.OldEntityAllowed(form, displaySettings.EntityClassifications, group.Canonical))
                { Notify("此單位名稱已被排除在雛形套用之外，請逐一確認。", null); return; }
                // Any classification with the same assignment key is dropped before the new one is
                // appended, so this path leaves one entry per key.
                settings = settings with { IdentityClassifications = (settings.IdentityClassifications ?? []).Where(c => c.AssignmentKey != panel.assignmentKey).Append(new(panel.assignmentKey!, unsaved)).ToArray() };
                // A failed save stops the action before any worker request is made.
                if (!await SaveSettings()) return;
                if (document != job || windowClosed) return;
                status.Text = "正在準備雛形單位…";
                await worker.Request<EntityTemplate>(new(
                    "entity-template-ensure",
                    documentPath,
                    0,
                    null,
                    null, null, 1200, null, null, null,
                    null,
                    null, null,
                    null));
                if (document != job || windowClosed) return;
                Reset();
                // With the path cleared, pressing this button again stops at the path check above
                // until the document is saved again.
                documentPath = null;
                status.Text = "發現可能形式的雛形單位，將在儲存時確認…";
                await worker.Request<object?>(new("entity-queue", document.Source, 0));
                ApplyCard();
                // The count sums the masks on every page of the document.
                Status($"已加入遮蔽項目 {document.Pages.Sum(p => p.Masks.Count)} 處，尚未儲存。");
            });
            details.Children.Add(InlineGroup("「雛形單位」是指所有結果都相同的完整單位名稱，不包含文件中前後文。若應是不同單位，請改用逐一遮蔽。", company));
        };
        panel.ApplyFilter();
        while (document == job && !windowClosed)
        {
            // Cleared before each showing so only a key set during this showing triggers an
            // assignment.
            panel.assignmentKey = null;
            await dialog.ShowAsync();
            // A dialog closed without a key, or a changed document, busy state or closed window,
            // ends the loop.
            if (panel.assignmentKey is null || document != job || busy || windowClosed) break;
            // Single throws unless exactly one group matches. The matcher is taken from
            // IsAssignedGroup on the first pass and reused afterwards.
            var group = Review.Groups(document).Single(panel.assignmentMatch ??= panel.IsAssignedGroup);
            await AssignIdentity(group.Occurrences[0].Mask!, group.Key);
            if (document != job || windowClosed) break;
            // Refresh, then the text preview, then the rows, so the reopened list reflects the new
            // assignment.
            Refresh();
            await UpdateTextPreview();
            await panel.ReloadRows();
        }
    }
    async Task ShowInterruptedWork()
    {
        if (busy) return;
        var intro = Copy("檢查建立或拆分新工作時中斷的保存紀錄。恢復會沿用原有人工決定；原件、案件或新檔已變更時，會停止並保留紀錄供核對。", 12);
        var detail = Copy("正在檢查…", 12);
        var files = Copy("", 12);
        var error = Copy("", 12);
        error.Foreground = Ink(170, SheetRows, SheetRows);
        var restore = new Button { Content = "重試恢復", IsEnabled = false };
        var inspect = new Button { Content = "重新檢查" };
        var reveal = new Button { Content = "顯示本機紀錄資料夾" };
        // current holds the last worker result; working blocks overlapping steps.
        InterruptedWork? current = null;
        bool working = false;
        async Task Show()
        {
            // Error text and buttons are reset before the request, so no button acts on an old
            // result while it runs.
            error.Text = "";
            restore.IsEnabled = false;
            reveal.IsEnabled = false;
            // Without a saved path an empty string is sent as the path.
            var work = await worker.Request<InterruptedWork?>(new("publication-interrupted", documentPath ?? "", 0));
            current = work;
            detail.Text = work is null
                ? "目前沒有中斷的保存記錄。"
                : $"已保存的編輯：{work.Completed}／{work.Batches}\n等待保存：{(work.Dirty ? "是" : "否")}\n{work.Error ?? "記錄可繼續恢復；此頁不會因重試而損壞原件或案件。"}";
            files.Text = work is null ? "" : "";
            // Retry is possible only for a resumable record with no pending edits; the folder
            // button only for group records.
            restore.IsEnabled = work?.CanResume is true && !work.Dirty;
            reveal.IsEnabled = work?.IsGroup is true;
        }
        // One step at a time; its label shows while it runs and a failure stays under it.
        async Task RunWithStatus(string label, Func<Task> step)
        {
            // A step already running makes the new request a no-op. Inspect is re-enabled in
            // finally even when the step fails, and its failure message stays in error.
            if (working) return;
            working = true; inspect.IsEnabled = false; detail.Text = label;
            try { await step(); }
            catch (Exception failure) { error.Text = UiOperation.ErrorMessage(failure); }
            finally { working = false; inspect.IsEnabled = true; }
        }
        inspect.Click += async (_, _) => await RunWithStatus("正在檢查中斷的保存記錄…", Show);
        restore.Click += async (_, _) => await RunWithStatus("正在恢復中斷的保存記錄…", async () =>
        {
            if (windowClosed) return;
            // An open document with a path is saved through SaveCurrentDocument; otherwise only
            // the approvals are saved.
            var saved = job is not null && documentPath is not null
                ? await SaveCurrentDocument()
                : await SaveApprovalsStandalone();
            // A failed save skips the resume, so the record is left unchanged.
            if (!saved) return;
            if (windowClosed) return;
            // After resuming, the main view refreshes and the record is checked again so the
            // buttons match its new state.
            await worker.Request<BatchPublicationResult>(new("publication-resume", documentPath ?? "", 0, settings));
            Refresh();
            await Show();
        });
        reveal.Click += async (_, _) => await RunWithStatus("正在開啟記錄文件夾…", async () =>
        {
            // The worker supplies the record folder for the current path, which is then revealed.
            var folder = await worker.Request<string>(new("publication-work-dir", documentPath ?? "", 0));
            Reveal(folder);
        });
        var dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "檢查中斷工作", CloseButtonText = "關閉" };
        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(intro);
        panel.Children.Add(detail);
        panel.Children.Add(files);
        panel.Children.Add(error);
        panel.Children.Add(Copy("紀錄可能含有個資，只留在本機。不會自動上傳；使用恢復副本前會另存損壞原檔。沒有有效副本時不會直接刪除紀錄或從頭覆寫文件。", 12));
        panel.Children.Add(restore);
        panel.Children.Add(inspect);
        panel.Children.Add(reveal);
        dialog.Content = new ScrollViewer { Content = panel, MaxHeight = Math.Max(180, root.ActualHeight - 210) };
        dialog.Closing += (_, e) =>
        {
            // Closing is refused while busy. Otherwise working is set so no further step starts
            // once the dialog is closing.
            if (busy) e.Cancel = true; else working = true;
        };
        // The first check runs on load unless a step is already running.
        dialog.Loaded += async (_, _) => { if (!working) await RunWithStatus("正在檢查中斷的保存記錄…", Show); };
        await dialog.ShowAsync();
    }
}
