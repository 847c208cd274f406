using System.Runtime.InteropServices;
using Windows.Devices.Scanners;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace JalriZa.App;

/// <summary>Camera capture routes; the Windows camera dialog is the one this build uses.</summary>
internal enum WindowsCapture { CameraCaptureUI }

/// <summary>A scanner in the device list; Name is what the list shows and sorts by.</summary>
internal sealed class ScannerChoice(ImageScanner scanner)
{
    public ImageScanner Scanner { get; } = scanner;
    public string Name { get; } = scanner.DeviceId;
}

/// <summary>A paper source in the source list.</summary>
internal sealed class ScanSourceChoice(ImageScannerScanSource source)
{
    public ImageScannerScanSource Source { get; } = source;
    public override string ToString() => Source switch
    {
        ImageScannerScanSource.Flatbed => "平台",
        ImageScannerScanSource.Feeder => "送紙器",
        _ => "自動",
    };
}

/// <summary>The paper sources offered, in the order they are listed and preferred.</summary>
internal static class ScannerSettings
{
    public static readonly ScanSourceChoice[] SourceChoices =
        [new(ImageScannerScanSource.Flatbed), new(ImageScannerScanSource.Feeder), new(ImageScannerScanSource.AutoConfigured)];

    public static IEnumerable<ImageScannerScanSource> Available(IEnumerable<ImageScannerScanSource> supported) =>
        SourceChoices.Select(choice => choice.Source).Where(supported.Contains);

    /// <summary>The preferred supported source, or null when the scanner offers none of them.</summary>
    public static ImageScannerScanSource? Current(IEnumerable<ImageScannerScanSource> supported) =>
        Available(supported).Select(source => (ImageScannerScanSource?)source).FirstOrDefault();
}

/// <summary>File pickers and JSON files for the commands that are not tied to one window.</summary>
internal static class DocumentTools
{
    [DllImport("user32.dll")]
    private static extern nint GetActiveWindow();

    /// <summary>Pickers are owned by the window that is active on the calling (UI) thread.</summary>
    private static T Owned<T>(T picker) where T : class { InitializeWithWindow.Initialize(picker, GetActiveWindow()); return picker; }

    public static async Task<string[]> PdfFilesAsync()
    {
        var picker = Owned(new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary });
        picker.FileTypeFilter.Add(".pdf");
        return [.. (await picker.PickMultipleFilesAsync()).Select(file => file.Path)];
    }

    public static async Task<string?> OpenAsync(string[] types)
    {
        var picker = Owned(new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary });
        foreach (var type in types) picker.FileTypeFilter.Add(type);
        return (await picker.PickSingleFileAsync())?.Path;
    }

    public static async Task<T> ReadJsonAsync<T>(string path) =>
        Json.Decode<T>(await File.ReadAllTextAsync(path));

    public static Task WriteJsonAsync<T>(string path, T value) => Task.Run(() => Transfer.ReplaceFile(path, value, isDirectory: true));
}

/// <summary>Installed resource files read as text; a missing file reads as null.</summary>
internal static class SecureResource
{
    public static async Task<string?> ReadAsync(string path)
    {
        if (!File.Exists(path)) return null;
        // Links are not followed, so a resource cannot be redirected outside its folder.
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("資源檔不是一般檔案。");
        return await File.ReadAllTextAsync(path);
    }
}

internal static class Transfer
{
    /// <summary>Replaces a file (or, with <paramref name="isDirectory"/>, a file in a new folder) with the value as JSON in one move.</summary>
    public static void ReplaceFile<T>(string path, T value, bool isDirectory)
    {
        if (isDirectory) Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        LocalStore.Write(path, value);
    }
}

/// <summary>Files the restore search opens: recovery packages and the zip files that carry them.</summary>
internal static class ArchiveKinds
{
    public static bool AcceptsFile(string name) =>
        Path.GetExtension(name).ToLowerInvariant() is ".lrrestore" or ".zip";
}

/// <summary>Limits of the restore folder search.</summary>
internal static class RestoreSearchBudget
{
    public const int MaximumDepth = 8;

    public static void Validate(int files, int folders)
    {
        if (files is < 1 or > 100_000 || folders is < 1 or > 100_000) throw new ArgumentOutOfRangeException(nameof(files), "還原查詢範圍設定無效。");
    }

    /// <summary>Folders the walk may skip: no access, gone meanwhile, or unreadable.</summary>
    public static bool IsExpectedAccessError(Exception error) =>
        error is UnauthorizedAccessException or DirectoryNotFoundException or System.Security.SecurityException or IOException;
}

/// <summary>Reading speed of the read-aloud voice.</summary>
internal enum ReadingSpeed { Slow, Normal, Fast, Faster }
