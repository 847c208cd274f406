using System.Security.Cryptography;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace JalriZa.App;

/// <summary>
/// STAND-IN for the online update service. This build ships no update feed and no key to verify
/// one, so <see cref="Check"/> always answers that the service is unavailable and never offers a
/// release. Only the local part is real: an installer already downloaded into the store's
/// Downloads folder is checked against a release's size and SHA-256 before it may be started.
/// </summary>
internal sealed class UpdateService(LocalStore store)
{
    public Task<UpdateCheck> Check(CancellationToken token) => Task.FromResult(new UpdateCheck("unavailable",
        UpdateTarget.Current.Version, "此版本未提供線上更新服務，也不會自動下載任何檔案；請向發行單位取得新版安裝檔。"));

    /// <summary>
    /// Opens the installer for reading and keeps it open, so it cannot be replaced between this
    /// check and its start; the returned handle releases it.
    /// </summary>
    public async Task<IDisposable> OpenInstaller(string path, UpdateRelease release, CancellationToken token)
    {
        var folder = Path.GetFullPath(Path.Combine(store.Root, "Downloads"));
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), folder, StringComparison.OrdinalIgnoreCase))
            throw new IOException("安裝檔不在 JalriZa 的下載資料夾中。");
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (file.Length != release.Package.Bytes ||
                !Convert.ToHexStringLower(await SHA256.HashDataAsync(file, token)).Equals(release.Package.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("安裝檔大小或內容與版本資訊不符，已停止安裝。");
            return file;
        }
        catch { file.Dispose(); throw; }
    }
}

/// <summary>Shows the installed version and the update service's answer.</summary>
public sealed class UpdateWindow : Window
{
    private readonly UpdateService service;
    private readonly string downloads;
    private readonly Func<UpdateService, string, UpdateRelease, CancellationToken, Task> install;
    private readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
    private readonly Button check = new() { Content = "檢查更新" };
    private readonly CancellationTokenSource lifetime = new();

    internal UpdateWindow(LocalStore store, Window owner, Func<UpdateService, string, UpdateRelease, CancellationToken, Task> install)
    {
        service = new UpdateService(store);
        downloads = Path.Combine(store.Root, "Downloads");
        this.install = install;
        Title = "JalriZa · 更新";
        WindowLayout.Size(this, owner, 560, 420);
        var installed = InstallationStatus.Inspect();
        var panel = new StackPanel { Padding = new Thickness(24), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = "更新", FontSize = 24 });
        panel.Children.Add(new TextBlock { Text = $"目前版本：{UpdateTarget.Current.Version}（{UpdateTarget.Current.Sequence}）", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "安裝狀態：" + installed.Status + (installed.Version is null ? "" : "，" + installed.Version), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(message);
        var actions = new StackPanel { Spacing = 10 };
        var close = new Button { Content = "關閉" };
        foreach (var button in new[] { check, close }) { WindowLayout.Wrap(button, (string)button.Content); actions.Children.Add(button); }
        check.Click += async (_, _) => await CheckAsync();
        close.Click += (_, _) => Close();
        Content = WindowLayout.WithActions(panel, actions);
        Closed += (_, _) => lifetime.Cancel();
    }

    private async Task CheckAsync()
    {
        check.IsEnabled = false;
        message.Text = "正在檢查…";
        try
        {
            var result = await service.Check(lifetime.Token);
            message.Text = result.Message;
            // A release is offered only by a service that has one; its installer must already be
            // in the Downloads folder under the package's own name.
            if (result.Release is { } release)
                await install(service, Path.Combine(downloads, Path.GetFileName(new Uri(release.Package.Url).LocalPath)), release, lifetime.Token);
        }
        catch (Exception error) { message.Text = ProcessingErrors.Describe(error); }
        finally { check.IsEnabled = true; }
    }
}
