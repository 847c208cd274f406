/*
 * Summarizes batch progress and collects the changed proposals that passed validation.
 */
using JalriZa.Core;

namespace JalriZa.Engine
{
    /// <summary>
    /// 來源文件與 prepared batches 不變時的分批改稿進度。
    /// </summary>
    public record RevisionBatchStatus(int Total, RevisionBatchCompleted[] Completed)
    {
        /// <summary>
        /// For example, Total 5 with 2 completed gives 3 pending.
        /// </summary>
        public int Pending => Total - Completed.Length;

        /// <summary>僅包含有通過驗證的修改建議；完整審核狀態由呼叫端守住。</summary>
        public RevisionResult[] Changed => [.. Completed
            .SelectMany(static x => x.Results)
            .Where(static x => x.Proposal.Changed)];
    }
}
