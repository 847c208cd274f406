using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using JalriZa.Core;

namespace JalriZa.Engine;

public static partial class PdfTextDesign {
  /// <summary>Writes the design changes into the given scratch copy and reads its design back.</summary>
  public static async Task<PdfDesignInfo> Edit(string source, PdfDesignChanges changes, string output, CancellationToken token)
    => await Inspect(await WriteCopy(source, changes, token, output), token);

  /// <summary>
  /// Removes one editable field, its widget and its place in the form, into the given copy, and
  /// reads the copy's design back. Only a field the designer lists can be removed.
  /// </summary>
  public static async Task<PdfDesignInfo> RemoveField(string source, string name, string output, CancellationToken token) {
    var hash = await LocalStore.Fingerprint(source, token);
    new Licensing(new LocalStore()).Require(Pdfium.Info(source));
    using (var doc = PdfReader.Open(source, PdfDocumentOpenMode.Modify)) {
      var entry = Scan(doc, token).Fields.GetValueOrDefault(name) ?? throw new InvalidDataException("找不到可移除的欄位。");
      doc.Pages[entry.Info.Page].Elements.GetArray("/Annots")!.Elements.Remove(entry.Widget.Reference);
      doc.Internals.Catalog.Elements.GetDictionary("/AcroForm")!.Elements.GetArray("/Fields")!.Elements.Remove(entry.Field.Reference);
      if (await LocalStore.Fingerprint(source, token) != hash) throw new IOException("讀取期間原件已變更。");
      doc.Save(output);
    }
    return await Inspect(output, token);
  }
}
