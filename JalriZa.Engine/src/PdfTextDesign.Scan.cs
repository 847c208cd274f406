using PdfSharp.Pdf;
using JalriZa.Core;

namespace JalriZa.Engine;

public static partial class PdfTextDesign {
  /// <summary>
  /// 讀取欄位：可編輯的是單一控制項的頂層文字、下拉及核取欄位，與各選項皆在頁面上的單選群組；
  /// 其他所有欄位名稱列為保留，不得重用。
  /// </summary>
  static Catalog Scan(PdfDocument doc, CancellationToken token) {
    var tree = new TreeState { known = new(ReferenceEqualityComparer.Instance),
      names = new(StringComparer.Ordinal), namedNodes = new(StringComparer.Ordinal),
      conflicts = new(StringComparer.Ordinal) };
    var roots = doc.Internals.Catalog.Elements.GetDictionary("/AcroForm")?.Elements.GetArray("/Fields");
    for (var i = 0; i < (roots?.Elements.Count ?? 0); i++) {
      token.ThrowIfCancellationRequested();
      Visit(roots!.Elements.GetDictionary(i) ?? throw new InvalidDataException("無法讀取表單欄位。"), "", 0, ref tree);
    }
    // Widgets are collected page by page and grouped under their terminal field: the widget
    // itself when it carries /T or has no parent, otherwise its /Parent.
    var pageOf = new Dictionary<PdfDictionary, int>(ReferenceEqualityComparer.Instance);
    var widgets = new Dictionary<PdfDictionary, List<PdfDictionary>>(ReferenceEqualityComparer.Instance);
    var order = new List<PdfDictionary>();
    for (var p = 0; p < doc.PageCount; p++) {
      var annots = doc.Pages[p].Elements.GetArray("/Annots");
      for (var i = 0; i < (annots?.Elements.Count ?? 0); i++) {
        token.ThrowIfCancellationRequested();
        if (annots!.Elements.GetDictionary(i) is not { } widget || widget.Elements.GetName("/Subtype") != "/Widget") continue;
        // A widget listed twice keeps its first page and makes its field read-only below.
        pageOf.TryAdd(widget, p);
        if (pageOf.Count > 100000) throw new InvalidDataException("欄位樹過深、重複或超過上限。");
        var field = widget.Elements.ContainsKey("/T") || widget.Elements.GetDictionary("/Parent") is not { } parent ? widget : parent;
        if (!widgets.TryGetValue(field, out var list)) { widgets.Add(field, list = []); order.Add(field); }
        list.Add(widget);
      }
    }
    var fields = new Dictionary<string, Entry>(StringComparer.Ordinal);
    var radios = new Dictionary<string, RadioEntry>(StringComparer.Ordinal);
    var reserved = new HashSet<string>(tree.names, StringComparer.Ordinal);
    foreach (var field in order) {
      token.ThrowIfCancellationRequested();
      var list = widgets[field];
      var name = FullName(field);
      if (field.Elements.GetName("/FT") == "/Sig") throw new InvalidDataException("這份 PDF 含簽章欄位。");
      var flags = field.Elements.GetInteger("/Ff");
      // Only top-level, uniquely named fields can be edited; the designer's names have no dots.
      if (name.Length == 0 || name.Contains('.') || tree.conflicts.Contains(name) || fields.ContainsKey(name)
        || radios.ContainsKey(name) || field.Elements.GetDictionary("/Parent") is not null) { reserved.Add(name); continue; }
      if (field.Elements.GetName("/FT") == "/Btn" && (flags & 1 << 15) != 0) {
        if (Radio(field, name) is { } radio) radios.Add(name, radio);
        reserved.Add(name);
        continue;
      }
      if (Single(field, name, list) is { } entry) { fields.Add(name, entry); reserved.Remove(name); }
      else reserved.Add(name);
    }
    return new(fields, reserved, radios);

    // A field is editable when it has exactly one widget, listed once on one page, and is a text
    // field, a dropdown with readable options or a checkbox with one on-state.
    Entry? Single(PdfDictionary field, string name, List<PdfDictionary> list) {
      if (list.Count != 1 || (field != list[0] && field.Elements.GetArray("/Kids")?.Elements.Count != 1)) return null;
      var widget = list[0];
      var page = pageOf[widget];
      var flags = field.Elements.GetInteger("/Ff");
      string? onName = null; PdfDesignOption[]? options = null; string value, preset;
      switch (field.Elements.GetName("/FT")) {
        case "/Tx":
          value = StringValue(field.Elements["/V"]) ?? ""; preset = StringValue(field.Elements["/DV"]) ?? "";
          if (field.Elements["/V"] is not null && StringValue(field.Elements["/V"]) is null) return null;
          break;
        case "/Ch":
          // Only single-choice dropdowns (combo set, multi-select bit 22 clear) with a string value.
          if ((flags & ComboFlag) == 0 || (flags & 1 << 21) != 0 || (options = ReadOptions(field)) is null
            || field.Elements["/V"] is not null && StringValue(field.Elements["/V"]) is null) return null;
          value = StringValue(field.Elements["/V"]) ?? ""; preset = StringValue(field.Elements["/DV"]) ?? "";
          break;
        case "/Btn":
          // Push buttons (bit 17) are not editable; a checkbox needs exactly one state besides Off.
          var states = widget.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N")?.Elements.Keys
            .Where(k => k != "/Off").ToArray();
          if ((flags & 1 << 16) != 0 || states is not { Length: 1 }) return null;
          onName = states[0][1..];
          value = field.Elements.ContainsKey("/V") ? field.Elements.GetName("/V").TrimStart('/') : "";
          preset = field.Elements.ContainsKey("/DV") ? field.Elements.GetName("/DV").TrimStart('/') : "";
          break;
        default: return null;
      }
      if (Bounds(widget, page) is not { } bounds) return null;
      return new(new(page, name, bounds, name, value, preset,
          (widget.Elements.GetInteger("/F") & 35) != 0, onName, options, (flags & EditFlag) != 0 && options is not null),
        field, widget, !tree.known.Contains(field));
    }

    // A radio group is editable when every kid is a widget on a page with its own unique on-state.
    RadioEntry? Radio(PdfDictionary field, string name) {
      var kids = field.Elements.GetArray("/Kids");
      if (kids is null || kids.Elements.Count is < 1 or > 1024) return null;
      var labels = field.Elements.GetArray("/Opt");
      var state = new RadioState { field = field, options = [] };
      var list = new List<PdfDictionary>();
      for (var i = 0; i < kids.Elements.Count; i++) {
        if (kids.Elements.GetDictionary(i) is not { } kid || kid.Elements.ContainsKey("/T")
          || !pageOf.TryGetValue(kid, out var page) || widgets[field].Count(w => w == kid) != 1) return null;
        var states = kid.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N")?.Elements.Keys
          .Where(k => k != "/Off").ToArray();
        if (states is not { Length: 1 } || state.options.Any(o => o.OriginalKey == states[0])
          || Bounds(kid, page) is not { } bounds) return null;
        // Labels come from /Opt in kid order when it matches; otherwise the state name is shown.
        var label = labels?.Elements.Count == kids.Elements.Count ? StringValue(labels.Elements[i]) : null;
        state.options.Add(new(label ?? states[0][1..], page, bounds, states[0], (kid.Elements.GetInteger("/F") & 35) != 0));
        list.Add(kid);
      }
      if (list.Count != widgets[field].Count) return null;
      return new(new(name, state.options.ToArray(), Index(BtnState("/V", ref state), ref state),
        Index(BtnState("/DV", ref state), ref state), name), field, list.ToArray());
    }

    // The widget rectangle read back as 0–1 fractions of the visible page.
    Box? Bounds(PdfDictionary widget, int page) {
      if (widget.Elements.GetArray("/Rect") is not { Elements.Count: 4 } rect) return null;
      var v = rect.Elements.Select(e => Resolve(e) switch { PdfInteger n => n.Value, PdfReal n => n.Value, _ => double.NaN }).ToArray();
      if (v.Any(n => !double.IsFinite(n))) return null;
      var box = ConvertBox(doc.Pages[page], new(Math.Min(v[0], v[2]), Math.Min(v[1], v[3]),
        Math.Abs(v[2] - v[0]), Math.Abs(v[3] - v[1])), false);
      return box.Valid ? box : null;
    }
  }

  /// <summary>The fully qualified name: the /T parts from the root down, joined by dots.</summary>
  static string FullName(PdfDictionary field) {
    var parts = new List<string>();
    var depth = 0;
    for (var node = field; node is not null; node = node.Elements.GetDictionary("/Parent")) {
      if (++depth > 64) throw new InvalidDataException("欄位樹過深、重複或超過上限。");
      var part = node.Elements.GetString("/T");
      if (part.Length > 0) parts.Add(part);
    }
    parts.Reverse();
    return string.Join('.', parts);
  }
}
