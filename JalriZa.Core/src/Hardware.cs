/*
 * Measures the machine's memory, core count and process architecture, then grades them against
 * minimum specs. Inspect reads the values, preferring the Windows memory query over the GC's
 * figure when it succeeds, and passes them to Classify. Classify rounds bytes to gigabytes,
 * decides support and picks which model tiers are allowed.
 */
using System.Runtime.InteropServices;
namespace JalriZa.Core;
public record HardwareInfo(long MemoryGB, int Cores, string Architecture, bool Supported, string[] Tiers, string Message);

public static class Hardware
{
    public static HardwareInfo Inspect()
    {
        long bytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        if (OperatingSystem.IsWindows())
        {
            // The Length field must hold the struct size before GlobalMemoryStatusEx is called.
            var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
            if (GlobalMemoryStatusEx(ref status)) bytes = unchecked((long)status.Total);
        }
        return Classify(bytes, Environment.ProcessorCount, RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(), !OperatingSystem.IsWindows() || OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041));
    }

    public static HardwareInfo Classify(long bytes, int cores, string architecture, bool os)
    {
        // Rounds to the nearest gigabyte, so 15.6 GB becomes 16 and unlocks the medium tier.
        long gb = (long)Math.Round(bytes / 1024.0 / 1024.0 / 1024.0);
        bool supported = os && gb >= 8 && cores >= 2 && (architecture == "x64" || architecture == "arm64");
        // For example, 20 GB gives low and medium, and an unsupported machine gets no tiers.
        string[] tiers = !supported ? [] : gb >= 24 ? ["low", "medium", "high"] : gb >= 16 ? ["low", "medium"] : ["low"];
        return new(gb, cores, architecture, supported, tiers,
            supported ? $"此電腦適用 · {gb} GB 記憶體" : "最低規格：Windows 10 2004／Windows 11、64 位元 x64 或 ARM64、8 GB RAM、雙核心；模型另需 2～8 GB 空間。");
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus { public uint Length, Load; public ulong Total, Available, PageTotal, PageAvailable, VirtualTotal, VirtualAvailable, Extended; }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
}
