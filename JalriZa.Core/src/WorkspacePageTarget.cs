/*
 * Resolves a page reference to its index in the current arrangement, or throws when that page can
 * no longer be confirmed.
 */
namespace JalriZa.Core;

/// <summary>綁定一次展示快照的頁面引用；它不會自行洩漏工作密碼或任意檔案路徑。</summary>
public sealed record WorkspacePageTarget(
    string Fingerprint, int SourcePage, int Revision, string? Occurrence = null)
{
    public int Position(PageArrangementState state)
    {
        state.Validate();
        var position = Array.FindIndex(state.Plan.Pages, p => p.SourcePage == SourcePage);
        if (Fingerprint != state.Plan.Fingerprint || Revision < 0 || position < 0)
            throw new InvalidDataException("來源頁面已不存在，請改用「開啟原工作」查看最新內容。");
        var page = state.Plan.Pages[position];
        // Source pages must carry no Occurrence; negative pages match by copied Occurrence, or, if
        // blank, only at an unchanged Revision.
        var stable = SourcePage >= 0 ? Occurrence == null
            : Occurrence != null ? page.Copied?.Occurrence == Occurrence : page.Blank != null && state.Revision == Revision;
        if (!stable) throw new InvalidDataException("來源插入頁已替換或變更，無法確認是同一頁；請開啟原工作。");
        return position;
    }
}
