namespace JalriZa.Core;


/// <summary>
/// One field on the form, as read back from the document.
///
/// <para>
/// <paramref name="Name" /> is the field's name; <paramref name="Value" /> is its current value.
/// The flags describe whether the field can be edited and what kind of field it is. A
/// <paramref name="Button"/> and <paramref name="Options"/> are present only for fields
/// that have them.
/// </para>
/// </summary>
/// <param name="Page">Index of the page the widget sits on.</param>
public record PdfFormField(
    int Page,
    int Annotation,
    string Name,
    string Value,
    Box Bounds,
    bool Editable,
    bool Password,
    bool Choice,
    bool Multiline,
    PdfFormButton? Button = null,
    PdfFormOptions? Options = null);

/// <summary>Every field on a PDF, plus the <see cref="Fingerprint"/> that pins the read.</summary>
/// <param name="Fingerprint">The fingerprint of the document the fields were read from.</param>
/// <param name="Fields">The fields found on the document.</param>
public record PdfFormInfo(string Fingerprint, PdfFormField[] Fields);

/// <summary>
/// One edit to a form field: the widget, identified by <paramref name="Page"/> and
/// <paramref name="Annotation"/>, and the value it should end with.
///
/// <para>
/// <paramref name="Checked"/> and <paramref name="Selected"/> are optional and carry a
/// check state or the chosen options where the field takes them.
/// </para>
/// </summary>
public record PdfFormEdit(
    int Page,
    int Annotation,
    string Value,
    bool? Checked = null,
    int[]? Selected = null);

/// <summary>
/// The edits to one document.
///
/// <para>
/// <paramref name="Fingerprint"/> is the fingerprint of the document read the edits were
/// made from.
/// </para>
/// </summary>
public record PdfFormChanges(string Fingerprint, PdfFormEdit[] Edits);
