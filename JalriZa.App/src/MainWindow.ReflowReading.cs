/*
 * Opens a modal reading view that shows a document's text as reflowed paragraphs grouped into
 * parts, with a font-size slider, part navigation and a read-aloud panel. A ReadingOrderDialog,
 * hooked to the dialog's Opened and Closed events, supplies the snapshot and the part list, and
 * RenderAtAsync shows the selected part's paragraphs. Local flags (initialRender, closed,
 * speechSelection) and one cancellation source are shared by the handlers to keep rendering and
 * speech tied to the dialog's lifetime. When the dialog closes through its primary button, the
 * selected paragraph or part decides where the main window goes next.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using JalriZa.App;
using JalriZa.Core;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using System.Runtime.InteropServices;
using WinRT.Interop;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    async Task ReflowFile()
    {
        // Nothing is shown while another operation is running or when no document is loaded.
        if (busy || job is null) return;
        // initial is the position captured before opening; it is later matched against each
        // paragraph's source position to pick the starting selection, and closed turns true once
        // the dialog closes so later renders stop.
        var source = job.Source; var initial = current; using var cancel = new CancellationTokenSource(); var closed = false;
        ReflowSnapshot? snapshot = null;
        // initialRender keeps the slider and part-list handlers from rendering until Opened fires;
        // speechSelection records whether the selected paragraph contains the sentence being read.
        var initialRender = true; var speechSelection = false;
        var voice = new SystemReadingSpeech(DispatcherQueue);
        // The controller is disposed only when the method returns, which is after the dialog has
        // closed and any navigation has run.
        using var speech = new ReadingSpeechController(voice);
        var note = Copy("顯示原文，可能含個資。只調整閱讀版面，不改變遮蔽、文件或匯出座標。", 12);
        var message = Copy("讀取本機文字…", 12);
        var sections = new ComboBox { PlaceholderText = "閱讀位置", HorizontalAlignment = HorizontalAlignment.Stretch };
        // The reading dialog's own state reads the snapshot from the worker and fills the sections.
        var reading = new ReadingOrderDialog { mainWindow = this, source = source, initial = initial, cancel = cancel, message = message, sections = sections, speech = voice };
        // The range is 16 to 36 in steps of 2, and the label below starts at the matching 20.
        var size = new Slider { Minimum = 16, Maximum = 36, StepFrequency = 2, Value = 20, Width = 220 };
        var sizeLabel = Copy("字級 20", 12);
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        controls.Children.Add(sizeLabel);
        controls.Children.Add(size);
        var body = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single, FontSize = 20,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Height = Math.Max(160, Math.Min(440, root.ActualHeight - 350))
        };
        // The template binds Text and Location, so every item placed in the list must expose both
        // properties.
        body.ItemTemplate = (Microsoft.UI.Xaml.DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
            """
            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                <StackPanel Spacing="8" Margin="8,12">
                    <TextBlock Text="{Binding Text}" TextWrapping="Wrap" IsTextSelectionEnabled="True"/>
                    <TextBlock Text="{Binding Location}" FontSize="12" Opacity="0.65" TextWrapping="Wrap"/>
                </StackPanel>
            </DataTemplate>
            """);
        var previous = Button("上一份", async () => await Adjacent(-1));
        var next = Button("下一份", async () => await Adjacent(1));
        // Both buttons stay disabled until a render knows where the part sits in the list.
        previous.IsEnabled = next.IsEnabled = false;
        var pages = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        pages.Children.Add(previous);
        pages.Children.Add(next);
        // SkipWhile drops paragraphs before the selected one only when speechSelection is true;
        // otherwise it skips nothing and reading starts at the part's first paragraph, each
        // paragraph paired with its source position.
        var startSpeech = Button("開始朗讀", async () => await SpeechCommand(async () => await speech.Start(body.Items.OfType<ReflowBlock>().SkipWhile(block => speechSelection && block != body.SelectedItem).Select(block => new ReadingSpeechText(block.Source.Position, block.Text)), _ => Task.CompletedTask)));
        var pauseSpeech = Button("暫停", async () => await speech.PauseOrResume());
        var stopSpeech = Button("停止", async () => speech.Stop());
        var playback = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        foreach (var button in new Button[] { startSpeech, pauseSpeech, stopSpeech }) playback.Children.Add(button);
        // The saved voice is matched by Id, ignoring case; when none matches, nothing is
        // preselected.
        var voiceChoice = new ComboBox { Header = "語音", ItemsSource = speech.Voices, DisplayMemberPath = nameof(ReadingVoice.Name), SelectedItem = speech.Voices.FirstOrDefault(item => string.Equals(item.Id, preferences.ReadingVoiceId, StringComparison.OrdinalIgnoreCase)) };
        var speed = new ComboBox { Header = "語速", ItemsSource = new[] { "慢", "正常", "快", "更快" }, SelectedIndex = 1 };
        // The previous or next part starts at its first paragraph.
        Task Adjacent(int delta)
        {
            // The index is clamped to the list: with 3 parts and the last selected, +1 gives 3,
            // which clamps to 2, equals the current index, and nothing happens.
            var index = Math.Clamp(sections.SelectedIndex + delta, 0, Math.Max(0, sections.Items.Count - 1));
            if (index == sections.SelectedIndex || sections.Items.Count == 0) return Task.CompletedTask;
            // The selection change triggers a synchronous re-render, after which the next line
            // selects the part's first paragraph in place of the starting one.
            sections.SelectedIndex = index;
            if (sections.SelectedItem is ReflowSection section && section.Blocks.FirstOrDefault() is { } block) { body.SelectedItem = block; body.ScrollIntoView(block); }
            return Task.CompletedTask;
        }
        // A speech command that fails leaves its reason in the status line.
        async Task SpeechCommand(Func<Task> command)
        {
            try { await command(); }
            catch (Exception error) { message.Text = UiOperation.ErrorMessage(error); }
        }
        // The chosen voice and speed take effect on the next sentence read.
        void SaveReadingPreferences()
        {
            if (voiceChoice.SelectedItem is ReadingVoice voice) speech.VoiceId = voice.Id;
            // Indices 0, 2 and 3 map to 0.75, 1.25 and 1.5; any other index, including -1, gives
            // 1.0.
            speech.Rate = speed.SelectedIndex switch { 0 => 0.75, 2 => 1.25, 3 => 1.5, _ => 1.0 };
        }
        voiceChoice.SelectionChanged += (_, _) => { if (voiceChoice.SelectedItem is ReadingVoice selected) { preferences.ReadingVoiceId = selected.Id; SaveReadingPreferences(); } };
        // This mapping mirrors the rate mapping in SaveReadingPreferences, index for index.
        speed.SelectionChanged += (_, _) => { preferences.ReadingSpeed = speed.SelectedIndex switch { 0 => ReadingSpeed.Slow, 2 => ReadingSpeed.Fast, 3 => ReadingSpeed.Faster, _ => ReadingSpeed.Normal }; SaveReadingPreferences(); };
        var speechMessage = Copy("", 12);
        var speechControls = new StackPanel { Spacing = 8 };
        foreach (var item in new UIElement[] { playback, voiceChoice, speed, speechMessage, Copy("從選取段落讀至本份內容結束；播放的是原文，可能包含個資。", 12) })
            speechControls.Children.Add(item);
        var listen = new Expander { Header = "朗讀原文", Content = speechControls, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Recomputes speechSelection, labels the start button as resume while paused, enables each
        // button by playback state, and shows the current sentence, collapsing the line when it is
        // empty.
        void SpeechChanged() { var position = speech.Current; speechSelection = position is not null && body.SelectedItem is ReflowBlock selected && !string.IsNullOrWhiteSpace(selected.Text) && selected.Text.Contains(position.Text, StringComparison.Ordinal); startSpeech.Content = Copy(speech.IsPaused ? "繼續朗讀" : "開始朗讀", 14); startSpeech.IsEnabled = speech.IsIdle || speech.IsPaused; pauseSpeech.IsEnabled = speech.CanPause; stopSpeech.IsEnabled = speech.IsPlaying || speech.IsPaused; speechMessage.Text = position?.Text ?? ""; speechMessage.Visibility = speechMessage.Text.Length == 0 ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible; }
        speech.Changed += SpeechChanged;
        var stack = new StackPanel { Spacing = 12 };
        foreach (var item in new UIElement[] { note, controls, message, sections, pages, listen, body }) stack.Children.Add(item);
        // The primary button stays disabled until a render finds a paragraph or a part target to
        // return to.
        var dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "文字重排閱讀", CloseButtonText = "關閉", PrimaryButtonText = "返回原文位置", IsPrimaryButtonEnabled = false, Content = new ScrollViewer { Content = stack, MaxHeight = Math.Max(160, root.ActualHeight - 180) } };
        async Task RenderAtAsync(int width)
        {
            // The width only has to be positive; it is not otherwise used.
            if (cancel.IsCancellationRequested || closed || width <= 0) return;
            var item = reading.snapshot;
            if (item is null || sections.SelectedIndex < 0) return;
            body.Height = Math.Max(160, Math.Min(440, root.ActualHeight - 350));
            // Kept in the outer variable so the part's target can be read after the dialog closes.
            snapshot = item;
            // This relies on the part list holding one entry per snapshot part, in the same order.
            var section = item.Sections[sections.SelectedIndex];
            var blocks = section.Blocks;
            body.FontSize = size.Value;
            body.ItemsSource = blocks;
            previous.IsEnabled = sections.SelectedIndex > 0;
            next.IsEnabled = sections.SelectedIndex + 1 < item.Sections.Length;
            // An empty section can still be returned to its original page when it has a target.
            dialog.IsPrimaryButtonEnabled = blocks.Length > 0 || section.Target is not null;
            // The block read from the starting position is selected; otherwise the first block.
            int index = Array.FindIndex(blocks, block => block.Source.Position == initial);
            if (index >= 0) body.SelectedIndex = index;
            else if (blocks.Length > 0) body.SelectedIndex = 0;
        }
        // The label always updates, but a re-render, which reapplies the font size and resets the
        // selection, only happens once the dialog has opened.
        size.ValueChanged += async (_, _) => { sizeLabel.Text = "字級 " + (int)size.Value; if (!initialRender) await RenderAtAsync((int)body.ActualWidth); };
        dialog.Opened += reading.DialogOpened;
        dialog.Opened += async (_, _) =>
        {
            initialRender = false; await RenderAtAsync((int)body.ActualWidth);
            body.Height = Math.Max(160, Math.Min(440, root.ActualHeight - 350));
        };
        dialog.Closed += reading.DialogClosed;
        dialog.Closed += (_, _) =>
        {
            // Cancelling first makes pending renders return early; detaching the handler and the
            // item sources releases the list and part data.
            closed = true; cancel.Cancel(); startSpeech.Content = Copy("開始朗讀", 14); speech.Changed -= SpeechChanged;
            body.ItemsSource = null; sections.ItemsSource = null; cancel.Dispose();
        };
        body.SelectionChanged += (_, _) =>
        { speechSelection = body.SelectedItem is ReflowBlock selected && speech.Current is not null && selected.Text.Contains(speech.Current.Text, StringComparison.Ordinal); message.Text = body.SelectedItem is ReflowBlock item ? item.Location : message.Text; };
        sections.SelectionChanged += async (_, _) => { if (!initialRender && reading.snapshot is not null && sections.SelectedIndex >= 0 && !cancel.Token.IsCancellationRequested) await RenderAtAsync((int)body.ActualWidth); };
        // Sets the button states once before the dialog appears.
        SpeechChanged();
        // Any result other than the primary button, including Close, ends the method without
        // navigating.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        if (body.SelectedItem is ReflowBlock chosen)
        {
            var destination = chosen.Target;
            // A target with a negative SourcePage is handed to page arrangement; a null target
            // fails this test and the paragraph's source is opened at its position instead.
            if (destination?.SourcePage < 0) await ArrangePages(destination);
            else await Open(chosen.Source.Source, chosen.Source, null, true, null);
        }
        else if (snapshot is not null && sections.SelectedIndex >= 0 && snapshot.Sections[sections.SelectedIndex].Target is WorkspacePageTarget section) await ArrangePages(section);
    }
}
