/*
 * Builds and shows a dialog for five PDF tasks: extracting or splitting pages, merging PDFs in
 * order, turning a raw PDF into Markdown, extracting text from a text PDF for later encoding, and
 * combining images into a PDF. Local lambdas and functions share the lists, controls and capture
 * state declared at the top, and the selected mode index decides which controls are enabled. When
 * the dialog closes with the primary button, one worker request runs: merge and split go through
 * RunOperation, while the other modes set busy and processing, show progress in status, and clear
 * that state in a finally block.
 */
using Microsoft.UI.Windowing;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using JalriZa.Core;
using System.Collections.Frozen;
using System.IO;
using Microsoft.UI.Input;

namespace JalriZa.App;

public sealed partial class MainWindow:Window{
    /// <summary>
    /// initial is the mode index selected at start: 0 split, 1 merge, 2 raw Markdown, 3 text for
    /// encoding, 4 images.
    /// </summary>
    async Task Tools(int initial){
        // sources refers to the same list as pdfs, so adding to sources fills pdfs; source starts
        // as the open job's file only when the shown document's kind is "pdf".
        var pdfs=new List<string>();var photos=new List<string>();var sources=pdfs;string?source=info?.Kind=="pdf"?job?.Source:null;
        var modeChoice=new ComboBox{Header="工具"};modeChoice.Items.Add("擷取／拆分 PDF");modeChoice.Items.Add("依順序合併 PDF");modeChoice.Items.Add("原始 PDF 轉 Markdown");modeChoice.Items.Add("文字 PDF 轉文字後編碼");modeChoice.Items.Add("圖片合成 PDF");
        modeChoice.SelectedIndex=initial;
        var file=Copy(source is null?"尚未選擇 PDF":Path.GetFileName(source),12);var textPages=new TextBox{Header="原檔頁碼",PlaceholderText="全部頁面，或輸入 1-3,5"};
        // The default range is the current page, one-based, so current 0 gives "1".
        var range=new TextBox{Header="擷取頁碼，例如 1-3,5,8-10",Text=info?.Kind=="pdf"?(current+1).ToString():"1"};
        var remainder=new CheckBox{Content="其餘頁面另存一份 PDF",IsChecked=true};
        var list=new ListView{Height=190,SelectionMode=ListViewSelectionMode.Single};
        var note=Copy("這些是原始文件整理工具，不套用遮蔽；輸出需再經去識別化才能對外提供。拆合保留已儲存目錄，否則沿用可用內頁書籤；外部連結及書籤樣式不保留。",12);
        var c=new StackPanel{Spacing=12};c.Children.Add(modeChoice);c.Children.Add(file);
        // Only the first added file clears the page filter, becomes source, and resets the range
        // to the current page if the new document has that page, else page 1; with current 4 and a
        // 3-page file the range becomes "1". Setting ItemsSource to null first makes the ListView
        // rebind to the new projection.
        Button choose=Button("選擇／加入 PDF…",async()=>{var p=await Files([".pdf"],"PDF");if(p is null)return;bool first=sources.Count==0;sources.Add(Full(p));if(first){textPages.Text="";if(sources.Count==1){source=p;file.Text=Path.GetFileName(p);var info=await worker.Request<DocumentInfo>(new("info",Full(p)));range.Text=PageExpression.Single(current<info.Pages?current+1:1);}}list.ItemsSource=null;list.ItemsSource=sources.Select(Path.GetFileName);});c.Children.Add(choose);c.Children.Add(range);c.Children.Add(textPages);c.Children.Add(remainder);c.Children.Add(list);
        // Removal drops only the selected index; if that entry was source, the dialog goes back to
        // its no-file texts.
        var order=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};order.Children.Add(Button("上移",()=>Move(-1)));order.Children.Add(Button("下移",()=>Move(1)));order.Children.Add(Button("移除選取",()=>{for(int i=sources.Count-1;i>=0;i--)if(list.SelectedIndex==i)sources.RemoveAt(i);if(source is not null&&!sources.Contains(source)){source=null;file.Text="尚未選擇 PDF";textPages.Text="";}list.ItemsSource=null;list.ItemsSource=sources.Select(Path.GetFileName);return Task.CompletedTask;}));c.Children.Add(order);c.Children.Add(note);
        var photoPreview=new Image{Height=155,Stretch=Stretch.Uniform};
        c.Children.Insert(c.Children.IndexOf(order),photoPreview);CancellationTokenSource? previewRequest=null;
        // Previews apply only in image mode with a selection inside photos. Each change cancels
        // the earlier decode, and a result is shown only if its request is still the latest and
        // the mode and selection still fit, so a slow older decode cannot replace a newer one. Any
        // failure, including cancellation, is ignored.
        list.SelectionChanged+=async(_,_)=>{previewRequest?.Cancel();previewRequest=null;if(modeChoice.SelectedIndex!=4||list.SelectedIndex<0||list.SelectedIndex>=photos.Count)return;var request=previewRequest=new CancellationTokenSource();try{using var stream=File.OpenRead(photos[list.SelectedIndex]);var preview=new BitmapImage{DecodePixelWidth=900};await preview.SetSourceAsync(stream.AsRandomAccessStream()).AsTask(request.Token);if(ReferenceEquals(previewRequest,request)&&modeChoice.SelectedIndex==4&&list.SelectedIndex<photos.Count){photoPreview.Source=preview;previewRequest=null;}}catch{}};
        var body=WindowLayout.Scroll(c);
        // The body is capped at the root height minus 240, but never below 140: a 700 high root
        // gives 460, a 300 high root gives 140.
        body.MaxHeight=Math.Max(140,root.ActualHeight-240);
        var dialog=new ContentDialog{XamlRoot=root.XamlRoot,Title="PDF 工具",Content=body,PrimaryButtonText="執行",DefaultButton=ContentDialogButton.Primary,CloseButtonText="取消"};
        string? captureFolder=null;CancellationTokenSource? scanning=null;var capturing=false;
        // A desktop WinUI picker must be tied to the window handle before it is shown; a cancelled
        // pick returns null.
        async Task<string?> Files(string[] types,string label){var picker=new Windows.Storage.Pickers.FileOpenPicker{CommitButtonText="選擇 "+label};WinRT.Interop.InitializeWithWindow.Initialize(picker,handle);foreach(var type in types)picker.FileTypeFilter.Add(type);return(await picker.PickSingleFileAsync())?.Path;}
        static string Full(string path)=>Path.GetFullPath(path);
        // Moves the selected file one place up or down in the merge order.
        Task Move(int delta){var index=list.SelectedIndex;if(index<0||index+delta<0||index+delta>=sources.Count)return Task.CompletedTask;(sources[index],sources[index+delta])=(sources[index+delta],sources[index]);list.ItemsSource=null;list.ItemsSource=sources.Select(Path.GetFileName);list.SelectedIndex=index+delta;return Task.CompletedTask;}
        // Cancelling the folder picker keeps the folder chosen before.
        async Task ChooseCaptureFolder(){captureFolder=await PickCaptureFolder()??captureFolder;if(captureFolder is not null)note.Text="拍攝原文會存到："+captureFolder;}
        // One photo per capture; it is copied into the capture folder and the camera's temporary
        // file is always removed.
        async Task CaptureCamera(){
            // The capturing flag stops a second capture from starting while one runs, and the list
            // is capped at 2000 images.
            if(capturing)return;if(photos.Count>=2000){note.Text="合成清單已達 2000 頁，請先合成或移除部分圖片。";return;}
            // Disabling the body and the Execute button keeps the mode and inputs fixed until the
            // capture ends.
            capturing=true;body.IsEnabled=dialog.IsPrimaryButtonEnabled=false;
            try{
                captureFolder??=await PickCaptureFolder();if(captureFolder is null)return;
                // The camera UI is parented to this window and returns JPEG without cropping, or
                // null when the user cancels.
                var photo=await new Microsoft.Windows.Media.Capture.CameraCaptureUI(AppWindow.Id){PhotoSettings={Format=Microsoft.Windows.Media.Capture.CameraCaptureUIPhotoFormat.Jpeg,AllowCropping=false}}.CaptureFileAsync(Microsoft.Windows.Media.Capture.CameraCaptureUIMode.Photo);
                if(photo is null){note.Text="未取得照片，可再拍一次或加入既有圖片。";return;}
                // The worker copies the photo into the capture folder and returns the saved path,
                // which is appended and selected, so the preview handler shows it.
                try{var saved=await worker.Request<string>(new("save-camera-photo",photo.Path,0,null,Path.Combine(captureFolder,"拍攝原文.jpg")));photos.Add(saved);list.ItemsSource=photos.Select(Path.GetFileName).ToArray();list.SelectedIndex=photos.Count-1;note.Text="已加入 "+Path.GetFileName(saved)+"，可繼續拍攝下一頁。";}
                catch(Exception error){note.Text=ProcessingErrors.Describe(error);}
                finally{try{await photo.DeleteAsync(Windows.Storage.StorageDeleteOption.PermanentDelete);}catch{note.Text+=" · 相機暫存檔清理失敗，請在本機確認："+photo.Path;}}
            }
            catch(UnauthorizedAccessException){note.Text="請在 Windows 設定的「隱私權與安全性 → 相機」允許相機存取。";}
            catch(Exception error){note.Text="無法使用相機，請確認裝置已連接，也可改用「加入圖片…」。 "+ProcessingErrors.Describe(error);}
            finally{capturing=false;body.IsEnabled=dialog.IsPrimaryButtonEnabled=true;}
        }
        // Scanned pages are added one by one; stopping keeps the pages already added.
        async Task ScanCandidates(Windows.Devices.Scanners.ImageScanner device,Windows.Devices.Scanners.ImageScannerScanSource from){
            // room is the capacity left under the 2000 cap: with 1995 images, at most 5 pages are
            // scanned.
            if(capturing||scanning is not null)return;var room=2000-photos.Count;if(room<=0){note.Text="合成清單已達 2000 頁，請先合成或移除部分圖片。";return;}
            // scanning holds this run's token source so CloseCapture can stop it; before lets
            // every message count only the pages added by this run.
            using var run=new CancellationTokenSource();scanning=run;var before=photos.Count;
            // photos.Add is passed in as the per-page callback, so stopped or failed scans still
            // keep the pages saved so far.
            try{var folder=await PickCaptureFolder("將掃描原文儲存到此資料夾");if(folder is null)return;await ScanIntoFolder(device,from,folder,room,photos.Add,text=>note.Text=text,run.Token);note.Text=$"已加入 {photos.Count-before} 頁掃描原文。";}
            catch(OperationCanceledException){note.Text=$"已停止，保留這次已加入的 {photos.Count-before} 頁。";}
            catch(Exception error){note.Text=$"掃描未完成，已加入 {photos.Count-before} 頁。 "+ProcessingErrors.Describe(error);}
            finally{scanning=null;if(photos.Count>before){list.ItemsSource=photos.Select(Path.GetFileName).ToArray();list.SelectedIndex=before;}}
        }
        // Called on dialog closing and on every mode change, so a scan never outlives image mode
        // or the dialog.
        void CloseCapture(){scanning?.Cancel();}
        var captureActions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};var changeFolder=Button("更換拍攝資料夾…",ChooseCaptureFolder);var camera=Button("相機拍攝…",CaptureCamera);changeFolder.Visibility=Visibility.Collapsed;captureActions.Children.Add(camera);captureActions.Children.Add(changeFolder);
        // ScannerFlyout receives ScanCandidates as the action to run for a chosen device and
        // source; the capture buttons sit right after the choose button.
        var scanner=new Button{Content="掃描器…"};captureActions.Children.Add(scanner);scanner.Flyout=ScannerFlyout(ScanCandidates);c.Children.Insert(c.Children.IndexOf(choose)+1,captureActions);
        // Image mode offers the camera; the folder can be changed once one was chosen.
        void Capture(WindowsCapture kind){camera.IsEnabled=kind==WindowsCapture.CameraCaptureUI;changeFolder.Visibility=captureFolder is null?Visibility.Collapsed:Visibility.Visible;}
        dialog.Closing+=(_,_)=>CloseCapture();
        // Modes 2 and up work on one source with a page filter, so file choice, range and
        // remainder are disabled; only mode 4 shows camera, scanner and preview.
        void UpdateMode(){var converting=modeChoice.SelectedIndex>=2;choose.IsEnabled=range.IsEnabled=remainder.IsEnabled=!converting;textPages.IsEnabled=converting;camera.Visibility=scanner.Visibility=modeChoice.SelectedIndex==4?Visibility.Visible:Visibility.Collapsed;CloseCapture();photoPreview.Source=null;photoPreview.Visibility=modeChoice.SelectedIndex==4?Visibility.Visible:Visibility.Collapsed;if(modeChoice.SelectedIndex==4)Capture(WindowsCapture.CameraCaptureUI);else changeFolder.Visibility=Visibility.Collapsed;}
        modeChoice.SelectionChanged+=(_,_)=>UpdateMode();UpdateMode();
        // Setting args.Cancel keeps the dialog open when input is missing: merge needs a PDF,
        // image mode needs an image, other modes need source.
        dialog.PrimaryButtonClick+=(_,args)=>{var mode=modeChoice.SelectedIndex;if(mode==1?sources.Count==0:mode==4?photos.Count==0:source is null)args.Cancel=true;};
        ContentDialogResult result;
        // Any pending preview decode is cancelled however the dialog closes.
        try{result=await dialog.ShowAsync();}finally{previewRequest?.Cancel();}
        if(result!=ContentDialogResult.Primary)return;
        // Merge names its output after the first file; split first reads the page count so
        // ParsePages can check the range against it.
        if(modeChoice.SelectedIndex==1)await RunOperation(new("merge","",0,null,NewPath(sources[0],"_合併原始頁面",".pdf"),null,1600,sources.ToArray()));else if(modeChoice.SelectedIndex==0){var doc=await worker.Request<DocumentInfo>(new("info",source!));var selected=ParsePages(range.Text,doc.Pages);
            // split-pair is requested when the other pages should also be saved as a second PDF.
            await RunOperation(new(remainder.IsChecked==true?"split-pair":"split",source!,0,null,NewPath(source!,"_拆分原始頁面",".pdf"),null,1600,null,selected));
        }else{
            // processing supplies the token that cancels the worker requests below.
            busy=true;processing=new();Refresh();progress.IsIndeterminate=true;
            try{
                if(modeChoice.SelectedIndex==4){
                    // currentRun is captured so progress from a run that is no longer processing
                    // is dropped.
                    status.Text=$"正在依序合成 {photos.Count} 張圖片…";var output=NewPath(photos[0],"_圖片合成原文",".pdf");var currentRun=processing;
                    // Progress arrives through a callback and is queued onto the UI thread; a
                    // reported value switches the bar from indeterminate to determinate.
                    var r=await worker.Request<ExportReply>(new("images-to-pdf","",0,null,output,null,1600,photos.ToArray()),currentRun.Token,p=>DispatcherQueue.TryEnqueue(()=>{if(!ReferenceEquals(processing,currentRun))return;status.Text=p.Message;if(p.Progress is {} v){progress.IsIndeterminate=false;progress.Value=v;}}));
                    busy=false;await Open(r.Path);status.Text="已另存原文 PDF（未遮蔽），可開始辨識。 · "+r.Path;if(r.Archive?.Warning is {} warning)status.Text+="\n"+warning;
                }else{
                    status.Text="準備原始 PDF 文字轉換…";
                    int[]? selectedPages=null;
                    // An empty page filter leaves selectedPages null for all pages.
                    if(!string.IsNullOrWhiteSpace(textPages.Text)){
                        var documentInfo=await worker.Request<DocumentInfo>(new("info",source!),processing.Token);
                        selectedPages=PdfSourcePages.Parse(textPages.Text,documentInfo.Pages);
                    }
                    // Mode 3 turns off OCR and Qwen and forces text mode on loaded settings; mode
                    // 2 loads settings on the thread pool unchanged.
                    Settings settings=modeChoice.SelectedIndex==3?store.LoadSettings() with{UseOcr=false,UseQwen=false,OcrMode="text"}:await Task.Run(()=>store.LoadSettings());
                    var r=await worker.Request<ExportReply>(new(modeChoice.SelectedIndex==3?"native-markdown":"raw-markdown",source!,0,settings,null,null,1600,null,selectedPages),processing.Token);
                    if(modeChoice.SelectedIndex==3){
                        busy=false;
                        // The text copy opens as reversible output, and the job is saved with that
                        // flag.
                        await Open(r.Path,reversibleOutput:true);
                        job.ReversibleOutput=true;store.Save(job);
                        status.Text="文字已擷取；請開始轉換並檢查後匯出編碼文件。此文字副本尚含個資，不含 PDF 圖片及原排版。";
                    }else{
                        // Raw Markdown is only shown in its folder, not opened.
                        Reveal(r.Path);status.Text="已另存原文 Markdown（尚未去識別化）。";
                    }
                    if(r.Archive?.Warning is {} warning)status.Text+="\n"+warning;
                }
            }
            finally{busy=false;processing.Dispose();processing=null;Refresh();}
        }
    }
}
