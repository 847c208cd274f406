/*
 * Reads interactive PDF form fields through PDFium and writes a filled copy of a form to a local
 * folder. ReadFields turns one page's widget annotations into PdfFormField records keyed by page
 * and annotation index. EditableDocument gathers these records over every page, and InspectForm
 * pairs them with a fingerprint of the source taken before and after reading. FillForm inspects
 * again and checks the caller's edits against those records. It then replays the edits through
 * PDFium's form calls under the shared Gate lock, post-processes the saved temporary file, reads
 * it back and compares every field with the expected result before moving it to its final name.
 */
using JalriZa.Core;
using System.Runtime.InteropServices;
namespace JalriZa.Engine;
public static partial class Pdfium
{
    /// <summary>
    /// Returns the visible fill-in fields of page index, or an empty list when the document's form
    /// type is not 1. With forEditing set, a type 7 field aborts the whole read and buttons (types
    /// 2 and 3) are kept. Without it, buttons are skipped and option labels are read only for
    /// selected options. The loop index n becomes the field's Annotation id, and FillForm reopens
    /// annotations by that same index.
    /// </summary>
    private static List<PdfFormField> ReadFields(nint doc, int index, bool forEditing)
    {
        var fields = new List<PdfFormField>();
        if (Native.FPDF_GetFormType(doc) != 1) return fields;
        var page = Page(doc, index);
        try
        {
            // The form environment is disposed when the try block ends, before the outer finally
            // closes the page.
            using var form = new FormEnvironment(doc, page, index);
            for (int i = Native.FPDFPage_GetAnnotCount(page), n = 0; n < i; n++)
            {
                var annotation = Native.FPDFPage_GetAnnot(page, n);
                try
                {
                    // Only subtype 20 annotations are considered; on continue the inner finally
                    // still closes any nonzero handle.
                    if (annotation == 0 || Native.FPDFAnnot_GetSubtype(annotation) != 20)
                        continue;
                    var type = Native.FPDFAnnot_GetFormFieldType(form.Handle, annotation);
                    if (forEditing && type == 7)
                        throw new InvalidDataException("此 PDF 含簽章欄位，請使用簽署工具填寫。");
                    // Skips types outside 2..6, buttons when not editing, and annotations with any
                    // of the bits in 35 set in their annotation flags.
                    if (type is not (>= 2 and <= 6) ||
                        !forEditing && type is 2 or 3 ||
                        (Native.FPDFAnnot_GetFlags(annotation) & 35) != 0)
                        continue;
                    var flags = Native.FPDFAnnot_GetFormFieldFlags(form.Handle, annotation);
                    // A password field never has its value read and is never marked editable.
                    var password = type == 6 && (flags & 8192) != 0;
                    string name = FieldString(form.Handle, annotation,
                        Native.FPDFAnnot_GetFormFieldName);
                    var button = type is 2 or 3
                        ? new PdfFormButton(type == 3,
                            FieldString(form.Handle, annotation,
                                Native.FPDFAnnot_GetFormFieldExportValue),
                            Native.FPDFAnnot_IsChecked(form.Handle, annotation) != 0,
                            (flags & 33554432) != 0)
                        : null;
                    // Buttons carry their state in PdfFormButton, so their Value is empty, as is a
                    // password field's.
                    var value = password || button is not null ? "" : FieldString(form.Handle,
                        annotation, Native.FPDFAnnot_GetFormFieldValue);
                    PdfFormOptions? options = null;
                    if (type is 4 or 5)
                    {
                        var count = Native.FPDFAnnot_GetOptionCount(form.Handle, annotation);
                        // A count outside 0..10000 rejects the document instead of sizing the
                        // label array from it.
                        if (count is < 0 or > 10000)
                            throw new InvalidDataException("表單選項數量無效。");
                        var labels = new string[count];
                        var selected = new List<int>();
                        long characters = 0;
                        for (int j = 0; j < count; j++)
                        {
                            bool chosen = Native.FPDFAnnot_IsOptionSelected(
                                form.Handle, annotation, j) != 0;
                            if (chosen) selected.Add(j);
                            // Outside editing, unselected labels stay empty. characters sums the
                            // label lengths of this one field, so 200 labels of 6000 characters
                            // each (1,200,000) throw.
                            labels[j] = forEditing || chosen
                                ? FieldString(form.Handle, annotation, (h, a, b, l) =>
                                    Native.FPDFAnnot_GetOptionLabel(h, a, j, b, l))
                                : "";
                            characters += labels[j].Length;
                            if (characters > 1_000_000)
                                throw new InvalidDataException("表單選項文字量超過上限。");
                        }
                        // Type 4 is flagged as dropdown; the multiple flag is taken only for type
                        // 5 and the custom flag only for type 4, each from one field-flag bit.
                        options = new PdfFormOptions(labels, selected.ToArray(),
                            type == 5 && (flags & 2097152) != 0,
                            type == 4 && (flags & 262144) != 0,
                            type == 4);
                    }
                    // Editable requires bit 1 of the field flags to be clear and the field not to
                    // be a password field; types 4 and 5 are marked as choices.
                    fields.Add(new PdfFormField(index, n, name, value,
                        FieldBox(page, annotation), (flags & 1) == 0 && !password,
                        password, type is 4 or 5,
                        type == 6 && (flags & 4096) != 0,
                        button, options));
                }
                finally { if (annotation != 0) Native.FPDFPage_CloseAnnot(annotation); }
            }
        }
        finally { Native.FPDF_ClosePage(page); }
        return fields;
    }
    /// <summary>
    /// Rejects documents whose form type is not 1, that report a security handler revision of zero
    /// or more, or that hold any signature. The 10000-field cap is checked after each page, so one
    /// page can push the list past it before the throw. At least one editable field is required.
    /// </summary>
    private static List<PdfFormField> EditableDocument(nint doc, CancellationToken token)
    {
        if (Native.FPDF_GetFormType(doc) != 1 || Native.FPDF_GetSecurityHandlerRevision(doc) >= 0 ||
            Native.FPDF_GetSignatureCount(doc) != 0)
            throw new InvalidDataException("請選擇未簽章、已解除保護的互動式 PDF 表單。");
        var fields = new List<PdfFormField>();
        for (int page = 0; page < Native.FPDF_GetPageCount(doc); page++)
        {
            token.ThrowIfCancellationRequested();
            fields.AddRange(ReadFields(doc, page, true));
            if (fields.Count > 10000) throw new InvalidDataException("表單欄位超過上限。");
        }
        if (!fields.Any(static f => f.Editable))
            throw new InvalidDataException("這份 PDF 沒有可填寫的欄位。");
        return fields;
    }
    /// <summary>
    /// Fingerprints the source, checks the licence, reads the fields, then fingerprints again; a
    /// different second hash means the file changed during reading. The first hash is returned for
    /// FillForm to compare against.
    /// </summary>
    public static async Task<PdfFormInfo> InspectForm(string source, CancellationToken token)
    {
        string hash = await LocalStore.Fingerprint(source, token);
        new Licensing(new LocalStore()).Require(Info(source));
        List<PdfFormField> fields;
        // Gate serialises native PDFium access, and the document is disposed before the lock is
        // released.
        lock (Gate)
        using (var document = Open(source))
            fields = EditableDocument(document, token);
        if (await LocalStore.Fingerprint(source, token) != hash)
            throw new IOException("讀取期間原件已變更。");
        return new PdfFormInfo(hash, fields.ToArray());
    }
    /// <summary>
    /// Returns the path of the filled copy. changes must carry the fingerprint from an earlier
    /// InspectForm of the same, still unchanged, source.
    /// </summary>
    public static async Task<string> FillForm(string source, PdfFormChanges changes,
        CancellationToken token)
    {
        var state = await InspectForm(source, token);
        if (state.Fingerprint != changes.Fingerprint)
            throw new IOException("表單原件已變更，請重新開啟。");
        // Requires a non-null edit array of 1 to 10000 entries.
        if (changes.Edits is not { Length: > 0 and <= 10000 })
            throw new InvalidDataException("請先填寫欄位。");
        // Fields are keyed by the same (page, annotation index) pair that each edit names.
        var fields = state.Fields.ToDictionary(f => (f.Page, f.Annotation));
        var seen = new HashSet<(int Page, int Annotation)>();
        var buttonTargets = new Dictionary<(int, int), bool>();
        foreach (var edit in changes.Edits)
        {
            // Each edit must target a distinct, known, editable field and carry a non-null value
            // of at most 65535 characters with no NUL character.
            if (!seen.Add((edit.Page, edit.Annotation)) ||
                !fields.TryGetValue((edit.Page, edit.Annotation), out var field) ||
                !field.Editable || edit.Value is null || edit.Value.Length > 65535 ||
                edit.Value.Contains('\0'))
                throw new InvalidDataException("表單欄位或填寫內容無效。");
            // Choice edits are checked by the field's options. Other fields may not carry a
            // selection, and only buttons may carry a checked state.
            if (field.Options is not null) field.Options.Validate(edit);
            else if (edit.Selected is not null)
                throw new InvalidDataException("這個欄位不支援選項。");
            if (field.Button is null && edit.Checked.HasValue)
                throw new InvalidDataException("文字欄位不支援勾選。");
            if (field.Button is not null)
            {
                // A button edit needs an explicit Checked state and an empty Value, and a radio
                // button may only be switched on.
                if (edit.Checked is not { } desired || edit.Value.Length != 0 ||
                    field.Button.Radio && !desired)
                    throw new InvalidDataException("請選擇有效的核取或單選狀態。");
                // Every field that PdfFormButton.SameGroup puts in the edited field's group gets
                // the state PdfFormButton.After computes. TryAdd fails on any key already present,
                // so two edits touching one group throw even when they agree.
                foreach (var sibling in state.Fields.Where(sibling =>
                    PdfFormButton.SameGroup(sibling, field)))
                    if (!buttonTargets.TryAdd((sibling.Page, sibling.Annotation),
                        PdfFormButton.After(sibling, field, desired)))
                        throw new InvalidDataException("同一組按鈕指定了多個變更，請重新選擇。");
            }
        }
        // Edits to fields sharing a non-empty name must agree. Text must be ordinally identical,
        // and choice edits must match in Value, in whether Selected is given, and in indices
        // ignoring order, so [2,0] and [0,2] pass. These maps later supply expected values for
        // unedited same-named fields.
        var shared = new Dictionary<string, string>(StringComparer.Ordinal);
        var sharedChoices = new Dictionary<string, PdfFormEdit>(StringComparer.Ordinal);
        foreach (var edit in changes.Edits)
        {
            if (edit.Checked.HasValue) continue;
            var name = fields[(edit.Page, edit.Annotation)].Name;
            if (name.Length == 0) continue;
            if (fields[(edit.Page, edit.Annotation)].Choice)
            {
                if (sharedChoices.TryGetValue(name, out var previous))
                {
                    if (previous.Value == edit.Value &&
                        (previous.Selected is null) == (edit.Selected is null) &&
                        (previous.Selected ?? []).Order().SequenceEqual(
                        (edit.Selected ?? []).Order())) continue;
                    throw new InvalidDataException("同一選單欄位指定了不同選項，請核對。");
                }
                sharedChoices[name] = edit;
            }
            else if (shared.TryGetValue(name, out var previous) && previous != edit.Value)
                throw new InvalidDataException("同一表單欄位在不同頁填入不同內容，請核對。");
            else shared[name] = edit.Value;
        }
        string folder = Path.Combine(new LocalStore().Root, "FilledForms");
        Directory.CreateDirectory(folder);
        // A reparse point here, such as a symbolic link or junction, is refused.
        if (File.GetAttributes(folder).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("無法使用本機表單資料夾。");
        // The staging file goes in JALRIZA_JOB_TEMP when that variable is set, otherwise in the
        // output folder. canonical is a sibling path for the prepared input.
        string tmp = Path.Combine(Environment.GetEnvironmentVariable(
            "JALRIZA_JOB_TEMP") ?? folder, Guid.NewGuid().ToString("N") + ".tmp");
        var created = false;
        var canonical = tmp + ".canonical.pdf";
        try
        {
            // Edits are applied to the prepared copy, so the source file itself is never opened
            // for writing.
            string input = PrepareIdenticalFormWidgets(source, canonical, token);
            lock (Gate)
            using (var document = Open(input))
            {
                // Grouping by page opens each page and its form environment once.
                foreach (var group in changes.Edits.GroupBy(e => e.Page))
                {
                    token.ThrowIfCancellationRequested();
                    var page = Page(document, group.Key);
                    try
                    {
                        using var form = new FormEnvironment(document, page, group.Key);
                        foreach (var edit in group)
                        {
                            var annotation = Native.FPDFPage_GetAnnot(page,
                                edit.Annotation);
                            try
                            {
                                // The key, selection and text calls below act on the focused
                                // field, so focusing the widget must succeed first.
                                if (annotation == 0 || Native.FORM_SetFocusedAnnot(
                                    form.Handle, annotation) == 0)
                                    throw new InvalidDataException("無法選取表單欄位。");
                                if (edit.Checked is { } desired)
                                {
                                    // Sends a space (character 32) only when the current checked
                                    // state differs from the desired one, so an already-correct
                                    // button is left as is.
                                    if ((Native.FPDFAnnot_IsChecked(form.Handle,
                                        annotation) != 0) != desired &&
                                        Native.FORM_OnChar(form.Handle, page, 32, 0) == 0)
                                        throw new InvalidDataException("無法切換表單按鈕。");
                                }
                                else if (edit.Selected is { } requested)
                                {
                                    var options = fields[(edit.Page,
                                        edit.Annotation)].Options!;
                                    var selected = requested.ToHashSet();
                                    // For list boxes, earlier selected indices missing from the
                                    // request are deselected first. Dropdowns skip this step
                                    // because selecting an index replaces their single choice.
                                    if (!options.Dropdown)
                                        foreach (int old in options.Selected.Where(i =>
                                            !selected.Contains(i)))
                                            if (Native.FORM_SetIndexSelected(form.Handle,
                                                page, old, 0) == 0)
                                                throw new InvalidDataException("無法取消表單選項。");
                                    foreach (int option in requested)
                                        if (Native.FORM_SetIndexSelected(form.Handle,
                                            page, option, 1) == 0)
                                            throw new InvalidDataException("無法選取表單選項。");
                                }
                                else
                                {
                                    // Text is replaced by selecting all and overwriting it. Custom
                                    // combo boxes are instead typed character by character, with a
                                    // backspace (character 8) to clear the selection when the new
                                    // value is empty.
                                    Native.FORM_SelectAllText(form.Handle, page);
                                    if (fields[(edit.Page, edit.Annotation)].Options?.Custom == true)
                                    {
                                        if (edit.Value.Length == 0)
                                            Native.FORM_OnChar(form.Handle, page, 8, 0);
                                        foreach (char c in edit.Value)
                                        {
                                            token.ThrowIfCancellationRequested();
                                            Native.FORM_OnChar(form.Handle, page, c, 0);
                                        }
                                    }
                                    else Native.FORM_ReplaceSelection(form.Handle, page, edit.Value);
                                }
                                // Killing focus commits the edit before the annotation handle is
                                // closed.
                                Native.FORM_ForceToKillFocus(form.Handle);
                            }
                            finally
                            {
                                if (annotation != 0) Native.FPDFPage_CloseAnnot(annotation);
                            }
                        }
                    }
                    finally { Native.FPDF_ClosePage(page); }
                }
                // CreateNew fails if the staging path already exists. created is set only after
                // the stream opens, so the finally deletes only a file this call made.
                using var output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None);
                created = true;
                SaveCopy(document, output, token);
                output.Flush(true);
            }
            PreserveNonWidgetAppearances(input, tmp, token);
            // Radio buttons switched on go to ReconcileRadioValues, which is skipped when there
            // are none.
            var adopted = changes.Edits.Where(e => e.Checked == true &&
                fields[(e.Page, e.Annotation)].Button?.Radio == true).ToArray();
            if (adopted.Length != 0) ReconcileRadioValues(tmp, adopted, token);
            FinalizeFilledAppearances(tmp, changes.Edits, state.Fields, token);
            // The saved copy passes through the same checks as the source, including the
            // editable-document rules.
            var saved = await InspectForm(tmp, token);
            var expected = changes.Edits.ToDictionary(e => (e.Page, e.Annotation));
            // Expected button states from the group pass replace the original checked states
            // before the comparison.
            foreach (var (id, isChecked) in buttonTargets)
            {
                var field = fields[id];
                fields[id] = field with { Button = field.Button! with { Checked = isChecked } };
            }
            // A read-back field must equal its expected record in all but Value and Options. For
            // choices, the option kind and labels must be unchanged, and a requested selection
            // must equal the read-back selection in ascending order. When a field has no edit of
            // its own, a same-named choice edit stands in. Text must equal the edit's value, or,
            // without an edit, the original value or a same-named field's new value.
            Func<PdfFormField, bool> same = saved => {
                var id = (saved.Page, saved.Annotation);
                if (!fields.TryGetValue(id, out var field) ||
                    saved with { Value = field.Value, Options = field.Options } != field)
                    return false;
                expected.TryGetValue(id, out var edit);
                if (field.Options is { } chosen)
                {
                    var after = saved.Options;
                    if (after is null || after.Multiple != chosen.Multiple ||
                        after.Custom != chosen.Custom ||
                        after.Dropdown != chosen.Dropdown ||
                        !after.Labels.SequenceEqual(chosen.Labels)) return false;
                    // An unedited choice with unchanged value and selection matches at once.
                    if (edit is null && saved.Value == field.Value &&
                        after.Selected.SequenceEqual(chosen.Selected)) return true;
                    if (edit is null) sharedChoices.TryGetValue(saved.Name, out edit);
                    if (edit?.Selected is {} expectedSelected)
                        return after.Selected.SequenceEqual(expectedSelected.Order());
                    if (edit is null && !after.Selected.SequenceEqual(chosen.Selected))
                        return false;
                }
                return edit is not null ? saved.Value == edit.Value :
                    saved.Value == field.Value ||
                    shared.TryGetValue(saved.Name, out var value) && saved.Value == value;
            };
            // The counts must also match, so a field appearing or disappearing fails the check.
            if (saved.Fields.Length != fields.Count || !saved.Fields.All(same))
                throw new IOException("表單另存後讀回的欄位不符，請重新檢查。");
            // A source changed during filling makes the result unusable, so the copy is discarded.
            if (await LocalStore.Fingerprint(source, token) != state.Fingerprint)
                throw new IOException("表單原件已變更。");
            // Tries name.pdf, then name_2.pdf, name_3.pdf and so on. Only an IOException with an
            // existing target loops; other errors propagate.
            var name = Path.GetFileNameWithoutExtension(source) + "_已填表原文";
            for (int n = 1; ; n++)
            {
                token.ThrowIfCancellationRequested();
                var target = Path.Combine(folder, name + (n == 1 ? "" : "_" + n.ToString()) +
                    ".pdf");
                // After a successful move, the finally's File.Delete finds no file at tmp, which
                // File.Delete ignores.
                try { File.Move(tmp, target); return target; }
                catch (IOException) when (File.Exists(target)) {}
            }
        }
        finally { if (created) File.Delete(tmp); if (File.Exists(canonical)) File.Delete(canonical); }
    }
    /// <summary>
    /// For radio groups whose parent has an /Opt array, sets the parent's /V to the on state shown
    /// by the checked widget. PdfSharp writes the result to a uniquely named transaction file,
    /// which then replaces staged. If no /V changed, staged is left untouched.
    /// </summary>
    private static void ReconcileRadioValues(string staged, PdfFormEdit[] chosen,
        CancellationToken token)
    {
        var transaction = staged + "." + Guid.NewGuid().ToString("N") + ".pdf";
        var created = false;
        try
        {
            using (var document = PdfSharp.Pdf.IO.PdfReader.Open(staged))
            {
                bool changed = false;
                foreach (var edit in chosen)
                {
                    token.ThrowIfCancellationRequested();
                    // The edit's page and annotation index are used as positions in the page's
                    // /Annots array, matching the indices PDFium reported.
                    var widget = document.Pages[edit.Page].Elements.GetArray("/Annots")
                        ?.Elements.GetDictionary(edit.Annotation)
                        ?? throw new IOException("無法讀回單選按鈕。");
                    // A widget without /Parent is treated as its own field.
                    var parent = widget.Elements.GetDictionary("/Parent") ?? widget;
                    if (parent.Elements.GetArray("/Opt") is not null)
                    {
                        // The appearance state must be an on state: non-empty, not /Off, and
                        // present among the widget's normal appearances.
                        string state = widget.Elements.GetName("/AS");
                        if (state.Length == 0 || state == "/Off" ||
                            widget.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N")
                            ?.Elements.ContainsKey(state) != true)
                            throw new IOException("無法確認已勾選的單選選項。");
                        if (parent.Elements.GetName("/V") != state)
                        {
                            parent.Elements.SetName("/V", state);
                            changed = true;
                        }
                    }
                }
                if (!changed) return;
                using var output = new FileStream(transaction, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None);
                created = true;
                document.Save(output, false);
                output.Flush(true);
            }
            token.ThrowIfCancellationRequested();
            // The replacement happens only after the document and output stream are closed; on
            // failure the finally removes the transaction file.
            File.Move(transaction, staged, true);
        }
        finally { if (created) File.Delete(transaction); }
    }
}
