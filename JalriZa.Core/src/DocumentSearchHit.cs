/*
 * Search match record; its text form shows the zero-based Page as one-based, followed by the
 * context.
 */
using System.Text.Json;

namespace JalriZa.Core;

public record DocumentSearchHit(int Page, int Offset, string Context, int Length = 0,
    Box[]? Bounds = null, bool Estimated = false, int? ContextOffset = null) {
    public override string ToString() => $"第 {Page + 1} 頁 · {Context}";
}
