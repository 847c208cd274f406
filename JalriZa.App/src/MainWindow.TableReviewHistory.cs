/*
 * Shows two table dialogs and wires the table-review buttons to RunAsync. One dialog lists saved
 * table sessions so one can be resumed. The other lists earlier extraction results of the current
 * draft so one can be restored. Each dialog is a three-row Grid (message, list, buttons) in its
 * own Window, stored in historyWindow. The method awaits a TaskCompletionSource that completes
 * only when that window closes, so the RunAsync call lasts as long as the dialog. Choosing an
 * entry replaces draft with the worker's reply and closes the window. RefreshOutputAsync uses the
 * outputGeneration counter so that a preview from a superseded request is dropped.
 */
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;
using ListView = Microsoft.UI.Xaml.Controls.ListView;

namespace JalriZa.App;
public sealed partial class MainWindow
{
    private sealed partial class TableReview
    {
    /// <summary>
    /// Asks the table worker for the session list, then keeps the dialog open until it is closed,
    /// either by the user or after a session was opened.
    /// </summary>
    async Task TableSessionHistoryAsync(CancellationToken token)
    {
        TableSessionHistory history = await tableWorker.Request<TableSessionHistory>(
            new("table-session-list", "") { MaxEdge = 1600 }, token);
        token.ThrowIfCancellationRequested();
        var panel = new Microsoft.UI.Xaml.Window { Title = "表格工作歷程 · JalriZa" };
        historyWindow = panel;
        // done is completed from the Closed handler; ended makes that happen once. working rejects
        // a second click while an open request is still pending.
        var done = new TaskCompletionSource(); var ended = false;
        // The linked source lets cancellation of the outer token abort an in-flight open request.
        // It is disposed in the finally block.
        var working = false; var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
        // Each row's Tag holds the session id, which the resume handler reads. The text joins the
        // source file names and adds the table and selected counts, limited to three lines.
        var rows = new ListView{SelectionMode=ListViewSelectionMode.Single}; foreach(var session in history.Entries){var text=Copy($"{string.Join("、",session.Sources.Select(entry=>Path.GetFileName(entry.Path)))}\n{session.CellCounts.Length} 份表格・已選 {session.Included.Length} 份・{session.UpdatedAt}",12);text.MaxLines=3;rows.Items.Add(new ListViewItem{Content=text,Tag=session.Id});}
        var message=Copy(history.Entries.Length==0?"尚無可讀取的表格工作。":"選擇原文件繼續。若原件已搬移，請回主工具選擇相同文件與順序。",12);
        // Unreadable and truncated records are reported by appending to the same message, so both
        // notes can appear together.
        if(history.Unreadable>0)message.Text+=$" {history.Unreadable} 筆紀錄無法讀取，原紀錄已保留。";
        if(history.HasMore)message.Text+=" 僅顯示最近200筆。";
        Button resume=new(){Content="接續工作",IsEnabled=false},cancel=new(){Content="關閉"};
        Grid content=new(){Padding=new(20),RowSpacing=12,RequestedTheme=ElementTheme.Dark};content.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});content.RowDefinitions.Add(new RowDefinition{Height=new(1,GridUnitType.Star)});content.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        content.Children.Add(message);Grid.SetRow(rows,1);content.Children.Add(rows);
        StackPanel host=new(){Orientation=Orientation.Horizontal,Spacing=8};host.Children.Add(resume);host.Children.Add(cancel);Grid.SetRow(host,2);content.Children.Add(host);
        // Resume is enabled only when the selected row carries a string id.
        rows.SelectionChanged+=(_,_)=>resume.IsEnabled=rows.SelectedItem is ListViewItem {Tag:string};
        resume.Click+=async(_,_)=>{ if(rows.SelectedItem is not ListViewItem {Tag:string id} item || working)return;
            working=true;rows.IsEnabled=resume.IsEnabled=cancel.IsEnabled=false;item.Content=Copy("正在以技術鎖驗證原文件與加工結果…",12);
            try{var opened=await tableWorker.Request<TableSession>(new("table-session-open","") { TableSessionId=id },lifetime.Token);
                // A cancellation that lands after the reply arrives is turned into an exception,
                // so draft is not replaced. The catch then shows the error in the row and
                // re-enables the controls. The old draft is disposed before the new session is
                // wrapped. Closing the panel completes done.
                if(lifetime.Token.IsCancellationRequested)throw new TaskCanceledException();draft.Dispose();draft=new(opened);panel.Close();}
            catch(Exception error){item.Content=Copy(error.Message,12);rows.IsEnabled=resume.IsEnabled=cancel.IsEnabled=true;working=false;}};
        panel.Content=content;
        WindowLayout.Size(panel,window,760,520);
        cancel.Click+=(_,_)=>panel.Close();
        panel.Closed+=(_,_)=>{if(!ended){ended=true;done.TrySetResult();}};panel.Activate();
        // historyWindow is cleared only after the window has closed.
        await done.Task;historyWindow=null;
        }finally{lifetime?.Dispose();}
    }
    async void ApplyClick(object sender,RoutedEventArgs event_)=>await RunAsync(ApplyAsync,false);
    /// <summary>
    /// Retry reopens with retrySources when it has entries, otherwise with sources.
    /// </summary>
    async void RetryClick(object sender,RoutedEventArgs event_)=>await RunAsync(token=>OpenSessionAsync(retrySources.Length>0?retrySources:sources,token),false);
    async void ReExtractClick(object sender,RoutedEventArgs event_)=>await RunAsync(ReviewAllAsync,false);
    /// <summary>
    /// Progress is queued onto the root dispatcher. The closed check skips the status update once
    /// the review has closed.
    /// </summary>
    void ReExtractProgress(WorkerProgress p)=>root.DispatcherQueue.TryEnqueue(()=>{if(!closed)statusText.Text=$"重新辨識表格：{p.Completed}/{p.Total}";});
    async void RestoreExtractionClick(object sender,RoutedEventArgs event_)=>await RunAsync(RestoreExtractionAsync,false);
    async Task RestoreExtractionAsync(CancellationToken token)
    {
        // This snapshot only feeds the list. The restore request reads draft again at click time.
        var state=draft.Value;
        var panel=new Microsoft.UI.Xaml.Window{Title="舊的表格結果 · JalriZa"};historyWindow=panel;
        var done=new TaskCompletionSource();var ended=false;var working=false;
        var lifetime=CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {var rows=new ListView{SelectionMode=ListViewSelectionMode.Single};
        // Entries are listed in reverse stored order, and a null history gives an empty list. Each
        // Tag is the extraction id sent to the restore request.
        foreach(var entry in Enumerable.Reverse(state.ExtractionHistory??[]))rows.Items.Add(new ListViewItem{Content=Copy($"{entry.RecordedAt} · {entry.CellCounts.Length} 份表格 · 已選 {entry.Included.Length} 份",12),Tag=entry.Id});
        var message=Copy("回復會取回當時的內容、勾選、排序與閱讀位置；維持目前輸出模式，並保留現在的結果供再次回復。",12);
        Button restore=new(){Content="回復選取結果",IsEnabled=false},cancel=new(){Content="關閉"};
        Grid content=new(){Padding=new(20),RowSpacing=12,RequestedTheme=ElementTheme.Dark};
        content.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        content.RowDefinitions.Add(new RowDefinition{Height=new(1,GridUnitType.Star)});
        content.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        content.Children.Add(message);Grid.SetRow(rows,1);content.Children.Add(rows);
        StackPanel host=new(){Orientation=Orientation.Horizontal,Spacing=8};host.Children.Add(restore);host.Children.Add(cancel);
        Grid.SetRow(host,2);content.Children.Add(host);
        rows.SelectionChanged+=(_,_)=>restore.IsEnabled=rows.SelectedItem is ListViewItem {Tag:string};
        restore.Click+=async(_,_)=>{
            if(rows.SelectedItem is not ListViewItem {Tag:string id}||working)return;
            working=true;rows.IsEnabled=restore.IsEnabled=cancel.IsEnabled=false;
            ((ListViewItem)rows.SelectedItem).Content=Copy("正在取回選取的表格結果…",12);
            try
            {WorkerClient local=AppWorker.Client;
                TableSession result=await local.Request<TableSession>(new("table-session-restore","")
                    {TableSessionId=draft.Value.Id,TableRevision=draft.Value.Revision,TableExtractionId=id},lifetime.Token);
                if(lifetime.Token.IsCancellationRequested)throw new TaskCanceledException();
                draft.Dispose();draft=new(result);panel.Close();
            }catch(Exception error){((ListViewItem)rows.SelectedItem).Content=Copy(error.Message,12);
                rows.IsEnabled=restore.IsEnabled=cancel.IsEnabled=true;working=false;}
        };
        panel.Content=content;
        WindowLayout.Size(panel,window,760,520);
        cancel.Click+=(_,_)=>panel.Close();
        panel.Closed+=(_,_)=>{if(!ended){ended=true;done.TrySetResult();}};panel.Activate();
        await done.Task;historyWindow=null;}finally{lifetime?.Dispose();}
    }
    async void TableHistoryClick(object sender,RoutedEventArgs event_)=>await RunAsync(TableSessionHistoryAsync,false);
    async void DiscoverTablesClick(object sender,RoutedEventArgs event_)=>await RunAsync(token=>OpenSessionAsync(sources,token,null),false);
    async Task RefreshOutputAsync(CancellationToken token)
    {
        // Both this method and OutputModeChanged increment outputGeneration. If it changes during
        // the await, this run discards its result.
        int generationAtStart=++outputGeneration;
        // Drops the old preview, cancels pending preview work and bumps the per-table generation,
        // so a render already in flight is not shown.
        reviewedPreview=null;previewWork?.Cancel();generation++;layout=null;
        pane.Set(null,null);ShowCellDetails();
        saved=null;reveal.Visibility=Visibility.Collapsed;
        note.Text=mode.SelectedIndex==0?"目前顯示原文，另存不會去識別化。":"輸出預覽只包含已設定的遮蔽，未自動確認人工檢查。還原檔留在本機。";
        // Index 0 shows the original text, which needs no worker preview.
        if(mode.SelectedIndex!=0)
        {
            TableSession state=draft.Value;
            statusText.Text="正在套用已保存的遮蔽…";
            // The request name ends with MaskMode(), and it has a ten-minute timeout because
            // masking every table can be slow.
            ReviewedTablePreview preview=await tableWorker.Request<ReviewedTablePreview>(new("table-session-preview-"+MaskMode(),"")
                {TableSessionId=state.Id,TableRevision=state.Revision},token,null,TimeSpan.FromMinutes(10));
            token.ThrowIfCancellationRequested();
            // Returns quietly if the review closed, a newer refresh began, or the draft's id or
            // revision changed while waiting.
            if(closed||generationAtStart!=outputGeneration||draft?.Value.Id!=state.Id||draft.Value.Revision!=state.Revision)return;
            // The preview is matched to entries by position, so a count mismatch is treated as an
            // error.
            if(preview.Tables.Length!=entries.Count)throw new InvalidDataException("表格預覽數量不符，請重新開啟。");
            reviewedPreview=preview;
            // Records which tables were included when this preview was built.
            reviewedSelection=state.Included.ToHashSet();
            statusText.Text="已載入遮蔽預覽。若修改人工決定，請更新預覽。";
        }
        // Re-renders the selected table, if any, against the new preview state.
        if(selected is int index)await PreviewTable(index);
    }
    async void OutputModeChanged(object sender,SelectionChangedEventArgs event_)
    {
        // Ignores mode changes made while applying, running or closing.
        if(applying||running||closing||closed||applicationClosing)return;
        // Incrementing outputGeneration here makes any refresh still in flight discard its result.
        outputGeneration++;
        reviewedPreview=null;previewWork?.Cancel();generation++;layout=null;
        pane.Set(null,null);ShowCellDetails();
        // Resets the output file name from the source stem.
        fileName.Text="萃取表格_"+SourceStem()+".xlsx";
        UpdateControls();
        await RunAsync(RefreshOutputAsync,false);
    }
    async void RefreshPreviewClick(object sender,RoutedEventArgs event_)=>await RunAsync(RefreshOutputAsync,false);
    }
}
