/*
 * Routes each comparison-session worker request to a new ComparisonSessionStore by its Operation
 * name. It takes the required id, revision or payload from the request and throws
 * InvalidDataException when any is missing or the operation is unknown.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

public static class ComparisonSessionWorker
{
    /// <summary>
    /// For create, ComparisonInputs must hold exactly two entries, read in order as before and
    /// after.
    /// </summary>
    public static async Task<object?> Run(LocalStore local, WorkerRequest request, CancellationToken token)
    { ComparisonSessionStore store = new(local); switch (request.Operation) { case "comparison-session-list": return await store.History(token: token); case "comparison-session-read": return await store.Read(Id(request), token); case "comparison-session-resume": return await store.Resume(Id(request), token); case "comparison-session-relocate": return await store.Relocate(Id(request), request.ComparisonBefore, request.LocatedSource ?? throw new InvalidDataException("請選擇搬移後的原檔。"), Revision(request), token); case "comparison-session-create": if (request.ComparisonSession is not { } sessionValue || request.ComparisonInputs is not { Length: 2 } sources) throw new InvalidDataException("缺少比較結果與來源。"); return await store.Create(sessionValue, sources[0], sources[1], token); case "comparison-session-save": if (request.ComparisonSession is not { } value) throw new InvalidDataException("缺少比較工作。"); return await store.Save(value, Revision(request), token); default: throw new InvalidDataException("未知比較工作操作。"); } }
    private static string Id(WorkerRequest r) => r.ComparisonSessionId ?? throw new InvalidDataException("缺少比較工作識別。");
    private static int Revision(WorkerRequest r) => r.ComparisonRevision ?? throw new InvalidDataException("缺少比較工作版本。");
}
