/*
 * Declares one awaitable, cancellable Fetch from a URL to a destination, with a size limit and a
 * progress callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalriZa.Core;

public interface IUpdateTransport
{
    Task Fetch(Uri url, string destination, long limit, Action<long> progress, CancellationToken token);
}
