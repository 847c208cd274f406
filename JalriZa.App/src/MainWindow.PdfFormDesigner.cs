/*
 * Runs a modal dialog for designing the form fields of a PDF. It takes a source PDF, asks the
 * worker to read its fields, and builds the editing controls. Those controls, the editable field
 * list and a name-keyed copy of the original fields are handed to one Designer object, and every
 * event wired here goes to that object. Once the dialog closes, a shared cancellation token is
 * cancelled, and any output path the designer set is opened.
 */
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
        // The current job's source is reused only when the open item's kind is "pdf"; otherwise
        // the user is asked to pick a .pdf file. A null result, such as a cancelled pick, ends the
        // method.
        var source = info?.Kind == "pdf" ? job?.Source : await Choose([".pdf"]);
        if (source == null) return;
        var state = await worker.Request<PdfDesignInfo>(new WorkerRequest("pdf-design-read", source, MaxEdge: 1600));
        // The designer edits this list in place, while the fields in state stay as they were read.
        var fields = state.Fields.ToList();
        // ToDictionary throws if two fields share a name, so names from the read are expected to
        // be unique.
        var originals = state.Fields.ToDictionary(f => f.Name);
        // Placing is true only when the document has no fields to start with.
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
        // This line is added only when the read reports reserved fields, and it shows how many
        // there are.
        if (state.Reserved.Length > 0)
            content.Children.Add(Copy($"另有 {state.Reserved.Length} 個欄位沿用原件設定。", 12));
        var body = WindowLayout.Scroll(content);
        // The scroll area follows the window height minus 240 but never drops below 200; a root
        // 700 high gives 460, and one 300 high gives 200.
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
        // Disposed when the method exits, which is after the finally block has cancelled it.
        using var lifetime = new CancellationTokenSource();
        // The dialog's state and handlers live in its Designer; the controls above are handed to it.
        var designer = new Designer
        {
            mainWindow = this, source = source, state = state, fields = fields, originals = originals, lifetime = lifetime,
            view = view, selector = selector, editor = editor, name = name, value = value, preset = preset,
            dropdown = dropdown, currentCheck = currentCheck, defaultCheck = defaultCheck, hidden = hidden,
            remove = remove, add = add, previous = previous, next = next, note = note, pageLabel = pageLabel,
            dialog = dialog, body = body
        };
        dropdown.Changed = designer.Options;
        // Items are added in the same order as fields, so a selector index is also an index into
        // fields.
        foreach (var field in fields)
            selector.Items.Add(new ComboBoxItem { Content = DesignFieldLabel(field) });
        selector.SelectionChanged += designer.ChangeField;
        name.TextChanging += designer.EditName;
        value.TextChanging += designer.EditValue;
        preset.TextChanging += designer.EditDefault;
        currentCheck.Checked += designer.EditCurrentCheck;
        currentCheck.Unchecked += designer.EditCurrentCheck;
        defaultCheck.Checked += designer.EditDefaultCheck;
        defaultCheck.Unchecked += designer.EditDefaultCheck;
        hidden.Checked += designer.EditHidden;
        hidden.Unchecked += designer.EditHidden;
        previous.Click += designer.PreviousPage;
        next.Click += designer.NextPage;
        add.Click += designer.BeginInsert;
        addCheck.Click += designer.BeginCheckbox;
        addDropdown.Click += designer.BeginDropdown;
        geometry.Click += designer.BeginRefit;
        remove.Click += designer.Remove;
        view.ChooseField = designer.Select;
        view.AddField = designer.Add;
        dialog.PrimaryButtonClick += designer.Save;
        dialog.Opened += designer.Opened;
        // Called only after every handler is attached, so any events these first calls raise
        // already reach the designer.
        designer.Select(-1);
        designer.Sync();
        try
        {
            await dialog.ShowAsync();
        }
        finally
        {
            // Cancelling here, after ShowAsync returns, stops a pending page render; it checks
            // IsCancellationRequested and returns instead of touching the dialog's controls.
            lifetime.Cancel();
        }
        // The output path is set only by the designer, and it is opened only after the dialog has
        // closed and pending work has been cancelled.
        if (designer.output != null) await Open(designer.output, null, null, true, null);
    }
}
