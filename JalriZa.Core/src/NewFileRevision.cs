/*
 * Records where each page of a newly assembled document came from and checks that assembly against
 * its job. Validate requires one origin per job page, each with a valid fingerprint other than the
 * job's own, page -1 when blank or 0..99999 otherwise, and a hyphenated GUID namespace. The
 * outline must then validate and match the job's fingerprint and page count, with revision 1.
 */
using System.Text.Json.Serialization;

namespace JalriZa.Core;

public record AssemblyPageOrigin(
    string Fingerprint,
    int Page,
    string Namespace,
    int? Revision = null,
    // Source blank pages carry no revision semantics, so a flag that is omitted
    // when false keeps the old wire shape.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool Blank = false);

public record InitialDocumentAssembly(
    AssemblyPageOrigin[] Pages,
    DocumentOutline Outline)
{
    public void Validate(Job job)
    {
        // A null Revision passes, because the lifted comparison with 0 is false.
        if (Pages == null || Pages.Length != job.Pages.Count || Pages.Any(p =>
            p == null || !PageTransferSnapshot.HashValid(p.Fingerprint) ||
                p.Fingerprint == job.Fingerprint ||
                (p.Blank ? p.Page != -1 : (p.Page is < 0 or >= 100000)) ||
                !Guid.TryParseExact(p.Namespace, "D", out _) || p.Revision < 0))
        {
            throw new InvalidDataException("新文件的來源頁紀錄無效。");
        }
        Outline.Validate();
        if (Outline.Fingerprint != job.Fingerprint ||
            Outline.PageCount != job.Pages.Count || Outline.Revision != 1)
        {
            throw new InvalidDataException("新文件的初始目錄不符。");
        }
    }
}
