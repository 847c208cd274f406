/*
 * Edits AcroForm fields in a copy of a PDF: text boxes, check boxes, dropdowns and at most one
 * radio group per save. Inspect fingerprints the source, scans its field tree and returns the
 * fields, reserved names and radio groups. Save and Preview both go through WriteCopy. WriteCopy
 * rechecks the fingerprint and applies each edit to the opened document. It then writes a
 * temporary file, reopens and rescans it against what was requested, and only then moves it to its
 * final name. Boxes arrive as 0–1 fractions of the visible page and are converted to PDF space
 * according to page rotation.
 */
using System.Globalization;
using System.IO;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>原文作答及排版工具。</summary>
public static partial class PdfTextDesign {
  /// <summary>
  /// Choice-field flag bits in /Ff from the PDF standard: Combo makes the choice a dropdown, and
  /// Edit lets the user type a value outside the list.
  /// </summary>
  const int ComboFlag = 0x020000, EditFlag = 0x040000;

  /// <summary>
  /// Compares a requested radio group with the one rescanned from the written file. Hidden and
  /// OriginalKey are compared only when the request sets them, so a new option may receive any
  /// generated state name; bounds use the Near tolerance.
  /// </summary>
  static bool MatchesRadio(PdfNewRadioGroup expected, PdfNewRadioGroup actual) => expected.Name == actual.Name
    && expected.Selected == actual.Selected && expected.DefaultSelected == actual.DefaultSelected
    && expected.Options.Length == actual.Options.Length && expected.Options.Zip(actual.Options).All(pair =>
      pair.First.Label == pair.Second.Label && pair.First.Page == pair.Second.Page
      && Near(pair.First.Bounds, pair.Second.Bounds)
      && (pair.First.Hidden is null || pair.First.Hidden == pair.Second.Hidden)
      && (pair.First.OriginalKey is null || pair.First.OriginalKey == pair.Second.OriginalKey));

  /// <summary>
  /// Creates or rewrites one radio group. original is null for a new group; otherwise its Widgets
  /// array is indexed in step with original.Info.Options. After the loop, statesUsed[i] holds the
  /// appearance state name of group.Options[i], which SetValue uses to turn a selected index into a
  /// /V or /DV name.
  /// </summary>
  static void WriteRadio(PdfDocument doc, PdfArray roots, PdfNewRadioGroup group,
      RadioEntry original, System.Threading.CancellationToken token) {
    // A dot is refused because Visit joins full field names with dots.
    if (!Text(group.Name) || group.Name.Contains('.') || group.Options is not { Length: >= 2 and <= 1024 })
      throw new InvalidDataException("請輸入群組名稱，並在頁面上框出至少兩個選項。");
    if (!ValidSelected(group.Selected) || !ValidSelected(group.DefaultSelected)) throw new InvalidDataException("找不到目前或預設選項。");
    var statesUsed = new List<string>();
    var parent = original?.Field ?? new PdfDictionary(doc);
    if (original is null) {
      doc.Internals.AddObject(parent);
      roots.Elements.Add(parent.Reference);
      parent.Elements.SetName("/FT", "/Btn");
      // Bit 16 of /Ff (1 << 15) is the PDF Radio flag; a button field without it is read as a
      // check box.
      parent.Elements.SetInteger("/Ff", 1 << 15);
    }
    parent.Elements["/T"] = new PdfString(group.Name, PdfStringEncoding.Unicode);
    var kids = new PdfArray(doc);
    var opts = new PdfArray(doc);
    // 更新原本存在的每個選項；缺少者視為刪除，
    // 從所在頁面移除。
    var old = new Dictionary<string, (PdfRadioPlacement Info, PdfDictionary Widget)>(
      StringComparer.Ordinal);
    // Keys the original widgets by state name, so an option sent back with its OriginalKey reuses
    // its widget and state.
    if (original is not null) for (var i = 0; i < original.Widgets.Length; i++) {
      var o = original.Info.Options[i];
      old.Add(o.OriginalKey, (o, original.Widgets[i]));
    }
    // keys starts with every existing state name, so a generated name never collides with a kept
    // or discarded one.
    var keys = old.Keys.ToHashSet(StringComparer.Ordinal);
    var used = new HashSet<string>(StringComparer.Ordinal);
    var next = 0;
    var seenLabels = new HashSet<string>(StringComparer.Ordinal);
    PdfDictionary? offGlyph = null, onGlyph = null;
    for (var i = 0; i < group.Options.Length; i++) {
      token.ThrowIfCancellationRequested();
      var o = group.Options[i];
      // Labels must be unique within the group; seenLabels.Add returns false on the second copy.
      if (o is null || !Text(o.Label) || !seenLabels.Add(o.Label) || o.Page < 0 || o.Page >= doc.PageCount
        || o.Bounds?.Valid is not true) throw new InvalidDataException("請確認每個選項名稱唯一，並框選有效的頁面位置。");
      var page = doc.Pages[o.Page];
      // The 5-point minimum is checked on the converted PDF size, so it depends on the page's
      // visible area.
      var r = ConvertBox(page, o.Bounds, true);
      if (Math.Min(r.Width, r.Height) < 5) throw new InvalidDataException("單選按鈕範圍太小。");
      PdfDictionary widget;
      string key;
      // used makes sure each original widget is claimed by at most one option.
      if (o.OriginalKey is not null) {
        if (!old.TryGetValue(o.OriginalKey, out var kept) || !used.Add(o.OriginalKey))
          throw new InvalidDataException("選項已變更或重複，請重新開啟原件。");
        widget = kept.Widget; key = o.OriginalKey;
        // A kept option moved to another page has its widget reference taken out of the old page's
        // /Annots and appended to the new one; its appearance streams are left as they are.
        if (kept.Info.Page != o.Page) {
          DisconnectWidget(widget, kept.Info.Page);
          ArrayAt(page, "/Annots").Elements.Add(widget.Reference);
        }
      } else {
        // Generates the first free "/n" name. Example: with "/0" and "/2" taken, the first new
        // option gets "/1" and the next skips "/2" to get "/3".
        do key = "/" + next++.ToString(CultureInfo.InvariantCulture); while (!keys.Add(key));
        widget = new PdfDictionary(doc); doc.Internals.AddObject(widget);
        widget.Elements.SetName("/Type", "/Annot"); widget.Elements.SetName("/Subtype", "/Widget");
        widget.Elements["/Parent"] = parent.Reference;
        widget.Elements.SetInteger("/F", 4);
        var ap = Dict(Dict(widget, "/AP"), "/N");
        // offGlyph and onGlyph are created once per call and shared by every new widget; each
        // widget files the on appearance under its own state key.
        ap.Elements["/Off"] = (offGlyph ??= RadioGlyph(doc, false)).Reference;
        ap.Elements[key] = (onGlyph ??= RadioGlyph(doc, true)).Reference;
        ArrayAt(page, "/Annots").Elements.Add(widget.Reference);
      }
      // Bits 1, 2 and 32 (mask 35) are the PDF annotation flags Invisible, Hidden and NoView. A
      // true request with none of them set adds 34 (Hidden and NoView); a false request with any
      // set clears all three. Example: /F 4 becomes 38 and back to 4. A null Hidden leaves /F
      // alone.
      var hidden = widget.Elements.GetInteger("/F");
      if (o.Hidden is { } visible && visible != ((hidden & 35) != 0))
        widget.Elements.SetInteger("/F", visible ? hidden | 34 : hidden & ~35);
      statesUsed.Add(key);
      widget.Elements["/P"] = page.Reference;
      widget.Elements.SetRectangle("/Rect", new PdfRectangle(
        new XRect(r.X, r.Y, r.Width, r.Height)));
      // Only the selected option shows its on state and the rest show /Off, so /AS agrees with /V.
      widget.Elements.SetName("/AS", group.Selected == i ? key : "/Off");
      opts.Elements.Add(new PdfString(o.Label, PdfStringEncoding.Unicode));
      kids.Elements.Add(widget.Reference);
    }
    // Original options not sent back are removed from their page's /Annots and are absent from the
    // new /Kids.
    foreach (var (name, value) in old) if (!used.Contains(name)) DisconnectWidget(value.Widget, value.Info.Page);
    parent.Elements["/Kids"] = kids;
    // /Opt is needed when a label cannot be read from the state name. Label "A" with key "/A"
    // matches statesUsed[i][1..], but key "/0" with label "Yes" does not. An existing /Opt is
    // always rewritten to stay in step with /Kids.
    if (original is null || parent.Elements.ContainsKey("/Opt")
      || group.Options.Where((o, i) => o.Label != statesUsed[i][1..]).Any())
      parent.Elements["/Opt"] = opts;
    SetValue("/V", group.Selected); SetValue("/DV", group.DefaultSelected);
    // Accepts null, or an index below both 1024 and the option count; for example, 2 fails with
    // two options.
    bool ValidSelected(int? index) => index is null or >= 0 and < 1024
      && (index is not { } selected || selected < group.Options.Length);

    void DisconnectWidget(PdfDictionary widget, int page) => doc.Pages[page].Elements
      .GetArray("/Annots")!.Elements.Remove(widget.Reference);

    void SetValue(string field, int? index) {
      // With no selection on an existing group that lacked this key, the key stays absent instead
      // of becoming /Off.
      if (index is null && original is not null && !parent.Elements.ContainsKey(field)) return;
      parent.Elements.SetName(field, index is { } i ? statesUsed[i] : "/Off");
    }
  }

  /// <summary>
  /// Builds a 20×20 form XObject that draws a radio circle, with a centre dot for the on state.
  /// </summary>
  static PdfDictionary RadioGlyph(PdfDocument doc, bool selected) {
    var form = new PdfDictionary(doc);
    doc.Internals.AddObject(form);
    form.Elements.SetName("/Type", "/XObject"); form.Elements.SetName("/Subtype", "/Form");
    form.Elements.SetRectangle("/BBox", new PdfRectangle(new XRect(0, 0, 20, 20)));
    form.Elements["/Resources"] = new PdfDictionary(doc);
    // A circle centred at (10,10) with radius 9, drawn from four Bézier arcs, filled white and
    // stroked black; q and Q keep the graphics state local.
    var content = "q 1 g 0 G 1 w 19 10 m 19 15 15 19 10 19 c 5 19 1 15 1 10 c 1 5 5 1 10 1 c 15 1 19 5 19 10 c h B ";
    // Scales by 0.5 with offset 5,5, which keeps (10,10) fixed, and fills the same path black,
    // giving a dot of radius 4.5.
    if (selected) content += "0 g .5 0 0 .5 5 5 cm 19 10 m 19 15 15 19 10 19 c 5 19 1 15 1 10 c 1 5 5 1 10 1 c 15 1 19 5 19 10 c h f ";
    form.CreateStream(Encoding.ASCII.GetBytes(content + "Q"));
    return form;
  }

  /// <summary>
  /// Returns the dictionary at key, creating a direct empty one if it is absent; a key holding
  /// another type throws rather than being overwritten.
  /// </summary>
  static PdfDictionary Dict(PdfDictionary parent, string key) {
    if (parent.Elements.GetDictionary(key) is { } existing) return existing;
    if (parent.Elements.ContainsKey(key))
      throw new InvalidDataException("無法讀取表單字典。");
    var dict = new PdfDictionary(parent.Owner);
    parent.Elements[key] = dict;
    return dict;
  }

  /// <summary>
  /// Array counterpart of Dict, used for /Fields and page /Annots.
  /// </summary>
  static PdfArray ArrayAt(PdfDictionary parent, string key) {
    if (parent.Elements.GetArray(key) is { } existing) return existing;
    if (parent.Elements.ContainsKey(key))
      throw new InvalidDataException("無法讀取表單清單。");
    var arr = new PdfArray(parent.Owner);
    parent.Elements[key] = arr;
    return arr;
  }

  /// <summary>在頁面可見範圍的 0–1 座標與 PDF 座標之間轉換，並考慮頁面旋轉。</summary>
  static (double X, double Y) Transform(PdfPage page, double a, double b, bool toPdf) {
    // The visible area is the crop box clipped to the media box, because a crop box may extend
    // past the media box.
    var media = page.MediaBox;
    var visible = page.Elements.ContainsKey("/CropBox") ? page.CropBox : media;
    var left = Math.Max(visible.X1, media.X1);
    var bottom = Math.Max(visible.Y1, media.Y1);
    var width = Math.Min(visible.X2, media.X2) - left;
    var height = Math.Min(visible.Y2, media.Y2) - bottom;
    if (!(width > 0) || !(height > 0))
      throw new InvalidDataException("頁面裁切範圍無效。");
    // Normalizes the angle into 0–359; for example, -90 becomes 270, and any angle that is not a
    // multiple of 90 throws below.
    var rotate = (page.Rotate % 360 + 360) % 360;
    if (!toPdf) { a = (a - left) / width; b = (b - bottom) / height; }
    // Each mapping is its own inverse; applying 270's (1-b, 1-a) twice gives back (a, b). The same
    // table therefore serves both directions. Input has a top-left origin and PDF a bottom-left
    // one, hence 1 - b at rotation 0.
    var (px, py) = rotate switch {
      0 => (a, 1 - b), 90 => (b, a), 180 => (1 - a, b), 270 => (1 - b, 1 - a),
      _ => throw new InvalidDataException("頁面旋轉角度無效。")
    };
    // Example at rotation 0 with a visible box of 0..600 by 0..800: (0.25, 0.1) gives px 0.25 and
    // py 0.9, so PDF point (150, 720).
    return toPdf ? (left + px * width, bottom + py * height) : (px, py);
  }

  /// <summary>
  /// Converts two opposite corners and rebuilds the box from their minimum and absolute
  /// differences, because rotation can swap which corner is lower-left; width and height stay
  /// non-negative.
  /// </summary>
  internal static Box ConvertBox(PdfPage page, Box bounds, bool toPdf) {
    var a = Transform(page, bounds.X, bounds.Y, toPdf);
    var b = Transform(page, bounds.X + bounds.Width, bounds.Y + bounds.Height, toPdf);
    return new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X),
      Math.Abs(a.Y - b.Y));
  }

  /// <summary>選項須完整且儲存值唯一；限定選項時，目前與預設值須留白或在清單內。</summary>
  static bool ValidDropdown(PdfDesignOption[] options, bool custom, string value, string preset) {
    // Rejects empty or over-4096 lists, invalid labels or exports, and duplicate export values.
    if (options.Length is < 1 or > 4096) return false;
    var exports = new HashSet<string>(StringComparer.Ordinal);
    foreach (var option in options) if (option is null || !Valid(option.Label) || !Valid(option.Export)
      || !exports.Add(option.Export)) return false;
    // && binds tighter than ||, so custom alone passes; otherwise value and preset must each be
    // empty or an export value.
    return custom || (value == "" || exports.Contains(value))
      && (preset == "" || exports.Contains(preset));
  }

  /// <summary>顯示文字與儲存值。</summary>
  static PdfDesignOption[]? ReadOptions(PdfDictionary field) {
    // Returns null for the whole field if /Opt is missing, has a count outside 1–4096, or has any
    // entry of another form.
    var opt = field.Elements.GetArray("/Opt");
    if (opt is null || opt.Elements.Count is < 1 or > 4096) return null;
    var options = new List<PdfDesignOption>(opt.Elements.Count);
    foreach (var item in opt.Elements) {
      // A lone string serves as both label and export; a two-element array is read as [export,
      // label].
      if (StringValue(item) is { } single) { options.Add(new(single, single)); continue; }
      if (Resolve(item) is PdfArray { Elements.Count: 2 } pair
        && StringValue(pair.Elements[0]) is { } export && StringValue(pair.Elements[1]) is { } label) {
        options.Add(new(label, export)); continue;
      }
      return null;
    }
    return options.ToArray();
  }

  static void SetDropdown(PdfDocument doc, PdfDictionary field, PdfDesignField edit) {
    PdfString Text(string s) => new(s, PdfStringEncoding.Unicode);
    var opt = new PdfArray(doc);
    foreach (var option in edit.Options!) {
      // Uses the single-string form when label equals export, which ReadOptions reads back as the
      // same option.
      if (option.Export == option.Label) opt.Elements.Add(Text(option.Label));
      else opt.Elements.Add(new PdfArray(doc, Text(option.Export), Text(option.Label)));
    }
    field.Elements["/Opt"] = opt;
    // Clears Edit and sets Combo first, then adds Edit only for custom values, so a field that
    // allowed typing loses that when AllowCustom is false.
    var flags = (field.Elements.GetInteger("/Ff") & ~EditFlag) | ComboFlag;
    field.Elements.SetInteger("/Ff", edit.AllowCustom ? flags | EditFlag : flags);
    // /I holds the index of the selected export; a custom value outside the list removes /I while
    // /V still holds the text.
    var index = Array.FindIndex(edit.Options!, o => o.Export == edit.Value);
    if (index >= 0) field.Elements["/I"] = new PdfArray(doc, new PdfInteger(index));
    else field.Elements.Remove("/I");
    if (edit.Value.Length == 0) field.Elements.Remove("/V");
    else field.Elements["/V"] = Text(edit.Value);  // Opt 的匯出值。
    if (edit.Preset.Length == 0) field.Elements.Remove("/DV");
    else field.Elements["/DV"] = Text(edit.Preset);
  }

  /// <summary>
  /// Fingerprints before licensing and scanning and again after; a mismatch means the file changed
  /// during the read. The first hash is returned so WriteCopy can demand the same file later.
  /// </summary>
  public static async Task<PdfDesignInfo> Inspect(string source, CancellationToken token) {
    var hash = await LocalStore.Fingerprint(source, token);
    new Licensing(new LocalStore()).Require(Pdfium.Info(source));
    using var doc = PdfReader.Open(source, PdfDocumentOpenMode.Import);
    var state = Scan(doc, token);
    if (await LocalStore.Fingerprint(source, token) != hash)
      throw new IOException("讀取期間原件已變更。");
    return new(hash, doc.PageCount, state.Fields.Values.Select(e => e.Info).ToArray(),
      state.Reserved.Order().ToArray(),
      state.Radios.Values.Select(r => r.Info).ToArray());
  }

  public static Task<string> Save(string source, PdfDesignChanges changes, CancellationToken token)
    => WriteCopy(source, changes, token);

  /// <summary>
  /// Writes the edited copy under the job temp folder if one is set, otherwise the system temp
  /// folder, renders one page and deletes the copy.
  /// </summary>
  public static async Task<Raster> Preview(string source, PdfDesignChanges changes, int page,
      int maxEdge, CancellationToken token) {
    // 預覽；取消或儲存失敗時也會確實刪除臨時副本。
    var root = Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP") ?? Path.GetTempPath();
    var preview = Path.Combine(root, "layout-" + Guid.NewGuid().ToString("N") + ".pdf");
    await WriteCopy(source, changes, token, preview);
    try {
      token.ThrowIfCancellationRequested();
      return Pdfium.Render(preview, page, maxEdge);
    } finally { File.Delete(preview); }
  }

  /// <summary>寫入表單副本，重新讀取驗證後才公開新檔。</summary>
  static async Task<string> WriteCopy(string source, PdfDesignChanges changes, CancellationToken token,
      string? preview = null) {
    // Accepts up to 10000 edits; zero edits are allowed only with a radio group, and a null Edits
    // array also fails here.
    if (changes.Edits is not { Length: <= 10000 } || changes.Edits.Length == 0
      && changes.NewRadio is null) throw new InvalidDataException("請先加入或修改欄位。");
    // The hash must equal the one Inspect returned, so edits apply only to the file they were made
    // against.
    var hash = await LocalStore.Fingerprint(source, token);
    if (hash != changes.Fingerprint) throw new IOException("原件已變更，請重新開啟。");
    new Licensing(new LocalStore()).Require(Pdfium.Info(source));
    var folder = preview is null ? Path.Combine(new LocalStore().Root, "FilledForms")
      : Path.GetDirectoryName(preview)!;
    Directory.CreateDirectory(folder);
    if (File.GetAttributes(folder).HasFlag(FileAttributes.ReparsePoint))
      throw new IOException("無法使用表單原文資料夾。");
    // created records that this call made the temporary file, so finally deletes only that file;
    // after a successful move the delete finds nothing.
    var tmp = Path.Combine(Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP") ?? folder,
      "." + Guid.NewGuid().ToString("N") + ".pdf");
    var created = false;
    try {
      int pages; Catalog state; Dictionary<string, PdfDesignField> expected;
      using (var doc = PdfReader.Open(source, PdfDocumentOpenMode.Modify)) {
        pages = doc.PageCount; state = Scan(doc, token);
        // expected starts with every scanned field by name. Each edit with Original removes its
        // entry, so a second edit of the same field fails. Each edit then adds its new name, so a
        // clash with an untouched field or another edit fails. The result is the field set the
        // copy must contain.
        expected = state.Fields.ToDictionary(p => p.Key, p => p.Value.Info);
        foreach (var edit in changes.Edits)
          if (edit.Original is not null && !expected.Remove(edit.Original))
            throw new InvalidDataException("找不到原欄位，或同一欄位重複修改。");
        var form = Dict(doc.Internals.Catalog, "/AcroForm");
        var fields = ArrayAt(form, "/Fields");
        string? font = null;
        foreach (var edit in changes.Edits) {
          token.ThrowIfCancellationRequested();
          // A name equal to a reserved name, or the part before a dot of one (for example "a"
          // against "a.b"), is refused, as are control characters and texts over 100000
          // characters.
          if (edit.Page < 0 || edit.Page >= doc.PageCount || !edit.Bounds.Valid
            || string.IsNullOrWhiteSpace(edit.Name) || edit.Name.Trim() != edit.Name
            || edit.Name.Contains('.') || edit.Name.Length > 1024
            || new[] { edit.Name, edit.Value, edit.Preset }.Any(s => s is null
              || s.Length > 100_000 || s.Any(char.IsControl))
            || state.Reserved.Any(n => n == edit.Name || n.StartsWith(edit.Name + ".", StringComparison.Ordinal))
            || !expected.TryAdd(edit.Name, edit with { Original = edit.Name }))
            throw new InvalidDataException("請確認欄位位置、單行內容及名稱，並避免重名。");
          // Dropdowns need no OnName and a valid option list; other fields must not ask for custom
          // values.
          if (edit.Options is not null ? edit.OnName is not null || !ValidDropdown(edit.Options,
              edit.AllowCustom, edit.Value, edit.Preset) : edit.AllowCustom)
            throw new InvalidDataException("請確認下拉選單的顯示文字與儲存值完整，且儲存值唯一；"
              + "限定選項時，目前與預設值皆須在清單內。");
          var page = doc.Pages[edit.Page];
          var r = ConvertBox(page, edit.Bounds, true);
          PdfDictionary dict; PdfDictionary widget; bool moved; bool visual;
          if (edit.Original is { } original) {
            var info = state.Fields[original];
            // A field keeps its kind and on name; switching between text, check box and dropdown
            // throws.
            if (info.Info.OnName != edit.OnName || (info.Info.Options is null) != (edit.Options is null))
              throw new InvalidDataException("原欄位類型或勾選值已變更。");
            if (info.Info.Page != edit.Page) throw new InvalidDataException("請在欄位的原頁重新框選。");
            // moved gates rewriting /Rect, so untouched fields keep their exact rectangle; visual
            // gates rebuilding the appearance.
            moved = info.Info.Bounds != edit.Bounds;
            dict = info.Field; widget = info.Widget;
            // A field the scan marked Detached is appended to /Fields so the form lists it.
            if (info.Detached) fields.Elements.Add(dict.Reference);
            visual = info.Info.DisplayValue() != edit.DisplayValue();
          } else {
            moved = true;
            // New fields merge field and widget in one dictionary, so /FT, /T and /V sit beside
            // /Rect and /AP.
            dict = widget = new PdfDictionary(doc);
            doc.Internals.AddObject(dict);
            widget.Elements.SetName("/Type", "/Annot");
            widget.Elements.SetName("/Subtype", "/Widget");
            dict.Elements.SetName("/FT", edit.Options is not null ? "/Ch"
              : edit.OnName is null ? "/Tx" : "/Btn");
            widget.Elements["/P"] = page.Reference;
            widget.Elements.SetInteger("/F", 4);
            if (edit.OnName is null) {
              // The font is registered at most once per save and shared by every new text or
              // dropdown field.
              font ??= RegisterFont(doc, form);
              dict.Elements.SetString("/DA", font + " 12 Tf 0 g");
            } else {
              if (edit.OnName != "Yes") throw new InvalidDataException("新增核取方塊的勾選值無效。");
              widget.Elements["/AP"] = DesignAppearance.Checkbox(doc);
            }
            fields.Elements.Add(dict.Reference);
            ArrayAt(page, "/Annots").Elements.Add(widget.Reference);
            visual = true;
          }
          // The 5-point minimum applies only when a rectangle is written.
          if (moved) {
            if (r.Width < 5 || r.Height < 5) throw new InvalidDataException("框選的欄位太小。");
            widget.Elements.SetRectangle("/Rect", new PdfRectangle(new XRect(r.X, r.Y, r.Width, r.Height)));
          }
          dict.Elements["/T"] = new PdfString(edit.Name, PdfStringEncoding.Unicode);
          if (edit.Options is not null) SetDropdown(doc, dict, edit);
          else if (edit.OnName is not null) {
            // 勾選方塊：以 /V /DV /AS 設定狀態；空白狀態回復無名稱。
            void Set(PdfDictionary d, string key, string state) {
              // An empty state removes the key; any other state must be OnName or Off and is
              // written as a name, for example "Yes" becomes /Yes.
              if (state.Length == 0) { d.Elements.Remove(key); return; }
              if (state != edit.OnName && state != "Off") throw new InvalidDataException("核取方塊狀態無效。");
              d.Elements.SetName(key, "/" + state);
            }
            Set(dict, "/V", edit.Value); Set(dict, "/DV", edit.Preset);
            // /AS follows Value so the check box shows its current state.
            Set(widget, "/AS", edit.Value);
          }
          else {
            dict.Elements["/V"] = new PdfString(edit.Value, PdfStringEncoding.Unicode);
            dict.Elements["/DV"] = new PdfString(edit.Preset, PdfStringEncoding.Unicode);
          }
          // Uses the same flag arithmetic as WriteRadio, but Hidden is always applied here.
          var hidden = widget.Elements.GetInteger("/F");
          if (edit.Hidden != ((hidden & 35) != 0)) widget.Elements.SetInteger("/F",
            edit.Hidden ? hidden | 34 : hidden & ~35);
          // Check boxes keep their appearance. Text and dropdown fields get a new one sized to the
          // converted rectangle when they are new or their display value changed.
          if (visual && edit.OnName is null)
            widget.Elements["/AP"] = DesignAppearance.Create(doc, r, edit.DisplayValue());
        }
        if (changes.NewRadio is { } newRadio) {
          RadioEntry? entry = null;
          if (newRadio.Original is not null) {
            if (!state.Radios.TryGetValue(newRadio.Original, out entry))
              throw new InvalidDataException("找不到可編輯的原單選群組。");
            // Dropping the group's own name lets it keep that name, which the check below would
            // otherwise see as taken.
            state.Reserved.Remove(newRadio.Original);
          }
          if (expected.ContainsKey(newRadio.Name) || state.Reserved.Any(n => n == newRadio.Name
            || n.StartsWith(newRadio.Name + ".", StringComparison.Ordinal)))
            throw new InvalidDataException("單選群組名稱與已有欄位重複。");
          // entry is null for a new group, which WriteRadio treats as creation.
          WriteRadio(doc, fields, newRadio, entry!, token);
          // Adding the final name keeps Reserved equal to what the rescan of the copy should
          // report.
          state.Reserved.Add(newRadio.Name);
        }
        using (var disk = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
          // Flush(true) asks the OS to write to disk before the file is reopened for checking.
          created = true; doc.Save(disk, false); disk.Flush(true);
        }
      }
      // The copy is published only if its radio group, page count, reserved names and every
      // expected field, with bounds and settings, come back as requested.
      using (var check = PdfReader.Open(tmp, PdfDocumentOpenMode.Import)) {
        var actual = Scan(check, token);
        if (changes.NewRadio is { } expectedRadio
          && (!actual.Radios.TryGetValue(expectedRadio.Name, out var radio)
            || !MatchesRadio(expectedRadio, radio.Info)))
          throw new IOException("單選群組的選項、位置或設定未正確儲存。");
        if (pages != check.PageCount || !state.Reserved.SetEquals(actual.Reserved)
            || expected.Count != actual.Fields.Count || expected.Values.Any(e =>
            !actual.Fields.TryGetValue(e.Name, out var f) || !Near(f.Info.Bounds, e.Bounds)
            || !(f.Info with { Bounds = e.Bounds }).SameSettings(e)))
          throw new IOException("表單副本的欄位或儲存值不符。");
      }
      // 再次確認原件未變更；一有變動就不得發布。
      if (await LocalStore.Fingerprint(source, token) != hash)
        throw new IOException("原件已變更，請重新開啟。");
      if (preview is not null) {
        token.ThrowIfCancellationRequested(); File.Move(tmp, preview); return preview;
      }
      // Tries the base name, then _2, _3 and so on; "form.pdf" gives "form_表單原文.pdf", then
      // "form_表單原文_2.pdf". File.Move does not overwrite, so an existing output raises IOException
      // and the next suffix is tried; other errors propagate.
      var hi = 1;
      while (true) {
        token.ThrowIfCancellationRequested();
        var output = Path.Combine(folder, Path.GetFileNameWithoutExtension(source)
          + "_表單原文" + (hi == 1 ? "" : "_" + hi) + ".pdf");
        try { File.Move(tmp, output); return output; }
        catch (IOException) when (File.Exists(output)) { hi++; }
      }
    } finally { if (created) File.Delete(tmp); } }

  /// <summary>
  /// Boxes from the rescanned file are converted back from PDF coordinates, so each component must
  /// match within 1e-5 rather than exactly.
  /// </summary>
  static bool Near(Box a, Box b) => Math.Abs(a.X - b.X) < 1e-5 && Math.Abs(a.Y - b.Y) < 1e-5
    && Math.Abs(a.Width - b.Width) < 1e-5 && Math.Abs(a.Height - b.Height) < 1e-5;

  /// <summary>
  /// Adds a Helvetica Type1 font under /AcroForm /DR /Font and returns its resource name for /DA,
  /// as in "/JalriZaText 12 Tf 0 g". Underscores are appended until the name is unused, so an
  /// existing resource is never replaced.
  /// </summary>
  static string RegisterFont(PdfDocument doc, PdfDictionary form) {
    var fonts = Dict(Dict(form, "/DR"), "/Font");
    var name = "/JalriZaText";
    while (fonts.Elements.ContainsKey(name)) name += "_";
    var f = new PdfDictionary(doc);
    doc.Internals.AddObject(f);
    f.Elements.SetName("/Type", "/Font"); f.Elements.SetName("/Subtype", "/Type1");
    f.Elements.SetName("/BaseFont", "/Helvetica");
    fonts.Elements[name] = f.Reference;
    return name;
  }

  /// <summary>
  /// Reads a button's state name for key, treating an absent key as /Off.
  /// </summary>
  static string BtnState(string key, ref RadioState a) {
    if (!a.field.Elements.ContainsKey(key)) return "/Off"; return a.field.Elements.GetName(key); }
  /// <summary>
  /// Index maps a state name to an option index through OriginalKey: /Off gives null and an unknown
  /// name gives -1. Text requires a non-blank value of at most 1024 characters, with no surrounding
  /// whitespace and no control characters.
  /// </summary>
  static int? Index(string key, ref RadioState a) => key == "/Off" ? null : a.options.FindIndex(o => o.OriginalKey == key); internal static bool Text(string value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 1024 && value.Trim() == value && !value.Any(char.IsControl);
  /// <summary>
  /// Looser than Text: allows up to 4096 characters and surrounding whitespace.
  /// </summary>
  internal static bool Valid(string text) => !string.IsNullOrWhiteSpace(text) && text.Length <= 4096
    && !text.Any(char.IsControl);

  /// <summary>
  /// Follows one indirect reference; other items pass through unchanged.
  /// </summary>
  internal static PdfItem? Resolve(PdfItem? item) => item is PdfReference r ? r.Value : item;
  /// <summary>
  /// Accepts a direct string or a string object; anything else gives null.
  /// </summary>
  internal static string? StringValue(PdfItem? item) => Resolve(item) is PdfString s ? s.Value
    : Resolve(item) is PdfStringObject so ? so.Value : null;

  /// <summary>
  /// A scanned radio group: its description, its parent field dictionary, and its widgets in option
  /// order.
  /// </summary>
  sealed record RadioEntry(PdfNewRadioGroup Info, PdfDictionary Field, PdfDictionary[] Widgets);

  /// <summary>
  /// A scanned field with its description, field and widget dictionaries; Detached marks one that
  /// WriteCopy re-adds to /Fields.
  /// </summary>
  sealed record Entry(PdfDesignField Info, PdfDictionary Field, PdfDictionary Widget, bool Detached);

  /// <summary>走訪欄位樹，收集完整名稱並記錄重名節點；遇到簽章欄位即拒絕。</summary>
  static void Visit(PdfDictionary f, string prefix, int depth, ref TreeState a) {
    // Throws past depth 64, on a node already visited, or beyond 100000 nodes, so a cyclic tree
    // ends in an exception instead of endless recursion.
    if (depth > 64 || !a.known.Add(f) || a.known.Count > 100000)
      throw new InvalidDataException("欄位樹過深、重複或超過上限。");
    // A signature field anywhere in the tree makes the whole document refused.
    if (f.Elements.GetName("/FT") == "/Sig") throw new InvalidDataException("這份 PDF 含簽章欄位。");
    var part = f.Elements.GetString("/T");
    // A node without /T inherits its parent's full name; prefix "a" with /T "b" gives "a.b", and a
    // root with /T "b" gives "b".
    var name = part.Length == 0 ? prefix : prefix.Length == 0 ? part : prefix + "." + part;
    if (name.Length > 0) a.names.Add(name);
    // conflicts collects full names claimed by more than one node that has its own /T.
    if (part.Length > 0 && !a.namedNodes.Add(name)) a.conflicts.Add(name);
    if (f.Elements.GetArray("/Kids") is { } kids)
      for (var i = 0; i < kids.Elements.Count; i++)
        Visit(kids.Elements.GetDictionary(i), name, depth + 1, ref a);
  }
  /// <summary>
  /// Strips the leading slash from a PDF name, for example "/Yes" to "Yes"; an empty name stays
  /// empty.
  /// </summary>
  internal static string FieldName(string n) => n.Length == 0 ? "" : n[1..];

  /// <summary>
  /// Scan result: fields by full name, names that edits may not reuse, and radio groups by name.
  /// </summary>
  sealed record Catalog(Dictionary<string, Entry> Fields, HashSet<string> Reserved,
    Dictionary<string, RadioEntry> Radios);

  /// <summary>
  /// Passed by ref through Visit, so every recursive call adds to the same sets.
  /// </summary>
  struct TreeState { public HashSet<PdfDictionary> known; public HashSet<string> names, namedNodes, conflicts; }
  /// <summary>
  /// A radio field being read, together with its placements, shared by BtnState and Index.
  /// </summary>
  struct RadioState { public PdfDictionary field; public List<PdfRadioPlacement> options; }
}
