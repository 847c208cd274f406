/*
 * Lets the user pick a signature image, renders signature art for the typed, drawn or image mode
 * through the worker, and saves the rendered PNG. Signature stores the chosen path and calls
 * ReloadSignatureArtAsync, which clears the old art, stops when the chosen mode has no input, and
 * otherwise requests art under a source linked to the window lifetime and kept in pendingArt.
 * SaveSignatureArt writes the last png bytes to a chosen file by way of a temporary file in the
 * same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow
{
    private async void Signature(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = await Choose(new[] { ".png", ".jpeg", ".jpg" });
            if (path == null) return;
            imagePath = path;
            await ReloadSignatureArtAsync();
        }
        catch (Exception error) { note.Text = ProcessingErrors.Describe(error); }
    }

    private async Task ReloadSignatureArtAsync()
    {
        ClearSignatureArt();
        int mode = modes.SelectedIndex;
        // Mode 0 needs a typed name, 1 at least one stroke, 2 a chosen image; without it the art
        // stays cleared.
        if ((mode == 0 && string.IsNullOrWhiteSpace(name.Text))
            || (mode == 1 && strokes.Count == 0)
            || (mode == 2 && imagePath == null)) return;
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // Kept so other code can reach this request; the finally clears it only if no newer
        // request has replaced it.
        pendingArt = cancel;
        try
        {
            var spec = mode switch
            {
                0 => new SignatureInput("typed", name.Text, null),
                1 => new SignatureInput("ink", null, strokes.Select(s => s.ToArray()).ToArray()),
                _ => new SignatureInput("image", null, null),
            };
            // The 250 ms pause throws if the token is cancelled meanwhile, so a typed request
            // cancelled during it never reaches the worker.
            if (mode == 0) await Task.Delay(250, cancel.Token);
            // Image mode renders from imagePath; the other modes send source as the path.
            var bytes = await worker.Request<byte[]>(new(
                "signature-art", mode == 2 ? imagePath! : source!, MaxEdge: 1600,
                Artwork: spec), cancel.Token);
            using var memory = new MemoryStream(bytes);
            using var stream = memory.AsRandomAccessStream();
            var image = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
            await image.SetSourceAsync(stream);
            // Checked after decoding so a request cancelled mid-decode does not overwrite png,
            // picture or the note.
            cancel.Token.ThrowIfCancellationRequested();
            png = bytes; picture = image; note.Text = ""; Preview();
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
        catch (Exception error) { if (!cancel.IsCancellationRequested) note.Text = ProcessingErrors.Describe(error); }
        finally { if (ReferenceEquals(pendingArt, cancel)) pendingArt = null; }
    }

    private async void SaveSignatureArt(object sender, RoutedEventArgs e)
    {
        // Nothing is saved until a render has produced png bytes.
        if (png is not { } bytes) return;
        try
        {
            var picker = new FileSavePicker { SuggestedFileName = "簽名圖樣" };
            picker.FileTypeChoices.Add("PNG 圖檔", new List<string> { ".png" });
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            var file = await picker.PickSaveFileAsync();
            if (file == null) return;
            // Writing a temp file in the target folder first means the chosen file is only
            // replaced after the whole write succeeded; the finally removes the temp if the write
            // or move failed.
            string temp = Path.Combine(Path.GetDirectoryName(file.Path)!, Guid.NewGuid() + ".tmp");
            try
            {
                await File.WriteAllBytesAsync(temp, bytes);
                File.Move(temp, file.Path, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            note.Text = "簽名圖樣已儲存。";
        }
        catch (Exception error) { note.Text = ProcessingErrors.Describe(error); }
    }
}
