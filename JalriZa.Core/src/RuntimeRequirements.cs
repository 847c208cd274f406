/*
 * Checks whether the Visual C++ runtime libraries can be loaded and gives the message and
 * installer address to show when they cannot. Other platforms count as ready.
 */
using System.Runtime.InteropServices;

namespace JalriZa.Core;

public static class RuntimeRequirements
{
    public const string Message =
        "需安裝 Microsoft Visual C++ 運算元件。請到設定與說明 → 安裝 Microsoft 運算元件，完成後重新開啟 JalriZa。";

    public static bool Ready()
    {
        if (!OperatingSystem.IsWindows()) return true;
        // Each library is loaded and freed at once, and the first one that fails to load returns
        // false.
        foreach (var library in new[] { "vcruntime140.dll", "msvcp140.dll" })
            if (!NativeLibrary.TryLoad(library, out var handle)) return false;
            else NativeLibrary.Free(handle);
        return true;
    }

    /// <summary>
    /// Stable Microsoft link to the current Visual C++ installer for the
    /// process architecture.
    /// </summary>
    public static string DownloadUrl =>
        RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? "https://aka.ms/vc14/vc_redist.arm64.exe"
            : "https://aka.ms/vc14/vc_redist.x64.exe";
}
