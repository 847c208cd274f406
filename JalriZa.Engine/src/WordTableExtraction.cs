namespace JalriZa.Engine;

using JalriZa.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// 擷取現存 Word XML 表格合併結構。
/// </summary>
public static class WordTableExtraction {
	static readonly string[] Namespaces = {
		"http://schemas.openxmlformats.org/wordprocessingml/2006/main",
		"http://purl.oclc.org/ooxml/wordprocessingml/main"
	};

	static InvalidDataException Invalid() => new("Word 表格合併或格線結構不完整，未猜測儲存格位置。");
	static bool Is(XElement e, string name) => e.Name.LocalName == name && Namespaces.Contains(e.Name.NamespaceName);
	static XElement? Ancestor(XElement e, string name) => e.Ancestors().FirstOrDefault(a => Is(a, name));
	static XElement[] Children(XContainer? e, string name) => e?.Elements().Where(a => Is(a, name)).ToArray() ?? [];
	static XElement[] Descendants(XContainer e, string name) => e.Descendants().Where(a => Is(a, name)).ToArray();
	static string? Value(XElement e) => e.Attributes().FirstOrDefault(a => a.Name.LocalName == "val" && Namespaces.Contains(a.Name.NamespaceName))?.Value;

	/// <summary>
	/// Reads a val that must appear at most once: absent gives fallback, while duplicates,
	/// non-digits (a sign included) or values outside 1..16384 (0..16384 when zero is set) throw.
	/// </summary>
	static int Number(XElement? node, string name, int fallback, bool zero = false) {
		XElement[] items = Children(node, name);
		if (items.Length > 1) throw Invalid();
		if (items.Length == 0) return fallback;
		string? value = Value(items[0]);
		if (string.IsNullOrEmpty(value) || value.Any(c => c < '0' || c > '9') || !int.TryParse(value, out int n) || n < (zero ? 0 : 1) || n > 16384) throw Invalid();
		return n;
	}

	/// <summary>
	/// Absent gives null, a missing val counts as "continue", and any value other than restart or
	/// continue throws.
	/// </summary>
	static string? Merge(XElement? props, string name) {
		XElement[] items = Children(props, name);
		if (items.Length > 1) throw Invalid();
		if (items.Length == 0) return null;
		string value = Value(items[0]) ?? "continue";
		if (value is not ("restart" or "continue")) throw Invalid();
		return value;
	}

	/// <summary>
	/// Joins the cell's paragraphs with newlines and skips text inside nested tables, because each
	/// paragraph must have this cell as its nearest tc and each node this paragraph as its nearest
	/// p; deleted text (delText) is kept, and tabs and breaks become \t and \n.
	/// </summary>
	static string Text(XElement cell) => string.Join("\n", Descendants(cell, "p").Where(p => ReferenceEquals(Ancestor(p, "tc"), cell)).Select(p => string.Concat(p.Descendants().Where(n => ReferenceEquals(Ancestor(n, "p"), p) && Namespaces.Contains(n.Name.NamespaceName)).Select(n => n.Name.LocalName switch { "t" or "delText" => n.Value, "tab" => "\t", "br" or "cr" => "\n", _ => "" }))));

	public static ExtractedTable[] Extract(byte[] data, CancellationToken token = default) {
		token.ThrowIfCancellationRequested();
		var package = OfficeTablePackage.Read(data, "word/document.xml", token);
		// The hash covers the whole input, so every table from one package carries the same value.
		string hash = Convert.ToHexStringLower(SHA256.HashData(data));
		List<ExtractedTable> tables = [];
		int chars = 0, cells = 0;
		// Ordinal order keeps table order and indices stable whatever the order of package
		// entries.
		foreach (string path in package.Keys.Where(p => p.StartsWith("word/") && p.EndsWith(".xml")).Order(StringComparer.Ordinal)) {
			token.ThrowIfCancellationRequested();
			string xml;
			try {
				xml = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(package[path]);
			} catch (DecoderFallbackException) {
				throw Invalid();
			}
			// A textual check before parsing; the reader settings below also prohibit DTDs.
			if (xml.Contains("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) || xml.Contains("<!ENTITY", StringComparison.OrdinalIgnoreCase)) throw Invalid();
			XDocument document;
			try {
				using XmlReader reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32L * 1024 * 1024 });
				document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
			} catch (XmlException) {
				throw Invalid();
			}
			// Only the main part must have a document root; other parts are scanned for tables
			// whatever their root.
			if (path == "word/document.xml" && (document.Root is null || !Is(document.Root, "document"))) throw Invalid();
			XElement[] all = Descendants(document, "tbl");
			// all includes nested tables, which are extracted as tables of their own and count
			// toward the 1000 limit.
			if (all.Length + tables.Count > 1_000) throw Invalid();
			for (int tableIndex = 0; tableIndex < all.Length; tableIndex++) {
				ExtractedTable table = ExtractTable(all[tableIndex], all, hash, path, tableIndex, token);
				cells += table.Cells.Length;
				chars += table.Cells.Sum(c => c.Text.Length);
				// These totals run across all parts: after 99,990 cells, a 20-cell table passes
				// 100,000 and the whole call fails.
				if (cells > 100_000 || chars > 4_000_000) throw Invalid();
				tables.Add(table);
			}
		}
		return tables.ToArray();
	}

	/// <summary>
	/// A cell of the current row awaiting vertical resolution, with its vMerge value and whether it
	/// opened an hMerge run that later cells may extend.
	/// </summary>
	record Pending(ExtractedTableCell Cell, string? Vertical, bool Horizontal);

	static ExtractedTable ExtractTable(XElement table, XElement[] all, string hash, string part, int index, CancellationToken token) {
		// Only rows whose nearest tbl is this table; rows of nested tables belong to their own
		// table.
		XElement[] rows = Descendants(table, "tr").Where(r => ReferenceEquals(Ancestor(r, "tbl"), table)).ToArray();
		if (rows.Length > 10_000 || rows.Length == 0) throw Invalid();
		// Starts from the gridCol count and is raised below to the widest row, so a missing
		// tblGrid starts at 0.
		int declared = Children(Children(table, "tblGrid").FirstOrDefault(), "gridCol").Length;
		List<ExtractedTableCell> result = [];
		// open maps a grid column to the index in result of a vertically merged cell that can
		// still grow; it is rebuilt from next after each row, so a chain not continued in a row
		// closes.
		var open = new Dictionary<int, int>();
		HashSet<string> flags = ["pagination-unresolved"];
		var tracked = table.Descendants().Where(n => ReferenceEquals(Ancestor(n, "tbl"), table) && Namespaces.Contains(n.Name.NamespaceName));
		if (tracked.Any(n => n.Name.LocalName is "ins" or "del" or "moveFrom" or "moveTo")) flags.Add("tracked-changes-included");
		if (tracked.Any(n => n.Name.LocalName is "vanish" or "webHidden")) flags.Add("hidden-text-included");
		for (int r = 0; r < rows.Length; r++) {
			token.ThrowIfCancellationRequested();
			XElement row = rows[r];
			XElement? props = Children(row, "trPr").FirstOrDefault();
			int column = Number(props, "gridBefore", 0, zero: true);
			List<Pending> rowStarts = [];
			XElement[] cells = Descendants(row, "tc").Where(c => ReferenceEquals(Ancestor(c, "tr"), row) && ReferenceEquals(Ancestor(c, "tbl"), table)).ToArray();
			if (cells.Length > 16_384) throw Invalid();
			for (int cellIndex = 0; cellIndex < cells.Length; cellIndex++) {
				XElement cell = cells[cellIndex];
				XElement? cellProps = Children(cell, "tcPr").FirstOrDefault();
				int span = Number(cellProps, "gridSpan", 1);
				// Keeps column + span within 16384 without risking integer overflow.
				if (column > 16_384 - span) throw Invalid();
				string? vertical = Merge(cellProps, "vMerge"), horizontal = Merge(cellProps, "hMerge");
				// Indices into all of tables whose nearest tc is this cell, linking the cell to
				// tables extracted separately.
				int[] nested = all.Select((t, i) => (t, i)).Where(x => ReferenceEquals(Ancestor(x.t, "tc"), cell)).Select(x => x.i).ToArray();
				if (nested.Length != 0) flags.Add("nested-tables-linked");
				var DetailPreview = new ExtractedTableCell(r, column, 1, span, Text(cell), [new(r, cellIndex)], nested);
				if (horizontal == "continue") {
					// A continue needs an hMerge restart just before it in the same row with the
					// same vMerge value: a restart of span 1 at column 0 plus a continue of span 2
					// yields one cell at column 0 with span 3.
					if (rowStarts.Count == 0 || !rowStarts[^1].Horizontal || rowStarts[^1].Vertical != vertical) throw Invalid();
					rowStarts[^1] = rowStarts[^1] with { Cell = Append(DetailPreview, rowStarts[^1].Cell with { ColumnSpan = rowStarts[^1].Cell.ColumnSpan + span }) };
					flags.Add("legacy-horizontal-merge");
				} else rowStarts.Add(new(DetailPreview, vertical, horizontal == "restart"));
				column += span;
			}
			// gridAfter adds trailing grid columns that widen declared but add no cells.
			int width = Number(props, "gridAfter", 0, zero: true); if (column > 16_384 - width) throw Invalid();
			declared = Math.Max(declared, column + width);
			Dictionary<int, int> next = [];
			foreach (Pending p in rowStarts) {
				ExtractedTableCell DetailPreview = p.Cell;
				if (p.Vertical == "continue") {
					// A continuation must match a cell opened at the same column with the same
					// span and ending at this row: a restart at row 0, column 2 (RowSpan 1) plus a
					// continue at row 1, column 2 gives RowSpan 2.
					if (!open.TryGetValue(DetailPreview.Column, out int b) || result[b].ColumnSpan != DetailPreview.ColumnSpan || result[b].Row + result[b].RowSpan != r) throw Invalid();
					result[b] = Append(DetailPreview, result[b] with { RowSpan = result[b].RowSpan + 1 });
					next[DetailPreview.Column] = b;
					if (DetailPreview.Text.Length != 0) flags.Add("merged-continuation-text");
				} else {
					// Only restart cells enter next; a cell without vMerge is added but can never
					// be continued.
					if (p.Vertical == "restart") next[DetailPreview.Column] = result.Count;
					result.Add(DetailPreview);
				}
			}
			open = next;
		}
		// Flags are sorted ordinally so the same input gives the same flag order.
		ExtractedTable parsed = new(1, hash, "docx", part, index, rows.Length, declared, result.ToArray(), [], flags.Order(StringComparer.Ordinal).ToArray());
		parsed.Validate(token);
		return parsed;
	}

	/// <summary>
	/// Folds a merged-away cell into the surviving one: texts are joined by a newline only when
	/// both are non-empty, origins keep their order, and nested indices are de-duplicated and
	/// sorted.
	/// </summary>
	static ExtractedTableCell Append(ExtractedTableCell source, ExtractedTableCell target) => target with {
		Text = source.Text.Length == 0 ? target.Text : target.Text + (target.Text.Length == 0 ? "" : "\n") + source.Text,
		Origins = [.. target.Origins, .. source.Origins],
		NestedTables = [.. target.NestedTables.Concat(source.NestedTables).Distinct().Order()]
	};
}
