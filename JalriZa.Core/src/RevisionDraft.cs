/*
 * Keeps an immutable undo/redo log of accept and remove decisions on text ranges of one
 * fingerprinted source, with Cursor counting how many decisions are in effect. Accept, AcceptMany,
 * Remove and Step validate the current draft and build a copy with a changed log or cursor.
 * Advance then bumps Revision and validates that copy, so a broken rule throws and the caller
 * keeps the old draft. Decisions in a batch share a Group id, so Step moves over a batch as one
 * unit.
 */
using System.Text.Json.Serialization;

namespace JalriZa.Core;

/// <summary>
/// 可儲存、可復原的改稿草稿。
/// </summary>
public record RevisionDraft(string Fingerprint, RevisionDecision[] Decisions, int Cursor = 0,
    int Revision = 0, int Version = 1, TextExtractionVersion? TextCoordinates = null)
{
    /// <summary>
    /// Omitted from JSON when null, and ExtractionVersion then reads it as Unknown.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TextExtractionVersion? TextCoordinates { get; init; } = TextCoordinates;

    /// <summary>Set when the source changed after the draft was saved, so the draft must be resumed again.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Conflict { get; init; }

    [JsonIgnore]
    public TextExtractionVersion ExtractionVersion => TextCoordinates ?? TextExtractionVersion.Unknown;

    /// <summary>
    /// Unknown extraction stores no coordinates and starts at Version 1. Any other extraction keeps
    /// its value and starts at Version 3, which is the pairing Validate enforces.
    /// </summary>
    public static RevisionDraft Empty(string hash, TextExtractionVersion version) => new(hash, [], 0, 0,
        version == TextExtractionVersion.Unknown ? 1 : 3, version == TextExtractionVersion.Unknown ? null : version);

    [JsonIgnore] public bool CanUndo => Cursor > 0;
    [JsonIgnore] public bool CanRedo => Cursor < Decisions.Length;
    [JsonIgnore]
    public RevisionResult[] Accepted
    {
        get
        {
            // Replays only the decisions before Cursor: a result sets its key and a null result
            // removes it, so a later decision on the same key wins.
            Dictionary<RevisionDraftKey, RevisionResult> accepted = [];
            foreach (RevisionDecision decision in Decisions.Take(Cursor))
            {
                if (decision.Result is { } result) accepted[decision.Key] = result;
                else accepted.Remove(decision.Key);
            }
            // 依字元位置輸出有效採用結果；後續修正會覆蓋前一個同位置建議。
            return [.. accepted.Values.OrderBy(v => v.Source.Position).ThenBy(v => v.Source.Offset)];
        }
    }

    /// <summary>
    /// Requires exactly 64 lowercase hex characters, so uppercase digits fail.
    /// </summary>
    public static bool ValidHash(string? hash) => hash is { Length: 64 } && hash.All(c =>
        (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));

    public void Validate()
    {
        // Unknown extraction allows Versions 1 and 2, and known extractions require 3. The log is
        // capped at 2000 entries, and Cursor must lie in 0..Length.
        if (!Enum.IsDefined(ExtractionVersion) || ExtractionVersion switch
        {
            TextExtractionVersion.Unknown => Version is not (1 or 2),
            _ => Version != 3,
        } || !ValidHash(Fingerprint) || Revision < 0 || Decisions is null || Decisions.Length > 2000
            || Cursor < 0 || Cursor > Decisions.Length)
            throw new InvalidDataException("改稿草稿或復原紀錄格式無效。");
        // Cursor may not sit inside a batch. For example, with groups [none, G, G], Cursor 2 fails
        // while Cursor 1 and Cursor 3 pass.
        if (Cursor > 0 && Cursor < Decisions.Length
            && Decisions[Cursor - 1]?.Group is { } beforeGroup && Decisions[Cursor]?.Group == beforeGroup)
            throw new InvalidDataException("改稿復原位置不可切開批次操作。");
        HashSet<Guid> groups = [];
        Guid? lastGroup = null;
        HashSet<RevisionDraftKey> groupPositions = [];
        Dictionary<RevisionDraftKey, RevisionResult> accepted = [];
        foreach (RevisionDecision decision in Decisions)
        {
            RevisionDraftKey? decisionKey = decision?.Key;
            // The Offset > int.MaxValue - Length test keeps Offset + Length from overflowing in
            // the overlap check below.
            if (decisionKey is null || decisionKey.Position < 0 || decisionKey.Offset < 0
                || decisionKey.Length <= 0 || decisionKey.Offset > int.MaxValue - decisionKey.Length)
                throw new InvalidDataException("改稿來源範圍無效。");
            if (decision.Group is { } group)
            {
                if (Version < 2 || decision.Result is null)
                    throw new InvalidDataException("改稿批次復原格式無效。");
                if (lastGroup != group)
                {
                    // 復原/重做只能移動完整批次；同一 GroupID 不可在批次之間重新出現。
                    if (!groups.Add(group)) throw new InvalidDataException("改稿批次復原紀錄不連續。");
                    // Only keys within the current run are tracked, so the same key may appear
                    // again in a later group.
                    groupPositions.Clear();
                }
                if (!groupPositions.Add(decisionKey)) throw new InvalidDataException("改稿批次含重複位置。");
            }
            lastGroup = decision.Group;
            // A null result is a removal and must match a key accepted earlier in the log.
            if (decision.Result is { } result)
            {
                CaseSearchHit? source = result.Source;
                RevisionProposal? proposal = result.Proposal;
                // The result must rebuild this decision's key and match this fingerprint and
                // extraction version. Its source needs a supported extension, and its original
                // text must equal the source context.
                if (source is null || proposal is null || decisionKey != RevisionDraftKey.From(result)
                    || source.Fingerprint != Fingerprint || source.ExtractionVersion != ExtractionVersion
                    || string.IsNullOrWhiteSpace(source.Source)
                    || !TextExtractionVersions.Supports(ExtractionVersion, Path.GetExtension(source.Source))
                    || proposal.Original is null || source.Length != proposal.Original.Length
                    || source.Context != proposal.Original || !ValidHash(source.PageTextDigest) || !proposal.Changed)
                    throw new InvalidDataException("改稿草稿與原文來源不符。");
                proposal.Accepting(source.Context);
                // 同一段落中不可與其他已採用範圍重疊，也不可混用不同頁面文字摘要的建議。
                if (accepted.Any(p => p.Key != decisionKey
                    && p.Key.Position == decisionKey.Position
                    && (p.Value.Source.PageTextDigest != source.PageTextDigest
                        || (p.Key.Offset + p.Key.Length > decisionKey.Offset
                            && decisionKey.Offset + decisionKey.Length > p.Key.Offset))))
                    throw new InvalidDataException("此建議與已採用範圍重疊；請先移除該範圍的舊建議，再採用新建議。");
                // At one Position, ranges 5..8 and 7..9 overlap because 8 > 7 and 9 > 5. An equal
                // key is skipped by that check and simply replaced here.
                accepted[decisionKey] = result;
            }
            else if (!accepted.Remove(decisionKey))
                throw new InvalidDataException("找不到要移除的改稿決定。");
        }
    }

    public RevisionDraft Accept(RevisionResult result) => Append(new(RevisionDraftKey.From(result), result));

    public RevisionDraft AcceptMany(RevisionResult[] results)
    {
        Validate();     // 批次只附加在修訂版次序列末端；Step 會繼續保護批次邊界。
        // The limit of 2000 - Cursor keeps the log, which is truncated at Cursor, within its cap.
        // Duplicate keys in a batch are refused before anything is applied.
        if (results is null || results.Length == 0 || results.Length > 2000 - Cursor
            || results.Any(x => x?.Source is null)
            || results.Select(RevisionDraftKey.From).Distinct().Count() != results.Length)
            throw new InvalidDataException("批次採用的數量無效、超過紀錄上限或含重複位置；未採用任何建議。");
        Guid group = Guid.NewGuid();
        RevisionDecision[] appended = [.. Decisions.Take(Cursor), .. results.Select(r =>
            new RevisionDecision(RevisionDraftKey.From(r), r, group))];
        // Version rises to 2 for Unknown extraction, because Validate rejects groups below Version
        // 2.
        return (this with
        {
            Decisions = appended,
            Cursor = appended.Length,
            Version = ExtractionVersion == TextExtractionVersion.Unknown ? 2 : 3,
        }).Advance();
    }
    public RevisionDraft Remove(RevisionDraftKey key) => Append(new(key, null));

    private RevisionDraft Append(RevisionDecision decision)
    {
        Validate();
        RevisionDraft draft = this with
        {
            Decisions = [.. Decisions.Take(Cursor), decision],
            Cursor = Cursor + 1,   // 修改時丟棄 redo 分支，與一般編輯器一致。
        };
        return draft.Advance();
    }

    public RevisionDraft Step(bool forward)
    {
        Validate();
        if (forward ? !CanRedo : !CanUndo) return this;
        int next = Cursor + (forward ? 1 : -1);
        // Example with groups [none, G, G, G] and Cursor 4, stepping back: next starts at 3 and
        // walks back while the previous entry is G, so it lands on 1.
        Guid? group = Decisions[forward ? Cursor : Cursor - 1].Group;
        if (group is not null)
        {
            if (forward) while (next < Decisions.Length && Decisions[next].Group == group) next++;
            else while (next > 0 && Decisions[next - 1].Group == group) next--;
        }
        return (this with { Cursor = next }).Advance();
    }

    private RevisionDraft Advance()
    {
        if (Revision == int.MaxValue) throw new InvalidDataException("改稿修訂次數已達上限。");
        RevisionDraft draft = this with { Revision = Revision + 1 };
        // Validating the copy makes each change all-or-nothing.
        draft.Validate();
        return draft;
    }
}
