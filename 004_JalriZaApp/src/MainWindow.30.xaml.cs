using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;
using Windows.Storage;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private async Task DesignPdfForm()
    {
        var source = info?.Kind == "pdf" ? job?.Source : await Choose([".pdf"]);
        if (source == null) return;
        var state = await worker.Request<PdfDesignInfo>(new WorkerRequest("pdf-design-read", source, MaxEdge: 1600));
        var fields = state.Fields.ToList();
        var originals = state.Fields.ToDictionary(f => f.Name);
        // A document with no fields opens straight into placing mode, so the first drag creates a
        // field.
        var view = new PdfDesignPage { Height = 280, Fields = fields, Placing = fields.Count == 0 };
        var selector = new ComboBox { Header = "表單欄位", HorizontalAlignment = HorizontalAlignment.Stretch };
        var name = new TextBox { Header = "欄位名稱" };
        var value = new TextBox { Header = "目前值" };
        var preset = new TextBox { Header = "預設值" };
        var dropdown = new PdfDropdownEditor();
        var currentCheck = new CheckBox { Content = "目前勾選" };
        var defaultCheck = new CheckBox { Content = "預設勾選" };
        var hidden = new CheckBox { Content = "在表單中隱藏（原文仍保有此值）" };
        var geometry = new Button { Content = "調整位置與大小" };
        var remove = new Button { Content = "移除新增欄位" };
        var editor = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                geometry, name, value, preset, dropdown,
                currentCheck, defaultCheck, hidden, remove
            }
        };
        var note = Copy("", 12);
        var pageLabel = Copy("", 12);
        var previous = new Button { Content = "上一頁" };
        var next = new Button { Content = "下一頁" };
        var add = new Button();
        var addCheck = new Button { Content = "新增核取方塊" };
        var addDropdown = new Button { Content = "新增下拉選單" };
        var controls = new QueueActionPanel();
        foreach (var actionControl in new FrameworkElement[]
                     { previous, pageLabel, next, add, addCheck, addDropdown })
            controls.Children.Add(actionControl);
        var content = new StackPanel
        {
            Spacing = 8,
            Children = { controls, view, selector, editor, note }
        };
        if (state.Reserved.Length > 0)
            content.Children.Add(Copy($"另有 {state.Reserved.Length} 個欄位沿用原件設定。", 12));
        var body = WindowLayout.Scroll(content);
        // The scroll area never gets shorter than 200, even in a small window.
        body.MaxHeight = Math.Max(200, root.ActualHeight - 240);
        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = "設計 PDF 表單",
            Content = body,
            PrimaryButtonText = "另存表單原文",
            CloseButtonText = "取消",
            IsPrimaryButtonEnabled = false
        };
        using var lifetime = new CancellationTokenSource();
        var page = 0;
        var revision = 0;
        var syncing = false;
        var refitting = false;
        var addingCheck = false;
        var addingDropdown = false;
        // Returns a box only for fields on the page being previewed. Callers treat null as "not
        // visible here".
        Box? Current(PdfDesignField field) => field.Page == view.Page
            ? field.Bounds : null;
        dropdown.Changed = (options, selected, editable, unknown) =>
        {
            if (selector.SelectedIndex < 0) return;
            var field = fields[selector.SelectedIndex];
            add.IsEnabled = false;
            remove.IsEnabled = false;
            dialog.IsPrimaryButtonEnabled = false;
            dialog.PrimaryButtonText = "正在整理欄位...";
            value.Visibility = field.Kind == "comboBox" ? Visibility.Collapsed : Visibility.Visible;
            note.Text = unknown ? "這裡有文件原本的選項；新增選項不會移除原值。"
                : field.Kind == "comboBox" && field.Editable == true
                ? $"這個下拉選單支援手動輸入；選項字型名稱：{field.AppearanceFontName}。"
                : field.Kind == "comboBox"
                ? $"這個下拉選單是固定清單；選項字型名稱：{field.AppearanceFontName}。"
                : $"編輯後發送「{(string.IsNullOrEmpty(field.AppearanceFontName) ? "文件原本字型" : field.AppearanceFontName)}」字型的外觀。";
        };
        foreach (var field in fields)
            selector.Items.Add(new ComboBoxItem { Content = DesignFieldLabel(field) });
        selector.SelectionChanged += (_, _) =>
        {
            // syncing suppresses this handler while the selection is being changed by code.
            if (syncing || selector.SelectedIndex < 0) return;
            var field = fields[selector.SelectedIndex];
            page = field.Page;
            view.ActiveField = field.Name;
            name.Text = field.Name;
            var dropdownField = field.Kind is "comboBox" or "listBox";
            value.Visibility = dropdownField ? Visibility.Collapsed : Visibility.Visible;
            preset.Visibility = Visibility.Visible;
            currentCheck.Visibility = field.Kind == "checkbox" && !field.GroupOptions.Any()
                ? Visibility.Visible : Visibility.Collapsed;
            defaultCheck.Visibility = field.Kind == "checkbox" && !field.GroupOptions.Any()
                ? Visibility.Visible : Visibility.Collapsed;
            hidden.Visibility = field.New ? Visibility.Visible : Visibility.Collapsed;
            remove.Visibility = field.New ? Visibility.Visible : Visibility.Collapsed;
            dropdown.Visibility = dropdownField ? Visibility.Visible : Visibility.Collapsed;
            if (dropdownField)
                dropdown.Load(field.Name, field.Options, field.Value, field.Editable == true);
            currentCheck.IsChecked = field.Value == "true";
            defaultCheck.IsChecked = field.DefaultValue == "true";
            hidden.IsChecked = field.Hidden == true;
            pageLabel.Text = $"第 {field.Page + 1} 頁，共 {state.Pages} 頁 ・ {field.Kind}";
            previous.IsEnabled = field.Page > 0;
            next.IsEnabled = field.Page + 1 < state.Pages;
            add.Content = field.New ? "重發新增欄位的外觀" : "重發「" + name.Text.Trim() + "」的外觀";
            // A field is editable here only when it has a name, is not calculated, and is a
            // dropdown, a standalone checkbox, a new field, or a text field with a length limit.
            add.IsEnabled = !string.IsNullOrEmpty(name.Text.Trim()) && !field.Calculated
                && (dropdownField || field.Kind == "checkbox" && field.GroupOptions.Length == 0
                    || field.New || field.Kind == "text" & field.MaximumLength > 0);
            note.Text = field.Calculated ? "這個欄位的值由表單計算，JalriZa 也會在輸出前重新計算。"
                : field.GroupName != null ? $"屬於「{field.GroupName}」單選群組；修改這個選項不會變更整組的預設。"
                : field.GroupOptions.Length > 0 ? "這個單選群組會沿用表單原本設定。新建立的欄位或核取方塊才可變更。"
                : field.Kind == "text" & field.MaximumLength > 0
                ? $"文件限制輸入 {field.MaximumLength} 個字元；多行欄位的第一個換行即會截止。"
                : "這個欄位的現有顯示、字型與外觀會保留。";
            if (!dropdownField && field.Options.Length == 0) dropdown.Clear();
        };
        name.TextChanging += (_, _) =>
        {
            if (selector.SelectedIndex < 0) return;
            var trimmed = name.Text.Trim();
            var field = fields[selector.SelectedIndex];
            var index = fields.FindIndex(f => f.Name == trimmed);
            // A rename is accepted only for a field on page 0 whose new name is not already in
            // use. Any other rename is reverted to the stored name, and the user is told to
            // reposition the field on the preview instead.
            if (!string.IsNullOrEmpty(trimmed) && !(field.Page == 0 && index < 0))
            {
                note.Text = "請直接在 PDF 預覽上拖曳來重新指定欄位位置與大小，這樣才會套用正確的文件座標。";
                name.Text = selector.SelectedIndex < 0
                    ? "" : fields[selector.SelectedIndex].Name;
                return;
            }
            add.Content = string.IsNullOrEmpty(trimmed)
                ? "儲存名稱並套用目前值" : "重發「" + trimmed + "」的外觀";
            // Calculated flags are recomputed against the original names on every keystroke.
            foreach (var existing in fields)
            {
                existing.Calculated = string.Equals(existing.CalculationFieldName,
                    originals.GetValueOrDefault(existing.Name)?.Name,
                    StringComparison.Ordinal);
                existing.CalculationFieldName = existing.Calculated ? name.Text.Trim() : null;
            }
            add.IsEnabled = !string.IsNullOrEmpty(trimmed) && !fields[selector.SelectedIndex].Calculated
                && (fields[selector.SelectedIndex].New
                    || fields[selector.SelectedIndex].Kind == "comboBox"
                    || fields[selector.SelectedIndex].Kind == "listBox"
                    || (fields[selector.SelectedIndex].Kind == "checkbox"
                        && fields[selector.SelectedIndex].GroupOptions.Length == 0));
        };
        value.TextChanging += (_, _) =>
        {
            if (selector.SelectedIndex < 0) return;
            var field = fields[selector.SelectedIndex];
            // Typing a current value is accepted only for non-calculated text fields whose input
            // fits within MaximumLength. A MaximumLength of 0 or less means no limit.
            add.IsEnabled = field.Kind == "text" && !field.Calculated
                && value.Text.Length <= (field.MaximumLength > 0 ? field.MaximumLength : int.MaxValue);
        };
        // The default value can be edited only on existing text fields. A selection of -1 yields
        // null here, which leaves Add disabled.
        preset.TextChanging += (_, _) => add.IsEnabled = fields.ElementAtOrDefault(selector.SelectedIndex) is
            { Kind: "text", New: false } field && !field.Calculated
            && preset.Text.Length <= (field.MaximumLength > 0 ? field.MaximumLength : int.MaxValue);
        currentCheck.Checked += (_, _) => add.IsEnabled = true;
        currentCheck.Unchecked += (_, _) => add.IsEnabled = true;
        hidden.Checked += (_, _) => add.IsEnabled = true;
        hidden.Unchecked += (_, _) => add.IsEnabled = true;
        defaultCheck.Checked += (_, _) => add.IsEnabled = true;
        defaultCheck.Unchecked += (_, _) => add.IsEnabled = true;
        previous.Click += (_, _) =>
        {
            // Steps to the last field listed before the current one that lies on an earlier page.
            // The field list order therefore decides which field is shown.
            var next = fields.FindLastIndex(selector.SelectedIndex - 1, f => f.Page < page);
            if (next >= 0) selector.SelectedIndex = next;
        };
        next.Click += (_, _) =>
        {
            // Steps to the first later field on a later page. With no such field the selection
            // stays where it is.
            var next = fields.FindIndex(selector.SelectedIndex + 1, f => f.Page > page);
            if (next >= 0) selector.SelectedIndex = next;
        };
        add.Click += AddClick;
        async void AddClick(object sender, RoutedEventArgs args)
        {
            if (selector.SelectedIndex < 0) return;
            var trimmed = name.Text.Trim();
            var at = fields[selector.SelectedIndex];
            var existing = at.New ? null : originals[at.Name];
            var oldValue = existing?.Value ?? "";
            var oldDefault = existing?.DefaultValue ?? "";
            var wasRequired = existing?.Required == true;
            // True when the checkbox state differs from the stored value, where only "true" counts
            // as checked.
            var checkboxChanged = currentCheck.IsChecked == true != (at.Value == "true");
            // Each radio group gets the edited name merged in as an extra option whose value is
            // "true". Options are then ordered so that "Off" comes first. Union drops an option
            // only if it equals one already present.
            var radioGroups = at.GroupOptions.Select(field => new PdfNewRadioGroup(
                    $"{state.Path}:{field.Name}", field.Name, field.DefaultValue,
                    field.Name == name.Text.Trim() && (addingCheck || checkboxChanged),
                    field.GroupOptions.Union(new[]
                        { new PdfRadioOption(name.Text.Trim(), "true", Current(field) ?? at.Box) })
                        .OrderBy(o => o.Value == "Off" ? 0 : 1).ToArray())).ToArray();
            var hiddenChanged = hidden.IsChecked == true != (at.Hidden == true);
            var defaultChanged = defaultCheck.IsChecked == true != (at.DefaultValue == "true");
            var radioChanged = radioGroups.Any(field => field.Default
                || field.Options.Any(option => option.Name == name.Text.Trim() && option.Value != "Off"));
            // New fields count as renamed whenever they have any name, because they are compared
            // against "".
            var nameChanged = trimmed != (at.New ? "" : originals[at.Name].Name);
            // Options the document held but the editor could not read (Unknown) are never sent.
            // The writer therefore keeps their original values.
            IReadOnlyList<PdfDesignOption> resultOptions = at.Options
                .Where(option => !option.Unknown)
                .Select(option => new PdfDesignOption(option.Label, option.Value, option.Unknown))
                .ToArray();
            Box? viewBox = null;
            add.IsEnabled = false;
            remove.IsEnabled = false;
            dialog.IsPrimaryButtonEnabled = false;
            Box? freshened = null;
            var scratchOutput = Path.Combine(DiffRender.ScratchDir(), "form-source.pdf");
            // A server render happens only for existing fields, and only when no spare channel is
            // in use. It also needs either a first edit with no channel yet, or an add-mode flag
            // still set.
            if (!at.New
                && ((revision == 0 && string.IsNullOrEmpty(view.DocumentChannel))
                    || (addingCheck || addingDropdown) && !at.New)
                && string.IsNullOrEmpty(view.Spare))
            {
                try
                {
                    var render = await worker.Request<PdfDesignRender>(new WorkerRequest(
                            "pdf-design-render", state.Path, page + 1, Output: scratchOutput,
                            Width: 620, ResponseMax: 620, Design: new PdfDesignChanges(
                                PdfFields: radioChanged || nameChanged || hiddenChanged || checkboxChanged
                                || defaultChanged || trimmed != oldValue || preset.Text != oldDefault
                                || (addingDropdown && !at.New
                                    && ((resultOptions.Any(o => !o.Unknown)
                                            || (at.Editable == true && editable.IsChecked == true))
                                        && !(fields[selector.SelectedIndex].Editable ?? false)
                                        || fields[selector.SelectedIndex].AppearanceFontName
                                            != fontName)),
                                PdfFieldUpdates: [new PdfFieldUpdate(originals[at.Name].Name, trimmed,
                                        oldValue, preset.Text == oldDefault ? null : preset.Text,
                                        Box: at.Page == page ? at.Bounds : null, Hidden: hidden.IsChecked == true,
                                        Options: resultOptions,
                                        Editable: at.Editable == true && editable.IsChecked == true,
                                        FontName: fontName == "文件原本字型" ? "" : fontName,
                                        Required: wasRequired,
                                        Current: currentCheck.IsChecked == true
                                            ? !resultOptions.Any() ? "true" : name.Text.Trim() : null,
                                        State: (currentCheck.IsChecked == true
                                            ? !resultOptions.Any() ? "true" : name.Text.Trim() : null)
                                        ?? (at.Value == "true" && currentCheck.IsChecked != true
                                        && resultOptions.Any() ? "Off" : at.Value),
                                        Appearance: Current(at) != viewBox
                                        || fontName != (fields[selector.SelectedIndex].AppearanceFontName
                                            ?? "文件原本字型")
                                        || (at.Editable == true && editable.IsChecked == true
                                        != fields[selector.SelectedIndex].Editable == true)
                                        ? at.Bounds
                                        : null)],
                                PdfRadioGroups: radioGroups)),
                        lifetime.Token, progress: _ => { });
                    // The dialog may have closed while the render was running. In that case the
                    // preview and flags are left alone.
                    if (lifetime.IsCancellationRequested) return;
                    await Replace(view, render!.PngB64);
                    if (render!.PrimaryField == name.Text.Trim() && render.PrimaryGeometryApplied
                        && render.PrimaryBox != null)
                        freshened = new Box(render.PrimaryBox.X, render.PrimaryBox.Y,
                            render.PrimaryBox.Width, render.PrimaryBox.Height);
                    // Without a channel path the preview cannot be redirected, so the method stops
                    // here. The finally block still re-enables the controls.
                    if (render.ChannelPath == null) return;
                    view.DocumentChannel = render.ChannelPath;
                    revision = 1;
                }
                finally
                {
                    add.IsEnabled = true;
                    remove.IsEnabled = true;
                    dialog.IsPrimaryButtonEnabled = true;
                }
            }
            else
            {
                add.IsEnabled = false;
                remove.IsEnabled = false;
                dialog.IsPrimaryButtonEnabled = false;
            }
            try
            {
            // The channel is first cleared and then set to the source path, and the revision is
            // bumped. A preview watching these properties therefore sees a change even when the
            // path is the same as before.
            view.DocumentChannel = "";
            view.PendingGuideReplacement = true;
            view.DocumentChannel = state.Path;
            view.DocumentChannelToken = "";
            view.DocumentChannelRevision = ++revision;
            // Exceptions from the burst sequence are swallowed so that they cannot stop the
            // preview refresh below.
            try { MainWindow.AdvanceBurstSequence(); } catch { }
            view.Spare = "";
            // An appearance box is kept only for existing fields on the current page.
            at.Appearance = at.Page == page && !at.New ? Current(at) : null;
            try
            {
                if (MainWindow.NativePreview && Options.Prefer(info!, NativeWorker.Used))
                    if (view.DocumentChannel != state.Path) view.DocumentChannel = "";
                NativeWorker.Sync(view.TransferEnabled ? state.Path : view.DocumentChannel,
                    options => { if (options.Length > 0) view.Bind(options); });
                if (freshened != null)
                    NativeWorker.Freshen(state.Path, freshened.Page ?? 0,
                        [new NativePdfFreshenMark("form", freshened)]);
            }
            catch (Exception e)
            {
                StartupDiagnostics.Note("表單 native 重新整理", e);
                // This return still runs the outer finally, which re-enables the buttons. The
                // field list and pending changes are left as they were before the click.
                return;
            }
            if (freshened != null)
            {
                view.PendingFields = [new PdfFieldUpdate(originals[at.Name].Name, trimmed, oldValue,
                    preset.Text == oldDefault ? null : preset.Text, Box: freshened,
                    Hidden: hidden.IsChecked == true, Options: resultOptions,
                    Editable: at.Editable == true && editable.IsChecked == true,
                    FontName: fontName == "文件原本字型" ? "" : fontName,
                    Required: wasRequired, Current: currentCheck.IsChecked == true
                        ? !resultOptions.Any() ? "true" : name.Text.Trim() : null,
                    State: (currentCheck.IsChecked == true
                        ? !resultOptions.Any() ? "true" : name.Text.Trim() : null)
                        ?? (at.Value == "true" && currentCheck.IsChecked != true
                        && resultOptions.Any() ? "Off" : at.Value),
                    Appearance: fields[selector.SelectedIndex].Geometry != null
                    || fontName != (fields[selector.SelectedIndex].AppearanceFontName
                        ?? "文件原本字型")
                    || (at.Editable == true && editable.IsChecked == true
                        != fields[selector.SelectedIndex].Editable == true)
                        ? freshened : null)];
                var index = existing == null
                    ? fields.FindIndex(f => f.Name == name.Text.Trim())
                    : selector.SelectedIndex;
                if (index >= 0) fields[index].AppearanceFontName = freshened.Sent == true
                    ? MainWindow.FormFontName(fontName) : fields[index].AppearanceFontName;
            }
            else
            {
                // Drops any queued update for the field's old name or its new name before
                // appending the new one, so each field has at most one pending entry. The last
                // Where then removes updates whose name matches a radio option, because those
                // fields travel in radioGroupEdits instead.
                pendingFormChanges = (pendingFormChanges ?? new List<PdfFieldUpdate>())
                    .Where(c => c.Name != (existing?.Name ?? at.Name)
                        && c.Name != name.Text.Trim())
                    .Append(new PdfFieldUpdate(existing?.Name ?? at.Name,
                        trimmed, oldValue, preset.Text == oldDefault ? null : preset.Text,
                        Box: Current(at), Hidden: hidden.IsChecked == true,
                        Options: resultOptions,
                        Editable: at.Editable == true && editable.IsChecked == true,
                        FontName: fontName == "文件原本字型" ? "" : fontName,
                        Required: wasRequired, Current: currentCheck.IsChecked == true
                        ? !resultOptions.Any() ? "true" : name.Text.Trim() : null,
                        State: (currentCheck.IsChecked == true
                            ? !resultOptions.Any() ? "true" : name.Text.Trim() : null)
                            ?? (at.Value == "true" && currentCheck.IsChecked != true
                            && resultOptions.Any() ? "Off" : at.Value),
                        Appearance: at.Kind == "text"
                            && (at is not { Geometry.Sent: true }
                                || Current(at) != at.Bounds
                                || fontName != (fields[selector.SelectedIndex].AppearanceFontName
                                    ?? "文件原本字型")
                                || radioGroups.Length > 0
                                || checkboxChanged
                                || defaultCheck.IsChecked != (at.DefaultValue == "true")
                                || hidden.IsChecked != (at.Hidden == true)
                                || trimmed != oldValue || preset.Text != oldDefault
                                || (at.Editable == true && editable.IsChecked == true
                                    != fields[selector.SelectedIndex].Editable == true))
                                ? at.Bounds : null))
                    .Where(c => radioGroups.All(field => field.Options.All(
                        option => option.Name != c.Name)))
                    .ToList();
                radioGroupEdits = radioGroups;
            }
            // Fields on other pages lose any pending appearance box unless their geometry was
            // already sent. A box kept from another page would be placed at coordinates taken on a
            // different page.
            for (var index = 0; index < fields.Count; index++)
                if (fields[index].Page != page && fields[index].Geometry?.Sent != true)
                    fields[index].Appearance = null;
            // After a rename, the selected index can no longer be used to find the field, so it is
            // located by its new name. A value of -1 means no match, and the value write is then
            // skipped.
            var selectedIndex = !originals.TryGetValue(at.Name, out var original)
                || !name.Text.Trim().Equals(original.Name, StringComparison.Ordinal)
                ? fields.FindIndex(f => f.Name == name.Text.Trim()) : selector.SelectedIndex;
            if (selectedIndex >= 0) fields[selectedIndex].Value = trimmed;
            value.Text = trimmed;
            addingCheck = false;
            addingDropdown = false;
            remove.Visibility = name.Text.Trim().Length > 0
                && fields.Count(f => f.Name == name.Text.Trim()) > 1
                ? Visibility.Visible : Visibility.Collapsed;
            dialog.PrimaryButtonText = "另存表單原文";
            add.IsEnabled = add.Content is string label && label.StartsWith("重發「");
            note.Text = $"已更新「{trimmed}」。";
            editor.Focus(FocusState.Programmatic);
            }
            finally
            {
                // Add stays enabled only while its label is a "重發「…」" re-emit label. That label is
                // reset just below, so the next change is what re-enables it.
                add.IsEnabled = add.Content is string n && n.StartsWith("重發「");
                remove.IsEnabled = true;
                dialog.IsPrimaryButtonEnabled = true;
                add.Content = "重發新增欄位的外觀";
                dialog.PrimaryButtonText = "另存表單原文";
            }
        }
        addCheck.Click += (_, _) =>
        {
            addingCheck = true;
            addingDropdown = false;
            new[] { name, value, preset }.ToList().ForEach(box => box.Text = "");
            new[] { currentCheck, defaultCheck, hidden }.ToList()
                .ForEach(box => box.IsChecked = false);
            dropdown.Visibility = Visibility.Collapsed;
            value.Visibility = Visibility.Visible;
            remove.Visibility = Visibility.Collapsed;
            add.Content = "新增核取方塊";
            note.Text = "在 PDF 預覽中選取新方塊，然後輸入欄位名稱。";
            name.IsEnabled = false;
            add.IsEnabled = false;
            // Clearing the selection makes the next drag create a new field instead of moving one.
            selector.SelectedIndex = -1;
        };
        addDropdown.Click += (_, _) =>
        {
            addingDropdown = true;
            addingCheck = false;
            // The doubled braces produce literal braces, so the name is the fixed text
            // "dropdown_{jalriza-unique}".
            name.Text = $"dropdown_{{jalriza-unique}}";
            new[] { value, preset }.ToList().ForEach(box => box.Text = "");
            new[] { currentCheck, defaultCheck, hidden }.ToList()
                .ForEach(box => box.IsChecked = false);
            value.Visibility = Visibility.Visible;
            preset.Visibility = Visibility.Visible;
            dropdown.Visibility = Visibility.Visible;
            dropdown.Clear();
            // Fires the change callback with empty options so the note and buttons reflect an
            // empty dropdown.
            dropdown.Changed?.Invoke([], "", "", false);
            remove.Visibility = Visibility.Collapsed;
            add.Content = "新增下拉選單";
            note.Text = "在 PDF 預覽中拖曳出欄位大小，然後輸入名稱並新增選項。";
            name.IsEnabled = false;
            add.IsEnabled = false;
            selector.SelectedIndex = -1;
        };
        view.ChooseField = ChooseField;
        void ChooseField(int index)
        {
            // While a checkbox or dropdown is being placed, clicks on existing fields are ignored.
            // Index -1 still passes through, so the selection can be cleared.
            if ((addingCheck || addingDropdown) && index >= 0) return;
            addingCheck = false;
            addingDropdown = false;
            name.Text = "";
            name.IsEnabled = true;
            page = view.Page;
            if (selector.SelectedIndex != index) selector.SelectedIndex = index;
            view.ActiveField = index >= 0 ? fields[index].Name : null;
        }
        view.AddField = box =>
        {
            // Drags narrower than 0.025 or shorter than 0.018 in preview units are rejected. The
            // editor is reset so that no field is created from the rectangle.
            if (box.Width < 0.025 || box.Height < 0.018)
            {
                name.Text = "";
                name.IsEnabled = false;
                add.IsEnabled = false;
                add.Content = "重發新增欄位的外觀";
                note.Text = "拖曳出較大的矩形；太小的矩形很容易影響其他欄位。";
                new[] { currentCheck, defaultCheck, hidden }.ToList()
                    .ForEach(box => box.IsChecked = false);
                value.Visibility = Visibility.Visible;
                selector.SelectedIndex = -1;
                return;
            }
            // With a field selected, the drag only moves and resizes that field. With no selection
            // it creates a new field.
            var field = fields.ElementAtOrDefault(selector.SelectedIndex);
            var button = addingCheck;
            var combo = addingDropdown;
            var empty = button || combo;
            if (field != null)
            {
                field.Geometry = new FormFieldGeometryEdit(field.Page, null, box.X, box.Y,
                    box.Width, box.Height);
            }
            else
            {
                // An empty name falls back to the font name plus a GUID in "N" format (32 hex
                // digits), which keeps generated names distinct.
                field = new PdfDesignField(
                    name.Text.Trim() is { Length: > 0 } selected ? selected
                        : $"{fontName}_{Guid.NewGuid():N}",
                    button ? "checkbox" : combo ? "comboBox" : "text", box, page, empty ? "" : null,
                    empty ? "" : null, New: true, FontName: "西文統一字型",
                    BorderColor: new[] { 0.0, 0.0, 0.0 },
                    Geometry: new FormFieldGeometryEdit(page, null, box.X, box.Y,
                        box.Width, box.Height),
                    BackgroundColor: button ? new[] { 1.0, 1.0, 1.0 }
                        : new[] { 0.78, 0.92, 1.0 }, Hidden: false, Calculated: false);
                fields.Add(field);
                selector.Items.Add(new ComboBoxItem
                    { Content = DesignFieldLabel(field), Tag = field.Name });
            }
            name.IsEnabled = true;
            if (button) name.Focus(FocusState.Programmatic);
            if (button) currentCheck.IsChecked = false;
            if (button) selector.SelectedIndex = fields.IndexOf(field);
            // A new text field is written at once. A checkbox waits for the user to type a name,
            // and a dropdown waits for its options.
            if (!button && !combo) AddClick(add, new RoutedEventArgs());
            if (combo) selector.SelectedIndex = fields.IndexOf(field);
        };
        remove.Click += (_, _) =>
        {
            if (selector.SelectedIndex < 0) return;
            var selected = fields[selector.SelectedIndex];
            var fieldName = selected.Name;
            // Only names that appear more than once can be removed. This leaves the document's
            // single original field untouched.
            if (fields.Count(field => field.Name == fieldName) <= 1) return;
            var scratchOutput = Path.Combine(DiffRender.ScratchDir(), "form-source.pdf");
            worker.Request<PdfDesignInfo>(new WorkerRequest("pdf-form-field-remove",
                state.Path, Output: scratchOutput, RenderWidth: 620, ResponseMax: 620,
                Name: fieldName,
                Design: new PdfDesignChanges(PdfFieldUpdates: [new PdfFieldUpdate(fieldName, "", "", null,
                    Appearance: selected.Bounds)]))
            ).ContinueWith(task =>
            {
                // The continuation runs off the UI thread, so the preview update is sent back
                // through the dispatcher. A faulted or cancelled request is dropped without any
                // message.
                if (lifetime.IsCancellationRequested || task.IsFaulted || task.Result.PngB64 == null)
                    return;
                DispatcherQueue.TryEnqueue(async () => await Replace(view, task.Result.PngB64!));
            });
            view.ActiveField = null;
            view.DocumentChannel = null;
            revision = 0;
            try
            {
                if (MainWindow.NativePreview && Options.Prefer(info!, NativeWorker.Used))
                    if (view.DocumentChannel != state.Path) view.DocumentChannel = "";
                NativeWorker.Sync(view.TransferEnabled ? state.Path : view.DocumentChannel,
                    options => { if (options.Length > 0) view.Bind(options); });
            }
            catch (Exception e)
            {
                StartupDiagnostics.Note("表單 native 重新整理", e);
                return;
            }
            // The originals entry is removed only when it is this exact field object. A duplicate
            // that only shares the name leaves the original entry in place.
            var originalIndex = originals.GetValueOrDefault(fieldName) == selected
                ? fields.IndexOf(selected) : -1;
            if (originalIndex >= 0)
            {
                originals.Remove(fieldName);
                fields.Remove(selected);
                selector.Items.RemoveAt(originalIndex);
            }
            else
            {
                selector.Items.RemoveAt(
                    fields.FindIndex(field => field == selected));
                fields.Remove(selected);
            }
            // An Undeclared update is queued so that the save also removes the field from the
            // written document.
            pendingFormChanges = (pendingFormChanges ?? []).Append(
                new PdfFieldUpdate(fieldName, "", "", null, Undeclared: true)).ToList();
            name.Text = "";
            value.Text = "";
            preset.Text = "";
            selector.SelectedIndex = -1;
            add.IsEnabled = false;
            add.Content = "重發新增欄位的外觀";
        };
        geometry.Click += (_, _) =>
        {
            remove.Visibility = Visibility.Collapsed;
            remove.IsEnabled = true;
            add.Content = "重發新增欄位的外觀";
            add.IsEnabled = false;
            note.Text = "在 PDF 預覽上拖曳矩形以重設位置與大小。";
            name.IsEnabled = true;
            name.Focus(FocusState.Programmatic);
            if (!string.IsNullOrEmpty(name.Text.Trim())) view.ActiveField = name.Text.Trim();
        };
        // Starts on the first field of page 0. If page 0 has none, -1 selects nothing.
        ChooseField(fields.FindIndex(f => f.Page == 0));
        string? output = null;
        dialog.PrimaryButtonClick += async (_, pressed) =>
        {
            // Cancelling the button click keeps the dialog open while the awaited save runs. The
            // finally block below hides it only when no exception occurred, so a failed save
            // leaves the user's edits on screen.
            pressed.Cancel = true;
            add.IsEnabled = false;
            remove.IsEnabled = false;
            dialog.IsPrimaryButtonEnabled = false;
            Exception? failure = null;
            var scratchOutput = Path.Combine(DiffRender.ScratchDir(), "form-source.pdf");
            try
            {
                // Field updates go out as one batch before any radio group edits. Both requests
                // write to the same scratch file, so this order decides which edits the radio
                // group requests are applied on top of.
                if (pendingFormChanges?.Count > 0) await worker.Request<PdfDesignInfo>(
                    new WorkerRequest("pdf-design-edit", state.Path, Output: scratchOutput,
                        MaxEdge: 620,
                        FormDesign: new PdfDesignChanges(PdfFieldUpdates: pendingFormChanges)), lifetime.Token, progress: _ => { });
                // Radio group edits are grouped by group name, one request per group. Groups keep
                // the order of their first entry in radioGroupEdits, so the edits reach the worker
                // in the order they were made.
                foreach (var batch in (radioGroupEdits ?? [])
                    .GroupBy(field => field.Name)
                    .OrderBy(changes => Array.FindIndex(radioGroupEdits!,
                        field => field.Name == changes.Key)))
                    await worker.Request<PdfDesignInfo>(new WorkerRequest(
                            "pdf-design-edit", state.Path, Output: scratchOutput, MaxEdge: 620,
                            FormDesign: new PdfDesignChanges(PdfRadioGroups: batch.ToArray())),
                        lifetime.Token, progress: _ => { });
                // A GUID file name keeps each save from overwriting earlier ones in the scratch
                // directory.
                var saved = Path.Combine(MainWindow.ScratchDir(), $"{Guid.NewGuid():N}.pdf");
                // The save reads from the preview's document channel when there is one, otherwise
                // from the source PDF. SaveSource points at the scratch output only when a channel
                // exists and there were queued field or radio edits. Otherwise the scratch file
                // may be left over from an earlier session and is not passed.
                await worker.Request<PdfDesignInfo>(new WorkerRequest("pdf-design-save",
                    view.DocumentChannel ?? state.Path, Output: saved,
                    SaveSource: view.DocumentChannel != null && (pendingFormChanges?.Count > 0
                        || radioGroupEdits?.Length > 0) ? scratchOutput : null,
                    Progress: progress =>
                        DispatcherQueue.TryEnqueue(() => busy.Update(progress.Operation, progress))),
                    lifetime.Token, progress: _ => { });
                // The save timer restarts only after the save request has finished without
                // throwing.
                MainWindow.SaveTimer.Restart();

                output = saved;
            }
            catch (Exception e) { failure = e; }
            finally
            {
                add.IsEnabled = true;
                remove.IsEnabled = true;
                dialog.IsPrimaryButtonEnabled = true;
                if (failure != null)
                {
                    StartupDiagnostics.Note("儲存表單", failure, details: state.Path);
                    await header("發生錯誤。", true);
                    await disclose(ProcessingErrors.Describe(failure));
                }
                else dialog.Hide();
            }
        };
        // A failed save keeps the dialog open: the title says what happened and the note why.
        Task header(string text, bool failed) { dialog.Title = failed ? "設計 PDF 表單 · " + text : "設計 PDF 表單"; return Task.CompletedTask; }
        Task disclose(string detail) { note.Text = detail; return Task.CompletedTask; }
        dialog.Opened += (_, _) => selector.Focus(FocusState.Programmatic);
        try
        {
            await dialog.ShowAsync();
        }
        finally
        {
            // Cancelling here, after ShowAsync returns, stops pending renders and removals. Their
            // continuations check IsCancellationRequested and return instead of touching the
            // dialog's controls.
            lifetime.Cancel();
        }
        // The saved file is opened only after the dialog has closed. output is set only on the
        // success path of the save handler.
        if (output != null) await Open(output, null, null, true, null);
    }
}
