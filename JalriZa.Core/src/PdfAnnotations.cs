/*
 * Builds the rows of a filterable PDF annotation list from an annotation index. Items are first
 * filtered by query, kind, hidden state and, optionally, the caller's set of important IDs. When
 * grouping is on and the index has conversations, each conversation with at least one shown item
 * gets a header row followed by its shown items. Otherwise the shown items are listed flat. Titles
 * and previews are trimmed by whole text elements, so combined characters are never split.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalriZa.Core;

public sealed record PdfAnnotationList(PdfAnnotationListRow[] Rows, string[] VisibleIDs)
{
    public static PdfAnnotationList Make(
        PdfAnnotationIndex index,
        string query = "",
        string kind = "",
        bool includeHidden = false,
        bool grouped = true,
        IReadOnlySet<string>? important = null,
        bool onlyImportant = false)
    {
        important ??= new HashSet<string>(StringComparer.Ordinal);
        // A null important set becomes empty, so no item is starred, and onlyImportant then hides
        // every item.
        var shown = index.Items.Where(i => i.Matches(query, kind, includeHidden) && (!onlyImportant || important.Contains(i.Id))).ToArray();
        var rows = new List<PdfAnnotationListRow>();
        if (grouped && index.Conversations is { } conversations)
        {
            var shownByID = shown.ToDictionary(i => i.Id, StringComparer.Ordinal);
            var allByID = index.Items.ToDictionary(i => i.Id, StringComparer.Ordinal);
            foreach (var conversation in conversations)
            {
                var members = conversation.ItemIDs.Where(shownByID.ContainsKey).Select(id => shownByID[id]).ToArray();
                if (members.Length == 0) continue;
                // The header title is built from all items in the conversation, including ones the
                // filter hid, so it stays stable while filtering.
                var source = PdfAnnotationItem.ConversationTitle(conversation.ItemIDs.Select(id => allByID[id]));
                // Header rows carry no item, so code reading Item must check for the "group:"
                // prefix first.
                rows.Add(new PdfAnnotationListRow("group:" + conversation.Id, null!, $"{source} · {members.Length} 則{(conversation.Broken ? " · 關係待核對" : "")}", "", ""));
                rows.AddRange(members.Select(item => new PdfAnnotationListRow("item:" + item.Id, item, $"{(important.Contains(item.Id) ? "★ " : "")}第 {item.Page + 1} 頁 · {item.Label}{(item.RelationshipLabel.Length == 0 ? "" : " · " + item.RelationshipLabel)}", Preview(item.SummaryText, 180), Preview(item.Author, 80))));
            }
        }
        else rows.AddRange(shown.Select(item => new PdfAnnotationListRow("item:" + item.Id, item, $"{(important.Contains(item.Id) ? "★ " : "")}第 {item.Page + 1} 頁 · {item.Label}{(item.RelationshipLabel.Length == 0 ? "" : " · " + item.RelationshipLabel)}", Preview(item.SummaryText, 180), Preview(item.Author, 80))));
        // VisibleIDs holds every matched item, even in grouped mode where an item outside all
        // conversations gets no row.
        return new PdfAnnotationList(rows.ToArray(), shown.Select(i => i.Id).ToArray());
    }

    internal static string Preview(string text, int limit)
    {
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        var n = 0;
        var c = 0;
        while (e.MoveNext())
        {
            // This cuts after limit whole text elements, where c is the end of the last element
            // kept; with limit 2, "abc" gives "ab…", while text of exactly limit elements is
            // returned unchanged.
            if (n++ == limit) return text[..c] + "…";
            c = e.ElementIndex + e.GetTextElement().Length;
        }
        return text;
    }
}

public sealed record PdfAnnotationListRow(string Id, PdfAnnotationItem Item, string Title, string Preview, string Author)
{
    /// <summary>
    /// Empty parts are dropped, so a group row's text is just its title.
    /// </summary>
    public string Text => string.Join("\n", new[] { Title, Preview, Author }.Where(s => s.Length > 0));
}
public record PdfAnnotationConversation(string Id, string[] ItemIDs, bool Broken);

public record PdfAnnotationPreview(Raster Raster, Box Bounds, string LocationStatus, string Fingerprint);
