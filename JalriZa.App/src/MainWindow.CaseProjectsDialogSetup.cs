/*
 * Builds and runs the case-projects dialog for the main window. A CaseProjectsDialog object holds
 * every control, list and flag that the dialog's handlers share. The setup lays those controls out
 * in two columns, wires events and action buttons to that object's methods, then awaits the
 * dialog. The handlers record the user's choices in fields of that object, and once the dialog
 * closes the window acts on those fields in a fixed order. Background status tasks are tied to one
 * cancellation source. That source is cancelled and its tasks awaited before any follow-up runs,
 * and it is disposed on every exit path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows the dialog and, only after it has closed, applies the follow-ups that the handlers
    /// recorded on dialogState.
    /// </summary>
    private async Task ShowCaseProjects()
    {
        // A new Projects service over the window's store is built on each call, and the project
        // list is read once here; handlers reach both through dialogState.
        var projectService = new Projects(store);
        var projects = projectService.List();
        var dialogState = new CaseProjectsDialog
        {
            owner = this,
            service = projectService,
            projects = projects,
            batchProject = null,
            searchProject = null,
            referenceProject = null,
            selectedId = activeProject ?? job?.ProjectId ?? projects.FirstOrDefault()?.Id,
            openSource = null,
            projectList = new ListView { Height = 260, Width = 210 },
            documents = new ListView { Height = 200, SelectionMode = ListViewSelectionMode.Single },
            people = new ListView { Height = 140 },
            displayedProject = null,
            scopeRows = new StackPanel { Spacing = 8 },
            scopeSummary = Copy("", 12),
            scopeChecks = new Dictionary<string, CheckBox>(),
            scopeSelection = new HashSet<string>(),
            selectWorkingCopy = new Button { Content = "選取工作副本", Visibility = Visibility.Collapsed },
            name = new TextBox { PlaceholderText = "新案件名稱，只存本機" },
            note = Copy("加入文件 → 逐份檢查 → 匯出 AI 副本 → 還原 AI 文件", 12),
        };

        // The left column holds the case list and case creation controls. The right column holds
        // documents, folder imports, people and the scope panel, and the note sits under both
        // columns.
        var casesColumn = new StackPanel { Spacing = 8 };
        var documentsColumn = new StackPanel { Spacing = 10, Width = 510 };
        var columns = new Grid { ColumnSpacing = 18 };
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(columns);
        content.Children.Add(dialogState.note);
        // Size comes from the root element. Max height is the root height minus 160 but never
        // below 300, and max width is the smaller of 900 and the root width minus 30. For example,
        // a 700 by 1000 root gives MaxHeight 540 and MaxWidth 900.
        dialogState.dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = "案件專案",
            Content = new ScrollViewer
            {
                Content = content,
                MaxHeight = Math.Max(300, root.ActualHeight - 160),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            },
            CloseButtonText = "完成",
            MaxWidth = Math.Min(900, root.ActualWidth - 30),
        };
        // The remaining shared state is reset here, before any handler is attached or the dialog
        // is shown.
        dialogState.docs = new List<(string, string, Job)>();
        dialogState.updating = false;
        dialogState.working = false;
        dialogState.leave = false;
        dialogState.folderCancellation = null;
        // Created before the try block, so the finally clause can dispose it even when building
        // the controls throws.
        dialogState.statusLifetime = new CancellationTokenSource();

        try
        {
            // Status bookkeeping starts with no pending request, an empty task list, generation 0
            // and the closed flag cleared; the tasks collected in statusTasks are awaited after
            // the dialog closes.
            dialogState.statusRequest = null;
            dialogState.statusTasks = new List<Task>();
            dialogState.statusGeneration = 0;
            dialogState.statusClosed = false;
            dialogState.foldersChoice = new ComboBox { Header = "已加入的資料夾", HorizontalAlignment = HorizontalAlignment.Stretch };
            dialogState.reportList = new ListView { Height = 160 };
            dialogState.reportQuery = new TextBox { PlaceholderText = "搜尋匯入檔名或狀態" };
            dialogState.reportDetail = Copy("", 12);
            dialogState.reportEntries = new List<FolderImportEntry>();
            dialogState.visibleEntries = new List<FolderImportEntry>();
            // The filter box and the report list both route their events to handlers on the same
            // state object, which also holds reportEntries and visibleEntries.
            dialogState.reportQuery.TextChanged += dialogState.ReportQueryChanged;
            dialogState.reportList.SelectionChanged += dialogState.ReportSelectionChanged;
            dialogState.cancelImport = Button("取消匯入", dialogState.CancelImportAsync);
            // The cancel-import button starts disabled.
            dialogState.cancelImport.IsEnabled = false;

            casesColumn.Children.Add(Copy("案件", 16));
            casesColumn.Children.Add(dialogState.projectList);
            casesColumn.Children.Add(dialogState.name);
            // Most actions go through the state object's ActionButton; the scope buttons and the
            // cancel-import button use the window's Button helper instead.
            casesColumn.Children.Add(dialogState.ActionButton("建立案件", dialogState.CreateCaseAsync));
            casesColumn.Children.Add(dialogState.ActionButton("使用單檔模式", dialogState.UseSingleFileModeAsync));

            documentsColumn.Children.Add(Copy("案件文件", 16));
            documentsColumn.Children.Add(dialogState.documents);
            documentsColumn.Children.Add(dialogState.selectWorkingCopy);
            // These handlers are attached after the controls are added but before Refresh and
            // ShowAsync, so they are in place before the dialog is shown.
            dialogState.documents.SelectionChanged += dialogState.DocumentsSelectionChanged;
            dialogState.selectWorkingCopy.Click += dialogState.SelectWorkingCopyClick;
            documentsColumn.Children.Add(dialogState.ActionButton("加入文件…", dialogState.AddDocumentsAsync));
            documentsColumn.Children.Add(dialogState.ActionButton("加入資料夾…", dialogState.AddFolderAsync));
            documentsColumn.Children.Add(dialogState.foldersChoice);
            documentsColumn.Children.Add(dialogState.ActionButton("更新選取資料夾", dialogState.RefreshSelectedFolderAsync));
            documentsColumn.Children.Add(dialogState.cancelImport);

            var reportPanel = new StackPanel { Spacing = 8 };
            reportPanel.Children.Add(dialogState.reportQuery);
            reportPanel.Children.Add(dialogState.reportList);
            reportPanel.Children.Add(dialogState.reportDetail);
            // The import report sits in a collapsible section under the folder controls.
            documentsColumn.Children.Add(new Expander
            {
                Header = "上次資料夾匯入結果",
                Content = reportPanel,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            });

            documentsColumn.Children.Add(dialogState.ActionButton("將目前文件加入此案件", dialogState.AddCurrentDocumentAsync));
            documentsColumn.Children.Add(dialogState.ActionButton("開啟並處理", dialogState.OpenAndProcessAsync));
            documentsColumn.Children.Add(dialogState.ActionButton("文件引用…", dialogState.ShowReferencesAsync));
            documentsColumn.Children.Add(dialogState.ActionButton("搜尋案件全文…", dialogState.SearchCaseAsync));
            documentsColumn.Children.Add(dialogState.ActionButton("整案批次辨識…", dialogState.BatchWholeCaseAsync));
            documentsColumn.Children.Add(dialogState.ActionButton("選取文件加入批次…", dialogState.AddSelectedToBatchAsync));
            documentsColumn.Children.Add(dialogState.ActionButton("查看批次處理進度…", dialogState.ShowBatchProgressAsync));

            documentsColumn.Children.Add(Copy("人物與別名", 16));
            documentsColumn.Children.Add(dialogState.people);
            dialogState.alias = new TextBox { PlaceholderText = "為選取人物新增別名（本機）" };
            documentsColumn.Children.Add(dialogState.alias);
            documentsColumn.Children.Add(dialogState.ActionButton("加入別名", dialogState.AddAliasAsync));

            var scopePanel = new StackPanel { Spacing = 8 };
            scopePanel.Children.Add(Copy("只批次處理勾選文件；分享時只打包其已確認的去識別化副本。選擇範圍不會代替遮蔽內容的人工確認。", 12));
            var scopeButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            scopeButtons.Children.Add(Button("全選", dialogState.SelectAllScopeAsync));
            scopeButtons.Children.Add(Button("全不選", dialogState.SelectNoScopeAsync));
            scopeButtons.Children.Add(Button("改用工作 PDF", dialogState.UseWorkingPdfAsync));
            scopePanel.Children.Add(scopeButtons);
            scopePanel.Children.Add(new ScrollViewer
            {
                Content = dialogState.scopeRows,
                MaxHeight = 220,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            });
            scopePanel.Children.Add(dialogState.scopeSummary);
            scopePanel.Children.Add(dialogState.ActionButton("套用處理與分享範圍", dialogState.ApplyScopeAsync));
            // The scope checkboxes scroll inside a box capped at 220 pixels high, with the summary
            // text and the apply button beneath it.
            documentsColumn.Children.Add(new Expander
            {
                Header = "選擇處理與分享文件",
                Content = scopePanel,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            });

            documentsColumn.Children.Add(dialogState.ActionButton("匯出 AI 資料夾…", dialogState.ExportAiFolderAsync));
            documentsColumn.Children.Add(dialogState.ActionButton("還原 AI 文件…", dialogState.RestoreAiDocumentsAsync));

            columns.Children.Add(casesColumn);
            // Without this, the documents column would default to column 0 and overlap the cases
            // column.
            Grid.SetColumn(documentsColumn, 1);
            columns.Children.Add(documentsColumn);

            // Project selection is wired only after both columns are built. Files dragged onto the
            // whole content panel go to the state object's drag and drop handlers.
            dialogState.projectList.SelectionChanged += dialogState.ProjectSelectionChanged;
            content.AllowDrop = true;
            content.DragOver += dialogState.DragOverDocuments;
            content.Drop += dialogState.DropDocuments;
            // Closing and Closed handlers on the dialog are routed to the state object.
            dialogState.dialog.Closing += dialogState.DialogClosing;
            dialogState.dialog.Closed += dialogState.DialogClosed;
            // Refresh runs once before the dialog appears.
            dialogState.Refresh();

            // Returns when the dialog closes.
            await dialogState.dialog.ShowAsync();
            // After closing, the closed flag is set and the lifetime source is cancelled. Every
            // task in statusTasks is then awaited, so no follow-up below starts before those tasks
            // finish.
            dialogState.statusClosed = true;
            dialogState.statusLifetime.Cancel();
            await Task.WhenAll(dialogState.statusTasks);

            // Follow-ups run in this order: keep the chosen case as active, open case search, show
            // references, show the batch queue, then open the chosen source file. Each runs only
            // if its field was set, and several can run one after another.
            if (dialogState.selectedId != null) activeProject = dialogState.selectedId;
            if (dialogState.searchProject != null) await OpenCaseSearch(dialogState.searchProject.Id);
            if (dialogState.referenceProject != null) await ShowCaseReferencesAsync(dialogState.referenceProject.Id);
            // batchProject is a nullable Guid, and the pattern match runs the queue only when it
            // has a value.
            if (dialogState.batchProject is Guid batchId) await ShowBatchQueue(batchId, null);
            if (dialogState.openSource != null)
            {
                // The source path is checked again here; if the file is missing, a message goes to
                // the status text instead of opening it.
                if (!File.Exists(dialogState.openSource))
                    status.Text = "原檔已移動，請從處理歷程重新指定。";
                else
                    await Open(dialogState.openSource, null, null, true, null);
            }
        }
        finally
        {
            // Runs whether setup, the dialog or a follow-up throws.
            dialogState.statusLifetime?.Dispose();
        }
    }

    private sealed partial class CaseProjectsDialog
    {
        /// <summary>
        /// Back-reference to the window and the service created in ShowCaseProjects, both set
        /// before any handler runs.
        /// </summary>
        public MainWindow owner = null!;
        public Projects service = null!;
        public IReadOnlyList<CaseProject> projects = null!;
        /// <summary>
        /// Batch, search, reference, selected id and source path are outputs, read by
        /// ShowCaseProjects only after the dialog closes.
        /// </summary>
        public Guid? batchProject;
        public CaseProject? searchProject;
        public CaseProject? referenceProject;
        public string? selectedId;
        public string? openSource;
        public ListView projectList = null!;
        public ListView documents = null!;
        public ListView people = null!;
        /// <summary>
        /// Starts null and is not set during setup.
        /// </summary>
        public CaseProject? displayedProject;
        public StackPanel scopeRows = null!;
        public TextBlock scopeSummary = null!;
        public Dictionary<string, CheckBox> scopeChecks = null!;
        public HashSet<string> scopeSelection = null!;
        public Button selectWorkingCopy = null!;
        public TextBox name = null!;
        public TextBlock note = null!;
        public ContentDialog dialog = null!;
        /// <summary>
        /// Tuple list of two strings and a Job, created empty during setup.
        /// </summary>
        public List<(string, string, Job)> docs = null!;
        /// <summary>
        /// Three flags, all false when the dialog opens.
        /// </summary>
        public bool updating;
        public bool working;
        public bool leave;
        /// <summary>
        /// Null when the dialog opens; no folder cancellation source exists at setup.
        /// </summary>
        public CancellationTokenSource? folderCancellation;
        /// <summary>
        /// Owned by ShowCaseProjects, which cancels it after close and disposes it in its finally
        /// clause.
        /// </summary>
        public CancellationTokenSource statusLifetime = null!;
        public Task? statusRequest;
        public List<Task> statusTasks = null!;
        /// <summary>
        /// Starts at 0 each time the dialog opens.
        /// </summary>
        public long statusGeneration;
        public bool statusClosed;
        public ComboBox foldersChoice = null!;
        public ListView reportList = null!;
        public TextBox reportQuery = null!;
        public TextBlock reportDetail = null!;
        public List<FolderImportEntry> reportEntries = null!;
        public List<FolderImportEntry> visibleEntries = null!;
        public Button cancelImport = null!;
        public TextBox alias = null!;
    }
}
