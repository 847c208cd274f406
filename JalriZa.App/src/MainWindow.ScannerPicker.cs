/*
 * Nested helper classes of the main window that connect UI events to asynchronous work. A revision
 * proposal takes two worker round-trips: one reads the selected text, and one revises it while
 * streaming progress to the panel on the UI thread. Other helpers cover draft undo/redo shortcuts,
 * a scanner flyout that lists installed scanners and their supported feed sources, and a
 * case-project dialog whose primary button tracks the current choice. Several handlers capture an
 * incremented generation number before awaiting and drop their result if a later event has bumped
 * it, so only the newest request touches the UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using JalriZa.Core;
using Windows.Devices.Enumeration;
using Windows.Devices.Scanners;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class RevisionProposalRequest
    {
        /// <summary>
        /// Makes two worker calls. The first reads the selected span and checks it against the
        /// expected fingerprint and text. The second revises that span. The reply must come from
        /// the same source before it is returned.
        /// </summary>
        internal async Task<RevisionResult> RequestProposalAsync(CancellationToken ct)
        {
            // The read request carries the panel's source and position, the offset and length of
            // the span, and a RevisionRequest built from the expected text, mode and target.
            var selection = await panel.window.worker.Request<RevisionSelection>(
                new WorkerRequest(
                    "document-revision-read", panel.source, panel.position, null, null, null, 1600, null, null, null,
                    null, null, null, null, null, null, false, offset, length, null,
                    null, null, null, null, null, null, false, null, null, null,
                    null, null, null, null, null, null, null, null, null, null,
                    null, null, new RevisionRequest(expectedText, selectedMode, target), null, null, null, false, null, null, null,
                    null, null, null, null, null, null, true, null, null, null,
                    null, null, null, null, null, null, null, null, null, false),
                ct,
                null,
                null,
                null);
            ct.ThrowIfCancellationRequested();
            // A different fingerprint or original text means the document no longer matches what
            // the user selected, so generation stops with an IOException asking them to reload.
            if (selection.Source.Fingerprint != expectedHash || selection.Request.Original != expectedText)
            {
                throw new IOException("原檔已變更，請重新載入後再產生建議。");
            }

            // Reset before the long revise call so the bar does not show values from an earlier
            // run.
            panel.progress.Value = 0;
            panel.progress.Visibility = Visibility.Visible;

            // Sends the Source and Request that came back from the read, not the local values, so
            // the worker revises exactly the span that passed the check. The current settings are
            // loaded fresh for each call.
            var result = await panel.window.worker.Request<RevisionResult>(
                new WorkerRequest(
                    "document-revise", panel.source, 0, panel.window.store.LoadSettings(), null, null, 1600, null, null, null,
                    null, null, null, null, null, null, false, null, null, null,
                    null, null, null, null, null, null, false, null, null, null,
                    null, selection.Source, null, null, null, null, null, null, null, null,
                    null, null, selection.Request, null, null, null, false, null, null, null,
                    null, null, null, null, null, null, true, null, null, null,
                    null, null, null, null, null, null, null, null, null, false),
                ct,
                update => panel.window.DispatcherQueue.TryEnqueue(() =>
                {
                    // Updates arrive from the worker and are queued onto the UI thread. They are
                    // dropped if the panel has closed, has stopped running, has moved to a newer
                    // generation than this attempt, or was cancelled, so a superseded run cannot
                    // overwrite the current display.
                    if (panel.closed || !panel.running || panel.generation != attempt || ct.IsCancellationRequested)
                    {
                        return;
                    }

                    // Keeps Maximum at least 1. For example, Total 0 and Completed 0 give Maximum
                    // 1 and Value 0.
                    panel.progress.Maximum = Math.Max(1L, update.Total);
                    panel.progress.Value = update.Completed;
                    panel.message.Text = update.Stage;
                }),
                TimeSpan.FromMinutes(30),
                TimeSpan.FromMinutes(5));
            // A reply tied to a different source is rejected rather than shown against the current
            // document.
            if (result.Source != selection.Source)
            {
                throw new InvalidDataException("改稿回應來源不符。");
            }

            result.Proposal.Accepting(expectedText);
            return result;
        }
    }

    /// <summary>
    /// Applies the same staleness filter as the inline progress callback, using the token and
    /// request held in its fields.
    /// </summary>
    private sealed class RevisionProgressReporter
    {
        public CancellationToken ct;
        public RevisionProposalRequest request;

        internal void Report(WorkerProgress update)
        {
            request.panel.window.DispatcherQueue.TryEnqueue(() =>
            {
                if (request.panel.closed || !request.panel.running || request.panel.generation != request.attempt || ct.IsCancellationRequested)
                {
                    return;
                }

                request.panel.progress.Maximum = Math.Max(1L, update.Total);
                request.panel.progress.Value = update.Completed;
                request.panel.message.Text = update.Stage;
            });
        }
    }

    private sealed class DraftHistoryShortcut
    {
        public bool forward;
        public RevisionPanel panel;

        internal async void OnInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs e)
        {
            // When an editable TextBox has focus, the event is left unhandled so the box keeps its
            // own undo and redo.
            if (FocusManager.GetFocusedElement(panel.window.root.XamlRoot) is TextBox box && !box.IsReadOnly)
            {
                return;
            }

            // Marked handled even when no command runs, for example while a run is in progress or
            // there is nothing to undo.
            e.Handled = true;
            if (!panel.running)
            {
                // A missing snapshot yields null, which GetValueOrDefault turns into false, so no
                // command is sent.
                bool? available = forward ? panel.snapshot?.Draft.CanRedo : panel.snapshot?.Draft.CanUndo;
                if (available.GetValueOrDefault())
                {
                    await panel.RunDraftCommandAsync(forward ? "redo" : "undo");
                }
            }
        }
    }

    /// <summary>
    /// availableSources and sources.Items are filled together in OnDeviceChanged, so a combo index
    /// maps directly to the scan source at the same position.
    /// </summary>
    private sealed class ScannerPicker
    {
        public ImageScanner current;
        public ComboBox sources;
        public List<ImageScannerScanSource> availableSources;
        public Flyout flyout;
        public Func<ImageScanner, ImageScannerScanSource, Task> start;
        public int generation;
        public TextBlock hint;
        public ComboBox device;
        public Button run;

        internal async Task StartScanAsync()
        {
            // Does nothing when no scanner is ready or the selected index falls outside the source
            // list.
            if (current == null || sources.SelectedIndex < 0 || sources.SelectedIndex >= availableSources.Count)
            {
                return;
            }

            var source = availableSources[sources.SelectedIndex];
            // The scanner and source are read before hiding, because closing the flyout runs
            // OnClosed, which clears current and the lists.
            var scanner = current;
            flyout.Hide();
            await start(scanner, source);
        }

        internal async void OnOpening(object sender, object args)
        {
            var attempt = ++generation;
            try
            {
                hint.Text = "正在尋找 Windows 已安裝的掃描器…";
                // Asks Windows for every device that matches the image-scanner selector.
                var devices = await DeviceInformation.FindAllAsync(ImageScanner.GetDeviceSelector());
                if (attempt != generation)
                {
                    return;
                }

                // Setting ItemsSource and then SelectedIndex 0 raises OnDeviceChanged, which bumps
                // generation again and loads the first scanner.
                device.ItemsSource = devices;
                hint.Text = devices.Count == 0 ? "找不到掃描器。請在 Windows 安裝裝置及 WIA 驅動程式後重新開啟。" : "請選擇掃描器及進紙來源。";
                if (devices.Count > 0)
                {
                    device.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                if (attempt == generation)
                {
                    hint.Text = ProcessingErrors.Describe(ex);
                }
            }
        }

        /// <summary>
        /// Everything is cleared before the await, so the Run button stays disabled until the new
        /// scanner's sources are known.
        /// </summary>
        internal async void OnDeviceChanged(object sender, SelectionChangedEventArgs args)
        {
            var attempt = ++generation;
            current = null;
            sources.Items.Clear();
            availableSources.Clear();
            run.IsEnabled = false;
            // With no selection, for instance after OnClosed clears ItemsSource, the picker is
            // left empty.
            if (device.SelectedItem is not DeviceInformation info)
            {
                return;
            }

            try
            {
                var scanner = await ImageScanner.FromIdAsync(info.Id);
                if (attempt != generation)
                {
                    return;
                }

                if (scanner == null)
                {
                    hint.Text = "無法使用此掃描器，請確認連線及驅動程式。";
                    return;
                }

                // The order here sets which supported source lands at index 0 and becomes the
                // default.
                var choices = new (ImageScannerScanSource Source, string Label)[]
                {
                    (ImageScannerScanSource.Flatbed, "平台"),
                    (ImageScannerScanSource.Feeder, "自動送稿器"),
                    (ImageScannerScanSource.AutoConfigured, "裝置自動選擇"),
                };
                foreach (var (source, label) in choices)
                {
                    if (scanner.IsScanSourceSupported(source))
                    {
                        availableSources.Add(source);
                        sources.Items.Add(label);
                    }
                }

                current = scanner;
                // Run is enabled only if at least one of the three sources is supported.
                run.IsEnabled = sources.Items.Count > 0;
                if (run.IsEnabled)
                {
                    sources.SelectedIndex = 0;
                    hint.Text = "接著選擇儲存原文的資料夾。";
                }
                else
                {
                    hint.Text = "此裝置沒有可用的進紙來源。";
                }
            }
            catch (Exception ex)
            {
                if (attempt == generation)
                {
                    hint.Text = ProcessingErrors.Describe(ex);
                }
            }
        }

        internal void OnClosed(object sender, object args)
        {
            // Incrementing generation makes any lookup still pending from OnOpening or
            // OnDeviceChanged discard its result.
            generation++;
            current = null;
            device.ItemsSource = null;
            sources.Items.Clear();
            run.IsEnabled = false;
        }
    }

    private sealed class ScanImportProgress
    {
        public Action<string> message;

        internal void Report(int index, int count)
        {
            // With index 2 and count 5, the message reads page 2 of 5.
            message($"正在加入第 {index}／{count} 個掃描頁…");
        }
    }

    private sealed class CaseProjectChoice
    {
        public string preferred;
        public ComboBox choices;
        public TextBox name;
        public ContentDialog dialog;
        public string[] sources;

        internal bool IsPreferred(CaseProject p)
        {
            return p.Id == preferred;
        }

        internal void Refresh()
        {
            // Index 0 of the choices list stands for creating a new project, which is the only
            // case where the name box is shown.
            bool creating = choices.SelectedIndex == 0;
            name.Visibility = creating ? Visibility.Visible : Visibility.Collapsed;
            // A null sources array selects the open-list captions; otherwise the captions are for
            // adding to a case.
            dialog.PrimaryButtonText = sources == null
                ? creating ? "建立並開啟工作清單" : "開啟工作清單"
                : creating ? "建立案件並加入" : "加入此案件";
            // Needs a selection and, when creating, a non-blank name. For example, index 0 with
            // the name "  " keeps the button disabled.
            dialog.IsPrimaryButtonEnabled = choices.SelectedIndex >= 0 && (!creating || !string.IsNullOrWhiteSpace(name.Text));
        }

        internal void OnChoiceChanged(object sender, SelectionChangedEventArgs args)
        {
            Refresh();
        }

        internal void OnNameChanged(object sender, TextChangedEventArgs args)
        {
            Refresh();
        }
    }

    private sealed partial class DocumentSearchState
    {
        public Button submit;
        public TextBox query;
        public ContentDialog dialog;
        public ListView list;
        public DocumentSearchHit[] found;
        public TextBlock message;
        public MainWindow window;
        public Job document;
        public CancellationToken token;
        public CancellationTokenSource cancellation;
    }
}
