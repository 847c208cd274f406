using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using JalriZa.Core;

namespace JalriZa.App;

// Helpers of the PDF form, radio-group, signature and markup dialogs.
public sealed partial class MainWindow
{
    int pdfDesignRender;
    ComboBox color = null!;
    double[][] colors = [];
    double[] customColor = [];

    static async Task<BitmapImage> PngImage(byte[] png)
    {
        var image = new BitmapImage();
        using var memory = new MemoryStream(png);
        await image.SetSourceAsync(memory.AsRandomAccessStream());
        return image;
    }

    // PDF field and option names: a letter or digit first, then letters, digits, '_' or '-'.
    static bool Identifier(string name) => name.Length is > 0 and <= 96 && Regex.IsMatch(name, "^[A-Za-z0-9][A-Za-z0-9_-]*$");

    // A new option name taken elsewhere in the document gets the first free _2, _3… suffix.
    static string Reserve(string field, string option, string[] used)
    {
        var name = option;
        for (var n = 2; used.Contains(name) || used.Contains(field + "." + name); n++) name = option + "_" + n;
        return name;
    }

    // The worker reads and writes design boxes as the same top-left page fractions the page view
    // draws, so a box is stored and drawn as it is.
    static Box Stored(Box box) => box;
    static Box Draw(Box stored) => stored;

    static string OriginalName(string source, string? folder, string suffix) =>
        Path.Combine(folder ?? Path.GetDirectoryName(source)!, Path.GetFileNameWithoutExtension(source) + suffix);

    // The radio-group designer: the rename box edits the selected option, and the group can be
    // saved once it has a name and at least one option.
    void ReadPdfDesignChanges()
    {
        var index = pdfDesignOptionList.SelectedIndex;
        var rename = pdfDesignRename.Text.Trim();
        if (index >= 0 && index < pdfDesignOptions.Count && rename.Length > 0 && rename != pdfDesignOptions[index].Label && pdfDesignOptions.All(o => o.Label != rename))
        {
            pdfDesignOptions[index] = pdfDesignOptions[index] with { Label = rename };
            pdfDesignOptionList.Items[index] = RadioPageLabel(pdfDesignOptions[index]);
            pdfDesignCurrent.Items[index + 1] = pdfDesignPreset.Items[index + 1] = rename;
        }
        pdfDesignDialog.IsPrimaryButtonEnabled = pdfDesignOptions.Count > 0 && Identifier(name.Text.Trim());
    }

    PdfNewRadioGroup CompletePdfDesignChanges()
    {
        var group = name.Text.Trim();
        if (!Identifier(group)) throw new InvalidOperationException("群組名稱需為 1 至 96 個英數、底線或連字號，且開頭為英數。");
        if (pdfDesignOptions.Count == 0) throw new InvalidOperationException("至少需要一個單選項目。");
        // Index 0 of both selectors means no option.
        return new(group, [.. pdfDesignOptions], pdfDesignCurrent.SelectedIndex > 0 ? pdfDesignCurrent.SelectedIndex - 1 : null,
            pdfDesignPreset.SelectedIndex > 0 ? pdfDesignPreset.SelectedIndex - 1 : null);
    }

    async Task ShowPdfDesignPageAsync(int index)
    {
        var ticket = ++pdfDesignRender;
        pdfDesignPage = pdfDesignView.Page = index;
        pdfDesignView.Show(null, null);
        pdfDesignNote.Text = "";
        try
        {
            var page = await worker.Request<Raster>(new("render", pdfDesignSource!, index, MaxEdge: 1200), pdfDesignLifetime.Token);
            // A newer page request makes this render stale.
            if (ticket != pdfDesignRender) return;
            pdfDesignView.Show(page, Bitmap(page));
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { if (ticket == pdfDesignRender) pdfDesignNote.Text = ProcessingErrors.Describe(exception); }
    }

    // The signature dialog renders its art through the worker; a newer request cancels the older.
    async Task RefreshPdfSignatureArtAsync()
    {
        ResetPdfSignatureArt();
        var mode = pdfSignatureModes.SelectedIndex;
        if (mode == 0 && string.IsNullOrWhiteSpace(pdfSignatureName.Text) || mode == 1 && pdfSignatureStrokes.Count == 0 || mode == 2 && imagePath is null) return;
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(pdfSignatureLifetime.Token);
        pdfSignatureArtToken = cancel;
        try
        {
            var spec = mode switch
            {
                0 => new SignatureInput("typed", pdfSignatureName.Text, null),
                1 => new SignatureInput("ink", null, pdfSignatureStrokes.Select(s => s.ToArray()).ToArray()),
                _ => new SignatureInput("image", null, null),
            };
            if (mode == 0) await Task.Delay(250, cancel.Token);
            var bytes = await worker.Request<byte[]>(new("signature-art", mode == 2 ? imagePath! : pdfSignatureSource!, MaxEdge: 1600, Artwork: spec), cancel.Token);
            var image = await PngImage(bytes);
            cancel.Token.ThrowIfCancellationRequested();
            pdfSignaturePng = bytes; pdfSignaturePicture = image; pdfSignatureNote.Text = "";
            UpdatePdfSignatureState();
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
        catch (Exception error) { if (!cancel.IsCancellationRequested) pdfSignatureNote.Text = ProcessingErrors.Describe(error); }
        finally { if (ReferenceEquals(pdfSignatureArtToken, cancel)) pdfSignatureArtToken = null; }
    }

    // The signature-art dialog: the current art, shown beside its controls.
    void Preview()
    {
        pdfSignatureExample.Source = picture;
        pdfSignatureSample.Visibility = picture is null ? Visibility.Collapsed : Visibility.Visible;
        pdfSignatureSaveArt.IsEnabled = png is not null;
    }

    void ClearSignatureArt()
    {
        pendingArt?.Cancel();
        png = null; picture = null;
        Preview();
    }

    // A written protected copy is reported and shown in its folder.
    void MessageLog(string output)
    {
        status.Text = "已另存受保護副本：" + output;
        Reveal(output);
    }

    // The markup window: its controls are locked while a save runs.
    void Busy()
    {
        foreach (var control in new Control[] { list, kind, stamp, opacity, contents, author, stampText, color }) if (control is not null) control.IsEnabled = !saving;
        status.Text = saving ? "正在保存批註草稿…" : status.Text;
    }

    // After the draft and preview are replaced the page is redrawn; current says the draft on
    // screen is the saved one.
    void Okay(bool current)
    {
        if (current) status.Text = "批註草稿已保存；原件不變。";
        Busy();
    }

    double[] SelectedColor() => color.SelectedIndex >= 0 && color.SelectedIndex < colors.Length ? colors[color.SelectedIndex] : customColor;

    // Undo, redo and edits of the markup draft go through Record, which checks the source first.
    async Task Apply(string action, PdfMarkupItem[]? upserts, string[]? removing)
    {
        if (saving) return;
        saving = true; Busy();
        try
        {
            draft = await Record(draft.Revision, action, upserts ?? [], removing ?? []);
            if (!closed) { reader.Invalidate(); Okay(true); }
        }
        catch (Exception exception) { if (!closed) status.Text = ProcessingErrors.Describe(exception); }
        finally { saving = false; if (!closed) Busy(); }
    }
}
