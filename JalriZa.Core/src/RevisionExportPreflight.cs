/*
 * Packages search hits into batches for revision and checks them before use. Each item's id is
 * derived from its hit's position, offset and length, and Validate recomputes that id. Validate
 * also limits item count and total text, requires one shared fingerprint and extraction version,
 * and rejects overlapping ranges on the same position. A plan groups batches and flattens their
 * items.
 */
namespace JalriZa.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;

using System.Linq;
public record RevisionBatchItem(string Id, CaseSearchHit Source)
{
    /// <summary>
    /// Position 3, offset 10 and length 5 give the id "u3-o10-n5"; invariant formatting keeps the
    /// digits culture-independent.
    /// </summary>
    public static RevisionBatchItem From(CaseSearchHit source) =>
        new(FormattableString.Invariant($"u{source.Position}-o{source.Offset}-n{source.Length}"), source);
}
public record RevisionBatch(string Mode, string TargetLanguage, RevisionBatchItem[] Items)
{
    public RevisionRequest Request(RevisionBatchItem item) =>
        new(item.Source.Context, Mode, TargetLanguage);
    public void Validate()
    {
        if (Items == null || Items.Length is < 1 or > 8)
            throw new InvalidDataException("改稿批次的片段數無效。");
        HashSet<string> ids = new(StringComparer.Ordinal);
        int total = 0;
        foreach (RevisionBatchItem item in Items)
        {
            CaseSearchHit hit = item?.Source!;
            // The offset bound keeps Offset + Length from overflowing int, which the overlap test
            // below relies on.
            if (hit is null || hit.Position < 0 || hit.Offset < 0 || hit.Length is < 1 or > 1600 ||
                hit.Offset > int.MaxValue - hit.Length || hit.Context is null || hit.Context.Length != hit.Length ||
                item!.Id != RevisionBatchItem.From(hit).Id || !ids.Add(item.Id) ||
                !RevisionDraft.ValidHash(hit.Fingerprint) ||
                hit.ExtractionVersion != Items[0].Source.ExtractionVersion ||
                hit.Fingerprint != Items[0].Source.Fingerprint ||
                !RevisionDraft.ValidHash(hit.PageTextDigest))
                throw new InvalidDataException("改稿批次來源與位置不符。");
            Request(item).Validate();
            total += hit.Length;
        }
        if (total > 1600) throw new InvalidDataException("改稿批次超過文字上限。");
        for (int i = 0; i < Items.Length; i++)
            for (int j = i + 1; j < Items.Length; j++)
            {
                CaseSearchHit a = Items[i].Source, b = Items[j].Source;
                if (a.Position != b.Position) continue;
                // Ranges are half-open: offsets 0–5 and 5–8 pass, while 0–5 and 4–8 throw.
                if (a.PageTextDigest != b.PageTextDigest ||
                    a.Offset < b.Offset + b.Length && b.Offset < a.Offset + a.Length)
                    throw new InvalidDataException("改稿批次的來源範圍重疊或摘要不符。");
            }
    }
}

public record RevisionSourceUnit(int Position, string Location, string Text);
public record RevisionBatchPlan(
    string Fingerprint, RevisionBatch[] Batches, int BlankUnits, int[] SplitUnits,
    TextExtractionVersion ExtractionVersion = TextExtractionVersion.Legacy)
{
    /// <summary>
    /// Kept out of JSON so that only the batches are serialized.
    /// </summary>
    [JsonIgnore]
    public RevisionBatchItem[] Items => Batches.SelectMany(b => b.Items).ToArray();
}
