/*
 * Reports a failed operation to the user by logging the exception, keeping its message for later
 * reporting, updating the status line, and showing a dialog that can open interrupted-work
 * recovery or copy the message and start a report.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using JalriZa.Core;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using WinRT.Interop;
namespace JalriZa.App;
public sealed partial class MainWindow:Window{
async Task ShowOperationError(Exception error){
// Logging happens even after the window closes, but the status text and dialog are then skipped.
StartupDiagnostics.Error("操作失敗",error);if(windowClosed){return;}var message=UiOperation.ErrorMessage(error);lastReportError=message;status.Text="操作未完成："+message;
// An empty primary button text hides that button, so recovery is offered only while the pending
// new-document file exists in the store root.
var dialogTarget=new ContentDialog{XamlRoot=root.XamlRoot,Title="無法完成操作",PrimaryButtonText=File.Exists(Path.Combine(store.Root,"new-document.pending.json"))?"檢查中斷工作…":"",Content=new TextBox{Text=message,IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MaxHeight=300},SecondaryButtonText="複製錯誤並回報…",CloseButtonText="好"};
var result=await dialogTarget.ShowAsync();if(result==ContentDialogResult.Primary){await ShowInitializationRecovery();}
// The message goes on the clipboard before Report runs, so it is already there to paste.
if(result==ContentDialogResult.Secondary){var package=new DataPackage();package.SetText(message);Clipboard.SetContent(package);await Report();}}
}
