/*
 * Settles which text extraction version applies to a fingerprint by gathering the versions
 * recorded in the job, the revision draft, batch manifests and case reference journals, and
 * rejecting any disagreement. HoldReferences keeps work scopes open while it checks that each text
 * anchor still matches that resolved version. CheckPath refuses linked or reparse-point paths
 * before journals are read.
 */
namespace JalriZa.Core;

public static class TextCoordinateOwnership
{
    /// <summary>
    /// Holds the work scopes in the order they were taken and releases them in reverse.
    /// </summary>
    sealed class ReferenceLeases:IDisposable
    {
        internal readonly List<DocumentWorkScope>Items=[];

        public void Dispose()
        {
            foreach(var item in Items.AsEnumerable().Reverse())item.Dispose();
            Items.Clear();
        }
    }

    public static IDisposable HoldReferences(LocalStore store,IEnumerable<CaseReferenceAnchor>anchors)
    {
        var text=anchors.Where(a=>a.Kind=="text").ToArray();
        var leases=new ReferenceLeases();
        try
        {
            // Scopes are taken once per distinct text fingerprint, in a fixed ordinal order.
            foreach(var hash in text.Select(a=>a.Fingerprint).Distinct().Order(StringComparer.Ordinal))
            {
                var scope=store.BeginWork(hash);
                leases.Items.Add(scope);
                var job=scope.Store.Load(hash);
                foreach(var anchor in text.Where(a=>a.Fingerprint==hash))
                {
                    // Resolving against the scope's store after the job is loaded catches a
                    // version that changed since the anchor was chosen. Any throw disposes the
                    // scopes already held before it propagates.
                    if(Resolve(scope.Store,anchor.SourceName,hash,job)
                        !=anchor.ExtractionVersion)throw new IOException("引用讀取後文件的文字版本已變更，請重新選取；未儲存過期位置。");
                }
            }
            return leases;
        }
        catch
        {
            leases.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The job and draft versions are always counted, but manifests and journals are scanned only
    /// when no job exists. If nothing is recorded, newVersion or the extension default applies; for
    /// example, a ".DOCX" source with no records and no newVersion gives WordControlsV1.
    /// </summary>
    public static TextExtractionVersion Resolve(LocalStore store,string source,string fingerprint,Job?job,
        TextExtractionVersion? newVersion=null)
    {
        if(!RevisionDraft.ValidHash(fingerprint)||(job!=null&&job.Fingerprint!=fingerprint)||
            (newVersion is{}v&&!Enum.IsDefined(v)))
            throw new InvalidDataException("文字來源識別不符。");
        var versions=new HashSet<TextExtractionVersion>();
        if(job!=null)versions.Add(job.ExtractionVersion);
        var draft=new RevisionDraftStore(store).Snapshot(fingerprint);
        if(draft!=null)versions.Add(draft.ExtractionVersion);
        if(job==null)
        {
            versions.UnionWith(RevisionBatchManifest.CoordinateVersions(store,fingerprint));
            var directory=Path.Combine(store.Root,"CaseReferences");
            store.Workspace?.RequirePath(directory);
            CheckPath(directory);
            if(Directory.Exists(directory))
            {
                // Taking 10001 entries is enough to detect more than 10000 files without listing
                // the whole directory.
                var files=Directory.EnumerateFiles(directory,"*.json").Take(10001).ToArray();
                if(files.Length>10000)throw new InvalidDataException("案件引用紀錄過多，無法確認新工作的文字版本。");
                long total=0;
                foreach(var file in files)
                {
                    if(!Guid.TryParse(Path.GetFileNameWithoutExtension(file),out var projectId))
                        throw new InvalidDataException("案件引用紀錄名稱無效。");
                    CheckPath(file);
                    using var input=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read);
                    total+=input.Length;
                    // Each file must be from 1 byte to 16 MiB, and all files together at most 128
                    // MiB.
                    if(input.Length is<1 or>16_777_216||total>134_217_728)
                        throw new InvalidDataException("案件引用紀錄過大，無法確認新工作的文字版本。");
                    var bytes=new byte[(int)input.Length];
                    input.ReadExactly(bytes);
                    // A byte left after the expected length means the file grew while it was being
                    // read.
                    if(input.ReadByte()!=-1)throw new IOException("引用紀錄讀取期間已變更。");
                    // The decoder throws on invalid UTF-8 instead of substituting characters.
                    var journal=Json.Decode<CaseReferenceJournal>(new System.Text.UTF8Encoding(false,true).GetString(bytes));
                    // The journal's project must equal the GUID in its file name, in the default
                    // lowercase hyphenated form.
                    if(journal.Project!=projectId.ToString())throw new InvalidDataException("引用紀錄屬於另一個案件。");
                    journal.References();
                    foreach(var edit in journal.Edits)
                        foreach(var anchor in new CaseReference?[]{edit.Before,edit.After}.OfType<CaseReference>().SelectMany(r=>new[]{r.From,r.To}))
                            if(anchor.Fingerprint==fingerprint&&anchor.Kind=="text")versions.Add(anchor.ExtractionVersion);
                }
            }
        }
        // More than one distinct version among the sources is an error, so a new job is never
        // created over conflicting records.
        if(versions.Count>1)throw new IOException("文件、改稿或引用使用不同文字版本；既有紀錄保留，未重新建立工作。");
        var defaultVersion=Path.GetExtension(source).ToLowerInvariant()switch
        {
            ".docx"=>TextExtractionVersion.WordControlsV1,
            ".pptx"=>TextExtractionVersion.PowerPointFieldsV1,
            _=>TextExtractionVersion.Legacy
        };
        // With exactly one recorded version, that version wins over newVersion and the default.
        var supportedVersion=versions.FirstOrDefault(newVersion??defaultVersion);
        if(!TextExtractionVersions.Supports(supportedVersion,Path.GetExtension(source)))
            throw new InvalidDataException("文字版本與來源格式不符。");
        return supportedVersion;
    }

    /// <summary>
    /// Walks from the full path up to the root, rejecting any existing part that is a link or
    /// reparse point.
    /// </summary>
    internal static void CheckPath(string path)
    {
        for(var current=Path.GetFullPath(path);current!=null;current=Path.GetDirectoryName(current))
        {
            var info=new FileInfo(current);
            if(info.LinkTarget!=null||(File.Exists(current)||Directory.Exists(current))&&
                (File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)
                throw new IOException("案件引用紀錄不可使用連結。");
        }
    }
}
