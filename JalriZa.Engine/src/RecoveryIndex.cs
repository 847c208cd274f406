/*
 * Keeps one JSON record per restore archive, named by a hash of the archive's full path, and adds
 * one record per project, so that restore sources can be offered for a document. Register writes
 * or refreshes an archive's record. Records loads all records, can first register `*.lrrestore`
 * files found near past job sources, and then adds the project records. Candidates ranks every
 * record by how well it matches the recovery tokens in a document. ApprovalSnapshot,
 * ConfirmForAgent and AutomaticCandidate tie a chosen candidate to the document's hash, and
 * RestoreDetailed checks that tie again before restoring.
 */
using JalriZa.Core;
using System.Text.Json; using System.Text.RegularExpressions;
namespace JalriZa.Engine;

/// <summary>可重建的還原對照指標；明碼與磁碟型還原檔仍由使用者另行保管。</summary>
public sealed class RecoveryIndex(LocalStore store)
{
    string Root => Path.Combine(store.Root, "RecoveryIndex");
    public void Register(string archive, RecoveryPayload? payload=null, string? label=null, string? projectId=null)
    {
        store.Workspace?.RequirePath(archive); store.Workspace?.RequirePath(Root);
        archive=Path.GetFullPath(archive);
        // Archives that start with the `TCBAR-RESTORE-1\n` header are not opened here, so their
        // payload stays null unless one is passed in. Whether the header was found is stored in
        // the record.
        var bytes=File.ReadAllBytes(archive); bool v2=bytes.AsSpan().StartsWith("TCBAR-RESTORE-1\n"u8);
        payload??=v2 ? null : Recovery.Open(bytes);
        // The key comes from the full path, so a moved archive gets a new record, and a rewritten
        // archive at the same path replaces the old record.
        var key=Recovery.Hash(System.Text.Encoding.UTF8.GetBytes(archive));
        var path=Path.Combine(Root, key+".json"); store.Workspace?.RequirePath(path);
        var archiveHash=Recovery.Hash(bytes);
        RecoveryRecord? existing=null;
        // An old record is only reused when its ArchiveHash matches the current bytes. A file that
        // does not parse is ignored and later overwritten.
        if(File.Exists(path)) { try { var r=Json.Decode<RecoveryRecord>(File.ReadAllText(path)); if(r.ArchiveHash==archiveHash) existing=r; } catch(JsonException){} }
        // With nothing new to store, the record is left alone and keeps its CreatedAt. A headered
        // archive that has not changed always ends here unless a label or project is given.
        if(existing is not null && label is null && projectId is null && payload is null) return;
        // The label is chosen in this order: the label passed in, the old label, the file name of
        // the history job whose Fingerprint equals the payload's OriginalHash, and finally the
        // archive's own file name.
        label??=existing?.Label ?? Path.GetFileName(store.History().FirstOrDefault(j=>j.Fingerprint==payload?.OriginalHash)?.Source ?? archive);
        // Tokens come from the payload without duplicates, otherwise from the old record,
        // otherwise the list is empty.
        var record=new RecoveryRecord("archive:"+key, archive, projectId??existing?.ProjectId, label,
            (payload?.Entries.Select(e=>e.Token).Distinct().ToArray()) ?? existing?.Tokens ?? [], archiveHash, payload?.RedactedHash ?? existing?.OutputHash, v2, DateTimeOffset.UtcNow);
        Directory.CreateDirectory(Root); LocalStore.Write(Path.Combine(Root,key+".json"),record);
    }
    public void Scan(string folder)
    {
        // At most 500 files are read. IO and format errors are skipped, so one bad archive does
        // not stop the scan.
        store.Workspace?.RequirePath(folder,true); foreach(var path in Directory.EnumerateFiles(folder,"*.lrrestore").Take(500)) try{ Register(path); }catch(IOException){}catch(InvalidDataException){}
    }
    public List<RecoveryRecord> Records(bool discover=true)
    {
        var result=new List<RecoveryRecord>();
        store.Workspace?.RequirePath(Root);
        // A record whose JSON does not parse is left out and does not stop the loading.
        if(Directory.Exists(Root)) foreach(var path in Directory.GetFiles(Root,"*.json")){ store.Workspace?.RequirePath(path); try { var r=Json.Decode<RecoveryRecord>(File.ReadAllText(path)); if(r.Archive is not null) store.Workspace?.RequirePath(r.Archive); result.Add(r); } catch(JsonException){} }
        if(discover)
        {
            var known=result.Select(r=>r.Archive).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The folders searched are those of every history job's sources and source, plus
            // `Recovery` under the store root. Null and missing folders are skipped, and archives
            // whose path is already known, ignoring case, are not registered again.
            foreach(var dir in store.History().SelectMany(j=>j.Sources.Append(j.Source)).Select(Path.GetDirectoryName).Append(Path.Combine(store.Root,"Recovery")).Where(d=>d is not null && Directory.Exists(d)).Distinct())
                foreach(var file in Directory.EnumerateFiles(dir!,"*.lrrestore").Take(500).Where(f=>!known.Contains(f))) try{ Register(file); }catch(IOException){}catch(InvalidDataException){}
            // Reloading with discover=false picks up the newly written records without searching
            // again.
            result=Records(false);
        }
        // Project records have no archive or hashes and use the earliest possible time, so they
        // sort last when the other keys are equal.
        foreach(var project in new Projects(store).List()) result.Add(new RecoveryRecord("project:"+project.Id,null,project.Id,"案件："+project.Name,project.Identities.Select(i=>i.Token).Distinct().ToArray(),null,null,false,DateTimeOffset.MinValue));
        return result.DistinctBy(r=>r.Id).ToList();
    }
    public static HashSet<string> Tokens(TextDocument document)
    {
        document=document.ForRecovery();
        // Matches bracketed codes and CJK name masks. For example, `王○明` and `王○12` match, but
        // `王○12a` does not, because the check after the digits refuses a following ASCII letter or
        // digit. The 2 second timeout limits matching on long text.
        var regex=new Regex(@"(?:〔(?:LR-[A-Fa-f0-9]{8}-[0-9]+|R[A-Za-z0-9]{8})〕|[㐀-䶿一-鿿豈-﫿]○(?:[㐀-䶿一-鿿豈-﫿](?:[1-9][0-9]*)?|[1-9][0-9]*)(?![A-Za-z0-9]))",RegexOptions.CultureInvariant,TimeSpan.FromSeconds(2));
        var result=new HashSet<string>();
        foreach(var unit in document.Units)
        {
            RecoveryTokens.ValidateTextBoundaries(unit.Text);
            result.UnionWith(regex.Matches(unit.Text).Select(m=>m.Value));
            // Once the whole tokens are removed, any reserved prefix left over in the normalized
            // text means a token was edited or cut off.
            var cleaned=regex.Replace(unit.Text,"").Normalize(System.Text.NormalizationForm.FormKC);
            if(RecoveryTokens.ContainsReservedPrefix(cleaned)) throw new InvalidDataException("代號已被修改或截斷。");
        }
        return result;
    }
    public List<RecoveryCandidate> Candidates(string? source=null)
    {
        if(source is not null) store.Workspace?.RequirePath(source);
        // The 32 MB limit (33554432 bytes) is checked on the file's length and checked again on
        // the bytes actually read, in case the file grew in between.
        if(source is not null && TextDocument.Supports(source) && new FileInfo(source).Length>33554432L) throw new InvalidDataException("文字與 Office 文件上限 32 MB，請拆分或轉 PDF。");
        var data=source is null ? null : File.ReadAllBytes(source); var hash=data is null ? null : Recovery.Hash(data);
        if(data is not null && TextDocument.Supports(source!) && data.Length>33554432) throw new InvalidDataException("文字與 Office 文件上限 32 MB，請拆分或轉 PDF。");
        // Only supported text documents give tokens. For other sources every candidate has Matched
        // of 0.
        var tokens=source is not null && TextDocument.Supports(source) ? Tokens(Documents.ReadRecoveryText(data!,source)) : [];
        // Project records always count as available. An archive record counts as available only
        // while its file still hashes to ArchiveHash, and a read or access error leaves it
        // unavailable. Exact means the source's hash equals the record's OutputHash.
        return [.. Records(true).Select(r=>{ var available=r.Archive is null; if(r.Archive is not null) try{available=Recovery.Hash(File.ReadAllBytes(r.Archive))==r.ArchiveHash;}catch(IOException){}catch(UnauthorizedAccessException){} return new RecoveryCandidate(r,tokens.Intersect(r.Tokens).Count(),tokens.Count,available,hash is not null && hash==r.OutputHash);})
            .OrderByDescending(c=>!c.Available?-1:c.Complete?3:c.Exact?2:c.Matched>0?1:0).ThenByDescending(c=>c.Matched).ThenByDescending(c=>c.Record.CreatedAt)];
    }
    public static string? Recommended(IEnumerable<RecoveryCandidate> candidates)
    {
        // A candidate qualifies when it is Complete and either Exact or holds no token from
        // ReadableIdentities. If two qualify, the result is null.
        var best=candidates.Where(c=>c.Complete && (c.Exact || !c.Record.Tokens.Any(ReadableIdentities.Contains))).ToArray();
        return best.Length==1 ? best[0].Id : null;
    }
    RestoreApprovalStore Approvals => new(Path.Combine(store.Root,"RestoreApprovals"));
    /// <summary>
    /// Archive records are bound to the archive's current hash, and this throws if the file has
    /// changed. Project records are bound to the project, and Single throws if that project is
    /// gone.
    /// </summary>
    string Binding(RecoveryCandidate candidate)
    {
        if(candidate.Record.Archive is {} archive)
        {
            var bytes=File.ReadAllBytes(archive);
            var hash=Recovery.Hash(bytes);
            if(hash!=candidate.Record.ArchiveHash) throw new IOException("還原檔已變更，請重新選擇。");
            return hash;
        }
        var project=new Projects(store).List().Single(p=>p.Id==candidate.Record.ProjectId);
        return RestoreApproval.ProjectBinding(project);
    }
    public RestoreApproval ApprovalSnapshot(string source,string candidateId)
    {
        store.Workspace?.RequirePath(source);
        if(candidateId=="auto" || !TextDocument.Supports(source)) throw new InvalidDataException("請由使用者選擇文字文件及還原來源。");
        // The document is hashed before the candidates are worked out and hashed again at the end,
        // so a document that changes in between is rejected.
        var fingerprint=Recovery.Hash(File.ReadAllBytes(source));
        // Only complete candidates without the stored header flag can be approved.
        var candidate=Candidates(source).SingleOrDefault(c=>c.Id==candidateId && c.Complete && !c.Record.Encrypted) ??
            throw new InvalidDataException("請選擇完整符合且未加密的來源；加密還原檔請直接在本機還原。");
        var approval=new RestoreApproval(fingerprint,Path.GetExtension(source).TrimStart('.').ToLowerInvariant(),candidate.Id,Binding(candidate));
        approval.Validate();
        if(Recovery.Hash(File.ReadAllBytes(source))!=fingerprint) throw new IOException("文件已變更，請重新確認。");
        return approval;
    }
    public void ConfirmForAgent(string source,RestoreApproval snapshot)
    {
        // Builds a new snapshot from the current files and saves the given one only if the two
        // still match.
        if(snapshot.Revoked || ApprovalSnapshot(source,snapshot.CandidateId)!=snapshot) throw new IOException("文件或還原對照已變更，請重新核對來源。");
        Approvals.Save(snapshot);
    }
    public void RevokeAgentConfirmation(string source) => Approvals.Revoke(Recovery.Hash(File.ReadAllBytes(source)),Path.GetExtension(source).TrimStart('.'));
    public string? AutomaticCandidate(string source)
    {
        var fingerprint=Recovery.Hash(File.ReadAllBytes(source));
        var ext=Path.GetExtension(source).TrimStart('.');
        var approval=Approvals.Load(fingerprint,ext);
        if(approval is not null)
        {
            // A saved approval that no longer matches throws instead of falling back to the
            // recommended candidate.
            if(ApprovalSnapshot(source,approval.CandidateId)!=approval) throw new IOException("還原對照已變更，請重新確認。");
            return approval.CandidateId;
        }
        return Recommended(Candidates(source));
    }
    public async Task<string> Restore(string source,string id,string? password,CancellationToken token) => (await RestoreDetailed(source,id,password,token)).Path;
    public async Task<ExportResult> RestoreDetailed(string source,string id,string? password,CancellationToken token,string? destination=null)
    {
        store.Workspace?.RequirePath(source);
        if(destination is not null) store.Workspace?.RequirePath(destination);
        var fingerprint=await LocalStore.Fingerprint(source,token);
        var candidates=Candidates(source);
        // With "auto", a saved approval's candidate is used first and the recommendation second.
        // An explicit id skips approvals.
        var approval=id=="auto" ? Approvals.Load(fingerprint,Path.GetExtension(source).TrimStart('.')) : null;
        var selected=id=="auto" ? approval?.CandidateId ?? Recommended(candidates) : id;
        var c=candidates.SingleOrDefault(c=>c.Id==selected && c.Complete) ?? throw new InvalidDataException("沒有唯一且完整符合的對照，請人工確認。");
        // When an approval was used, the candidate must not be flagged and its binding must still
        // equal the approved one.
        if(approval is not null && (c.Record.Encrypted || Binding(c)!=approval.BindingHash)) throw new IOException("還原對照已變更，請重新確認。");
        return c.Record.Archive is {} path
            ? await Documents.RestoreDetailed(source,path,destination,password,false,token,store,fingerprint,c.Record.ArchiveHash,c.Record.ProjectId)
            : await Documents.RestoreProjectDetailed(source,c.Record.ProjectId!,destination,token,store,fingerprint,approval?.BindingHash);
    }
}
