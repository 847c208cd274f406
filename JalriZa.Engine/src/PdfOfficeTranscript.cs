/*
 * Turns a PDF whose pages were already recognized and masked into a transcript document in Word,
 * Excel, slide, EPUB or HTML form. Convert unpacks a worker request and hands Write an OCR
 * callback and a progress callback. Write checks the job, then builds a local readPage function
 * that renders one output page, paints the mask labels, runs OCR and returns a TranscriptPage. It
 * passes readPage with the page count to the writer for the chosen format; WriteWord, for example,
 * pulls the pages in order. The job, the store, the page arrangement and the project signature are
 * checked before and after writing, so a change made during the export makes it fail.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using JalriZa.Core;

namespace JalriZa.Engine;

public static class PdfOfficeTranscript
{
    /// <summary>
    /// Each missing part of the request throws before any work starts. The scratch directory comes
    /// only from the JALRIZA_JOB_TEMP environment variable, and every page is recognized through
    /// SearchablePdfWorker.RecognizePage with that directory and worker.
    /// </summary>
    public static async Task<TranscriptResult> Convert(
        WorkerRequest request,
        WorkerClient worker,
        CancellationToken token)
    {
        var job = request.Job ?? throw new InvalidDataException("缺少工作紀錄。");
        var settings = request.Settings ?? throw new InvalidDataException("缺少 OCR 設定。");
        var output = request.Output ?? throw new InvalidDataException("缺少輸出位置。");
        var scratch = Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP")
                      ?? throw new InvalidOperationException("缺少工作暫存目錄。");
        var format = TranscriptFormats.FromOperation(request.Operation);
        return await Write(
            job,
            output,
            (image, page) => SearchablePdfWorker.RecognizePage(image, page, settings, scratch, worker, token, true),
            (done, total) =>
            {
                // Progress is dropped when no progress file was requested.
                if (request.ProgressFile != null)
                    LocalStore.Write(
                        request.ProgressFile,
                        new WorkerProgress($"轉為 {TranscriptFormats.Title(format)}", done, total, done + 1L));
            },
            token,
            format);
    }

    /// <summary>
    /// The recognize and progress callbacks are injected, so Write does not depend on how OCR runs
    /// or where progress goes. Output is opened with FileMode.CreateNew, so an existing file raises
    /// an IOException and is never overwritten.
    /// </summary>
    internal static async Task<TranscriptResult> Write(
        Job job,
        string output,
        Func<Raster, int, Task<List<TextLine>>> recognize,
        Action<int, int>? progress,
        CancellationToken token,
        TranscriptFormat format = TranscriptFormat.Word)
    {
        var store = new LocalStore();
        // The extension test ignores case, so ".PDF" passes.
        if (!Path.GetExtension(job.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("請選擇 PDF。");
        await LocalStore.ValidateSource(job, token);
        store.RequireCurrent(job);
        job.ValidateExport(false, store);
        var info = Pdfium.Info(job.Source);
        new Licensing(store).Require(info);
        // The PDF must have exactly as many pages as the job has recognized page states, or the
        // stored results no longer match the file.
        if (info.Pages != job.Pages.Count || !OutputPageSelection.CanExportLocally(job, store))
            throw new InvalidDataException("文件與已辨識的頁面不符。");
        var arrangement = new RedactedPageArrangement(job);
        var plan = new ReplacementPlan(job, store);
        var projects = new Projects(store);
        // The project bundle signature is captured before writing and compared again after the
        // last page.
        var signature = Signature();
        using var stream = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);

        var count = arrangement.Pages.Length;
        // Reports progress twice per page, index before the work and index + 1 after it. A page
        // takes one of three paths: a blank page, a page rendered from the source, or a copied
        // page rendered from its stored assets.
        async Task<TranscriptPage> readPage(int index)
        {
            token.ThrowIfCancellationRequested();
            progress?.Invoke(index, arrangement.Pages.Length);
            var output = arrangement.Pages[index];
            var aliases = new List<(Box Original, Box Mask, string Text)>();
            Raster image;
            // Blank pages are rendered at 1600 and never sent to OCR (see the lines check below).
            if (output.Blank != null)
                image = Imaging.Blank(output.Blank, 1600);
            else
            {
                var copy = output.Copied;
                // A copied page has no PageState of its own, so a temporary one is built whose
                // only content is the masks from the copy's assets.
                var state = copy == null
                    ? job.Pages[output.SourcePage]
                    : new PageState(
                        0,
                        CopiedPageAssets.Masks(copy).ToList(),
                        false,
                        false,
                        false,
                        null,
                        null,
                        null,
                        null,
                        false);
                image = copy == null
                    ? Documents.Render(job.Source, output.SourcePage, 2400)
                    : arrangement.Copies.Render(copy, 2400, false, token);
                // Per-mask paddings exist only for copied pages; for source pages this is null and
                // RasterPdf.Margin supplies the margin.
                var margins = copy?.Masks.ToDictionary(m => m.Id, m => m.Padding);
                // Only enabled masks get labels. Source pages take their text from the replacement
                // plan and copied pages use the mask's stored Replacement. ToDictionary throws if
                // two masks share an Id.
                var labels = state.Masks.Where(m => m.Enabled)
                    .ToDictionary(m => m.Id, m => copy == null ? plan.For(m, false) : m.Replacement);
                Imaging.Paint(image, state, m => labels[m.Id], m => margins?.GetValueOrDefault(m.Id) ?? RasterPdf.Margin(m), 1);
                foreach (var mask in state.Masks.Where(m => m.Enabled))
                {
                    var b = mask.Bounds;
                    // The margin is grown by 2, scaled by the image size into the same unit as the
                    // box, added to each side, and the result is clipped to the 0..1 page square.
                    var margin = (margins?.GetValueOrDefault(mask.Id) ?? RasterPdf.Margin(mask)) + 2;
                    var dx = margin / image.Width;
                    var dy = margin / image.Height;
                    var left = Math.Max(0, b.X - dx);
                    var top = Math.Max(0, b.Y - dy);
                    var expanded = new Box(
                        left,
                        top,
                        Math.Min(1, b.X + b.Width + dx) - left,
                        Math.Min(1, b.Y + b.Height + dy) - top);
                    aliases.Add((b, expanded, labels[mask.Id]));
                }
            }
            // Slide pages carry only the rotated picture, with no OCR and no text lines.
            if (format == TranscriptFormat.SlidePages)
            {
                for (var rotation = 0; rotation < output.ClockwiseDegrees; rotation += 90)
                    image = Imaging.Rotate(image);
                progress?.Invoke(index + 1, arrangement.Pages.Length);
                return new TranscriptPage(new List<TextLine>(), image.PageWidth, image.PageHeight, image);
            }
            Raster? sourceImage = null;
            // EPUB and HTML keep the painted, rotated image for display. The pixel buffer is
            // cloned first, so the whitening below changes only the copy that goes to OCR.
            if (format is TranscriptFormat.Epub or TranscriptFormat.Html)
            {
                sourceImage = image;
                image = image with { Bgra = (byte[])image.Bgra.Clone() };
                for (var rotation = 0; rotation < output.ClockwiseDegrees; rotation += 90)
                    sourceImage = Imaging.Rotate(sourceImage);
            }

            var glyphAliases = new List<TextLine>();
            foreach (var mask in aliases.Where(m => !string.IsNullOrEmpty(m.Text)))
            {
                // A label becomes an alias only when exactly one grown mask overlaps its box,
                // which is normally its own. When masks overlap each other, the painted label is
                // left in the image for OCR to read.
                if (aliases.Count(m => Intersection(mask.Original, m.Mask) > 0) != 1) continue;
                var b = mask.Original;
                // Normalized bounds become a pixel rectangle using floor and ceiling, clamped to
                // the image. X 0.1 and Width 0.2 on a 1000-pixel-wide image give columns 100 to
                // 300.
                var left = Math.Max(0, (int)Math.Floor(b.X * image.Width));
                var right = Math.Min(image.Width, (int)Math.Ceiling((b.X + b.Width) * image.Width));
                var top = Math.Max(0, (int)Math.Floor(b.Y * image.Height));
                var bottom = Math.Min(image.Height, (int)Math.Ceiling((b.Y + b.Height) * image.Height));
                // Writing 255 to all four BGRA bytes paints the area opaque white, so OCR cannot
                // read the painted label a second time; the alias line supplies that text instead.
                for (var y = top; y < bottom; y++)
                    Array.Fill(image.Bgra, (byte)255, (y * image.Width + left) * 4, (right - left) * 4);
                // Alias bounds are mapped through the page rotation so they match the rotated
                // image that OCR sees.
                glyphAliases.Add(new TextLine(
                    $"alias-{glyphAliases.Count}",
                    mask.Text,
                    CopiedPageEditing.DisplayBounds(b, output.ClockwiseDegrees),
                    new List<Glyph>(),
                    false,
                    0));
            }
            // Each pass turns the image 90 degrees. A value of 270 gives three passes, and a value
            // that is not a multiple of 90 rounds up: 100 gives two.
            for (var rotation = 0; rotation < output.ClockwiseDegrees; rotation += 90)
                image = Imaging.Rotate(image);
            var lines = output.Blank == null
                ? await recognize(image, index)
                : new List<TextLine>();
            // Any OCR line with invalid bounds or more than 100,000 characters rejects the whole
            // export.
            if (lines.Any(l => !l.Bounds.Valid || l.Text.Length > 100_000))
                throw new InvalidDataException("OCR 文字或位置無效。");
            var combined = InsertAliases(lines, glyphAliases);
            progress?.Invoke(index + 1, arrangement.Pages.Length);
            return new TranscriptPage(combined, image.PageWidth, image.PageHeight, sourceImage);
        }

        // HTML is written straight to the file stream. The other formats use a zip opened with
        // leaveOpen true, so the FileStream is closed by its own using statement.
        if (format == TranscriptFormat.Html)
            await PdfReadingCopy.WriteHtml(stream, count, readPage, token);
        else
        {
            using var zip = new ZipArchive(stream, ZipArchiveMode.Create, true);
            switch (format)
            {
                case TranscriptFormat.Epub:
                    await PdfReadingCopy.WriteEpub(zip, count, readPage, token);
                    break;
                case TranscriptFormat.SlidePages or TranscriptFormat.SlideText:
                    await PdfSlideDeck.Write(zip, count, readPage, token);
                    break;
                case TranscriptFormat.Excel:
                    await PdfExcelWorkbook.Write(zip, count, readPage, token);
                    break;
                case TranscriptFormat.Word:
                    await WriteWord(zip, count, readPage);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(format));
            }
        }
        // These checks run after every page has been written, so a change to the source, the masks
        // or the project during the export still makes the export fail.
        await LocalStore.ValidateSource(job, token);
        store.RequireCurrent(job);
        arrangement.ValidateCurrent();
        if (Signature() != signature ||
            ExportProof.Capture(job, store, null) != arrangement.Proof)
            throw new IOException("案件或遮蔽已變更，請重新匯出。");
        return new TranscriptResult(output, arrangement.Pages.Length, arrangement.Proof);

        // SingleOrDefault throws if more than one project lists this document. The result is null
        // only when no project holds it and the job also has no ProjectId.
        string? Signature()
        {
            var project = projects.Snapshot().SingleOrDefault(p => p.Documents.Contains(job.Fingerprint));
            if (project?.Id != job.ProjectId) throw new IOException("文件所屬案件已變更。");
            return project == null ? null : Projects.BundleSignature(project);
        }
    }

    /// <summary>
    /// Writes the smallest package Word needs: content types, the root relationship and
    /// document.xml. Pages are requested one at a time with no cancellation token, because readPage
    /// checks the token itself.
    /// </summary>
    private static async Task WriteWord(ZipArchive zip, int count, Func<int, Task<TranscriptPage>> readPage)
    {
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        void Part(string name, string xml)
        {
            using var writer = new StreamWriter(
                zip.CreateEntry(name).Open(),
                new UTF8Encoding(false));
            writer.Write(xml);
        }
        Part("[Content_Types].xml",
            "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
        Part("_rels/.rels",
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");

        using var body = zip.CreateEntry("word/document.xml").Open();
        using var xml2 = XmlWriter.Create(body, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
        xml2.WriteStartElement("w", "document", w.NamespaceName);
        xml2.WriteStartElement("w", "body", w.NamespaceName);
        // Counts the UTF-8 bytes of the paragraphs written so far and stops at 30 MiB, 31,457,280
        // bytes.
        long size = 0;
        for (var i = 0; i < count; i++)
        {
            var page = await readPage(i);
            // Page size is treated as points and turned into twips (×20), clamped to 1 to 22
            // inches. For example, 612 × 20 = 12240.
            var widthTwips = (int)Math.Clamp(page.Width * 20, 1440, 31_680);
            var heightTwips = (int)Math.Clamp(page.Height * 20, 1440, 31_680);
            foreach (var paragraph in Paragraphs(page.Lines, widthTwips))
            {
                size += Encoding.UTF8.GetByteCount(paragraph.ToString(SaveOptions.DisableFormatting));
                if (size > 30L * 1024 * 1024)
                    throw new InvalidDataException("文字稿過大，請先拆分 PDF。");
                paragraph.WriteTo(xml2);
            }
            // The top and bottom margins are 360 twips and the others are 0. The last page's
            // section properties go directly in the body; every earlier page closes its section
            // inside an empty paragraph, which also starts the next page.
            var section = new XElement(w + "sectPr",
                new XElement(w + "pgSz",
                    new XAttribute(w + "w", widthTwips),
                    new XAttribute(w + "h", heightTwips)),
                new XElement(w + "pgMar",
                    new[] { "top", "bottom", "left", "right", "header", "footer", "gutter" }.Select(n =>
                        new XAttribute(w + n, n is "top" or "bottom" ? 360 : 0))));
            (i + 1 == count
                ? section
                : new XElement(w + "p", new XElement(w + "pPr", section)))
                .WriteTo(xml2);
        }
        xml2.WriteEndElement();
        xml2.WriteEndElement();
    }

    /// <summary>
    /// Gives the overlap area of two boxes, which is 0 when they are apart or only touch at an
    /// edge.
    /// </summary>
    private static double Intersection(Box a, Box b) =>
        Math.Max(0, Math.Min(a.X + a.Width, b.X + b.Width) - Math.Max(a.X, b.X)) *
        Math.Max(0, Math.Min(a.Y + a.Height, b.Y + b.Height) - Math.Max(a.Y, b.Y));

    /// <summary>
    /// Alias lines come first, then the OCR lines. A line that overlaps an alias and has glyphs is
    /// cut wherever a glyph falls between alias centers. With alias centers at x 0.3 and 0.6 and
    /// glyph centers at 0.1, 0.2, 0.4 and 0.7, the counts are 0, 0, 1 and 2, giving three pieces.
    /// Glyph Start and Length must index into the line's Text.
    /// </summary>
    private static List<TextLine> InsertAliases(List<TextLine> lines, List<TextLine> aliases)
    {
        if (aliases.Count == 0) return lines;
        var result = new List<TextLine>(aliases);
        foreach (var line in lines)
        {
            var overlapping = aliases.Where(a => Intersection(a.Bounds, line.Bounds) > 0).ToArray();
            if (overlapping.Length == 0 || line.Glyphs.Count == 0)
            {
                result.Add(line);
                continue;
            }
            List<Glyph> group = [];
            var last = -1;
            void Flush()
            {
                if (group.Count == 0) return;
                var start = group[0].Start;
                var end = group[^1].Start + group[^1].Length;
                result.Add(line with
                {
                    Text = line.Text[start..end],
                    Bounds = Box.Union(group.Select(g => g.Bounds)),
                    Glyphs = []
                });
                group.Clear();
            }
            foreach (var glyph in line.Glyphs)
            {
                var center = glyph.Bounds.X + glyph.Bounds.Width / 2;
                var index = overlapping.Count(a => a.Bounds.X + a.Bounds.Width / 2 < center);
                // The first glyph's change from −1 calls Flush on an empty group, which returns
                // without doing anything.
                if (last != index) Flush();
                last = index;
                group.Add(glyph);
            }
            Flush();
        }
        return result;
    }

    /// <summary>
    /// Drops blank lines and sorts the rest by vertical center. A line joins the current row when
    /// its center is within 0.6 times the taller height of the row's first line: heights of 0.02
    /// with centers at 0.100 and 0.110 differ by 0.010, which is within 0.012, so they share a row.
    /// Each row is then ordered by X.
    /// </summary>
    internal static List<TextLine[]> Rows(IEnumerable<TextLine> lines)
    {
        var rows = new List<List<TextLine>>();
        foreach (var line in lines.Where(l => !string.IsNullOrWhiteSpace(l.Text))
                     .OrderBy(l => l.Bounds.Y + l.Bounds.Height / 2))
        {
            var last = rows.LastOrDefault()?.First().Bounds;
            var box = line.Bounds;
            if (last == null ||
                Math.Abs(last.Y + last.Height / 2 - box.Y - box.Height / 2) > 0.6 * Math.Max(last.Height, box.Height))
                rows.Add([line]);
            else rows[^1].Add(line);
        }
        return rows.Select(row => row.OrderBy(l => l.Bounds.X).ToArray()).ToList();
    }

    /// <summary>
    /// A page with no text yields one placeholder paragraph. Each row becomes one paragraph
    /// indented to its first line's X times the page width, with left tab stops at the later lines'
    /// X. X 0.5 on a 12240-twip page gives 6120.
    /// </summary>
    private static IEnumerable<XElement> Paragraphs(IEnumerable<TextLine> lines, int width)
    {
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var rows = Rows(lines);
        if (rows.Count == 0)
        {
            yield return new XElement(w + "p", Run("（本頁未辨識到文字）"));
            yield break;
        }
        foreach (var row in rows)
        {
            var tabs = row.Skip(1).Select(l =>
                new XElement(w + "tab",
                    new XAttribute(w + "val", "left"),
                    new XAttribute(w + "pos", (int)(width * l.Bounds.X))));
            var p = new XElement(w + "p",
                new XElement(w + "pPr",
                    row.Length > 1 ? new XElement(w + "tabs", tabs) : null,
                    new XElement(w + "spacing", new XAttribute(w + "after", 0)),
                    new XElement(w + "ind", new XAttribute(w + "left", (int)(width * row[0].Bounds.X)))));
            for (var i = 0; i < row.Length; i++)
            {
                // A tab run goes before every piece of text except the first, so each piece moves
                // to its own tab stop.
                if (i > 0) p.Add(new XElement(w + "r", new XElement(w + "tab")));
                p.Add(Run(row[i].Text));
            }
            yield return p;
        }
    }

    internal static XElement Run(string text)
    {
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        XNamespace xml = "http://www.w3.org/XML/1998/namespace";
        // xml:space="preserve" keeps leading and trailing spaces in the text.
        return new XElement(w + "r",
            new XElement(w + "t", new XAttribute(xml + "space", "preserve"), text));
    }
    /// <summary>
    /// Image is set for slide pages and for EPUB and HTML output, and stays null otherwise.
    /// </summary>
    internal sealed record TranscriptPage(List<TextLine> Lines, double Width, double Height, Raster? Image = null);
}
