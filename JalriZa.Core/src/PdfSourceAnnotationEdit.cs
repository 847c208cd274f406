/*
 * Checks an edit to one existing annotation in a source PDF, identified by a "page:index" id.
 * Position parses that id and Validate applies every rule, throwing InvalidDataException on the
 * first failure. HistoryId prefixes the id with "source:" and is left out of JSON.
 */
namespace JalriZa.Core;

using System.IO;
using System.Text.Json.Serialization;

public sealed record PdfSourceAnnotationEdit(
    string Id,
    string Kind,
    bool Deleted = false,
    string? Contents = null,
    string? Author = null,
    string? Subject = null)
{
    [JsonIgnore]
    public string HistoryId => $"source:{Id}";

    /// <summary>
    /// The id must be exactly two runs of ASCII digits, each below 100000, written in canonical
    /// form. For example, "03:1" parses to page 3, but it formats back as "3:1", so it is rejected.
    /// </summary>
    public static (int Page, int Index)? Position(string? id)
    {
        if (id is null) return null;
        var parts = id.Split(':');
        int page, index;
        if (parts.Length != 2 || parts.Any(p => p.Length == 0 || p.Any(c => c is < '0' or > '9'))
            || !int.TryParse(parts[0], out page) || !int.TryParse(parts[1], out index)
            || page is < 0 or >= 100_000 || index is < 0 or >= 100_000 || id != $"{page}:{index}") return null;
        return (page, index);
    }

    public void Validate()
    {
        // Kind must be 1–64 ASCII letters and may not be Widget, Link or Popup.
        if (Position(Id) is null || string.IsNullOrEmpty(Kind) || Kind.Length > 64
            || Kind.Any(c => c is not ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z')))
            || Kind is "Widget" or "Link" or "Popup") throw Invalid();
        if (Deleted)
        {
            // A deletion must carry no replacement fields.
            if (Contents is not null || Author is not null || Subject is not null) throw Invalid();
            return;
        }
        // A non-deleted edit has to change at least one field.
        if (Contents is null && Author is null && Subject is null) throw Invalid();
        // Contents may be replaced only for the listed kinds. Any other kind still accepts Author
        // and Subject.
        if (Contents is not null && Kind is not ("Text" or "Highlight" or "Underline" or "StrikeOut"
            or "Squiggly" or "Square" or "Circle" or "Ink" or "Stamp"))
            throw new InvalidDataException("此批註的文字涉及頁面外觀，目前不能只修改評論。");
        foreach (var value in new[] { (Text: Contents, Limit: 4_000, Multiline: true), (Text: Author, Limit: 128, Multiline: false), (Text: Subject, Limit: 256, Multiline: false) })
        {
            if (value.Text is null) continue;
            if (value.Text.Length > value.Limit) throw Invalid();
            for (var i = 0; i < value.Text.Length; i++)
            {
                var c = value.Text[i];
                if (char.IsHighSurrogate(c))
                {
                    // A high surrogate needs a low surrogate right after it. The ++i steps past
                    // that pair, so the low half is not checked a second time.
                    if (i + 1 < value.Text.Length && char.IsLowSurrogate(value.Text[++i])) continue;
                    throw Invalid();
                }
                // This allows any non-control character that is not a lone low surrogate, which
                // rules out C0, DEL and C1 (U+007F–U+009F). Newline, carriage return and tab are
                // allowed only in Contents.
                if (!char.IsLowSurrogate(c) && (c >= ' ' && (c < '\u007F' || c > '\u009F')
                    || value.Multiline && c is '\n' or '\r' or '\t')) continue;
                throw Invalid();
            }
        }
    }

    private static InvalidDataException Invalid() => new("原有批註修改資料無效，未更新草稿。");
}
