/*
 * Starts the WinUI application while holding an InstallLease for the whole run. Main records
 * diagnostics, and StartApplication runs the UI loop inside Application.Start, which returns only
 * when the app exits. The application object loads its resource index on request, merges the
 * control styles, opens MainWindow, and routes any startup or unhandled failure to
 * StartupDiagnostics.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.Windows.ApplicationModel.Resources;
using Microsoft.UI.Xaml.XamlTypeInfo;
using WinRT;
using JalriZa.Core;

namespace JalriZa.App;

public sealed class JalriZaApplication : Application, IXamlMetadataProvider
{
    ResourceManager? frameworkResources;
    Window? window;
    XamlControlsXamlMetaDataProvider? provider;

    public JalriZaApplication()
    {
        // Unhandled UI exceptions are logged and then reported through OperationFailure.
        UnhandledException += (_, args) =>
        {
            StartupDiagnostics.Error("WinUI 未處理例外：" + args.Message, args.Exception);
            StartupDiagnostics.OperationFailure(args.Exception, true);
        };
        ResourceManagerRequested += (_, args) =>
        {
            // WindowsPackageType=None does not generate this index from PRIResource items.
            var resources = Path.Combine(AppContext.BaseDirectory, "JalriZa.Framework.pri");
            StartupDiagnostics.Stage("載入整合介面資源索引");
            if (!File.Exists(resources))
                throw new FileNotFoundException("介面資源索引不完整，請重新完整解壓縮 JalriZa。", resources);
            // Builds the resource manager once and reuses it for later requests.
            frameworkResources ??= new ResourceManager(resources);
            args.CustomResourceManager = frameworkResources;
        };
    }

    /// <summary>
    /// The metadata provider is created on first lookup, and all three interface members delegate
    /// to it.
    /// </summary>
    XamlControlsXamlMetaDataProvider Provider => provider ??= new XamlControlsXamlMetaDataProvider();
    public IXamlType GetXamlType(Type type) => Provider.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => Provider.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => Provider.GetXmlnsDefinitions();

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            StartupDiagnostics.Stage("載入介面樣式");
            // The control styles are merged before MainWindow is created, so they are in place
            // when its controls are built.
            Resources.MergedDictionaries.Add(new XamlControlsResources());
            StartupDiagnostics.Stage("建立主視窗");
            window = new MainWindow();
            window.Activate();
            StartupDiagnostics.Stage("主視窗已啟動");
        }
        catch (Exception error)
        {
            // A launch failure is logged and ends the process with exit code 1.
            StartupDiagnostics.Fail(error);
            Environment.Exit(1);
        }
    }
}

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        StartupDiagnostics.Begin();
        try
        {
            // The using declaration keeps the lease until Main returns, after the UI loop has
            // finished.
            using var singleInstance = new InstallLease(false, null);
            StartApplication();
            return 0;
        }
        catch (Exception error)
        {
            StartupDiagnostics.Fail(error);
            return 1;
        }
    }

    /// <summary>
    /// Because this is not inlined, its WinRT references are compiled only when it is called, and
    /// any failure then is raised inside Main's try block.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void StartApplication()
    {
        ComWrappersSupport.InitializeComWrappers();
        StartupDiagnostics.Stage("啟動 WinUI");
        Application.Start(_ =>
        {
            // Installs a dispatcher-based synchronization context on the UI thread, so awaits in
            // UI handlers resume on that thread.
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new JalriZaApplication();
        });
    }
}
