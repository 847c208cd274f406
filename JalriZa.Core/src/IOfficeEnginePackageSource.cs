/*
 * Declares an awaitable Prepare call that returns a string for an asset; its progress callback and
 * cancellation token are optional.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalriZa.Core;

public interface IOfficeEnginePackageSource
{
    Task<string> Prepare(OfficeEngineAsset asset, Action<string, long, long> progress = null, CancellationToken token = default);
}
