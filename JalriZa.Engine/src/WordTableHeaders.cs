/*
 * Finds, for each table, its leading run of repeated header rows and their text, then lets Values
 * return that text for paragraphs in the table's other rows. The constructor scans everything
 * once, and Values is only a lookup by the paragraph's nearest table and row.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace JalriZa.Engine;

internal sealed class WordTableHeaders {
	readonly Dictionary<XElement, (HashSet<XElement> Rows, string Text)> tables = [];

	public WordTableHeaders(XDocument? document) {
		if (document is null) return;
		foreach (XElement table in document.Descendants().Where(e => e.Name.LocalName == "tbl")) {
			List<XElement> rows = [];
			foreach (XElement row in table.Elements().Where(e => e.Name.LocalName == "tr")) {
				XElement? props = row.Elements().Where(e => e.Name.LocalName == "trPr").Elements().FirstOrDefault(e => e.Name.LocalName == "tblHeader");
				if (props is null) break;
				string? value = props.Attributes().FirstOrDefault(a => a.Name.LocalName == "val")?.Value.ToLowerInvariant();
				// Header rows must be consecutive from the top, and the first row without an
				// enabled tblHeader ends the run; a missing or empty val counts as enabled.
				if (value is not (null or "" or "1" or "true" or "on")) break;
				rows.Add(row);
			}
			// Tables with no header rows, more than 16 header rows, or nested tables, fields,
			// drawings or embedded objects in their header rows are skipped.
			if (rows.Count is < 1 or > 16 || rows.SelectMany(r => r.Descendants()).Any(e => e.Name.LocalName is "tbl" or "fldSimple" or "instrText" or "fldChar" or "drawing" or "pict" or "object")) continue;
			XElement[] paragraphs = rows.SelectMany(r => r.Descendants().Where(e => e.Name.LocalName == "p")).ToArray();
			if (paragraphs.Any(p => OfficeVisibility.Paragraph(p) is not null)) continue; // 隱藏表格標題可能是敏感資訊；沿用正文規則拒絕。
			// Paragraph texts are concatenated with no separator, and text that is blank or longer
			// than 4096 characters is not stored.
			string text = string.Concat(paragraphs.SelectMany(p => p.Descendants().Where(e => e.Name.LocalName == "t")).Select(e => e.Value));
			if (!string.IsNullOrWhiteSpace(text) && text.Length <= 4096) tables[table] = (rows.ToHashSet(), text);
		}
	}

	public string[] Values(XElement paragraph) {
		XElement? table = paragraph.Ancestors().FirstOrDefault(e => e.Name.LocalName == "tbl");
		XElement? row = paragraph.Ancestors().FirstOrDefault(e => e.Name.LocalName == "tr");
		// Header rows themselves get nothing, and a paragraph in a nested table resolves to that
		// inner table.
		return table is not null && row is not null && tables.TryGetValue(table, out var header) && !header.Rows.Contains(row) ? [header.Text] : [];
	}
}
