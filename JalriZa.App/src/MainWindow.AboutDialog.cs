/*
 * Builds and shows a modal About dialog in code, with the app's description, publisher,
 * local-processing note and licensing details.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml;
using System.Text.Json;
using JalriZa.Core;
using UiColors = Microsoft.UI.Colors;
using UiDispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

namespace JalriZa.App;

public sealed partial class MainWindow : Window
{
    private async Task ShowAbout()
    {
        // XamlRoot comes from root so the dialog opens in this window; WinUI desktop apps need it
        // set before ShowAsync.
        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = "JalriZa",
            Content = new TextBlock { Text =
                "讓文件安全地進入 AI 工作流程。\n\n"
                + "© 2026 範例工坊\n"
                + "發行方：範例工坊\n\n"
                + "文件辨識、遮蔽與還原均在本機完成。模型下載需要網路。\n\n"
                + "Windows 版，首次使用享半年全功能。第三方授權見程式目錄 licenses。", TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "關閉",
        };
        // Awaiting keeps ShowAbout pending until the user closes the dialog.
        await dialog.ShowAsync();
    }
}
