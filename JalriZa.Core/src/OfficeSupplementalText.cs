using System.Text.RegularExpressions;

namespace JalriZa.Core;

public static class OfficeSupplementalText
{
    /// <summary>Supplemental document text is useful for redaction, but it is not immutably anchored to
    /// the exported page. Only reviewed body/table stories may create source jumps. Office exposes only one
    /// page-level Hidden bit, so PPTX rows are limited further to body/table paragraphs rather than guessing
    /// and highlighting notes, masters, or layouts. Other hidden ODF/XLSX stories are searched and reported
    /// in redaction progress, but never steal the focused preview page.</summary>
    public static bool Includes(string location, string extension, string? visibilityHint = null) => visibilityHint is not null || extension.ToLowerInvariant().TrimStart('.') switch
    {
        "odt" => !location.StartsWith("文件正文 · ", StringComparison.Ordinal),
        "xlsx" => location.Contains("（隱藏）") || !Regex.IsMatch(location, "^工作表「.+」 · [A-Z]{1,3}[1-9][0-9]*$"),
        "docx" => !location.StartsWith("文件正文") && !location.StartsWith("word/document.xml") || location.Contains("描述"),
        "pptx" => !Regex.IsMatch(location, "^投影片 [0-9]+ · (?:表格 .* · )?段落 [0-9]+$"),
        _ => false,
    };
}
