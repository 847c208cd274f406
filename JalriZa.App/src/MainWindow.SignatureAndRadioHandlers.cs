/*
 * Drives two dialogs in this window: one places a signature image on a rendered PDF page, the
 * other builds a new radio-button group by boxing option areas on pages. Page changes ask a
 * background worker for a raster, using a token linked to the dialog's lifetime so that a newer
 * request, or closing the dialog, cancels an older one. Signature art is refreshed after mode
 * changes, name edits and freehand strokes drawn with one captured pointer at a time. Both
 * primary-button handlers hold a deferral while the worker saves, and keep the dialog open with a
 * note when the save throws.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using JalriZa.Core;
using WinRT.Interop;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Application = Microsoft.UI.Xaml.Application;
using File = System.IO.File;
using CryptographicBuffer = Windows.Security.Cryptography.CryptographicBuffer;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Recomputes every derived control from the signature fields, so call it after any of them
    /// change. Confirm needs a rendered page, a picture, a box, and the box's page being the one on
    /// screen. For example, with a box placed on index 2 and the view on index 4, the return button
    /// shows and confirm stays disabled.
    /// </summary>
    void UpdatePdfSignatureState()
    {
        pdfSignatureExample.Source = pdfSignaturePicture;
        pdfSignatureSample.Visibility = pdfSignaturePicture == null ? Visibility.Collapsed : Visibility.Visible;
        pdfSignatureSaveArt.IsEnabled = pdfSignaturePng != null;
        pdfSignatureView.Signature = pdfSignaturePicture != null && pdfSignatureBox != null ? (pdfSignaturePlacedPage, pdfSignatureBox, pdfSignaturePicture) : null;
        pdfSignatureView.Draw();
        pdfSignaturePlacement.Text = pdfSignatureBox == null ? "" : $"簽名位置在第 {pdfSignaturePlacedPage + 1} 頁。";
        pdfSignatureReturn.Visibility = pdfSignatureBox != null && pdfSignaturePage != pdfSignaturePlacedPage ? Visibility.Visible : Visibility.Collapsed;
        pdfSignatureDialog.IsPrimaryButtonEnabled = pdfSignaturePageReady && pdfSignaturePlacedPage == pdfSignaturePage && pdfSignaturePicture != null && pdfSignatureBox != null;
    }

    void ResetPdfSignatureArt()
    {
        // Cancels the pending art work before dropping both the PNG and the picture, then
        // refreshes the UI so the sample hides and saving is disabled.
        pdfSignatureArtToken?.Cancel();
        pdfSignaturePng = null;
        pdfSignaturePicture = null;
        UpdatePdfSignatureState();
    }

    async Task ShowPdfSignaturePageAsync(int index)
    {
        // Cancels any earlier page request. Linking the new token to the dialog lifetime means
        // closing the dialog also stops this render.
        pdfSignaturePageToken?.Cancel();
        var token = CancellationTokenSource.CreateLinkedTokenSource(pdfSignatureLifetime.Token);
        try
        {
            pdfSignaturePageToken = token;
            pdfSignaturePage = pdfSignatureView.Page = index;
            // Marks the page as not ready and clears the view before awaiting, so confirm stays
            // disabled while the new page renders.
            pdfSignaturePageReady = false;
            pdfSignatureView.Show(null, null);
            UpdatePdfSignatureState();
            pdfSignaturePrev.IsEnabled = pdfSignaturePage > 0;
            // pdfSignatureState must already be loaded when the dialog navigates.
            pdfSignatureNext.IsEnabled = pdfSignaturePage + 1 < pdfSignatureState!.Pages;
            pdfSignatureLabel.Text = $"{pdfSignaturePage + 1} / {pdfSignatureState!.Pages}";
            try
            {
                // The finally block below clears pdfSignaturePageToken only if it still holds this
                // token, so a newer request's token is not wiped.
                var page = await worker.Request<Raster>(new("render", pdfSignatureSource!, index, MaxEdge: 1200), token.Token);
                // Checks again after the await, because a newer navigation may have cancelled this
                // request while its result was arriving.
                token.Token.ThrowIfCancellationRequested();
                pdfSignatureView.Show(page, Bitmap(page));
                pdfSignaturePageReady = true;
                UpdatePdfSignatureState();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception exception) { if (!token.IsCancellationRequested) pdfSignatureNote.Text = ProcessingErrors.Describe(exception); }
            finally { if (pdfSignaturePageToken == token) pdfSignaturePageToken = null; }
        }
        finally { token.Dispose(); }
    }

    void CapturePdfSignatureBox(Box box)
    {
        // A box that is too small is rejected and any earlier box stays in place.
        if (!pdfSignatureView.FitsField(box)) { pdfSignatureNote.Text = "簽名範圍太小，請重新框選。"; return; }
        pdfSignatureBox = box;
        // The box belongs to the page on screen at capture time, not to whichever page is viewed
        // later.
        pdfSignaturePlacedPage = pdfSignaturePage;
        pdfSignatureNote.Text = "";
        UpdatePdfSignatureState();
    }

    async void ReturnPdfSignaturePage(object? sender, RoutedEventArgs e)
    {
        // A negative placed page means nothing has been placed yet.
        if (pdfSignaturePlacedPage >= 0) await ShowPdfSignaturePageAsync(pdfSignaturePlacedPage);
    }

    async void PrevPdfSignaturePage(object? sender, RoutedEventArgs e)
    {
        if (pdfSignaturePage > 0) await ShowPdfSignaturePageAsync(pdfSignaturePage - 1);
    }

    async void NextPdfSignaturePage(object? sender, RoutedEventArgs e)
    {
        if (pdfSignaturePage + 1 < pdfSignatureState!.Pages) await ShowPdfSignaturePageAsync(pdfSignaturePage + 1);
    }

    void ChangePdfSignatureMode(int index)
    {
        // Index 0 shows the name input, 1 the drawing pad and 2 the chooser; any other index,
        // including -1, hides all three.
        pdfSignatureName.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
        pdfSignatureHand.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
        pdfSignatureChoose.Visibility = index == 2 ? Visibility.Visible : Visibility.Collapsed;
    }

    async void ChangePdfSignatureModeAsync(object? sender, SelectionChangedEventArgs e)
    {
        ChangePdfSignatureMode(pdfSignatureModes.SelectedIndex);
        await RefreshPdfSignatureArtAsync();
    }

    async void RefreshPdfSignatureName(object? sender, TextChangedEventArgs e)
    {
        // Typing only regenerates the art while name mode is selected.
        if (pdfSignatureModes.SelectedIndex == 0) await RefreshPdfSignatureArtAsync();
    }

    void ExtendPdfSignatureStroke(Point point)
    {
        // The 100000-point cap counts across all strokes, because the counter resets only on
        // clear.
        if (pdfSignatureCurrent == null || pdfSignatureLine == null || pdfSignaturePoints >= 100000) return;
        // Clamps to the pad so that a drag outside it lands on the edge. In a 300-wide pad, an X
        // of -5 becomes 0 and 350 becomes 300.
        float x = (float)Math.Clamp(point.X, 0d, pdfSignaturePad.ActualWidth);
        float y = (float)Math.Clamp(point.Y, 0d, pdfSignaturePad.ActualHeight);
        pdfSignatureCurrent.Add(new SignaturePoint(x, y));
        pdfSignatureLine.Points.Add(new Point(x, y));
        pdfSignaturePoints++;
    }

    void EditPdfSignatureStroke(object? sender, PointerRoutedEventArgs e)
    {
        // Ignores a second pointer while a stroke is active, non-left presses, and input once the
        // point cap is reached.
        if (pdfSignatureStrokePointer != null || !e.GetCurrentPoint(pdfSignaturePad).Properties.IsLeftButtonPressed || pdfSignaturePoints >= 100000) return;
        // Drawing invalidates any art that was already generated.
        ResetPdfSignatureArt();
        pdfSignatureStrokePointer = e.Pointer.PointerId;
        pdfSignaturePad.CapturePointer(e.Pointer);
        pdfSignatureCurrent = [];
        pdfSignatureStrokes.Add(pdfSignatureCurrent);
        pdfSignatureLine = new Polyline { Stroke = new SolidColorBrush(Colors.Black), StrokeThickness = 2, IsHitTestVisible = false };
        pdfSignaturePad.Children.Add(pdfSignatureLine);
        var point = e.GetCurrentPoint(pdfSignaturePad).Position;
        ExtendPdfSignatureStroke(point);
        // Adds a small dot so that a single tap still leaves a visible mark, because a one-point
        // polyline has no length to draw.
        var dot = new Ellipse { Width = 2, Height = 2, Fill = new SolidColorBrush(Colors.Black), IsHitTestVisible = false };
        Canvas.SetLeft(dot, point.X - 1); Canvas.SetTop(dot, point.Y - 1);
        pdfSignaturePad.Children.Add(dot);
        e.Handled = true;
    }

    void MoveOrFinishPdfSignatureStroke(object? sender, PointerRoutedEventArgs e)
    {
        if (pdfSignatureStrokePointer == e.Pointer.PointerId) ExtendPdfSignatureStroke(e.GetCurrentPoint(pdfSignaturePad).Position);
    }

    async Task FinishPdfSignatureStroke(uint pointer)
    {
        // Only the pointer that began the stroke can end it. A second finish for the same pointer,
        // such as a release followed by an exit, returns here.
        if (pdfSignatureStrokePointer != pointer) return;
        pdfSignatureStrokePointer = null;
        pdfSignatureCurrent = null;
        pdfSignatureLine = null;
        await RefreshPdfSignatureArtAsync();
    }

    async void FinishPdfSignatureStroke(object? sender, PointerRoutedEventArgs e)
    {
        // The call clears the pointer id synchronously before its first await, so later events for
        // this pointer find no match.
        var release = FinishPdfSignatureStroke(e.Pointer.PointerId);
        pdfSignaturePad.ReleasePointerCapture(e.Pointer);
        await release;
    }

    /// <summary>
    /// Leaving the pad also ends the stroke, so a drag that exits the pad doesn't leave a stroke
    /// open.
    /// </summary>
    async void FinishPdfSignatureStrokeOnExit(object? sender, PointerRoutedEventArgs e) => await FinishPdfSignatureStroke(e.Pointer.PointerId);

    async void ClearPdfSignatureStrokes(object? sender, RoutedEventArgs e)
    {
        pdfSignatureStrokePointer = null;
        pdfSignatureCurrent = null;
        pdfSignatureLine = null;
        // Clearing is the only place the point budget is restored.
        pdfSignaturePoints = 0;
        pdfSignatureStrokes.Clear();
        pdfSignaturePad.Children.Clear();
        await RefreshPdfSignatureArtAsync();
    }

    async void ProduceSignedPdf(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // The deferral keeps the dialog from closing until the save finishes. Setting Cancel on
        // failure keeps it open to show the error.
        var wait = args.GetDeferral();
        pdfSignatureBody.IsEnabled = false;
        try
        {
            // Thrown here so the missing-input message goes through the same catch and note as
            // worker errors.
            if (pdfSignatureBox == null || pdfSignaturePng == null) throw new InvalidOperationException("請建立簽名並確認位置。");
            // Sends the loaded document's fingerprint together with the placed page, box and PNG.
            pdfSignatureOutput = await worker.Request<string>(new("pdf-signature-save", pdfSignatureSource!, Signature: new(pdfSignatureState!.Fingerprint, pdfSignaturePlacedPage, pdfSignatureBox, pdfSignaturePng)), pdfSignatureLifetime.Token);
        }
        catch (Exception exception) { args.Cancel = true; pdfSignatureNote.Text = ProcessingErrors.Describe(exception); }
        finally { pdfSignatureBody.IsEnabled = true; wait.Complete(); }
    }

    async void OpenPdfSignatureDialog(ContentDialog sender, ContentDialogOpenedEventArgs args)
    {
        await ShowPdfSignaturePageAsync(0);
    }

    async void RemovePdfDesignOption(object? sender, RoutedEventArgs e)
    {
        int index = pdfDesignOptionList.SelectedIndex;
        if (index < 0) return;
        // Removing an option ends any pending move.
        pdfDesignMoveIndex = -1;
        // pdfDesignOptions and pdfDesignOptionList share indices. The current and preset lists
        // hold one extra leading item, so their index is one higher; removing option 2 removes
        // their item 3.
        pdfDesignOptions.RemoveAt(index);
        pdfDesignOptionList.Items.RemoveAt(index);
        pdfDesignCurrent.Items.RemoveAt(index + 1);
        pdfDesignPreset.Items.RemoveAt(index + 1);
        // If the removed entry was the selected one, selection falls back to the leading item.
        if (pdfDesignCurrent.SelectedIndex < 0) pdfDesignCurrent.SelectedIndex = 0;
        if (pdfDesignPreset.SelectedIndex < 0) pdfDesignPreset.SelectedIndex = 0;
        ReadPdfDesignChanges();
        await ShowPdfDesignPageAsync(pdfDesignPage);
    }

    async void SelectPdfDesignOption(object? sender, SelectionChangedEventArgs e)
    {
        int index = pdfDesignOptionList.SelectedIndex;
        pdfDesignMoveIndex = -1;
        // The range check covers a selection of -1, which leaves the rename box empty.
        pdfDesignRename.Text = index >= 0 && index < pdfDesignOptions.Count ? pdfDesignOptions[index].Label : "";
        ReadPdfDesignChanges();
        // Jumps to the page of the selected option when it lies on another page.
        if (index >= 0 && index < pdfDesignOptions.Count && pdfDesignOptions[index].Page != pdfDesignPage)
            await ShowPdfDesignPageAsync(pdfDesignOptions[index].Page);
    }

    async void ChangePdfDesignPage(object? sender, SelectionChangedEventArgs e)
    {
        // Skips selection changes that fire before the dialog is loaded.
        if (pdfDesignDialog.IsLoaded) await ShowPdfDesignPageAsync(pdfDesignPage);
    }

    void EditPdfDesignLabel(object? sender, TextChangedEventArgs e) => ReadPdfDesignChanges();

    async void CapturePdfDesignBox(Box? box)
    {
        // While a move is pending, the next box relocates that option instead of creating a new
        // one.
        if (pdfDesignMoveIndex >= 0)
        {
            if (!pdfDesignView.FitsField(box)) { pdfDesignNote.Text = "範圍太小，請重新框選。"; return; }
            int index = pdfDesignMoveIndex;
            pdfDesignMoveIndex = -1;
            // Replaces page and bounds on a copy of the record. box is non-null here because
            // FitsField accepted it.
            pdfDesignOptions[index] = pdfDesignOptions[index] with { Page = pdfDesignPage, Bounds = box! };
            pdfDesignOptionList.Items[index] = RadioPageLabel(pdfDesignOptions[index]);
            pdfDesignOptionList.SelectedIndex = index;
            ReadPdfDesignChanges();
            await ShowPdfDesignPageAsync(pdfDesignPage);
            pdfDesignNote.Text = "已更新選項位置。";
            return;
        }
        string title = pdfDesignLabel.Text.Trim();
        // Names are trimmed, must not be empty and must not match an existing label exactly.
        if (title.Length == 0 || pdfDesignOptions.Any(o => o.Label == title) || !pdfDesignView.FitsField(box))
        {
            pdfDesignNote.Text = "請輸入唯一的選項名稱，並框出足夠大的位置。";
            return;
        }
        pdfDesignOptions.Add(new(title, pdfDesignPage, box!));
        pdfDesignOptionList.Items.Add($"第 {pdfDesignPage + 1} 頁 · {title}");
        // Appended to both lists after their leading item, keeping the plus-one offset used when
        // removing.
        pdfDesignCurrent.Items.Add(title);
        pdfDesignPreset.Items.Add(title);
        pdfDesignOptionList.SelectedIndex = pdfDesignOptions.Count - 1;
        pdfDesignLabel.Text = "";
        // Clears and refocuses the name box so the next option can be typed at once.
        pdfDesignLabel.Focus(FocusState.Programmatic);
        ReadPdfDesignChanges();
        pdfDesignNote.Text = "可繼續框選其他選項，或設定目前與預設選項後另存。";
        await ShowPdfDesignPageAsync(pdfDesignPage);
    }

    async void ProduceNewPdfRadioGroup(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        var wait = args.GetDeferral();
        pdfDesignBody.IsEnabled = false;
        try
        {
            PdfNewRadioGroup changes = CompletePdfDesignChanges();
            // Sends no field edits, only the new radio group built from the options.
            pdfDesignOutput = await worker.Request<string>(new("pdf-design-save", pdfDesignSource!, FormDesign: new(pdfDesignState!.Fingerprint, Array.Empty<PdfDesignField>(), changes)), pdfDesignLifetime.Token);
        }
        catch (Exception exception) { args.Cancel = true; pdfDesignNote.Text = ProcessingErrors.Describe(exception); }
        finally { pdfDesignBody.IsEnabled = true; wait.Complete(); }
    }

    async void OpenPdfDesignDialog(ContentDialog sender, ContentDialogOpenedEventArgs args)
    {
        // Reopens on the design page last shown, whereas the signature dialog always starts at
        // page 0.
        await ShowPdfDesignPageAsync(pdfDesignPage);
    }
}
