/*
 * Runs the window's restore flow: the user picks an input file and one of three restore modes, and
 * the mode decides the request sent to the worker. Project mode sends one request at once. The
 * other two modes first ask the worker for recovery candidates. The user then picks one from a
 * list, picks a file by hand, or has a folder scanned, and the flow ends in a restore or an Agent
 * approval request. The candidates list and the combo box's SelectedIndex share positions, so they
 * must be changed together, and the dialog's button handlers keep it open until a source is
 * chosen.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Dispatching;
using Microsoft.Windows.ApplicationModel.Resources;
using JalriZa.Core;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using FileAttributes = System.IO.FileAttributes;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Turns a semicolon-separated pattern into picker filters, for example "*.pdf; *.docx" becomes
    /// ".pdf" and ".docx", with empty pieces dropped; returns the picked path, or null when the
    /// user cancels.
    /// </summary>
    async Task<string?> Choose(string pattern)
    {
        var picker = new FileOpenPicker();
        // A desktop WinUI picker must be tied to the window handle before it is shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        foreach (var extension in pattern.Split(';').Select(item => item.Trim().TrimStart('*')).Where(item => item.Length > 0))
            picker.FileTypeFilter.Add(extension);
        return await picker.PickSingleFileAsync() is { } file
            ? file.Path : null;
    }

    async Task Restore()
    {
        var input = await Choose(Extensions);
        if (input == null) return;
        var choice = new ComboBox();
        choice.Items.Add("以還原檔還原 AI 修改文件");
        choice.Items.Add("以還原檔完整還原原檔");
        choice.Items.Add("使用目前案件對應還原 AI 文件");
        choice.SelectedIndex = 0;
        var mode = new ContentDialog
        {
            XamlRoot = root.XamlRoot, Title = "還原方式",
            Content = choice, PrimaryButtonText = "繼續", CloseButtonText = "取消"
        };
        if (await mode.ShowAsync() != ContentDialogResult.Primary) return;
        // Index 2 is the project mode: it skips the candidate dialog and needs an open job with a
        // ProjectId, otherwise it throws.
        if (choice.SelectedIndex == 2)
        {
            if (job?.ProjectId == null)
                throw new InvalidOperationException("請先開啟該案件的一份文件。");
            await RunOperation(new WorkerRequest("restore-project", input, 0, Sources: [job.ProjectId]));
            return;
        }
        var candidates = await worker.Request<List<RecoveryCandidate>>(
            new WorkerRequest("recovery-list", input));
        // A candidate is recommended only when it is complete and either exact or free of tokens
        // found in ReadableIdentities.
        var recommended = candidates.Where(c => c.Complete &&
            (c.Exact || !c.Record.Tokens.Any(ReadableIdentities.Contains))).ToArray();
        var sourceChoice = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinWidth = 380,
            ItemsSource = candidates.Select(c =>
                $"{c.Record.Label} · {c.Reason}{(c.Record.Encrypted ? " · 已加密" : "")}").ToArray(),
            SelectedIndex = recommended.Length == 1 ? candidates.FindIndex(c => c == recommended[0]) : -1
        };
        var password = new PasswordBox { Header = "還原密碼（未加密留空）" };
        string? manual = null;
        var note = new TextBlock
        {
            Text = recommended.Length == 1
                ? "已推薦完整符合的來源，可更換。"
                : "短代號可能在不同案件重複；請核對案件／原檔名稱後選擇來源。",
            TextWrapping = TextWrapping.Wrap, MaxWidth = 480
        };
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(sourceChoice);
        content.Children.Add(note);
        content.Children.Add(password);
        // A list selection overrides any earlier manual file.
        sourceChoice.SelectionChanged += (_, _) => manual = null;
        content.Children.Add(Button("手動選擇還原檔…", async () =>
        {
            var picked = await Choose("*.pdf;*.docx;*.xlsx;*.xlsm;*.pptx;*.txt;*.csv");
            if (picked != null)
            {
                // Clearing the selection first raises SelectionChanged, which resets manual, so
                // manual must be assigned after this line.
                sourceChoice.SelectedIndex = -1;
                manual = picked;
                note.Text = Path.GetFileName(picked);
            }
        }));
        content.Children.Add(Button("加入資料夾…", async () =>
        {
            var folder = new FolderPicker();
            folder.FileTypeFilter.Add(".pdf");
            folder.FileTypeFilter.Add(".docx");
            folder.FileTypeFilter.Add(".xlsx"); folder.FileTypeFilter.Add(".xlsm");
            folder.FileTypeFilter.Add(".pptx"); folder.FileTypeFilter.Add(".txt"); folder.FileTypeFilter.Add(".csv");
            InitializeWithWindow.Initialize(folder, WindowNative.GetWindowHandle(this));
            if (await folder.PickSingleFolderAsync() is not { } selected) return;
            // Scan limits: 80 candidates in total (including those already listed), 8 GiB of
            // searched archive bytes, 128 MiB per file, 8192 files and 4096 folders.
            const int maximumArchives = 80;
            const long maximumSearchedBytes = 8L * 1024 * 1024 * 1024;
            const long maximumArchiveBytes = 128L * 1024 * 1024;
            const int maximumNestedDepth = 2;
            const int maximumSearchedFiles = 8192;
            const int maximumSearchedFolders = 4096;
            RestoreSearchBudget.Validate(maximumSearchedFiles, maximumSearchedFolders);

            // Breadth-first walk; the root counts as the first visited folder.
            var folders = new Queue<(DirectoryInfo Folder, int Depth)>();
            folders.Enqueue((new DirectoryInfo(selected.Path), 0));
            var visited = 1;
            var searchedFiles = 0;
            var searchedBytes = 0L;
            var unreadable = 0;
            while (folders.Count > 0)
            {
                var (directory, depth) = folders.Dequeue();
                IEnumerable<FileInfo> files;
                // An expected access error skips the folder and marks the scan unreadable; other
                // errors propagate.
                try { files = directory.EnumerateFiles(); }
                catch (Exception error) when (RestoreSearchBudget.IsExpectedAccessError(error)) { unreadable++; continue; }
                foreach (var file in files)
                {
                    searchedFiles++;
                    // Oversized files still count toward searchedFiles but add no bytes.
                    if (file.Length > maximumArchiveBytes)
                        continue;
                    // The byte test is written as a subtraction so the sum cannot overflow.
                    // Example: with 8 GiB minus 100 already counted, a 200-byte file throws.
                    if (searchedFiles > maximumSearchedFiles || searchedBytes > maximumSearchedBytes - file.Length)
                        throw new InvalidOperationException("還原查詢檔案數量或總大小超過安全限制；請改用較接近還原檔的資料夾。");
                    if (!ArchiveKinds.AcceptsFile(file.Name))
                        continue;
                    searchedBytes += file.Length;
                    // After 80 candidates, or for an archive already listed, files are skipped,
                    // though their bytes are already counted.
                    if (candidates.Count >= maximumArchives || candidates.Any(candidate => candidate.Record.Archive == file.FullName))
                        continue;
                    RecoveryCandidate[] nested;
                    try
                    {
                        // Asks the worker to parse this one file. Any listed parse or IO error
                        // counts as unreadable and does not stop the walk.
                        nested = await worker.Request<RecoveryCandidate[]>(
                            new WorkerRequest("recovery-list", input) { Sources = [file.FullName] });
                    }
                    catch (Exception error) when (error is ArgumentException or InvalidOperationException
                        or JsonException or UnauthorizedAccessException or System.Security.SecurityException
                        or IOException or System.Text.DecoderFallbackException)
                    {
                        unreadable++;
                        continue;
                    }
                    if (nested.Length == 0)
                        throw new InvalidOperationException("這個還原檔的解析結果無效。");
                    // At most one nested container is followed; its archive path is parsed again,
                    // and only the first resulting candidate is kept.
                    var nestedContainers = nested.Where(candidate => candidate.Nested).ToArray();
                    if (nestedContainers.Length > 1)
                        throw new InvalidOperationException("這個還原檔包含多個巢狀壓縮檔；請分別解壓縮並重新搜尋。");
                    if (nestedContainers.Length == 1)
                    {
                        // The comparison uses the folder depth of the current directory.
                        if (depth >= maximumNestedDepth)
                            throw new InvalidOperationException("這個還原檔包含過多層巢狀壓縮檔。");
                        nested = await worker.Request<RecoveryCandidate[]>(
                            new WorkerRequest("recovery-list", input) { Sources = [nestedContainers[0].Record.Archive] });
                        if (nested.Length == 0)
                            throw new InvalidOperationException("這個巢狀還原檔的解析結果無效。");
                    }
                    // Candidates are appended, so indexes already shown in the combo box stay
                    // valid.
                    candidates.Add(nested[0]);
                }
                foreach (var child in directory.EnumerateDirectories())
                {
                    // Hidden, system, reparse-point and encrypted folders are never entered, which
                    // also keeps links from looping the walk.
                    if ((child.Attributes & (FileAttributes.Hidden | FileAttributes.System |
                        FileAttributes.ReparsePoint | FileAttributes.Encrypted)) != 0)
                        continue;
                    // At the depth or folder limit, a non-empty child aborts the whole scan rather
                    // than silently leaving it out.
                    if (depth >= RestoreSearchBudget.MaximumDepth || visited >= maximumSearchedFolders)
                    {
                        if (child.EnumerateFileSystemInfos().Any())
                            throw new InvalidOperationException("搜尋資料夾超過安全限制；請加入較接近還原檔的資料夾。");
                        continue;
                    }
                    folders.Enqueue((child, depth + 1)); visited++;
                }
            }
            // Reported only after the walk, so candidates found before the failure stay in the
            // list but are not shown.
            if (unreadable > 0)
                throw new InvalidOperationException("部分還原檔無法解析；請按「加入資料夾…」重新掃描，或另行選擇該檔。");
            if (candidates.Count == 0)
                throw new InvalidOperationException("所選資料夾沒有支援的還原檔；請改加入檔案或其他資料夾。");
            // Rebuilds the recommendation and the list text from the grown candidates list.
            recommended = candidates.Where(c => c.Complete &&
                (c.Exact || !c.Record.Tokens.Any(ReadableIdentities.Contains))).ToArray();
            sourceChoice.ItemsSource = candidates.Select(c =>
                $"{c.Record.Label} · {c.Reason}{(c.Record.Encrypted ? " · 已加密" : "")}").ToArray();
            sourceChoice.SelectedIndex = recommended.Length == 1
                ? candidates.FindIndex(c => c == recommended[0]) : -1;
        }));
        if (choice.SelectedIndex == 0)
            content.Children.Add(Button("撤回這份文件的 Agent 確認", async () =>
            {
                // Revocation needs a list selection; a manual file is not accepted here.
                if (sourceChoice.SelectedIndex < 0)
                    throw new InvalidOperationException("請先選擇要撤回確認的還原來源。");
                var selected = candidates[sourceChoice.SelectedIndex];
                await worker.Request<bool>(new WorkerRequest("recovery-approval-revoke",
                    input, Sources: [selected.Id]));
                status.Text = "已撤回這份文件對該來源的 Agent 還原確認。";
            }));
        if (choice.SelectedIndex == 0)
            content.Children.Add(new TextBlock
            {
                Text = "交回 Agent 時，只確認這份內容與所選對照。還原文件只留在本機，"
                    + "不交給 Agent 閱讀。",
                TextWrapping = TextWrapping.Wrap
            });
        // MaxHeight keeps the dialog inside the window: an 800-pixel-high root gives 440, a
        // 300-pixel one gives 160.
        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot, Title = "選擇本機還原來源",
            Content = new ScrollViewer
            {
                Content = content,
                MaxHeight = Math.Max(160, Math.Min(440, root.ActualHeight - 240)),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            },
            PrimaryButtonText = "還原並另存",
            SecondaryButtonText = choice.SelectedIndex == 0 ? "交回 Agent 還原…" : "",
            CloseButtonText = "取消"
        };

        // Setting Cancel keeps the dialog open and shows the hint instead.
        void showApproval(object? _, ContentDialogButtonClickEventArgs a)
        {
            if (sourceChoice.SelectedIndex < 0 && manual == null)
            {
                a.Cancel = true;
                note.Text = "請先在清單選擇完整符合的還原來源。";
            }
        }

        void saveRestore(object? _, ContentDialogButtonClickEventArgs a)
        {
            if (sourceChoice.SelectedIndex < 0 && manual == null)
            {
                a.Cancel = true;
                note.Text = "完整原檔還原需選擇還原檔。";
            }
        }
        dialog.PrimaryButtonClick += saveRestore;
        dialog.SecondaryButtonClick += showApproval;
        var result = await dialog.ShowAsync();
        // None means the dialog was closed without either action button.
        if (result == ContentDialogResult.None) return;
        var chosen = sourceChoice.SelectedIndex >= 0
            ? candidates[sourceChoice.SelectedIndex] : null;
        if (result == ContentDialogResult.Secondary)
        {
            // A manual file is parsed by the worker, and the candidate whose archive matches the
            // path is used; chosen stays null if none matches.
            if (chosen == null && manual != null)
            {
                chosen = (await worker.Request<List<RecoveryCandidate>>(
                    new WorkerRequest("recovery-list", input) { Sources = [manual] })).FirstOrDefault(c => c.Record.Archive == manual);
            }
            if (chosen == null)
                throw new InvalidOperationException("請先在清單選擇完整符合的還原來源。");
            // The snapshot is taken before the user is asked and sent back with the confirmation,
            // so the approval refers to the state the user saw.
            var snapshot = await worker.Request<RestoreApproval>(
                new WorkerRequest("recovery-approval-snapshot", input, Sources: [chosen.Id]));
            var ok = await Ask("允許 Agent 接續還原？",
                Path.GetFileName(input) + "\n來源：" + chosen.Record.Label +
                "\n\n文件或對照變更時會停止。還原結果重新含個資，只留在本機。",
                "確認文件與來源");
            if (!ok) return;
            await worker.Request<bool>(new WorkerRequest("recovery-approval-confirm",
                input, Sources: [chosen.Id]) { RestoreSelection = snapshot });
            status.Text = "已確認來源，可讓 Agent 重試還原。還原文件只留在本機。";
            return;
        }
        // Mode 0 with a list candidate restores by its Id, passing the password unchanged even
        // when empty.
        if (chosen != null && choice.SelectedIndex == 0)
        {
            await RunOperation(new WorkerRequest("recovery-restore", input, Sources: [chosen.Id])
            { Password = password.Password });
            return;
        }
        // A manual file takes precedence; mode 0 with a manual file also ends here.
        var archive = manual ?? chosen?.Record.Archive
            ?? throw new InvalidOperationException("完整原檔還原需選擇還原檔。");
        // Mode 1 is sent as 1, every other mode as 0; an empty password is sent as null.
        await RunOperation(new WorkerRequest("restore", input, choice.SelectedIndex == 1 ? 1 : 0, Sources: [archive])
        { Password = string.IsNullOrEmpty(password.Password) ? null : password.Password });
    }
}
