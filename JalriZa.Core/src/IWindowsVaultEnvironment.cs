/*
 * Declares an IsWindows flag and an awaitable, cancellable Read that returns a string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace JalriZa.Core;

public interface IWindowsVaultEnvironment
{
    bool IsWindows { get; }

    Task<string> Read(CancellationToken token);
}
