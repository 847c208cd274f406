/*
 * Validates the lineage that links exported pages and tables back to their inputs, and
 * fingerprints a job's export state. ExportPageLineage.Validate requires the primary document's
 * hash as the first source and every source to be used. Each page must be one of three kinds: a
 * blank page, an original page from the primary source, or a copied page with a snapshot hash and
 * a unique occurrence GUID. ExportProof.Capture returns the job's review signature unless a PDF's
 * arrangement differs from the untouched layout, in which case it hashes signature, revision and
 * plan together. Matches recomputes that value to compare with a stored proof.
 */
using System.Security.Cryptography;
using System.Text;

namespace JalriZa.Core;
public sealed record ExportPageOrigin(string Kind, int? Source, int? Page, int ClockwiseDegrees, string? Snapshot, string? Occurrence);

public sealed record ExportPageLineage(ExportPageSource[] Sources, ExportPageOrigin[] Pages)
{
    public void Validate(string primaryHash)
    {
        if (Sources is null || Sources.Length is < 1 or > 100_000 || Pages is null || Pages.Length is < 1 or > 100_000
            || Sources.Any(s => s is null) || Sources[0].Hash != primaryHash
            || Sources.Select(s => s.Hash).Distinct().Count() != Sources.Length
            || Sources.Any(s => !PageTransferSnapshot.HashValid(s.Hash) || s.PageCount is < 1 or > 100_000 || string.IsNullOrEmpty(s.Name) || Encoding.UTF8.GetByteCount(s.Name) > 2048 || s.Name.Any(char.IsControl)))
            throw new InvalidDataException("匯出頁面來源紀錄無效。");
        var occurrences = new HashSet<string>();
        // Index 0 is seeded because the primary source counts as used even if every page is blank.
        // The final count check then needs every other source referenced by some non-blank page.
        var used = new HashSet<int> { 0 };
        foreach (var page in Pages)
        {
            if (page is null || page.ClockwiseDegrees is not (0 or 90 or 180 or 270)) throw new InvalidDataException("匯出頁面旋轉紀錄無效。");
            if (page.Kind == "blank")
            {
                if (page.Source is not null || page.Page is not null || page.Snapshot is not null || page.Occurrence is not null) throw new InvalidDataException("空白頁不可附加原文來源。");
                continue;
            }

            if (page.Source is not { } sourceIndex || page.Page is not { } pageIndex || sourceIndex < 0 || sourceIndex >= Sources.Length || pageIndex < 0 || pageIndex >= Sources[sourceIndex].PageCount)
                throw new InvalidDataException("匯出頁面來源超出範圍。");
            used.Add(sourceIndex);
            if (page.Kind == "original")
            {
                if (sourceIndex != 0 || page.Snapshot is not null || page.Occurrence is not null) throw new InvalidDataException("原頁來源與主文件不符。");
            }
            else if (page.Kind == "copied")
            {
                // Occurrence must be exactly the lowercase hyphenated "D" form of a GUID, so
                // braced or uppercase text fails, and no two copied pages may share one.
                if (!PageTransferSnapshot.HashValid(page.Snapshot) || !Guid.TryParse(page.Occurrence, out var id) || id.ToString("D") != page.Occurrence || !occurrences.Add(page.Occurrence)) throw new InvalidDataException("貼入頁來源快照或識別無效。");
            }
            else throw new InvalidDataException("未知頁面來源類型。");
        }
        if (used.Count != Sources.Length) throw new InvalidDataException("匯出來源包含未使用的文件。");
    }

    /// <summary>
    /// Arrays are compared element by element instead of by reference. The hash uses only the
    /// lengths, which stays consistent with this equality.
    /// </summary>
    public bool Equals(ExportPageLineage? other) => other is not null && Sources.SequenceEqual(other.Sources) && Pages.SequenceEqual(other.Pages);
    public override int GetHashCode() => HashCode.Combine(Sources.Length, Pages.Length);

    public string Title(int index)
    {
        var page = Pages[index];
        // Page is stored zero-based and shown one-based, so Page 0 displays as 第 1 頁. Non-blank
        // pages are assumed to carry Source and Page, as Validate enforces.
        var source = page.Kind == "blank" ? "空白頁" : $"{(page.Kind == "copied" ? "貼入" : "原頁")} · {Sources[page.Source!.Value].Name} · 第 {page.Page!.Value + 1} 頁";
        return $"第 {index + 1} 頁 ← {source}{(page.ClockwiseDegrees == 0 ? "" : $" · 另轉 {page.ClockwiseDegrees}°")}";
    }
}

public static class ExportProof
{
    public static string Capture(Job job, LocalStore store, PageArrangementState? arrangement = null)
    {
        var signature = Projects.ReviewSignature(job);
        // Sources without a .pdf extension have no page arrangement, so their proof is just the
        // review signature.
        if (!Path.GetExtension(job.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) return signature;
        var state = arrangement ?? new PageArrangementStore(store).Load(job.Fingerprint, job.Pages.Count);
        state.Validate();
        if (state.Plan.Fingerprint != job.Fingerprint || state.Plan.PageCount != job.Pages.Count) throw new InvalidDataException("頁面安排與匯出工作不符。");
        // Plain means revision 0 and plan version 1. Every page must be in original order,
        // unrotated, with no blank or copied entries, and the undo and redo stacks must be empty.
        // Only then does the proof equal the bare signature.
        var plain = state.Revision == 0 && state.Plan.Version == 1 && state.Plan.Pages.Length == job.Pages.Count && state.Plan.Pages.Select((p, i) => p.SourcePage == i && p.ClockwiseDegrees == 0 && p.Blank is null && p.Copied is null).All(x => x) && state.Undo.Length == 0 && state.Redo.Length == 0;
        if (plain) return signature;
        var data = new { signature, state.Revision, state.Plan };
        return "pdf-arrangement-v1:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Json.Encode(data))));
    }
    public static bool Matches(Job job, string? proof, LocalStore store) => proof is not null && proof == Capture(job, store);
}

public sealed record ExportTableOrigin(int InputIndex, string Part, int TableIndex, int? SourceIndex)
{
    public void Validate(int inputCount)
    {
        // SourceIndex may be null, which passes the range pattern. Part must be a relative path
        // whose slash-separated segments are non-empty and not "." or "..".
        if (InputIndex < 0 || InputIndex >= inputCount || TableIndex is < 0 or >= 1000 || SourceIndex is < 0 or >= 5000
            || string.IsNullOrEmpty(Part) || Encoding.UTF8.GetByteCount(Part) > 1024 || Part.StartsWith('/') || Part.Contains('\\')
            || Part.Any(c => c < 32 || c is >= (char)127 and <= (char)159) || Part.Split('/').Any(p => p.Length == 0 || p == "." || p == ".."))
            throw new InvalidDataException("表格來源歸檔格式無效。");
    }
}

public record TableCellOrigin(int Row, int Cell);
