/*
 * Keeps identity roles to a fixed list, and turns a reviewed mask back into a search hit, refusing
 * when its page is removed or the text at its offset no longer matches.
 */
using System;
using System.IO;
using System.Linq;

namespace JalriZa.Core;

public static class IdentityRole {
    public static readonly string[] Choices = ["", "原告", "被告", "聲請人", "相對人", "告訴人", "被害人",
        "證人", "代理人", "辯護人", "承辦人", "其他"];

    /// <summary>
    /// Array.IndexOf needs an exact match, so a role with different spacing or spelling throws.
    /// </summary>
    public static void Validate(string role) {
        if (Array.IndexOf(Choices, role) < 0) throw new InvalidDataException("請選擇清單中的角色；不會自動推定訴訟身分。");
    }
}

public record IdentityLocation(int Page, string MaskId, string Label) {
    // Rebuild the search/context location from the reviewed mask and refuse
    // if the text has changed since the user reviewed it.
    public CaseSearchHit LocateText(Job job, string text) {
        if (Page < 0 || Page >= job.Pages.Count || job.Pages[Page].Removed) throw new InvalidDataException("這筆資料的位置已移除。");
        var mask = job.Pages[Page].Masks.FirstOrDefault(item => item.Id == MaskId);
        // The bounds check runs before slicing, so the span stays in range: a start of 10 with a
        // 3-character mask in 12-character text fails, because 10 > 9.
        if (mask?.Start is not int start || start < 0 || mask.Text.Length == 0
            || start > text.Length - mask.Text.Length || !text.AsSpan(start, mask.Text.Length).SequenceEqual(mask.Text.AsSpan())) {
            throw new InvalidDataException("文字位置與目前原文不符，請重新檢查標記。");
        }
        return new CaseSearchHit(job.Fingerprint, job.Source, Path.GetExtension(job.Source).TrimStart('.'),
            Label, mask.Text, Page, start, mask.Text.Length);
    }
}
