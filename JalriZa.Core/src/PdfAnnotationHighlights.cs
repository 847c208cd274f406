/*
 * Stores the annotation IDs selected for one document fingerprint.
 */
using System.Text.Json.Serialization;

namespace JalriZa.Core;

public record PdfAnnotationHighlights(string Fingerprint, int Version = 1, int Revision = 0,
    string[]? SelectedIDs = null)
{
    [JsonIgnore]
    public string[] IDs => SelectedIDs ?? Array.Empty<string>();

    public void Validate(PdfAnnotationIndex index)
    {
        // The fingerprint must match the index. SelectedIDs must be present, unique, and all found
        // among the index's item ids.
        if (SelectedIDs is null || Version != 1 || !PageTransferSnapshot.HashValid(index.Fingerprint) || Fingerprint != index.Fingerprint ||
            Revision < 0 || Revision >= int.MaxValue || IDs.Length > 20_000 ||
            IDs.Distinct(StringComparer.Ordinal).Count() != IDs.Length ||
            !IDs.ToHashSet(StringComparer.Ordinal).IsSubsetOf(index.Items.Select(i => i.Id)))
            throw new InvalidDataException("批註重點紀錄與文件不符或已損壞，未覆寫紀錄。");
    }
}
