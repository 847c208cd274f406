/*
 * Builds a new PDF from a page arrangement plan, where each planned page comes from the source
 * file, a stored copied-page snapshot or a generated blank page. Pdfium.CopyPages first gathers
 * the pages, grouped by input file, into a private staging file. PdfSharp then reorders and
 * rotates them, adds bookmarks and page labels, saves a second staging file and reads it back for
 * verification. The source fingerprint, copied assets and saved plan are checked again just before
 * the finished file is moved to the requested path, and the finally block removes the staging
 * files.
 */
namespace JalriZa.Engine;
using Core;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Write a planned user-authored PDF to a new local output.</summary>
public static class PageArrangement
{
   public static async Task<string> Export(string source, PdfPageArrangement plan,
      string output, CancellationToken token = default, DocumentWorkLease? lease = null,
      LocalStore? store = null, Action<int, int>? progress = null,
      System.Collections.Generic.IReadOnlySet<int>? pageIDs = null)
   {
      plan.Validate(); token.ThrowIfCancellationRequested();
      // A requested subset must be non-empty, and every ID must name the SourcePage of some plan
      // entry. indices keeps plan positions in plan order, not in the order of pageIDs.
      if (pageIDs != null && (pageIDs.Count == 0
         || pageIDs.Any(p => !plan.Pages.Any(item => item.SourcePage == p))))
         throw new InvalidDataException("選取頁面與原文安排不符。");
      var indices = Enumerable.Range(0, plan.Pages.Length)
         .Where(i => pageIDs == null || pageIDs.Contains(plan.Pages[i].SourcePage)).ToArray();
      var items = indices.Select(i => plan.Pages[i]).ToArray();
      if (await LocalStore.Fingerprint(source, token) != plan.Fingerprint)
         throw new InvalidDataException("頁面安排與來源文件不符。");
      using var work = (store ?? new LocalStore()).BeginWork(plan.Fingerprint, lease);
      // Snapshot of the stored plan, compared by JSON near the end to detect edits made while
      // exporting.
      var savedPlan = new PageArrangementStore(work.Store).Load(plan.Fingerprint, plan.PageCount);
      // Built when any entry in the whole plan, not just the selected ones, is a copied page; the
      // copies! use below relies on this.
      var copies = plan.Pages.Any(p => p.Copied != null) ? new CopiedPageAssets(plan, work.Store) : null;
      var info = Pdfium.Info(source);
      if (info.Pages != plan.PageCount) throw new InvalidDataException("來源頁數已變更。");
      new Licensing(work.Store).Require(info);
      var outline = await PdfBookmarks.ForArrangement(source, plan,
         new PageTransferStore(work.Store.Root), token);
      var sourceLabels = PdfPageLabels.Read(source, token);
      var outputLabels = new System.Collections.Generic.List<PdfPageLabel?>();
      // Licensing is checked twice, once against the source document and once against an output of
      // items.Length pages.
      new Licensing(work.Store).Require(new DocumentInfo(items.Length, 0, 0, "pdf"));
      output = Path.GetFullPath(output);
      // Refuses to overwrite: an existing target, or a path equal to the source when compared
      // case-insensitively, is rejected before any staging file is created.
      if (File.Exists(output) || output.Equals(
         Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase))
         throw new IOException("請選擇新檔名，不覆寫來源或既有檔案。");
      // Staging paths sit beside the output, so the final File.Move stays within one directory,
      // and the random name keeps concurrent exports apart.
      var stage = Path.Combine(Path.GetDirectoryName(output)!, ".arrange-" + Guid.NewGuid().ToString("N") + ".pdf");
      var selected = stage + ".pages"; var scratch = stage + ".assets";
      try {
         var expected = new System.Collections.Generic.List<int>();
         var bookmarks = outline.Remapped(indices, plan.Fingerprint).Entries.ToList();
         var inputs = new System.Collections.Generic.List<(string File, int[] Pages)>();
         var copyFiles = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
         // Each item becomes one single-page input, and the loop index is also the output
         // position, so inputs and outputLabels stay aligned with items.
         for (int options = 0; options < items.Length; ++options) {
            token.ThrowIfCancellationRequested(); var item = items[options];
            var copy = item.Copied;
            if (copy != null) {
               var candidate = copies!.Load(copy, token);
               // The label of a copied page is read from the snapshot's own single page, at index
               // 0.
               using (var source2 = new MemoryStream(candidate.PdfBytes, false))
               using (var single = PdfSharp.Pdf.IO.PdfReader.Open(source2,
                  PdfDocumentOpenMode.Import)) outputLabels.Add(PdfPageLabels.Read(
                     single, token)[0]);
               // Each snapshot is written to scratch only once; later items with the same Snapshot
               // reuse that file.
               if (!copyFiles.TryGetValue(copy.Snapshot, out var file)) {
                  Directory.CreateDirectory(scratch);
                  // On Unix the scratch directory is limited to its owner, in line with the
                  // owner-only files from CreatePrivateFile.
                  if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(scratch,
                     UnixFileMode.UserRead | UnixFileMode.UserWrite
                     | UnixFileMode.UserExecute);
                  file = Path.Combine(scratch, copy.Snapshot + ".pdf");
                  using (var f = CreatePrivateFile(file)) {
                     f.Write(candidate.PdfBytes); f.Flush(true);
                  }
                  copyFiles.Add(copy.Snapshot, file);
               }
               inputs.Add((file, [0]));
            } else if (item.Blank is { } blank) {
               Directory.CreateDirectory(scratch);
               if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(scratch,
                  UnixFileMode.UserRead | UnixFileMode.UserWrite
                  | UnixFileMode.UserExecute);
               // Blank files are named by item position, so every blank item gets its own file and
               // therefore its own group below.
               var file = Path.Combine(scratch, $"blank-{options}.pdf");
               using (var mine = new PdfSharp.Pdf.PdfDocument()) {
                  var p = mine.AddPage();
                  p.Width = XUnit.FromPoint(blank.Width);
                  p.Height = XUnit.FromPoint(blank.Height);
                  using var f = CreatePrivateFile(file); mine.Save(f, false); f.Flush(true);
               }
               inputs.Add((file, [0]));
               outputLabels.Add(null);
            } else {
               inputs.Add((source, [item.SourcePage]));
               outputLabels.Add(sourceLabels[item.SourcePage]);
            }
            progress?.Invoke(options + 1, items.Length);
         }
         // Inputs are grouped by path, case-insensitively on Windows, so Pdfium copies each file's
         // pages together; sectionOf records where each item lands in that grouped order. For
         // example, items [source p3, copy X, source p1] give groups {source: 0,2} and {X: 1}, so
         // sectionOf is [0,2,1] and the copied file holds p3, p1, X.
         var groups = inputs.Select((entry, index) => (entry, index))
            .GroupBy(x => x.entry.File, OperatingSystem.IsWindows()
               ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal).ToArray();
         var sectionOf = new int[items.Length]; int next = 0;
         foreach (var group in groups) foreach (var (_, index) in group)
            sectionOf[index] = next++;
         var ordered = groups.Select(group => (group.Key, Pages: group.Select(x
            => x.entry.Pages[0]).ToArray())).ToArray();
         using (var part = new FileStream(selected, FileMode.CreateNew,
            FileAccess.Write, FileShare.None)) {
            Pdfium.CopyPages(ordered, part, token); part.Flush(true);
         }
         using (var doc = PdfSharp.Pdf.IO.PdfReader.Open(selected,
            PdfDocumentOpenMode.Modify)) {
            if (doc.SecuritySettings.IsEncrypted) throw new InvalidDataException(
               "請使用有權限的解鎖 PDF。");
            // Restores plan order by selection. current holds the section at each position, and
            // for each target the wanted section is found at or after target and moved there. With
            // sectionOf [0,2,1], target 1 moves position 2 to 1, current becomes [0,2,1], and
            // target 2 already matches.
            if (!sectionOf.SequenceEqual(Enumerable.Range(0, sectionOf.Length))) {
               var current = Enumerable.Range(0, sectionOf.Length).ToList();
               for (int target = 0; target < sectionOf.Length; ++target) {
                  token.ThrowIfCancellationRequested();
                  if (current[target] == sectionOf[target]) continue;
                  int at = current.IndexOf(sectionOf[target], target);
                  doc.Pages.MovePage(at, target);
                  current.RemoveAt(at); current.Insert(target, sectionOf[target]);
               }
            }
            for (int options = 0; options < items.Length; ++options) {
               token.ThrowIfCancellationRequested(); var page = doc.Pages[options];
               if (page.Rotate % 90 != 0) throw new InvalidDataException(
                  "來源頁面旋轉資訊無效。");
               // The existing rotation is normalized into 0..359 before the planned turn is added;
               // for example, Rotate -90 becomes 270, and adding 180 gives 90. Each result is kept
               // for the read-back check.
               page.Rotate = ((page.Rotate % 360 + 360) % 360
                  + items[options].ClockwiseDegrees) % 360;
               expected.Add(page.Rotate);
            }
            PdfBookmarks.Apply(doc, bookmarks.ToArray(), token);
            PdfPageLabels.Apply(doc, outputLabels, token);
            // CreateNew makes the save fail rather than replace a file already at the staging
            // path.
            using (var f = new FileStream(stage, FileMode.CreateNew, FileAccess.Write,
               FileShare.None)) {
               doc.Save(f, false); f.Flush(true);
            }
         }
         // immutable facts are read after the second full generation, never from the source
         using (var check = PdfSharp.Pdf.IO.PdfReader.Open(stage, PdfDocumentOpenMode.Import)) {
            // Labels, page count, rotations and then bookmarks (title, page, level) are read back
            // from the saved staging file and must equal what was written.
            PdfPageLabels.Verify(check, outputLabels, token);
            if (check.PageCount != items.Length
               || !Enumerable.Range(0, check.PageCount).Select(i => check.Pages[i].Rotate)
                  .SequenceEqual(expected))
               throw new InvalidDataException("頁面旋轉讀回驗證失敗。");
         }
         if (!(await PdfBookmarks.Read(stage, token)).Outline.Entries.Select(x => (
            x.Title, x.Page, x.Level)).SequenceEqual(
            bookmarks.Select(x => (x.Title, x.Page, x.Level))))
            throw new InvalidDataException("頁面整理的書籤驗證失敗。");
         // Source, copied assets and the stored plan are checked again after the slow work, so
         // changes made during the export stop it before the move.
         if (await LocalStore.Fingerprint(source, token) != plan.Fingerprint)
            throw new IOException("來源已變更，未輸出。");
         copies?.ValidateCurrent(token);
         if (Json.Encode(new PageArrangementStore(work.Store)
            .Load(plan.Fingerprint, plan.PageCount)) != Json.Encode(savedPlan))
            throw new IOException("頁面安排已變更，未輸出。");
         // promote only the complete private file; no overwrite exists at that moment
         token.ThrowIfCancellationRequested();
         // File.Move without overwrite throws if output has appeared since the earlier check.
         // After the move, stage no longer exists and the cleanup below skips it.
         return work.Lease.Access(work.Store.Root, plan.Fingerprint,
            () => { File.Move(stage, output); return output; });
      } finally {
         // Runs on success, failure and cancellation alike; scratch is deleted together with all
         // of its contents.
         if (File.Exists(stage)) File.Delete(stage);
         if (File.Exists(selected)) File.Delete(selected);
         if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
      }
   }
   /// <summary>
   /// Opens a new file for exclusive writing. CreateNew throws if the path exists, and on Unix the
   /// file is created readable and writable by its owner only.
   /// </summary>
   internal static FileStream CreatePrivateFile(string path)
   {
      var options = new FileStreamOptions { Mode = FileMode.CreateNew,
         Access = FileAccess.Write, Share = FileShare.None };
      if (!OperatingSystem.IsWindows())
         options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
      return new FileStream(path, options);
   }
}
