/*
 * Keeps each signing request in its own folder under the store root, named by its upper-case GUID
 * and holding request.json, the copied PDF and returned PDFs named by fingerprint. Prepare builds
 * a request in a staging folder and moves it into place. Later steps go through Update, which
 * takes a per-request lock, re-reads the record with Current to confirm the caller's copy still
 * matches disk, checks the step transition and file hashes, then appends an event and rewrites the
 * record. MailDraft writes an .eml attaching the original PDF, hashing the bytes as they are
 * encoded.
 */
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;

namespace JalriZa.Core;

/// <summary>V1 的內嵌檔名為 待簽文件.pdf 與 return-{hash}.pdf。</summary>
public sealed class SigningRequestStore(LocalStore store)
{
    string Root => Path.Combine(store.Root, "SigningRequests");

    /// <summary>
    /// File.GetAttributes throws for a missing path, so this also rejects anything that does not
    /// exist; callers that allow absence test existence first.
    /// </summary>
    internal static void CheckPath(string path)
    {
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("送簽文件與紀錄須為一般本機檔案。");
    }

    /// <summary>
    /// Both the root and the request folder are checked, so a request that has no folder fails here
    /// before any file inside it is touched.
    /// </summary>
    string Folder(Guid id) { CheckPath(Root); var folder = Path.Combine(Root,
        id.ToString("D").ToUpperInvariant()); CheckPath(folder); return folder; }
    static string Record(string folder) => Path.Combine(folder, "request.json");

    SigningRequest Read(Guid id)
    {
        var file = Record(Folder(id));
        CheckPath(file);
        // Same 2 MB cap that Update enforces before writing, so every record this class writes can
        // be read back.
        if (new FileInfo(file).Length > 2 * 1024 * 1024)
            throw new InvalidDataException("送簽紀錄過大。");
        var row = Json.Decode<SigningRequest>(File.ReadAllText(file));
        // The stored Id must equal the folder's GUID, so a record copied into another request's
        // folder is rejected.
        if (row.Version != 1 || row.Id != id || row.Events is not [
            { Step: "prepared" }, ..] || !ValidEmail(row.Email))
            throw new InvalidDataException("送簽紀錄無法讀取。");
        return row;
    }

    public SigningRequest[] List()
    {
        Directory.CreateDirectory(Root); CheckPath(Root);
        // Staging folders start with ".draft-" and fail the GUID parse, so they are skipped; one
        // unreadable record makes Read throw and aborts the whole listing.
        return Directory.EnumerateDirectories(Root).Select(Path.GetFileName)
            .Where(n => Guid.TryParseExact(n, "D", out _))
            .Select(n => Read(Guid.Parse(n)))
            .OrderByDescending(r => r.Events[^1].Date).ThenBy(r => r.Id)
            .ToArray();
    }

    /// <summary>保守檢查單一收件人地址。</summary>
    static bool ValidEmail(string email) =>
        !string.IsNullOrWhiteSpace(email) && email.Length <= 254 &&
        email.All(c => char.IsAscii(c) && !char.IsControl(c) && !char.IsWhiteSpace(c)) &&
        MailAddress.TryCreate(email, out var a) && a.Address == email &&
        a.Host.Contains('.') && !email.Any(c => c is ',' or ';' or '<' or '>');

    /// <summary>TOCTOU-safe prepare：同一分鐘重送仍產生不同 UUID，絕不覆蓋舊紀錄。</summary>
    public async Task<SigningRequest> Prepare(SigningSelection selected, string recipient)
    {
        // Only spaces are trimmed; tabs or line breaks stay and then fail ValidEmail, which
        // rejects any whitespace.
        var email = recipient.Trim(' ');
        if (!ValidEmail(email))
            throw new InvalidDataException("請輸入一位收件人的完整電子郵件地址。");
        new Licensing(store).Require(new DocumentInfo(selected.Document.Pages, 0, 0, "pdf", 0, 0));
        Directory.CreateDirectory(Root); CheckPath(Root);
        // A fresh GUID on every call means a resend never reuses or overwrites an earlier request
        // folder.
        var row = new SigningRequest(1, Guid.NewGuid(), email, selected.Document,
            [SigningEvent.Now("prepared", null)]);
        // The PDF and record are written here first, then Directory.Move publishes the folder in
        // one step; the finally removes the staging folder only when something failed before the
        // move.
        var stage = Path.Combine(Root, ".draft-" + row.Id);
        Directory.CreateDirectory(stage);
        try
        {
            await selected.CopyTo(Path.Combine(stage, "待簽文件.pdf"));
            LocalStore.Write(Record(stage), row);
            Directory.Move(stage, Path.Combine(Root,
                row.Id.ToString("D").ToUpperInvariant()));
        }
        finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
        return row;
    }

    /// <summary>
    /// Compares email, original document and the full event list, so any step recorded after the
    /// caller loaded its copy makes every later action throw until the list is reloaded.
    /// </summary>
    SigningRequest Current(SigningRequest displayed)
    {
        var row = Read(displayed.Id);
        if (row.Email != displayed.Email || row.Original != displayed.Original ||
            !row.Events.SequenceEqual(displayed.Events))
            throw new IOException("送簽紀錄已更新，請重新選取。");
        return row;
    }

    /// <summary>
    /// Requires 64 hex digits, the length of a SHA-256 hex string, so identical replies map to the
    /// same file name.
    /// </summary>
    static string ReturnName(SigningDocument doc)
    {
        if (doc.Fingerprint is not { Length: 64 } hash ||
            !doc.Fingerprint.All(char.IsAsciiHexDigit)) throw new InvalidDataException(
            "回件紀錄格式無效。");
        return "return-" + doc.Fingerprint + ".pdf";
    }

    /// <summary>
    /// The size check short-circuits before hashing, so an oversized file is rejected without
    /// reading it all.
    /// </summary>
    public async Task<string> VerifiedFile(SigningRequest displayed, bool reply = false)
    {
        var row = Current(displayed);
        var doc = reply ? row.Returned ?? throw new InvalidDataException("尚未收到回件。")
            : row.Original;
        var path = Path.Combine(Folder(row.Id), reply ? ReturnName(doc) : "待簽文件.pdf");
        CheckPath(path);
        if (new FileInfo(path).Length > SigningSelection.Limit ||
            await LocalStore.Fingerprint(path) != doc.Fingerprint)
            throw new IOException("文件內容與送簽紀錄不符。");
        return path;
    }
    /// <summary>
    /// All three transitions go through Update; only Receive supplies a reply.
    /// </summary>
    public Task<SigningRequest> MarkSent(SigningRequest row) =>
        Update(row, "reportedSent", null);
    public Task<SigningRequest> Receive(SigningRequest row, SigningSelection reply) =>
        Update(row, "received", reply);
    public Task<SigningRequest> MarkReviewed(SigningRequest row) =>
        Update(row, "reviewed", null);

    /// <summary>
    /// The existence test comes first because CheckPath throws on a missing path.
    /// </summary>
    FileStream LockRequest(Guid id)
    {
        var path = Path.Combine(Folder(id), ".lock");
        if (File.Exists(path)) CheckPath(path);
        return LocalStore.ShortLock(path);
    }

    /// <summary>
    /// Allowed moves: prepared to reportedSent or received, reportedSent to received, received to
    /// received or reviewed. A second received replaces the current reply.
    /// </summary>
    async Task<SigningRequest> Update(SigningRequest displayed, string step,
        SigningSelection reply)
    {
        var folder = Folder(displayed.Id);
        // Current runs only after the lock is taken, so two updates from the same displayed copy
        // cannot both append.
        using var held = LockRequest(displayed.Id);
        var row = Current(displayed);
        if (!(row.Step == "prepared" && step is "reportedSent" or "received") &&
            !(row.Step == "reportedSent" && step == "received") &&
            !(row.Step == "received" && step is "received" or "reviewed"))
            throw new InvalidOperationException("目前的送簽狀態無法執行此操作。");
        // reportedSent needs the original to verify; reviewed, in the final branch, verifies both
        // the original and the current reply.
        if (step == "reportedSent") await VerifiedFile(row);
        else if (step == "received")
        {
            var doc = reply!.Document;   // 寫入前的語意檢查，而不是失敗後仍追加。
            // Checked before anything is copied, so a rejected reply leaves no file and no event
            // behind.
            if (doc.Fingerprint == row.Original.Fingerprint ||
                doc.Fingerprint == row.Returned?.Fingerprint)
                throw new InvalidDataException("選取的 PDF 與待簽檔或目前回件完全相同。");
            var destination = Path.Combine(folder, ReturnName(doc));
            // Example: reply A received, then B, then A again; A's file already exists and is
            // reused only if its hash still matches.
            if (File.Exists(destination)) { CheckPath(destination);
                if (await LocalStore.Fingerprint(destination) != doc.Fingerprint)
                throw new IOException("已存回件無法通過校驗。"); }
            else
            {
                // CopyTo re-hashes the temporary copy before the move, so the fingerprint-named
                // file appears only with verified content; the finally deletes a leftover temp
                // after any failure.
                var temp = Path.Combine(folder, Guid.NewGuid() + ".tmp");
                try { await reply!.CopyTo(temp); File.Move(temp, destination); }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }
        else { await VerifiedFile(row); await VerifiedFile(row, true); }
        var updated = row with
        {
            Events = [.. row.Events, SigningEvent.Now(step, reply?.Document)]
        };
        var encoded = Json.Encode(updated);
        // Once the history would pass 2 MB, further steps fail here, not later in Read.
        if (Encoding.UTF8.GetByteCount(encoded) > 2 * 1024 * 1024)
            throw new IOException("此筆送簽歷程已滿。");
        // The record is rewritten while the lock is still held.
        LocalStore.WriteAtomicText(Record(folder), encoded);
        return updated;
    }

    /// <summary>先確認紀錄未變更並經使用者同意，才產生並開啟草稿。</summary>
    public async Task Compose(SigningRequest displayed, Func<SigningRequest, Task<bool>> confirm,
        Action<string> openDraft)
    {
        var row = Current(displayed);
        // MailDraft re-checks the record under the lock, covering changes made while the
        // confirmation was open.
        if (await confirm(row)) openDraft(await MailDraft(row));
    }

    /// <summary>以自訂 .eml 開啟而非 mailto，保留整個 PDF 編碼附件。</summary>
    public async Task<string> MailDraft(SigningRequest displayed)
    {
        // Only the step on the caller's copy is tested here; VerifiedFile then re-reads the record
        // under the lock.
        if (displayed.Step is not ("prepared" or "reportedSent"))
            throw new InvalidOperationException("這筆送簽已收到回件。");
        using var held = LockRequest(displayed.Id);
        var source = await VerifiedFile(displayed);
        var folder = Folder(displayed.Id);
        var temp = Path.Combine(folder, Guid.NewGuid() + ".tmp");
        try
        {
            // Because the writer is ASCII with CRLF line ends, every header and body line below
            // must already be ASCII, which is why subject and text go out base64-encoded.
            using (var pdf = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var eml = new StreamWriter(file, Encoding.ASCII) { NewLine = "\r\n" })
            {
                // "N" yields 32 hex digits, giving a boundary that is fixed per request.
                string boundary = "JalriZa-" + displayed.Id.ToString("N");
                string subject = "請簽署 " + displayed.Original.Name + "（" +
                    displayed.Id.ToString("N")[..8] + "）";
                // X-Unsent: 1 asks mail clients that honour it to open the file as an unsent
                // draft.
                await eml.WriteLineAsync("X-Unsent: 1");
                await eml.WriteLineAsync("To: " + displayed.Email);
                // The subject is cut into RFC 2047 encoded words on rune boundaries, so no UTF-8
                // character is split across two words.
                bool first = true; var word = new StringBuilder();
                foreach (var rune in subject.EnumerateRunes())
                {
                    word.Append(rune);
                    // Example: 14 three-byte characters make 42 UTF-8 bytes, 56 base64 characters,
                    // and a 68-character encoded word, under the 75-character limit; a surrogate
                    // pair can push a chunk to 15 UTF-16 units.
                    if (word.Length < 14) continue;
                    await WriteWord(eml, word, first); first = false; word.Clear();
                }
                if (word.Length > 0) await WriteWord(eml, word, first);
                await eml.WriteLineAsync("MIME-Version: 1.0");
                await eml.WriteLineAsync("Content-Type: multipart/mixed; boundary=\"" + boundary + "\"");
                await eml.WriteLineAsync();
                await eml.WriteLineAsync("--" + boundary);
                await eml.WriteLineAsync("Content-Type: text/plain; charset=UTF-8");
                await eml.WriteLineAsync("Content-Transfer-Encoding: base64");
                await eml.WriteLineAsync();
                // The 15 three-byte characters and 4 ASCII ones give 49 bytes and a single
                // 68-character base64 line.
                await eml.WriteLineAsync(Convert.ToBase64String("請核對附件，簽署後回覆並附上 PDF。"u8));
                await eml.WriteLineAsync("--" + boundary + "\r\nContent-Type: application/pdf");
                await eml.WriteLineAsync("Content-Disposition: attachment; filename=\"signature-request.pdf\"");
                await eml.WriteLineAsync("Content-Transfer-Encoding: base64");
                await eml.WriteLineAsync();
                // 57 × 1024 is a multiple of 57, and 57 bytes encode to exactly one 76-character
                // line, so each full buffer yields whole lines with no padding. ReadAtLeastAsync
                // fills the buffer except at end of file, so only the last chunk can be short.
                var buffer = new byte[57 * 1024];
                // Hashing the bytes actually encoded proves the attachment matches the recorded
                // fingerprint, not just the file checked a moment earlier.
                using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                for (int n;
                    (n = await pdf.ReadAtLeastAsync(buffer, buffer.Length, false)) > 0;)
                {
                    digest.AppendData(buffer, 0, n);
                    await eml.WriteLineAsync(Convert.ToBase64String(buffer, 0, n,
                        Base64FormattingOptions.InsertLineBreaks));
                }
                if (Convert.ToHexStringLower(digest.GetHashAndReset()) !=
                    displayed.Original.Fingerprint)
                    throw new IOException("產生草稿期間附件已變更。");
                await eml.WriteLineAsync("--" + boundary + "--");
                await eml.FlushAsync(); file.Flush(true);
            }
            // The result is discarded; this throws if the record changed while the draft was
            // written.
            Current(displayed);
            var expected = await LocalStore.Fingerprint(temp);
            // Tries 送簽草稿.eml, then _2, _3 and so on. The same request yields the same bytes, so an
            // identical existing draft is returned and the temp is deleted in the finally.
            for (var index = 1;; index++)
            {
                var dest = Path.Combine(folder, index == 1 ? "送簽草稿.eml" :
                    $"送簽草稿_{index}.eml");
                if (!File.Exists(dest)) { File.Move(temp, dest); return dest; }
                CheckPath(dest);
                if (await LocalStore.Fingerprint(dest) == expected) return dest;
            }
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    static async Task WriteWord(StreamWriter eml, StringBuilder word, bool first) =>
        await eml.WriteLineAsync((first ? "Subject: " : " ") + "=?UTF-8?B?" +
            Convert.ToBase64String(Encoding.UTF8.GetBytes(word.ToString())) + "?=");
}
