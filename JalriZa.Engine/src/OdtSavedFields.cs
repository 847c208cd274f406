/*
 * Turns an ODT package into one whose fields, hyperlinks and computed table cells hold only their
 * last saved display text. Prepare reads the archive once. Then, for content.xml and then
 * styles.xml, it expands repeated table rows and cells, runs the freeze passes and rejects
 * constructs it cannot fix. It then rewrites fields and cells from the innermost element outward
 * and writes the part back as unformatted UTF-8. OdtTableCells guards the expansion, and its cell
 * and byte counters are shared by both parts, so its caps apply to the package as a whole.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace JalriZa.Engine;

public static class OdtSavedFields
{
	private static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0", Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0", Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0", XLink = "http://www.w3.org/1999/xlink";
	private static readonly XNamespace Form = "urn:oasis:names:tc:opendocument:xmlns:form:1.0";
	/// <summary>
	/// Local names, in the text namespace, of the field elements that are replaced by their stored
	/// display text.
	/// </summary>
	private static readonly HashSet<string> Fields = new("date time page-number page-continuation author-name author-initials chapter file-name template-name sheet-name variable-set variable-get variable-input user-field-get user-field-input sequence expression text-input initial-creator creation-date creation-time description user-defined print-time print-date printed-by title subject keywords editing-cycles editing-duration modification-time modification-date creator database-display database-row-number database-name page-variable-get reference-ref bookmark-ref note-ref sequence-ref dde-connection table-formula page-count word-count character-count paragraph-count table-count image-count object-count sender-firstname sender-lastname sender-initials sender-title sender-position sender-email sender-phone-private sender-fax sender-company sender-phone-work sender-street sender-city sender-postal-code sender-country sender-state-or-province bibliography-mark".Split(' '));
	private static readonly HashSet<string> Declarations = new() { "variable-decls", "user-field-decls", "sequence-decls", "dde-connection-decls" };
	/// <summary>
	/// Text elements whose presence makes Prepare reject the whole package.
	/// </summary>
	private static readonly HashSet<string> Unsupported = new() { "meta-field", "script", "execute-macro" };
	/// <summary>
	/// Elements counted as visible body text; a declaration or table cell holding one is treated as
	/// having real content.
	/// </summary>
	internal static bool IsUnit(XElement node) => node.Name.Namespace == Text && node.Name.LocalName is "p" or "h" or "note-citation" or "ruby-text";
	public static byte[] Prepare(byte[] bytes)
	{
		// Meta fields and metadata binding are prepared on the raw bytes before the parts are
		// read, and the final metadata cleanup runs on the rewritten archive.
		Dictionary<string, byte[]> parts = OdtArchive.Read(OdtMetadataCleanup.PrepareForBinding(OdtMetaFields.Prepare(bytes)));
		// cells numbers the fixed variables, while extraCells and extraBytes are the expansion
		// budget carried over from content.xml to styles.xml.
		int cells = 0, extraCells = 0, extraBytes = 0;
		foreach (string path in new[] { "content.xml", "styles.xml" })
		{
			// A missing part is skipped, not treated as an error.
			if (!parts.TryGetValue(path, out byte[]? data))
				continue;
			XDocument doc = OdtArchive.Xml(data);
			// Repeats are expanded first, so each copied cell is then converted on its own like
			// any other cell.
			OdtTableCells.Expand(doc, ref extraCells, ref extraBytes);
			OdtLinkedContent.Freeze(doc);
			OdtIndexContent.Freeze(doc);
			OdtFormText.Freeze(doc);
			OdtDatabaseFields.Freeze(doc);
			// Snapshot of the tree taken before any rewrite; both passes below iterate this array,
			// not the live document.
			XElement[] nodes = doc.Descendants().ToArray();
			foreach (XElement node in nodes)
			{
				OdtBulletStyle.Prepare(node);
				// Table-cell styles lose their number format, matching the cells below, which end
				// up typed as strings.
				if (node.Name.Namespace == OdtTextPackage.Style && node.Name.LocalName is "style" or "default-style" && (string?)node.Attribute(OdtTextPackage.Style + "family") == "table-cell")
					node.Attribute(OdtTextPackage.Style + "data-style-name")?.Remove();
				if (node.Name.Namespace == Text && Unsupported.Contains(node.Name.LocalName)
					|| node.Name.Namespace == Table && node.Name.LocalName is "table-source" or "dde-source"
					|| node.Name.Namespace == Form && !node.Ancestors().Any(e => e.Name == Office + "forms"))
					throw new InvalidDataException("ODT 含尚未支援的條件欄位、外部資料或表單，請先轉成固定文字。");
				// Only text:a may carry an xlink:href; any other linked element throws.
				if (node.Attribute(XLink + "href") != null && node.Name != Text + "a")
					throw new InvalidDataException("ODT 含非文字超連結的外部來源，無法直接處理。");
			}
			// Reverse document order visits children before their parents, so nested fields are
			// already replaced when the enclosing element is examined. A field that contains one
			// then fails the nested-content check unless a selection resolves it.
			foreach (XElement node in nodes.Reverse())
			{
				// The root element has no parent element and is skipped.
				if (node.Parent == null)
					continue;
				string local = node.Name.LocalName;
				if (node.Name.Namespace == Text && Declarations.Contains(local))
				{
					// Known declaration containers bind variables, never render text.
					if (node.Descendants().Any(IsUnit))
						throw new InvalidDataException("ODT 欄位宣告含正文，無法安全移除。");
					node.Remove();
					continue;
				}
				if (node.Name == Text + "hidden-paragraph")
				{
					// The hidden paragraph must be empty and sit inside a paragraph or heading.
					// Its saved state is then frozen into a constant condition: ooow:1 when
					// hidden, ooow:0 otherwise.
					if (node.Elements().Any() || !node.Ancestors().Any(e => e.Name == Text + "p" || e.Name == Text + "h"))
						throw OdtFieldChoice.Invalid();
					bool hidden = OdtFieldChoice.Hidden(node);
					node.RemoveAttributes();
					node.RemoveNodes();
					node.SetAttributeValue(Text + "condition", hidden ? "ooow:1" : "ooow:0");
					node.SetAttributeValue(Text + "is-hidden", hidden ? "true" : "false");
					continue;
				}
				// Resolved for every element; a non-null selection makes even an unlisted text
				// element count as a field.
				OdtFieldChoice.Selection? selection = OdtFieldChoice.Resolve(node);
				if (node.Name.Namespace == Text)
					if (Fields.Contains(local) || local is "a" || selection != null)
					{
						// Fields with display none show nothing and are dropped entirely.
						if ((string?)node.Attribute(Text + "display") == "none")
						{ node.Remove(); continue; }
						bool constantEmpty = OdtTextPackage.IsConstantField(node) && (string?)node.Attribute(Office + "string-value") == "";
						// An empty stored value is accepted only for links, selections, constant
						// fields saved as an empty string, and database fields that allow it.
						if (local != "a" && selection == null && !constantEmpty && !OdtDatabaseFields.AllowsEmptyDisplay(local) && node.Value.Length == 0)
							throw new InvalidDataException("ODT 欄位缺少已儲存的顯示文字，請先在文書軟體更新欄位並儲存。");
						// Only the style and class attributes survive; for text:a this drops the
						// href and keeps the link's content.
						XElement replacement = new(Text + "span", node.Attributes().Where(a => a.Name == Text + "style-name" || a.Name == Text + "class-names"));
						XNode fixedValue;
						if (local == "a")
							replacement.Add(node.Nodes());
						else
						{
							if (selection == null && node.Elements().Any())
								throw new InvalidDataException("ODT 欄位含不支援的巢狀內容。");
							string text = selection?.Value ?? node.Value;
							// The counter makes each variable name unique, such as
							// JalriZaFixed1 and JalriZaFixed2 across both parts.
							cells++;
							// A selection with a Hidden flag becomes hidden-text with a constant
							// condition; otherwise the text is pinned in a string variable-set
							// that displays its value.
							fixedValue = selection?.Hidden is bool hidden
								? new XElement(Text + "hidden-text", new XAttribute(Text + "condition", hidden ? "ooow:1" : "ooow:0"),
									new XAttribute(Text + "is-hidden", hidden ? "true" : "false"), new XAttribute(Text + "string-value", text), new XText(text))
								: new XElement(Text + "variable-set", new XAttribute(Text + "name", "JalriZaFixed" + cells), new XAttribute(Text + "display", "value"),
									new XAttribute(Office + "value-type", "string"), new XAttribute(Office + "string-value", text), new XText(text));
							// With no style to keep, the fixed element replaces the field directly
							// instead of being wrapped in an empty span.
							if (replacement.HasAttributes)
								replacement.Add(fixedValue);
							else
								replacement = (XElement)fixedValue;
						}
						node.ReplaceWith(replacement); continue;
					}
				if (node.Name.Namespace == Table && local is "table-cell" or "covered-table-cell")
				{
					string? display = (string?)node.Attribute(Office + "string-value");
					bool unit = node.Descendants().Any(IsUnit);
					bool formatted = new[] { "value", "string-value", "date-value", "time-value", "boolean-value" }.Any(key => node.Attribute(Office + key) != null);
					bool dynamic = node.Attribute(Table + "formula") != null;
					// A cell showing a value without any paragraph gets one built from
					// office:string-value. For example, value-type string with string-value Total
					// gains a text:p reading Total, whereas a float cell, or one with a formula,
					// that has no paragraph throws instead.
					if (!unit && (formatted || dynamic))
					{
						if (display == null || (string?)node.Attribute(Office + "value-type") != "string" || dynamic)
							throw new InvalidDataException("ODT 表格缺少格式化後的顯示文字，請先在文書軟體儲存。");
						node.Add(new XElement(Text + "p", OdtTextPackage.Encode(display)));
					}
					// All value and formula attributes are then stripped, so the cell keeps only
					// its text.
					foreach (XAttribute a in node.Attributes().ToArray())
					{
						if (a.Name.Namespace == Office && new[] { "value-type", "value", "string-value", "date-value", "time-value", "boolean-value", "currency" }.Contains(a.Name.LocalName)
							|| a.Name == Table + "formula")
							a.Remove();
					}
					// Cells with text are retyped as string; an empty cell without a string-value
					// is left untyped.
					if (unit || display != null)
						node.SetAttributeValue(Office + "value-type", "string");
				}
			}
			// Serialized without formatting, so no indentation whitespace is added between
			// elements.
			parts[path] = Encoding.UTF8.GetBytes(doc.ToString(SaveOptions.DisableFormatting));
		}
		return OdtMetadataCleanup.Prepare(OdtArchive.Write(parts));
	}
}

/// <summary>
/// Expands row and column repeat counts into real copies, accepting only simple rows and cells and
/// refusing more than 20000 extra cells or 2 MiB of extra XML.
/// </summary>
internal static class OdtTableCells
{
	private static readonly XNamespace Table = OdtTextPackage.Table, Text = OdtTextPackage.Text, Office = OdtTextPackage.Office;
	const int MaxCells = 20000, MaxBytes = 2 << 20;
	private static InvalidDataException Invalid() => new("ODT 重複表格的範圍、內容或容量無法安全展開，請先在文書軟體另存展開的表格。");
	/// <summary>
	/// Reads a repeat or span count. An absent attribute means 1; otherwise only plain ASCII digits
	/// from 1 to 20000 pass, so signs, spaces and overflow all throw.
	/// </summary>
	private static int Count(XElement node, string name)
	{
		string? s = (string?)node.Attribute(Table + name);
		if (s == null) return 1;
		if (s.Length == 0 || s.Any(c => c is < '0' or > '9') || !int.TryParse(s, System.Globalization.NumberStyles.None,
			System.Globalization.CultureInfo.InvariantCulture, out int n) || n is < 1 or > 20000) throw Invalid();
		return n;
	}
	/// <summary>
	/// Checks that a cell is simple enough to copy: no row span, no column span when repeated
	/// sideways, only known table and office attributes, and descendants limited to text
	/// paragraphs, spans, spaces, tabs and line breaks.
	/// </summary>
	private static void Cell(XElement node, bool horizontal)
	{
		if (node.Name.Namespace != Table || node.Name.LocalName is not ("table-cell" or "covered-table-cell") || Count(node, "number-rows-spanned") != 1 || !horizontal && Count(node, "number-columns-spanned") != 1)
			throw Invalid();
		foreach (XAttribute a in node.Attributes().Where(a => !a.IsNamespaceDeclaration))
			if (!(a.Name.Namespace == Table && a.Name.LocalName is "style-name" or "number-columns-repeated" or "number-columns-spanned" or "number-rows-spanned" or "formula")
				&& !(a.Name.Namespace == Office && a.Name.LocalName is "value-type" or "date-value" or "time-value" or "string-value" or "value" or "boolean-value" or "currency"))
				throw Invalid();
		foreach (XElement child in node.Descendants())
			if (child.Name.Namespace != Text || child.Name.LocalName is not ("p" or "span" or "s" or "tab" or "line-break")
				|| child.Attributes().Any(a => !a.IsNamespaceDeclaration
					&& !(a.Name.Namespace == Text && (a.Name.LocalName == "style-name" || child.Name == Text + "s" && a.Name.LocalName == "c"))
					&& a.Name != XNamespace.Xml + "lang"))
				throw Invalid();
	}
	internal static void Expand(XDocument doc, ref int extraCells, ref int extraBytes)
	{
		// Reverse order expands cells inside a row before the row itself, so a repeated row clones
		// its already expanded cells.
		XElement[] nodes = doc.Descendants().Reverse().ToArray();
		foreach (XElement node in nodes)
		{
			XAttribute? rowRepeat = node.Attribute(Table + "number-rows-repeated"), columnRepeat = node.Attribute(Table + "number-columns-repeated");
			XAttribute? marker = rowRepeat ?? columnRepeat;
			if (marker == null) continue;
			bool rows = rowRepeat != null;
			if (node.Name.Namespace != Table || rowRepeat != null && columnRepeat != null
				|| (rows ? node.Name.LocalName != "table-row" : node.Name.LocalName is not ("table-column" or "table-cell" or "covered-table-cell")))
				throw Invalid();
			int repeat = Count(node, rows ? "number-rows-repeated" : "number-columns-repeated");
			// Repeated columns and a repeat of 1 are left as written.
			if (node.Name == Table + "table-column" || repeat == 1) continue;
			XElement parent = node.Parent ?? throw Invalid();
			int cellsPerUnit;
			if (rows)
			{
				if (parent.Name.Namespace != Table || parent.Name.LocalName is not ("table" or "table-header-rows" or "table-rows" or "table-row-group")
					|| node.Attributes().Any(a => !a.IsNamespaceDeclaration && !(a.Name.Namespace == Table
						&& a.Name.LocalName is "style-name" or "default-cell-style-name" or "visibility" or "number-rows-repeated")))
					throw Invalid();
				XElement[] cells = node.Elements().ToArray();
				if (cells.Length == 0) throw Invalid();
				// rowSpan counts the covered cells still owed to the last spanning cell. A cell
				// spanning 3 columns sets it to 2, and exactly two covered cells must then follow
				// before the next ordinary cell.
				int rowSpan = 0;
				foreach (XElement cell in cells)
				{
					Cell(cell, true);
					if (cell.Name == Table + "covered-table-cell")
					{
						if (rowSpan <= 0 || Count(cell, "number-columns-spanned") != 1) throw Invalid();
						rowSpan--;
					}
					else
					{
						if (rowSpan != 0) throw Invalid();
						rowSpan = Count(cell, "number-columns-spanned") - 1;
					}
				}
				if (rowSpan != 0) throw Invalid();
				cellsPerUnit = cells.Length;
			}
			else
			{
				if (parent.Name != Table + "table-row") throw Invalid();
				Cell(node, false);
				cellsPerUnit = 1;
			}
			// The check divides the remaining budget instead of multiplying, which avoids integer
			// overflow. Example: a row of 4 cells repeated 1001 times gives 1000 copies; 4 <=
			// 20000 / 1000 passes, and 4000 is added to extraCells.
			int copies = repeat - 1;
			int bytes = Encoding.UTF8.GetByteCount(node.ToString(SaveOptions.DisableFormatting));
			// Refuse decompression-bomb output.
			if (cellsPerUnit > (MaxCells - extraCells) / copies || bytes > (MaxBytes - extraBytes) / copies)
				throw Invalid();
			extraCells += copies * cellsPerUnit;
			extraBytes += copies * bytes;
			// The marker is removed before cloning, so the copies carry no repeat count.
			marker.Remove();
			node.AddAfterSelf(Enumerable.Range(0, copies).Select(_ => new XElement(node)));
		}
	}
}
