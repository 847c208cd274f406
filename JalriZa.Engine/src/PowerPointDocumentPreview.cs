/*
 * Turns a PowerPoint package into one PDF preview. Plan checks every slide and gives it a mode:
 * direct, hybrid or isolated. In a mixed deck it repacks the package with the non-direct slides
 * emptied, so one conversion covers all the direct slides. Render calls Plan first, converts that
 * direct package once and renders each other slide on its own in a private temporary folder.
 * Pdfium then joins the pages in slide order at the planned size. Input size and the summed size
 * of rendered PDFs are both capped at 16 MiB.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>
/// Result of Render: the assembled PDF, its hash, the plan it followed and one bound snapshot per
/// hybrid slide.
/// </summary>
internal sealed record OfficeDocumentPreviewResult(byte[] Data, string Fingerprint, OfficeDocumentPreviewPlan Plan, OfficeDocumentBoundSnapshot[] BoundSnapshots);

internal static class PowerPointDocumentPreview
{
    /// <summary>
    /// P is the PresentationML namespace used for slide and presentation elements. A is the
    /// DrawingML namespace used for tables, transforms and text fields.
    /// </summary>
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main", A = "http://schemas.openxmlformats.org/drawingml/2006/main";

    /// <summary>
    /// Builds a zip whose bytes depend only on the entries: names are written in ordinal order and
    /// every timestamp is fixed, so the same entries always give the same hash.
    /// </summary>
    private static byte[] Pack(Dictionary<string, byte[]> entries)
    {
        using var buffer = new MemoryStream();
        // leaveOpen is true so the buffer is still readable after the archive is disposed.
        // Disposal writes the central directory, which is why ToArray runs only after this block
        // closes.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var (name, data) in entries.OrderBy(static v => v.Key, StringComparer.Ordinal))
            {
                var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
                entry.LastWriteTime = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var stream = entry.Open();
                stream.Write(data);
            }
        return buffer.ToArray();
    }

    internal static OfficeDocumentPreviewPlan Plan(byte[] source, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Accepts from 1 byte up to 16 MiB. The clone keeps later edits from reaching the caller's
        // array.
        if (source.Length > 16 * 1024 * 1024 || source.Length == 0) throw OfficePreviewComposition.Invalid();
        source = (byte[])source.Clone();
        OfficeRenderer.ValidatePackage(source);
        var entries = OfficeTablePackage.Read(source, "ppt/presentation.xml", token);
        var presentation = OfficeTablePackage.Xml(entries, "ppt/presentation.xml");
        var identifiers = presentation.Root?.Element(P + "sldIdLst")?.Elements(P + "sldId").ToArray() ?? Array.Empty<XElement>();
        var parts = OfficeTablePackage.OrderedParts(entries, identifiers, "ppt/presentation.xml", "ppt/_rels/presentation.xml.rels", "slide");
        // A deck with no slides or more than 1000 slides is rejected.
        if (parts.Length is 0 or > 1000) throw OfficePreviewComposition.Invalid();
        var size = presentation.Root.Element(P + "sldSz");
        // Reads a slide dimension in EMU and converts it to points at 12700 EMU per point. For
        // example, cx=12192000 gives 960 points; the cap of 182,880,000 EMU is 14400 points.
        double Measure(string key)
        {
            if (!long.TryParse((string?)size?.Attribute(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value <= 0 || value > 182_880_000) throw OfficePreviewComposition.Invalid();
            return value / 12700d;
        }
        var width = Measure("cx"); var height = Measure("cy");
        var firstText = (string?)presentation.Root.Attribute("firstSlideNum");
        var firstNumber = 1;
        // `&&` binds tighter than `||`, so this rejects a firstSlideNum that does not parse, or
        // one whose last slide number would pass int.MaxValue. With 10 slides and firstSlideNum 5,
        // the check is 5+10-1=14. A missing attribute leaves firstNumber at 1.
        if (firstText is not null && !int.TryParse(firstText, NumberStyles.Integer, CultureInfo.InvariantCulture, out firstNumber) || 0L + firstNumber + parts.Length - 1 > int.MaxValue) throw OfficePreviewComposition.Invalid();
        var pages = new List<OfficeDocumentPreviewPage>();
        foreach (var (part, index) in parts.Select(static (part, index) => (part, index)))
        {
            token.ThrowIfCancellationRequested();
            var slide = OfficeTablePackage.Xml(entries, part);
            var tree = slide.Root?.Element(P + "cSld")?.Element(P + "spTree");
            if (slide.Root?.Name != P + "sld" || tree is null) throw OfficePreviewComposition.Invalid();
            string? show = (string?)slide.Root.Attribute("show");
            // Only an absent value or one of these four boolean spellings is accepted. "0" and
            // "false" later mark the page as hidden.
            if (show is not (null or "0" or "1" or "false" or "true")) throw OfficePreviewComposition.Invalid();
            var directSafe = true;
            // Only groups that contain a table are checked. Rotation is counted in 60000ths of a
            // degree, so 21,600,000 is a full turn. A group with any other rotation, or with a
            // flip set, sends the slide to hybrid mode.
            foreach (var group in slide.Descendants(P + "grpSp").Where(static g => g.Descendants(A + "tbl").Any()))
            {
                var transform = group.Element(P + "grpSpPr")?.Element(A + "xfrm");
                var rotation = (string?)transform?.Attribute("rot");
                if (rotation is not null && (!int.TryParse(rotation, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value % 21_600_000 != 0)) directSafe = false;
                foreach (var flip in new[] { "flipH", "flipV" })
                {
                    string? text = (string?)transform?.Attribute(flip);
                    if (text is not ("0" or "false" or null)) directSafe = false;
                }
            }
            // Hybrid takes priority. A slide becomes isolated only when numbering does not start
            // at 1 and its layout or master shows a slide-number field.
            var namespaceName = !directSafe ? "hybrid" : firstNumber != 1 && UsesHeaderSlideLayout(part) ? "isolated" : "direct";
            pages.Add(new(index, part, show is "0" or "false", namespaceName));
            if (namespaceName == "direct") continue;
            // A non-direct slide keeps only its group properties, with an empty shape tree, and
            // loses timing, transition and extensions. It stays in the direct package as a blank
            // page, so slide indexes still line up with pages.
            tree.Elements().Where(static n => n.Name != P + "nvGrpSpPr" && n.Name != P + "grpSpPr").Remove();
            slide.Root.Elements().Where(static n => n.Name.LocalName is "timing" or "transition" or "extLst").Remove();
            entries[part] = System.Text.Encoding.UTF8.GetBytes(slide.ToString(SaveOptions.DisableFormatting));
        }
        // There is no direct package when no slide is direct. The untouched clone is used when
        // every slide is direct. Otherwise the edited entries are repacked.
        var transformed = pages.All(static page => page.Mode != "direct") ? null
            : pages.All(static page => page.Mode == "direct") ? source : Pack(entries);
        return new(1, Recovery.Hash(source), width, height, transformed, transformed is null ? null : Recovery.Hash(transformed), pages.ToArray());

        bool UsesHeaderSlideLayout(string slidePart)
        {
            // Finds the single part that owner links to through a relationship of the given kind,
            // via owner's _rels file. It returns null when there is none and throws when there is
            // more than one. The synthetic reference element lets OrderedParts resolve the Id the
            // same way it resolves slide ids.
            string? ReferencedPart(string owner, string kind)
            {
                var relationships = string.Concat(Path.GetDirectoryName(owner)!.Replace('\\', '/'), "/_rels/", Path.GetFileName(owner), ".rels");
                if (!entries.ContainsKey(relationships)) return null;
                var children = OfficeTablePackage.Xml(entries, relationships).Root?.Elements().Where(n => OfficeTablePackage.ReferenceNS.Any(ns => (string?)n.Attribute("Type") == ns + "/" + kind)).ToArray() ?? Array.Empty<XElement>();
                if (children.Length == 0) return null;
                if (children.Length != 1) throw OfficePreviewComposition.Invalid();
                var ownerNode = new XElement("reference", new XAttribute(XName.Get("id", OfficeTablePackage.ReferenceNS[0]), (string?)children[0].Attribute("Id") ?? ""));
                return OfficeTablePackage.OrderedParts(entries, [ownerNode], owner, relationships, kind)[0];
            }
            var layout = ReferencedPart(slidePart, "slideLayout");
            var master = layout is null ? null : ReferencedPart(layout, "slideMaster");
            // True when the layout, or the master it points to, holds a field of type slidenum.
            return new[] { layout, master }.Where(static n => n is not null).Any(n => OfficeTablePackage.Xml(entries, n!).Descendants(A + "fld").Any(f => (string?)f.Attribute("type") == "slidenum"));
        }
    }

    /// <summary>
    /// Builds the isolated-mode package for one slide. Paragraph data is captured from every slide
    /// part and finished before PowerPointIsolatedLayer plans the page at index and returns the
    /// bytes of its first layer.
    /// </summary>
    internal static byte[] IsolatedPage(byte[] source, int index, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        OfficeRenderer.ValidatePackage(source);
        var entries = OfficeTablePackage.Read(source, "ppt/presentation.xml", token);
        var slides = entries.Keys.Where(static n => n.StartsWith("ppt/slides/", StringComparison.Ordinal) && n.EndsWith(".xml", StringComparison.Ordinal))
            .ToDictionary(static n => n, n => OfficeTablePackage.Xml(entries, n));
        var paragraphs = new PowerPointPreviewParagraphs();
        paragraphs.Capture(slides, token);
        var hash = Recovery.Hash(source);
        var prepared = new PowerPointPreparedPreview(source, hash, hash, paragraphs.Finish(slides, token));
        return PowerPointIsolatedLayer.Plan(prepared, index, token, new HashSet<uint>()).Layer(0, token).Data;
    }

    internal static async Task<OfficeDocumentPreviewResult> Render(
        byte[] source, string root, CancellationToken token = default, string? executable = null, Action<int, int>? progress = null)
    {
        source = (byte[])source.Clone();
        var plan = Plan(source, token);
        var work = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        // On Unix-like systems the work folder is made readable, writable and listable by the
        // owner only.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(work, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Exception? failure = null;
        try
        {
            var snapshots = new List<OfficeDocumentPDF>();
            var selections = new List<OfficeDocumentPageReference>();
            var bindings = new List<OfficeDocumentBoundSnapshot>();
            long totalBytes = 0;
            // Adds a rendered PDF and returns its position in snapshots, which selections refer
            // to. The 16 MiB cap applies to the running total across all rendered PDFs.
            static int Add(byte[] data, int pages, ref long totalBytes, List<OfficeDocumentPDF> snapshots)
            {
                totalBytes += data.Length;
                if (totalBytes > 16L * 1024 * 1024) throw OfficePreviewComposition.Invalid();
                snapshots.Add(new(data, Recovery.Hash(data), pages));
                return snapshots.Count - 1;
            }
            async Task<byte[]> PerPage(byte[] data, string name) => await File.ReadAllBytesAsync(
                await OfficeRenderer.Render(data, "pptx", Path.Combine(work, name), token, executable), token);
            var done = 0;
            // One step for the direct conversion when it exists, one per non-direct slide, and one
            // for assembly. Five slides with two hybrid slides give 1+2+1=4 steps.
            var total = (plan.DirectData is null ? 0 : 1) + plan.Pages.Count(static p => p.Mode != "direct") + 1;
            progress?.Invoke(done, total);
            if (plan.DirectData is not null)
            {
                // The direct snapshot is always added first, at index 0, with one page per slide.
                // Direct pages therefore select snapshot 0 at their own slide index.
                Add(await PerPage(plan.DirectData, "direct"), plan.Pages.Length, ref totalBytes, snapshots);
                progress?.Invoke(++done, total);
            }
            foreach (var page in plan.Pages)
            {
                token.ThrowIfCancellationRequested();
                if (page.Mode == "direct") { selections.Add(new(0, page.Index)); continue; }
                byte[] data;
                if (page.Mode == "hybrid")
                {
                    var snapshot = await PowerPointHybridSlidePreview.Render(source, page.Index, Path.Combine(work, "hybrid-" + page.Index), token, executable);
                    bindings.Add(new(page.Index, snapshot));
                    data = snapshot.Data;
                }
                else data = await PerPage(IsolatedPage(source, page.Index, token), "isolated-" + page.Index);
                // Each non-direct slide gets a one-page snapshot, and its selection points to that
                // snapshot's page 0.
                selections.Add(new(Add(data, 1, ref totalBytes, snapshots), 0));
                progress?.Invoke(++done, total);
            }
            var output = Pdfium.AssembleOfficeDocument(snapshots.ToArray(), selections.ToArray(), plan.Width, plan.Height, token);
            progress?.Invoke(++done, total);
            return new(output, Recovery.Hash(output), plan, bindings.ToArray());
        }
        catch (Exception caught)
        {
            // Any exception is recorded before it is rethrown, so cleanup below knows whether it
            // runs on the failure path.
            failure = caught;
            throw;
        }
        finally
        {
            try { Directory.Delete(work, true); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // When the render has already failed, a cleanup error is attached to that
                // exception and does not replace it. After a successful render, a cleanup error
                // becomes an IOException in place of the result.
                if (failure is not null) failure.Data["OfficePreviewCleanupError"] = error;
                else throw new IOException("文件預覽已完成，但私有暫存清理未完成。", error);
            }
        }
    }
}

internal sealed record PowerPointFieldPart(int Page, string Scope, string SourcePart, string PreparedPart);
