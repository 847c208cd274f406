/*
 * Declares one awaitable, cancellable Extract call that takes a package, an asset and a staging
 * path and returns a string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace JalriZa.Core;

public interface IOfficeEngineInstaller
{
    Task<string> Extract(string package, OfficeEngineAsset asset, string staging, CancellationToken token);
}
