/*
 * Runs three dialog-driven features of the main window: browsing job history, showing model
 * download progress, and a reflowed reading view with text-to-speech. Job history filters stored
 * jobs by source file name and lists each with a status that loads in the background. Its Open and
 * Locate buttons only record which path to open and whether to locate it. Model preparation passes
 * a throttled progress callback that updates the status text and progress bar through the
 * dispatcher. The reflow view shows one snapshot section at a time, drives a
 * ReadingSpeechController, and sends a "reflow-location-check" worker request for the chosen
 * block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Filtered jobs in display order; a list index is used directly as an index here, so this
    /// array must be rebuilt together with the list's ItemsSource.
    /// </summary>
    Job[] jobHistoryVisible = [];
    List<Job> jobHistoryRecords = new();
    TextBox jobHistoryQuery = null!;
    ListView jobHistoryList = null!;
    /// <summary>
    /// Keyed by job fingerprint; a job with no entry is passed to State as null.
    /// </summary>
    Dictionary<string, AgentHandoffStatusItem> jobHistoryStates = new();
    Job? jobHistorySelected;
    TextBox jobHistoryEvents = null!;
    string? jobHistoryOpenPath;
    bool jobHistoryLocate;
    CancellationTokenSource jobHistoryStatusCancellation = null!;
    bool jobHistoryStatusClosed;

    void refreshJobHistory()
    {
        // Matches a case-insensitive substring of the file name only, so an empty query keeps
        // every job because Contains("") is true.
        jobHistoryVisible = jobHistoryRecords.Where(j => Path.GetFileName(j.Source).Contains(jobHistoryQuery.Text, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Each row reads "file name · state · local short date-time", for example "a.pdf · state ·
        // 2/3/2024 4:05 PM".
        jobHistoryList.ItemsSource = jobHistoryVisible.Select(j => $"{Path.GetFileName(j.Source)} · {State(j, jobHistoryStates.GetValueOrDefault(j.Fingerprint))} · {j.UpdatedAt.LocalDateTime:g}").ToArray();
    }
    void jobHistoryQueryChanged(object sender, TextChangedEventArgs e) => refreshJobHistory();
    void jobHistorySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A list index maps straight into jobHistoryVisible because refreshJobHistory builds both
        // from the same sequence.
        jobHistorySelected = jobHistoryList.SelectedIndex >= 0 ? jobHistoryVisible[jobHistoryList.SelectedIndex] : null;
        // The stored events are reversed, so the last recorded event appears at the top.
        jobHistoryEvents.Text = jobHistorySelected is null ? "" : string.Join('\n', jobHistorySelected.Events.AsEnumerable().Reverse().Select(entry => $"{entry.At.LocalDateTime:g} {entry.Detail}"));
    }
    Task revealJobOutput()
    {
        Reveal(jobHistorySelected?.LastOutput);
        return Task.CompletedTask;
    }
    void jobHistoryOpenClick(ContentDialog sender, ContentDialogButtonClickEventArgs e)
    {
        // Cancelling the button click keeps the dialog open when no job is selected.
        if (jobHistorySelected is null) { e.Cancel = true; return; }
        jobHistoryOpenPath = jobHistorySelected.Source;
        // A source file that no longer exists turns the open request into a locate request.
        jobHistoryLocate = !File.Exists(jobHistoryOpenPath);
    }
    void jobHistoryLocateClick(ContentDialog sender, ContentDialogButtonClickEventArgs e)
    {
        if (jobHistorySelected is null) { e.Cancel = true; return; }
        jobHistoryLocate = true;
    }
    async Task loadJobHistoryStatuses()
    {
        try
        {
            var items = await ReadHandoffStatuses(jobHistoryRecords, jobHistoryStatusCancellation.Token);
            // The dialog may have closed during the await, so the result is dropped rather than
            // applied to a closed view.
            if (jobHistoryStatusClosed) return;
            jobHistoryStates = items.ToDictionary(item => item.Fingerprint);
        }
        catch (OperationCanceledException) { return; }
        catch
        {
            if (jobHistoryStatusClosed) return;
            // On any other failure, every job gets a placeholder status with a null value and
            // false, so the list still renders.
            jobHistoryStates = jobHistoryRecords.ToDictionary(j => j.Fingerprint, j => new AgentHandoffStatusItem(j.Fingerprint, null, false));
        }
        // Replacing ItemsSource clears the selection, so the old index is saved and restored
        // afterwards.
        int index = jobHistoryList.SelectedIndex;
        refreshJobHistory();
        jobHistoryList.SelectedIndex = index;
    }
    void jobHistoryClosed(ContentDialog sender, ContentDialogClosedEventArgs e)
    {
        // The flag is set before cancelling so that code resuming after an await sees the dialog
        // as closed.
        jobHistoryStatusClosed = true;
        jobHistoryStatusCancellation.Cancel();
    }

    Stopwatch modelPreparationTimer = null!;
    CancellationToken modelPreparationToken;

    /// <summary>
    /// Elapsed time shows as minutes:seconds, for example 01:07.
    /// </summary>
    void modelPreparationTick(object sender, object e) => elapsed.Text = $"本次 {modelPreparationTimer.Elapsed:mm\\:ss}";
    Task<Settings> prepareModels()
    {
        // The progress callback may run on other threads, so this timestamp is read and written
        // through Interlocked.
        long lastUpdate = 0;
        return new Models(store).Prepare((name, done, total) =>
        {
            long now = Environment.TickCount64;
            // Reports with done == 0 always pass. Later ones are dropped if less than 150 ms have
            // passed, so updates at 1000 and 1100 ms give one UI update, and the next comes at
            // 1150 ms or later.
            if (done > 0 && now - Interlocked.Read(ref lastUpdate) < 150) return;
            Interlocked.Exchange(ref lastUpdate, now);
            DispatcherQueue.TryEnqueue(() =>
            {
                // An update queued earlier may run after preparation ended or was cancelled; it is
                // skipped then.
                if (!preparingModels || modelPreparationToken.IsCancellationRequested) return;
                // Bytes are divided by 1048576 with integer division, so 5,500,000 of 10,485,760
                // shows "5 / 10 MB".
                status.Text = total > 0 ? $"下載本機辨識資源 · {done / 1048576} / {total.Value / 1048576} MB（文件不會上傳）" : "驗證本機辨識資源…";
                // A null or zero total means the size is unknown, so the bar goes indeterminate
                // and its value is left as it was.
                progress.IsIndeterminate = !(total > 0);
                if (total > 0) progress.Value = 100d * done / total.Value;
            });
        }, modelPreparationToken, job.AnalysisSettings ?? store.LoadSettings(), false);
    }

    ComboBox reflowSections = null!;
    ReflowSnapshot? reflowSnapshot;
    ListView reflowBody = null!;
    ReadingSpeechController reflowSpeech = null!;
    string reflowSource = "";
    ComboBox voiceChoice = null!;
    ComboBox speed = null!;
    bool reflowSpeechClosed;
    Button startReflowButton = null!;
    Button pauseReflowButton = null!;
    Button stopReflowButton = null!;
    TextBlock reflowSpeechMessage = null!;
    bool reflowSpeechSelection;
    Button previousReflowButton = null!;
    Button nextReflowButton = null!;
    bool initialReflowRender;
    int initialReflowPosition;
    ContentDialog reflowDialog = null!;
    TextBlock reflowMessage = null!;
    TextBlock reflowSizeLabel = null!;
    Slider reflowSize = null!;
    CancellationTokenSource reflowCancel = null!;

    /// <summary>
    /// No bounds check here: updateReflowSection enables the previous and next buttons only when a
    /// neighbouring section exists.
    /// </summary>
    Task previousReflowSection()
    {
        reflowSections.SelectedIndex = reflowSections.SelectedIndex - 1;
        return Task.CompletedTask;
    }
    Task nextReflowSection()
    {
        reflowSections.SelectedIndex = reflowSections.SelectedIndex + 1;
        return Task.CompletedTask;
    }
    async Task speakSelectedReflow()
    {
        if(reflowSnapshot is null||reflowSections.SelectedIndex<0||reflowBody.SelectedItem is not ReflowBlock block)return;
        var blocks=reflowSnapshot.Sections[reflowSections.SelectedIndex].Blocks;
        // Blocks are matched by source position, and speech starts at the selected block and runs
        // to the end of the section.
        int index=Array.FindIndex(blocks,b=>b.Source.Position==block.Source.Position);
        await reflowSpeech.Start(blocks.Skip(index).Select(b=>new ReadingSpeechText(b.Source.Position,b.Text)),async token=>
        {
            // Sends the same location-check request as the primary button for the block where
            // speech started, cancelled through the controller's token.
            await worker.Request<bool>(new WorkerRequest("reflow-location-check",reflowSource,0,null,null,null,1600,null,null,null,null,null,null,null,null,null,false,null,null,null,null,null,null,null,null,null,false,null,null,null,null,block.Source,null,null,null,null,null,null,null,null,null,null,null,null,null,null,false,null,null,null,null,null,null,null,null,null,true,null,null,null,null,null,null,null,null,block.Target,null,null,null,false),token);
        });
    }
    Task pauseReflowSpeech() => reflowSpeech.PauseOrResume();
    Task stopReflowSpeech()
    {
        reflowSpeech.Stop();
        return Task.CompletedTask;
    }
    bool isReflowVoice(ReadingVoice voice) => voice.Id == reflowSpeech.VoiceId;
    void voiceChoiceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (voiceChoice.SelectedItem is ReadingVoice voice) reflowSpeech.VoiceId = voice.Id;
    }
    void speedChanged(object sender, SelectionChangedEventArgs e)
    {
        // Combo indexes 0 to 3 map to rates 0.75, 1, 1.25 and 1.5.
        if (speed.SelectedIndex >= 0) reflowSpeech.Rate = new[] { 0.75, 1d, 1.25, 1.5 }[speed.SelectedIndex];
    }
    void updateReflowSpeechState()
    {
        if(reflowSpeechClosed)return;
        // Start is enabled only when speech is idle, at least one system voice exists, and a block
        // is selected.
        startReflowButton.IsEnabled=!reflowSpeech!.Active&&reflowSpeech.Voices.Length>0&&reflowBody.SelectedItem is ReflowBlock;
        bool pausePlay=reflowSpeech.Phase is ReadingSpeechController.ReadingPhase.Speaking or ReadingSpeechController.ReadingPhase.Paused;
        pauseReflowButton.IsEnabled=pausePlay;
        pauseReflowButton.Content=reflowSpeech.Phase==ReadingSpeechController.ReadingPhase.Paused?"繼續":"暫停";
        stopReflowButton.IsEnabled=reflowSpeech.Active;
        // Voice and rate are locked while speech is active.
        voiceChoice.IsEnabled=speed.IsEnabled=!reflowSpeech.Active;
        reflowSpeechMessage.Text=reflowSpeech.Voices.Length==0?"沒有可用系統語音，請先在 Windows 設定安裝語音。":reflowSpeech.Message;
        var position=reflowSpeech.Position;if(position is null)return;
        var current=(reflowBody.ItemsSource as ReflowBlock[])?.FirstOrDefault(block=>block.Source.Position==position.Value);
        // Follows the spoken position. The flag stops reflowBodySelectionChanged from treating
        // this as a user choice and stopping speech.
        if(current is not null){reflowSpeechSelection=true;reflowBody.SelectedItem=current;reflowBody.ScrollIntoView(current);reflowSpeechSelection=false;}
    }
    void updateReflowSection()
    {
        var index=reflowSections.SelectedIndex;
        if(reflowSnapshot is null||index<0||index>=reflowSnapshot.Sections.Length)return;
        previousReflowButton.IsEnabled=index>0;
        nextReflowButton.IsEnabled=index+1<reflowSnapshot.Sections.Length;
        reflowBody.ItemsSource=reflowSnapshot.Sections[index].Blocks;
        // On the first render the block at initialReflowPosition is selected, falling back to 0
        // when FindIndex returns -1. Later section changes select the first block, and empty
        // sections select nothing.
        reflowBody.SelectedIndex=reflowSnapshot.Sections[index].Blocks.Length==0?-1:initialReflowRender?Math.Max(0,Array.FindIndex(reflowSnapshot.Sections[index].Blocks,b=>b.Source.Position==initialReflowPosition)):0;
        initialReflowRender=false;
        if(reflowBody.SelectedItem is not null)reflowBody.ScrollIntoView(reflowBody.SelectedItem);
        // The primary button also works with no block selected if the section has a target page to
        // jump to.
        reflowDialog.IsPrimaryButtonEnabled=reflowBody.SelectedItem is ReflowBlock||reflowSnapshot.Sections[index].Target is not null;
        // Empty sections get a page-specific message; other sections get counts of pages with no
        // text and pages whose recognition is incomplete.
        reflowMessage.Text=reflowSnapshot.Sections[index].Blocks.Length==0
            ?reflowSnapshot.Sections[index].Title.Contains("空白頁")?"這是新增的空白頁。":"本頁目前沒有可讀文字，請回原頁確認。"
            :$"{reflowSnapshot.Missing.Length} 頁沒有可讀文字；{reflowSnapshot.Incomplete.Length} 頁辨識未完成。圖片與版面請回原頁確認。";
    }
    void reflowBodySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        reflowDialog.IsPrimaryButtonEnabled=reflowBody.SelectedItem is ReflowBlock||reflowSnapshot is not null&&reflowSections.SelectedIndex>=0&&reflowSnapshot.Sections[reflowSections.SelectedIndex].Target is not null;
        // A selection made by the user stops speech, but one made by speech tracking does not.
        if(!reflowSpeechSelection){reflowSpeech.Stop();updateReflowSpeechState();}
    }
    void reflowSectionsSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Speech is stopped before the section's blocks are swapped out from under it.
        reflowSpeech.Stop();
        updateReflowSection();
    }
    void reflowSizeChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        reflowSizeLabel.Text=$"字級 {(int)reflowSize.Value}";
        reflowBody.FontSize=reflowSize.Value;
    }
    async void reflowPrimaryClick(ContentDialog sender, ContentDialogButtonClickEventArgs e)
    {
        reflowSpeech.Stop();
        // The deferral keeps the dialog from closing until the async request finishes, and finally
        // always completes it.
        var deferral=e.GetDeferral();
        try
        {
            var block=reflowBody.SelectedItem as ReflowBlock;
            if(block is null&&reflowSnapshot is not null&&reflowSections.SelectedIndex>=0&&reflowSnapshot.Sections[reflowSections.SelectedIndex].Target is { } target)
            {
                var section=reflowSnapshot.Sections[reflowSections.SelectedIndex];
                block=new ReflowBlock("",section.Title,new CaseSearchHit(target.Fingerprint,reflowSource,"pdf",section.Title,"",target.SourcePage,0,0,null,null,null,null,default),target);
            }
            if(block is null){e.Cancel=true;return;}
            await worker.Request<bool>(new WorkerRequest("reflow-location-check",reflowSource,0,null,null,null,1600,null,null,null,null,null,null,null,null,null,false,null,null,null,null,null,null,null,null,null,false,null,null,null,null,block.Source,null,null,null,null,null,null,null,null,null,null,null,null,null,null,false,null,null,null,null,null,null,null,null,null,true,null,null,null,null,null,null,null,null,block.Target,null,null,null,false),reflowCancel.Token);
        }
        catch(OperationCanceledException){e.Cancel=true;}
        catch(Exception exception){e.Cancel=true;reflowMessage.Text=UiOperation.ErrorMessage(exception);}
        finally{deferral.Complete();}
    }
}
