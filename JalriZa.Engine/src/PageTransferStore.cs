/*
 * Stores copied-page snapshots and document outlines as content-addressed folders under a data
 * root, each named by the lowercase SHA-256 hex of its serialized JSON. A save validates and
 * serializes the input, writes it into a randomly named staging folder and moves that folder into
 * place. Each save ends by loading what is on disk. A load re-reads the bytes, recomputes the
 * digest and validates the content again. A page folder holds manifest.json and page.pdf, and the
 * manifest's PdfHash ties the PDF to the folder hash. Paths are checked for links or reparse
 * points along their ancestors, and on non-Windows systems folders and files are made owner-only.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using JalriZa.Core;

namespace JalriZa.Engine;

public sealed class PageTransferStore
{
    public string Root { get; }
    /// <summary>
    /// Page snapshots live in Root/PageTransfers, while outlines use the sibling Root/PageOutlines
    /// folder.
    /// </summary>
    private string Folder => Path.Combine(Root, "PageTransfers");

    public PageTransferStore(string? root = null)
    {
        // Root is chosen in this order: the argument, then the JALRIZA_DATA_DIR environment
        // variable, then LocalApplicationData/JalriZa/WindowsPreview. It is made absolute, and
        // construction throws IOException if any existing ancestor is a link.
        Root = Path.GetFullPath(root ?? Environment.GetEnvironmentVariable(
            "JALRIZA_DATA_DIR") ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalriZa", "WindowsPreview"));
        CheckAncestors(Root);
    }

    /// <summary>
    /// Walks from the full path up through each parent and throws if any level is a symbolic link
    /// or an existing reparse point. LinkTarget is set even for a dangling link. Levels that do not
    /// exist yet pass, so this can run before folders are created.
    /// </summary>
    internal static void CheckAncestors(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null;
            current = Path.GetDirectoryName(current))
        {
            var info = new DirectoryInfo(current);
            if (info.LinkTarget is not null
                || (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0))
                throw new IOException("複製頁面資料路徑不可使用連結。");
            // Extra stop for a path whose parent equals itself; normally GetDirectoryName returns
            // null at the root and the loop condition ends the walk.
            if (Path.GetDirectoryName(current) == current)
                break;
        }
    }
    private static void CheckFile(string path)
    {
        // The file's whole folder chain is checked first, then the file itself gets the same link
        // and reparse-point test.
        CheckAncestors(Path.GetDirectoryName(path)!);
        var info = new FileInfo(path);
        if (info.LinkTarget is not null
            || (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0))
            throw new IOException("複製頁面資產不可使用連結。");
    }
    private static byte[] Read(string path, int limit)
    {
        CheckFile(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read);
        // Empty files and files over the limit are rejected before allocation; every caller passes
        // at most 256 MiB, so the int cast below cannot overflow.
        if (stream.Length is < 1 || stream.Length > limit)
            throw new InvalidDataException("複製頁面資產大小無效。");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        // A byte past the length measured at open means the file grew during the read, so the
        // buffer no longer holds the whole file.
        if (stream.ReadByte() != -1)
            throw new IOException("複製頁面資產已變更。");
        // The second link check catches a path that was replaced by a link while it was being
        // read.
        CheckFile(path);
        return bytes;
    }
    /// <summary>
    /// Produces 64 lowercase hex characters, the form stored in PdfHash and used as folder names.
    /// </summary>
    public static string Digest(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    private static void ValidatePdf(byte[] bytes)
    {
        // The upper bound equals the 256 MiB read limit used for page.pdf.
        if (bytes.Length is < 5 or > 256 * 1024 * 1024)
            throw new InvalidDataException("複製頁面PDF大小無效。");
        using var stream = new MemoryStream(bytes, writable: false);
        using var document = PdfSharp.Pdf.IO.PdfReader.Open(stream,
            PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        // Rotation must be a multiple of 90, so 270 or -90 pass and 45 fails.
        if (document.PageCount != 1 || document.SecuritySettings.IsEncrypted
            || document.Pages[0].Rotate % 90 != 0)
            throw new InvalidDataException("複製頁面資產必須是未加密的單頁PDF。");
        var width = document.Pages[0].Width.Point;
        var height = document.Pages[0].Height.Point;
        // 14400 points is 200 inches at 72 points per inch; NaN, infinite, zero and negative sizes
        // are also rejected.
        if (!double.IsFinite(width) || !double.IsFinite(height)
            || width <= 0 || height <= 0 || width > 14400 || height > 14400)
            throw new InvalidDataException("複製頁面尺寸無效。");
    }

    public PageTransferAsset Load(string hash, CancellationToken token = default)
    {
        // The hash format is checked before the hash becomes a folder name under PageTransfers.
        if (!PageTransferSnapshot.HashValid(hash))
            throw new InvalidDataException("複製頁面識別無效。");
        token.ThrowIfCancellationRequested();
        var directory = Path.Combine(Folder, hash);
        CheckAncestors(directory);
        // The manifest's own digest must equal the folder name, so an edited or renamed folder
        // fails; the PdfHash inside then vouches for page.pdf.
        var manifestBytes = Read(Path.Combine(directory, "manifest.json"), 8 * 1024 * 1024);
        if (Digest(manifestBytes) != hash)
            throw new InvalidDataException("複製頁面快照遭變更。");
        // Strict UTF-8 decoding throws on invalid bytes instead of substituting characters.
        var snapshot = Json.Decode<PageTransferSnapshot>(
            new UTF8Encoding(false, true).GetString(manifestBytes));
        snapshot.Validate();
        // The PDF digest is compared before the PDF is parsed, and then it gets the same
        // structural checks as on save.
        var pdf = Read(Path.Combine(directory, "page.pdf"), 256 * 1024 * 1024);
        if (Digest(pdf) != snapshot.PdfHash)
            throw new InvalidDataException("複製頁面的PDF資產遭變更。");
        ValidatePdf(pdf);
        token.ThrowIfCancellationRequested();
        // The asset carries the bytes read from disk, never a caller's buffer.
        return new PageTransferAsset(hash, snapshot, pdf);
    }
    public PageTransferAsset Save(PageTransferSnapshot snapshot, byte[] pdf,
        CancellationToken token = default)
    {
        snapshot.Validate();
        // Copies the caller's array, so later changes by the caller cannot alter the bytes after
        // they were validated and hashed.
        pdf = [.. pdf];
        ValidatePdf(pdf);
        if (Digest(pdf) != snapshot.PdfHash)
            throw new InvalidDataException("複製頁面快照與PDF不符。");
        var manifestBytes = Encoding.UTF8.GetBytes(Json.Encode(snapshot));
        if (manifestBytes.Length > 8 * 1024 * 1024)
            throw new InvalidDataException("複製頁面快照過大。");
        // The folder name is the digest of exactly the bytes written as manifest.json, which Load
        // recomputes.
        var hash = Digest(manifestBytes);
        token.ThrowIfCancellationRequested();
        CheckAncestors(Folder);
        Directory.CreateDirectory(Folder);
        PrivateDirectory(Folder);
        var final = Path.Combine(Folder, hash);
        CheckAncestors(final);
        // An existing folder for this hash is reused but still fully verified through Load; a
        // tampered copy throws rather than being overwritten.
        if (Directory.Exists(final))
            return Load(hash, token);
        // Staging sits inside PageTransfers, so the move is a rename within one folder; the
        // dot-prefixed random name cannot equal a 64-character hex name.
        var staging = Path.Combine(Folder, ".capture-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(staging);
            PrivateDirectory(staging);
            Write(Path.Combine(staging, "manifest.json"), manifestBytes);
            Write(Path.Combine(staging, "page.pdf"), pdf);
            token.ThrowIfCancellationRequested();
            // 另一個本機實例可能以相同快照競爭；等待者重新核對內容位址，而非讓競態呈現為失敗。
            CheckAncestors(Folder);
            CheckAncestors(final);
            try
            {
                // The rename makes the final folder appear with both files already written inside
                // it.
                Directory.Move(staging, final);
            }
            catch (IOException) when (Directory.Exists(final))
            {
                return Load(hash, token);
            }
            // Even after a successful move, the result is read back through Load, so the caller
            // receives verified on-disk content.
            return Load(hash, token);
        }
        finally
        {
            // After a successful move the staging path is gone, so this only removes leftovers
            // from failure, cancellation or a lost race.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    public DocumentOutline LoadOutline(string hash, CancellationToken token = default)
    {
        if (!PageTransferSnapshot.HashValid(hash))
            throw new InvalidDataException("貼入目錄識別無效。");
        token.ThrowIfCancellationRequested();
        var bytes = Read(Path.Combine(Root, "PageOutlines", hash, "outline.json"),
            2 * 1024 * 1024);
        // Outline folders are named by the digest of outline.json, so a mismatch means the stored
        // bytes changed.
        if (Digest(bytes) != hash)
            throw new InvalidDataException("貼入頁的目錄快照已變更。");
        var outline = Json.Decode<DocumentOutline>(
            new UTF8Encoding(false, true).GetString(bytes));
        outline.Validate();
        return outline;
    }

    public string SaveOutline(DocumentOutline outline,
        CancellationToken token = default)
    {
        outline.Validate();
        token.ThrowIfCancellationRequested();
        var bytes = Encoding.UTF8.GetBytes(Json.Encode(outline));
        if (bytes.Length > 2 * 1024 * 1024)
            throw new InvalidDataException("貼入頁的目錄過大。");
        var hash = Digest(bytes);
        var outlineRoot = Path.Combine(Root, "PageOutlines");
        var final = Path.Combine(outlineRoot, hash);
        CheckAncestors(final);
        // An existing outline is re-verified, and LoadOutline throws if its content no longer
        // matches the hash.
        if (Directory.Exists(final))
        {
            LoadOutline(hash, token);
            return hash;
        }
        Directory.CreateDirectory(outlineRoot);
        PrivateDirectory(outlineRoot);
        CheckAncestors(outlineRoot);
        var staging = Path.Combine(outlineRoot, ".stage-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(staging);
            PrivateDirectory(staging);
            Write(Path.Combine(staging, "outline.json"), bytes);
            token.ThrowIfCancellationRequested();
            CheckAncestors(final);
            try
            {
                Directory.Move(staging, final);
            }
            catch (IOException) when (Directory.Exists(final))
            {
            }
            // Verifies whichever copy ended up at final, whether its own or another writer's after
            // an ignored move failure, and returns the hash only if it matches.
            LoadOutline(hash, token);
            return hash;
        }
        finally
        {
            if (Directory.Exists(staging))
                Directory.Delete(staging, true);
        }
    }
    /// <summary>
    /// Sets owner-only read, write and execute (0700) on Unix-like systems; nothing is changed on
    /// Windows.
    /// </summary>
    private static void PrivateDirectory(string path)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite
                | UnixFileMode.UserExecute);
    }
    private static void Write(string path, byte[] bytes)
    {
        // CreateNew fails if the file already exists, and the mode is narrowed to 0600 before any
        // data is written.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
            FileShare.None);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path,
                UnixFileMode.UserRead | UnixFileMode.UserWrite);
        stream.Write(bytes);
        // Flush(true) asks the OS to write through to disk before the folder is moved into place.
        stream.Flush(true);
    }
}
