/*
 * Holds MainWindow helpers that pick PDF tables before a review session opens, and wire table
 * checkboxes, preview layouts, the resume and restore dialogs, the menu bar and the settings
 * controls to their handlers. The TableReview methods and the scope classes share owner state such
 * as the applying flag, the included set, busy, closed and closing. Each dialog scope guards its
 * action with a working flag and an ended flag. Closing a dialog cancels its lifetime token and
 * completes its done task. Menu clicks go through MainWindow.Guard, and most of them do nothing
 * while the window is busy.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;
using System.IO.Compression;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT;
using WinRT.Interop;
using File = System.IO.File;

namespace JalriZa.App;

public sealed partial class MainWindow:Window
{
    sealed partial class TableReview
    {
        /// <summary>
        /// Every PDF in input is checked in turn: workspace path, existence and size, then its
        /// fingerprint and the table picker. The picks are gathered by fingerprint and handed on
        /// with the full input list, so non-PDF inputs still reach OpenSessionAsync.
        /// </summary>
        internal async Task PickTablesAndImport(string[] input,CancellationToken token)
        {
            Dictionary<string,PdfTablePick[]> chosen=new();
            // While a retry is pending, the picker is pre-filled from retryPlans rather than
            // pdfPlans.
            Dictionary<string,PdfTablePick[]> existing=retrySources.Length>0?retryPlans:pdfPlans;
            foreach(string item in input.Where(p=>Path.GetExtension(p).Equals(".pdf",StringComparison.OrdinalIgnoreCase)))
            {
                token.ThrowIfCancellationRequested();
                tableStore.Workspace?.RequirePath(item,false);
                FileInfo info=new(item);
                // The limit is 134217728 bytes (128 MiB). A missing or larger file throws before
                // any fingerprint is computed.
                if(!info.Exists||info.Length>134217728L)throw new InvalidDataException("PDF來源不存在或過大。");
                string source=await LocalStore.Fingerprint(item,token);
                // Two inputs that yield the same fingerprint are rejected, even if their paths
                // differ.
                if(chosen.ContainsKey(source))throw new InvalidDataException("同一份 PDF 請只選一次；可在原頁加入多個表格。");
                PdfTablePick[]? picks=await owner.PickPdfTables(window,tableWorker,tableStore,item,source,existing.GetValueOrDefault(source)??Array.Empty<PdfTablePick>(),token);
                // A null result means the picker was dismissed. The whole import stops, no session
                // opens, and the picks made for earlier PDFs are dropped.
                if(picks is null)return;
                chosen[source]=picks;
            }
            await OpenSessionAsync(input,token,chosen);
        }
    }

    /// <summary>
    /// Binds one table id to its checkbox's Checked and Unchecked events. While owner.applying is
    /// set, both events are ignored, so state set by the review itself neither edits included nor
    /// records a change.
    /// </summary>
    sealed class TableToggleScope
    {
        public int id;

        public TableReview owner;

        public TableToggleScope() {}

        internal void OnChecked(object a,RoutedEventArgs b)
        {
            if (owner.applying)
            {
                return;
            }

            owner.included.Add(id);
            owner.RecordChange();
        }

        internal void OnUnchecked(object a,RoutedEventArgs b)
        {
            if (owner.applying)
            {
                return;
            }

            owner.included.Remove(id);
            owner.RecordChange();
        }
    }

    /// <summary>
    /// Label uses the dictionary indexer, so an unknown key throws KeyNotFoundException. The cts
    /// here is also read by PreviewScope.
    /// </summary>
    sealed class LabelScope
    {
        public Dictionary<string,string> labels;

        public CancellationTokenSource cts;

        public LabelScope() {}

        internal string Label(string n)
        {
            return labels[n];
        }
    }

    sealed class PreviewScope
    {
        public ExtractedTable table;

        public LabelScope parent;

        public PreviewScope() {}

        internal TablePreviewLayout CreateLayout()
        {
            // The layout takes the parent LabelScope's token, so cancelling that one source
            // cancels every preview built from it.
            return new TablePreviewLayout(table,parent.cts.Token);
        }
    }

    /// <summary>
    /// working stops a second resume while a request is in flight. ended is set only in OnClosed,
    /// and it stops late results and errors from touching the closed window.
    /// </summary>
    sealed class ResumeDialogScope
    {
        public Button resume;

        public bool working;

        public ListView rows;

        public bool ended;

        public CancellationTokenSource lifetime;

        public Window panel;

        public TextBlock message;

        public TaskCompletionSource done;

        public TableReview owner;

        public ResumeDialogScope() {}

        internal void OnSelectionChanged(object a,SelectionChangedEventArgs b)
        {
            // A session can be resumed only when no request is running and a row is selected.
            resume.IsEnabled = !working&&rows.SelectedItem is not null;
        }

        internal async void OnResume(object a,RoutedEventArgs b)
        {
            if (working||ended||rows.SelectedItem is not ListViewItem row)
            {
                return;
            }

            working=true;
            resume.IsEnabled=rows.IsEnabled=false;
            try
            {
                // The row's Tag carries the session id. The request is abandoned after ten minutes
                // or when lifetime is cancelled on close.
                ResumedTableSession value=await owner.tableWorker.Request<ResumedTableSession>(new WorkerRequest("table-session-resume","",0,TableSessionId:(string)row.Tag!),lifetime.Token,timeout:TimeSpan.FromMinutes(10));
                // The dialog or the review may have closed during the await, and applying the
                // session then would write into a closed view.
                if (ended||owner.closed||owner.closing)
                {
                    return;
                }

                await owner.ApplySessionAsync(value);
                panel.Close();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Cancellation, such as the dialog closing mid-request, is silent. Other failures
                // are shown only while the dialog is still open.
                if (!ended)
                {
                    message.Text=ProcessingErrors.Describe(ex);
                }
            }
            finally
            {
                working=false;
                // Controls are restored only on an open dialog. The button state is recomputed
                // from the current selection, not simply turned back on.
                if (!ended)
                {
                    rows.IsEnabled=true;
                    resume.IsEnabled=rows.SelectedItem is not null;
                }
            }
        }

        internal void OnCancel(object a,RoutedEventArgs b)
        {
            panel.Close();
        }

        internal void OnClosed(object a,WindowEventArgs b)
        {
            // ended is set before cancelling, so the pending OnResume sees it once its await ends.
            // TrySetResult lets a repeated close pass without throwing.
            ended=true;
            lifetime.Cancel();
            done.TrySetResult();
        }
    }

    /// <summary>
    /// Works like ResumeDialogScope, except the request names the current session's id and
    /// revision, and the selected row's Tag supplies the extraction to restore.
    /// </summary>
    sealed class RestoreDialogScope
    {
        public Button restore;

        public bool working;

        public ListView rows;

        public bool ended;

        public TableSession state;

        public CancellationTokenSource lifetime;

        public Window panel;

        public TextBlock message;

        public TaskCompletionSource done;

        public TableReview owner;

        public RestoreDialogScope() {}

        internal void OnSelectionChanged(object a,SelectionChangedEventArgs b)
        {
            restore.IsEnabled=!working&&rows.SelectedItem is not null;
        }

        internal async void OnRestore(object a,RoutedEventArgs b)
        {
            if (working||ended||rows.SelectedItem is not ListViewItem row)
            {
                return;
            }

            working=true;
            restore.IsEnabled=rows.IsEnabled=false;
            try
            {
                // Sending state.Revision ties the restore to the revision this dialog was opened
                // for.
                ResumedTableSession value=await owner.tableWorker.Request<ResumedTableSession>(new WorkerRequest("table-session-restore-version","",0,TableSessionId:state.Id,TableRevision:state.Revision,TableExtractionId:(string)row.Tag!),lifetime.Token,timeout:TimeSpan.FromMinutes(10));
                if (ended||owner.closed||owner.closing)
                {
                    return;
                }

                await owner.ApplySessionAsync(value);
                panel.Close();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (!ended)
                {
                    message.Text=ProcessingErrors.Describe(ex);
                }
            }
            finally
            {
                working=false;
                if (!ended)
                {
                    rows.IsEnabled=true;
                    restore.IsEnabled=rows.SelectedItem is not null;
                }
            }
        }

        internal void OnCancel(object a,RoutedEventArgs b)
        {
            panel.Close();
        }

        internal void OnClosed(object a,WindowEventArgs b)
        {
            // Same close order as the resume dialog: mark ended, cancel the request, then release
            // whoever awaits done.
            ended=true;
            lifetime.Cancel();
            done.TrySetResult();
        }
    }

    sealed class MenuScope
    {
        public MainWindow owner;

        public MenuBar menu;

        public Func<Task> openQueue;

        public Action repair;

        public Action rejectPropagated;

        public Action undo;

        public Action redo;

        public MenuScope() {}

        /// <summary>
        /// Each command gets its own MenuCommand, which holds the label and action its Click
        /// handler needs. The new top-level item is appended after any menus added earlier.
        /// </summary>
        internal MenuBarItem AddMenu(string title,params (string label,Func<Task> action)[] commands)
        {
            MenuBarItem item=new MenuBarItem{Title=title};
            foreach ((string label,Func<Task> action) command in commands)
            {
                MenuCommand entryCommand=new MenuCommand{scope=this,label=command.label,action=command.action};
                MenuFlyoutItem entry=new MenuFlyoutItem{Text=entryCommand.label};
                entry.Click+=entryCommand.OnClick;
                item.Items.Add(entry);
            }
            menu.Items.Add(item);
            return item;
        }

        /// <summary>
        /// Passes a null revision to ShowDocumentRevision.
        /// </summary>
        internal Task ShowRevision() { return owner.ShowDocumentRevision(default(int?)); }

        internal Task RevealOutput() { MainWindow.Reveal(owner.job?.LastOutput); return Task.CompletedTask; }

        internal Task RevealDraft() { MainWindow.Reveal(owner.lastDraft); return Task.CompletedTask; }

        internal Task ExportMarkdown() { return owner.OutputOperation("markdown"); }

        internal Task OpenToolboxTab0() { return owner.PdfToolbox(0); }

        internal Task OpenToolboxTab4() { return owner.PdfToolbox(4); }

        internal Task OpenToolboxTab2() { return owner.PdfToolbox(2); }

        internal Task OpenToolboxTab3() { return owner.PdfToolbox(3); }

        internal async void OnOpenQueueClick(object a,RoutedEventArgs b)
        {
            // The OpenQueue delegate is created on first use and cached in openQueue, so later
            // clicks reuse it.
            await owner.Guard(openQueue??(openQueue=OpenQueue));
        }

        internal Task OpenQueue() { return owner.AddFilesToProjectAsync(null, true); }

        /// <summary>
        /// The edit delegates are cached the same way, so each Change call receives the same
        /// instance.
        /// </summary>
        internal Task RepairJob() { return owner.Change(repair??(repair=Repair)); }

        internal void Repair() { owner.workflow.Repair(owner.job); }

        internal Task RejectPropagated() { return owner.Change(rejectPropagated??(rejectPropagated=RemoveRejected)); }

        /// <summary>
        /// Only masks on the current page that Propagation.Reject flags are dropped. The page is
        /// then marked unreviewed so it must be checked again.
        /// </summary>
        internal void RemoveRejected() { owner.workflow.Edit(owner.job,owner.current,p=>p with{Masks=p.Masks.Where(m=>!Propagation.Reject(m,p)).ToList(),Reviewed=false}); }

        internal Task UndoChange() { return owner.Change(undo??(undo=Undo)); }

        internal void Undo() { owner.workflow.Undo(owner.job); }

        internal Task RedoChange() { return owner.Change(redo??(redo=Redo)); }

        internal void Redo() { owner.workflow.Redo(owner.job); }
    }

    sealed class MenuCommand
    {
        public string label;

        public Func<Task> action;

        public MenuScope scope;

        public MenuCommand() {}

        internal async void OnClick(object a,RoutedEventArgs b)
        {
            // While the window is busy, every menu command is ignored except the one labelled
            // 檢查新版.
            if (scope.owner.busy&&label!= "檢查新版")
            {
                return;
            }

            await scope.owner.Guard(action);
        }
    }

    sealed partial class SettingsControls
    {
        public TextBlock description;

        public ComboBox tier;

        public CheckBox auto;

        public ComboBox language;

        public CheckBox ocr;

        public ComboBox read;

        public ComboBox audit;

        public CheckBox recovery;

        public CheckBox nameStyle;

        public CheckBox archiveExports;

        public CheckBox download;

        public CheckBox qwen;

        public Dictionary<string,CheckBox> categories;

        public TextBox folder;

        public TextBox model;

        public TextBox gguf;

        public TextBox llama;

        public NumberBox timeout;

        public SettingsControls() {}

        internal void OnTierChanged(object a,SelectionChangedEventArgs b)
        {
            // Requires a selected item whose Tag is a key in Models.Descriptions. Otherwise the
            // cast or the lookup throws.
            description.Text=Models.Descriptions[(string)((ComboBoxItem)tier.SelectedItem).Tag];
        }

        internal void OnAutoToggled(object a,RoutedEventArgs b)
        {
            // Automatic choice disables the manual tier picker. An indeterminate checkbox counts
            // as unchecked.
            tier.IsEnabled=!auto.IsChecked.GetValueOrDefault();
        }

        internal void UpdateLanguage()
        {
            // Language is editable only when OCR is on and the read mode is not the item at index
            // 2.
            language.IsEnabled=ocr.IsChecked.GetValueOrDefault()&&read.SelectedIndex!=2;
        }

        internal void OnOcrToggled(object a,RoutedEventArgs b)
        {
            UpdateLanguage();
        }

        internal void OnReadChanged(object a,SelectionChangedEventArgs b)
        {
            UpdateLanguage();
        }
    }
}
