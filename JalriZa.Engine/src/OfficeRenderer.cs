/*
 * Checks Office packages for macros, external links and field commands, converts them to PDF in a
 * cache keyed by content, and builds page previews and layouts. Render calls ValidatePackage
 * before it looks in the cache, so even a cached PDF is returned only for bytes that still pass
 * the checks. Preview reads the source file, applies a job's replacements when one is given, and
 * passes the bytes to OfficeDocumentRenderer while it reports progress.
 */
using JalriZa.Core;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using System.Security;

namespace JalriZa.Engine;

public static class OfficeRenderer
{
    /// <summary>
    /// Allows everything by default but denies network traffic to both remote and local IP
    /// addresses; Render uses it only on macOS.
    /// </summary>
    public const string MacSandboxProfile = "(version 1)(allow default)(deny network* (remote ip))(deny network* (local ip))";
    public static OfficePagePreview Page(string path, int page, string[] marks)
    {
        var bytes = Pdfium.Render(path, page, 3200);
        var matches = JalriZa.Core.OfficeTextMatches.Locate(Pdfium.Text(path, page), marks);
        return new(bytes, matches);
    }
    internal static TextDocument LoadForLayout(byte[] bytes, string source) => new(bytes, Path.GetExtension(source), TextExtractionVersion.Legacy);
    public static bool Supports(string source) => BatchConversionFormat.SupportsOffice(source);
    public static string Executable => OfficeEngine.Executable;
    /// <summary>
    /// Throws InvalidDataException at the first violation and returns normally otherwise. Limits
    /// are 2000 entries and 128 MiB (134,217,728 bytes) of declared uncompressed length summed over
    /// all entries.
    /// </summary>
    public static void ValidatePackage(byte[] bytes)
    {
        using var s = new MemoryStream(bytes);
        using var z = new ZipArchive(s);
        if (z.Entries.Count > 2000 || z.Entries.Sum(e=>e.Length) > 128L << 20) throw new InvalidDataException("Office 預覽文件過大。");
        foreach(var e in z.Entries){
            // The name is lowercased and matched anywhere in the path, so "xl/vbaProject.bin" and
            // "word/embeddings/x.bin" are both caught.
            var n=e.FullName.ToLowerInvariant();
            if(n.Contains("vbaproject")||n.Contains("/activex/")||n.Contains("/embeddings/")||n.Contains("/externallinks/")||n.EndsWith("connections.xml"))throw new InvalidDataException("Office 預覽不執行巨集、外部資料或嵌入程式。");
            // Only XML and relationship parts are parsed; other entries, such as images, are
            // checked by name alone.
            if(n.EndsWith(".xml")||n.EndsWith(".rels")){
                using var input=e.Open();
                // DTDs are refused outright and nothing external is resolved. Each part is capped
                // at 64M (67,108,864) characters.
                var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=64L<<20};
                using var reader=XmlReader.Create(input,settings);
                var doc=XDocument.Load(reader);
                var fields=new List<string>();
                foreach(var x in doc.Descendants()){
                    // Any element whose local name starts with "dde", such as ddeLink, is rejected
                    // whatever its namespace.
                    if(x.Name.LocalName.StartsWith("dde",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Office 預覽不執行外部 DDE 資料。");
                    // A relationship counts as external if it is marked External, its target
                    // contains a colon (a scheme or drive letter) or it starts with "//". Only
                    // hyperlink relationships may point outside. A missing attribute reads as "".
                    if(x.Name.LocalName=="Relationship"){var target=(string?)x.Attribute("Target")??"";var type=(string?)x.Attribute("Type")??"";if((string?)x.Attribute("TargetMode")=="External"||target.Contains(':')||target.StartsWith("//")){if(!type.EndsWith("/hyperlink"))throw new InvalidDataException("文件連結外部圖片或資料；請先內嵌後再預覽。");}}
                    // Spreadsheet formulas and Word field codes are checked together with their
                    // attribute values, each element on its own.
                    if(x.Name.LocalName is "f" or "instrText" or "fldSimple"){var text=x.Value+string.Join(' ',x.Attributes().Select(a=>a.Value));fields.Add(text);if(Regex.IsMatch(text,@"(?i)\b(DDE|WEBSERVICE|RTD|INCLUDETEXT|INCLUDEPICTURE)\b"))throw new InvalidDataException("文件包含可讀取外部內容的欄位，請先轉成固定內容。");}
                }
                // The texts of one part are joined with no separator, so a keyword split across
                // elements is still caught: instrText "INCLUDE" followed by "TEXT" reads as
                // INCLUDETEXT.
                if(Regex.IsMatch(string.Concat(fields),@"(?i)\b(DDE|WEBSERVICE|RTD|INCLUDETEXT|INCLUDEPICTURE)\b"))throw new InvalidDataException("文件包含外部欄位指令。");
            }
        }
    }
    /// <summary>
    /// Converts one Office copy to PDF with LibreOffice and returns the PDF, kept in directory as
    /// "hash-extension-vN.pdf" beside the font-cache the run fills. Layout version 2 renders a
    /// PowerPoint copy with its list numbers and table styles prepared as PowerPoint shows them;
    /// version 1 renders the bytes as given. Cached-only callers never start a render.
    /// </summary>
    internal static async Task<string> Render(byte[] bytes, string extension, string directory, CancellationToken token, string? executable = null, int layoutVersion = OfficePreviewCache.CurrentLayoutVersion, bool cachedOnly = false)
    {
        token.ThrowIfCancellationRequested();
        // Works on a private copy, so changes the caller makes to its array during the awaits
        // below cannot alter the bytes that were validated and hashed.
        bytes = (byte[])bytes.Clone();
        // ".PPTX" becomes "pptx", so both the cache name and the PowerPoint check below see one
        // spelling.
        extension = extension.TrimStart('.').ToLowerInvariant();
        ValidatePackage(bytes);
        Directory.CreateDirectory(directory);
        // The key uses the bytes before PowerPoint preparation, so raising layoutVersion gives a
        // new file, e.g. "<hash>-pptx-v2.pdf".
        var pdf = Path.Combine(directory, Recovery.Hash(bytes) + "-" + extension + "-v" + layoutVersion + ".pdf");
        if (File.Exists(pdf)) return pdf;
        if (cachedOnly) throw new InvalidDataException("Office 預覽暫存不完整，請重新建立預覽。");
        var program = executable ?? Executable ?? throw new InvalidOperationException("找不到 Office 排版引擎，請先完成 Office 引擎設定。");
        if (extension == "pptx" && layoutVersion >= 2) bytes = PowerPointTextFlow.PrepareNumberedPreview(bytes, token);
        // A per-run directory with a fresh GUID keeps concurrent renders from sharing input or
        // output files.
        var work = Path.Combine(directory, ".render-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        // Owner-only permissions (0700).
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(work, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            var input = Path.Combine(work, "document." + extension);
            await File.WriteAllBytesAsync(input, bytes, token);
            // The private profile keeps runs apart; fontconfig writes its cache next to the PDF.
            var fonts = Path.Combine(work, "fonts.conf");
            await File.WriteAllTextAsync(fonts, "<?xml version=\"1.0\"?><fontconfig><cachedir>" + SecurityElement.Escape(Path.Combine(Path.GetFullPath(directory), "font-cache")) +
                "</cachedir><include ignore_missing=\"yes\">/etc/fonts/fonts.conf</include></fontconfig>", token);
            List<string> arguments = ["-env:UserInstallation=" + new Uri(Path.Combine(Path.GetFullPath(work), "profile") + Path.DirectorySeparatorChar).AbsoluteUri,
                "--headless", "--norestore", "--convert-to", "pdf", "--outdir", work, input];
            // On macOS the command becomes "sandbox-exec -p <profile> <program> <arguments>".
            if (OperatingSystem.IsMacOS()) { arguments.InsertRange(0, ["-p", MacSandboxProfile, program]); program = "/usr/bin/sandbox-exec"; }
            // The run is limited to 180 seconds. FONTCONFIG_FILE makes it use the generated
            // fonts.conf.
            await ChildProcess.Run(program, arguments, "", TimeSpan.FromSeconds(180), token, environment: new Dictionary<string, string> { ["FONTCONFIG_FILE"] = fonts });
            var output = Path.Combine(work, "document.pdf");
            if (!File.Exists(output)) throw new InvalidDataException("Office 排版引擎沒有產生 PDF。");
            // A concurrent render of the same bytes may have published first; its PDF is kept.
            try { File.Move(output, pdf); } catch (IOException) when (File.Exists(pdf)) { }
            return pdf;
        }
        finally { Directory.Delete(work, true); }
    }
    public static async Task<OfficeLayout> Preview(string source, Job? job, CancellationToken token, Action<WorkerProgress>? progress = null, bool rebuild = false)
    {
        static WorkerProgress C(string s, int d, int t, long q) => new(s, d, t, q);
        // Each report gets the next sequence number, and cancellation is checked before and after
        // the callback.
        var progressSequence = 0L; void Progress(string stage, int done, int total) { token.ThrowIfCancellationRequested(); progress?.Invoke(C(stage, done, total, ++progressSequence)); token.ThrowIfCancellationRequested(); }
        Progress("", 0, 0);
        var bytes = await File.ReadAllBytesAsync(source, token);
        // The SHA-256 hex of the file as read is compared with a job's fingerprint and is
        // returned. Without a job, modifierWork stays empty.
        var current=Convert.ToHexStringLower(SHA256.HashData(bytes));var modifierWork=new string[0];
        var store=new LocalStore();
        var extractionVersion=job?.ExtractionVersion??TextCoordinateOwnership.Resolve(store,source,current,store.Load(current));
        // With a job, the replacements are written into the bytes. modifierWork collects the
        // plan's tokens and the replacement strings, each one once.
        if(job!=null){if(Convert.ToHexStringLower(SHA256.HashData(bytes))!=job.Fingerprint)throw new InvalidDataException("原件已變更，請重新開啟文件後預覽。");var document=Documents.ReadText(bytes,source,TextCoordinateContext.For(job));var plan=new ReplacementPlan(job,new LocalStore());var changes=OutputPreview.OfficeChanges(document,job,plan);bytes=document.Write(changes,false);modifierWork=plan.Entries.Select(e=>e.Token).Concat(changes.Values.SelectMany(v=>v).Select(e=>e.Replacement)).Distinct().ToArray();}
        Progress(job==null?"準備原始文件預覽":"準備遮蔽結果預覽",0,0);
        // The total is reported as t+1, leaving one step for the final "1 of 1" report. Rebuild is
        // passed on only if it was requested and either no job was given or the written bytes hash
        // differently from current.
        var rendered=await OfficeDocumentRenderer.Render(bytes,Path.GetExtension(source),Path.Combine(store.Root,"office-layouts"),token,progress:(d,t)=>Progress("排版與校對文件",d,t+1),rebuild:rebuild&&(job==null||Recovery.Hash(bytes)!=current),version:extractionVersion);
        Progress("",1,1);return new(rendered.Path,rendered.Pages,modifierWork,current,rendered.Fingerprint);
    }
}
