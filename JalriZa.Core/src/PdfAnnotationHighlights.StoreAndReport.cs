/*
 * Keeps a per-document set of highlighted annotations on disk and renders those highlights as a
 * standalone HTML report. The on-disk record is found by the document fingerprint and guarded
 * against links. Updates use a lock plus a revision check, so a stale window cannot overwrite
 * newer choices. The report is written next to the source file only while that file's fingerprint
 * still matches the index.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace JalriZa.Core;
public record PdfAnnotationItem(string Id, int Page, string Kind, string Text, string Author, string Subject, string Modified, double[] Rect, bool Hidden, string ReplyTo, bool BrokenReply, string? TextWarning = null, string? Relationship = null) {
 /// <summary>
 /// Empty text shows a pending-check marker when TextWarning is set, otherwise the subject or a
 /// placeholder; a Stamp whose subject differs from its text shows the subject, a newline, then the
 /// text.
 /// </summary>
 [JsonIgnore] public string SummaryText => string.IsNullOrWhiteSpace(Text) ? TextWarning != null ? "⚠ 內容待核對" : string.IsNullOrWhiteSpace(Subject) ? "（沒有文字內容）" : Subject : Kind=="Stamp" && !string.IsNullOrWhiteSpace(Subject) && Subject!=Text ? Subject+"\n"+Text : Text;
 [JsonIgnore] public string Label => Kind switch { "Text" => "便利貼","FreeText"=>"文字框","Highlight"=>"螢光標記","Underline"=>"底線","StrikeOut"=>"刪除線","Squiggly"=>"波浪底線","Square"=>"方框","Circle"=>"圓框","Ink"=>"手寫","Stamp"=>"圖章",_=>Kind};
 [JsonIgnore] public bool IsGroupMember=>ReplyTo!=null && Relationship=="group";
 /// <summary>
 /// A ReplyTo with any relationship other than null, "reply" or "group" makes the item neither a
 /// reply nor a group member.
 /// </summary>
 [JsonIgnore] public bool IsReply=>ReplyTo!=null && Relationship is null or "reply";
 [JsonIgnore] public string RelationshipLabel=>IsGroupMember ? "群組成員" : IsReply ? "回覆" : "";
 [JsonIgnore] public string ParentActionTitle=>IsGroupMember ? "查看主要批註" : "查看所回覆的批註";
 /// <summary>
 /// Materialized once so the two Any checks don't enumerate the source twice; the group title gets
 /// the reply suffix only when both kinds occur.
 /// </summary>
 public static string ConversationTitle(IEnumerable<PdfAnnotationItem> source) { PdfAnnotationItem[] values=source.ToArray(); return values.Any(i=>i.IsGroupMember) ? values.Any(i=>i.IsReply) ? "批註群組與回覆" : "批註群組" : "對話"; }
 /// <summary>
 /// Empty kind or query matches everything; the query is a case-insensitive substring test over
 /// text, author and subject, and hidden items pass only with includeHidden.
 /// </summary>
 public bool Matches(string query,string kind="",bool includeHidden=false)=>(!Hidden || includeHidden) && (kind.Length==0||Kind==kind) && (query.Length==0||new[]{Text,Author,Subject}.Any(s=>s.Contains(query,StringComparison.OrdinalIgnoreCase)));
}
public record PdfAnnotationIndex(int Pages, PdfAnnotationItem[] Items, string Fingerprint, PdfAnnotationConversation[]? Conversations=null) {
 public PdfAnnotationIndex ResolvingConversations() => PdfAnnotationConversations.Resolve(this);
}
public sealed class PdfAnnotationHighlightStore {
 private LocalStore store; public PdfAnnotationHighlightStore(LocalStore store) => this.store=store;
 /// <summary>
 /// The fingerprint is validated before it becomes a file name, and the root, folder and file are
 /// each rejected if they are links.
 /// </summary>
 private string Location(PdfAnnotationIndex index){ if(!PageTransferSnapshot.HashValid(index.Fingerprint)) throw new InvalidDataException("文件指紋無效。"); string d=Path.Combine(store.Root,"AnnotationHighlights"), f=Path.Combine(d,index.Fingerprint+".json"); store.Workspace?.RequirePath(f,false); foreach(string path in new[]{store.Root,d,f}) if(new FileInfo(path).LinkTarget!=null || new DirectoryInfo(path).LinkTarget!=null) throw new IOException("批註紀錄不可使用連結。"); return f; }
 /// <summary>
 /// A missing file yields an empty record at revision 0; required keys are checked on the raw JSON
 /// before decoding, so a truncated record raises instead of loading as defaults that a later Set
 /// would overwrite.
 /// </summary>
 public PdfAnnotationHighlights Load(PdfAnnotationIndex index){ string path=Location(index); PdfAnnotationHighlights value=new(index.Fingerprint,1,0,[]); if(File.Exists(path)){ if(new FileInfo(path).Length>1_048_576) throw new InvalidDataException("批註紀錄過大。"); string text=File.ReadAllText(path); using JsonDocument document=JsonDocument.Parse(text); if(new[]{"version","fingerprint","revision","selectedIDs"}.Any(key=>!document.RootElement.TryGetProperty(key,out _))) throw new InvalidDataException("批註紀錄缺少必要欄位，未覆寫紀錄。"); value=Json.Decode<PdfAnnotationHighlights>(text); } value.Validate(index); return value; }
 public PdfAnnotationHighlights Set(string id,bool important,PdfAnnotationIndex index,int revision){
  string path=Location(index); string directory=Path.GetDirectoryName(path)!; if(!index.Items.Any(i=>i.Id==id)) throw new InvalidDataException("找不到此批註，請重新讀取。");
  // On non-Windows the folder is restricted to owner read, write and execute.
  Directory.CreateDirectory(directory); if(!OperatingSystem.IsWindows()) File.SetUnixFileMode(directory,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);
  // Location runs again now that the folder exists, so a link created there is caught before the
  // lock is taken.
  Location(index); string lockPath=Path.Combine(directory,".lock"); if(new FileInfo(lockPath).LinkTarget!=null) throw new IOException("批註紀錄鎖不可使用連結。");
  // Under the lock the record is reloaded and the caller's revision must equal the stored one;
  // values near int.MaxValue are refused so revision+1 cannot overflow. IDs are rebuilt in index
  // order, dropping any not in the index, and an unchanged list returns without writing. Example:
  // revision 3 plus a new ID writes revision 4.
  using(LocalStore.ShortLock(lockPath)){ PdfAnnotationHighlights current=Load(index); if(current.Revision!=revision || revision>=int.MaxValue-1) throw new IOException("批註重點已被其他視窗修改，請重新讀取。"); HashSet<string> set=current.IDs.ToHashSet(StringComparer.Ordinal); if(important) set.Add(id); else set.Remove(id); string[] ids=[.. index.Items.Where(i=>set.Contains(i.Id)).Select(i=>i.Id)]; if(ids.SequenceEqual(current.IDs)) return current; PdfAnnotationHighlights next=current with{SelectedIDs=ids,Revision=revision+1}; next.Validate(index); LocalStore.Write(path,next); return next; }
 }
}
public static class PdfAnnotationHighlightReport {
 /// <summary>
 /// Ampersand is replaced first so the entities added by the later replacements are not escaped
 /// again.
 /// </summary>
 static string Escaped(string value)=>value.Replace("&","&amp;").Replace("<","&lt;").Replace(">","&gt;").Replace("\"","&quot;").Replace("'","&#39;");
 /// <summary>
 /// Only highlighted items are listed, in conversation order, and conversations with none are
 /// skipped. The title still uses all members, and numbering follows emitted sections, so it stays
 /// 1, 2, 3. Pages are zero-based and shown plus one. The CSP allows only inline styles.
 /// </summary>
 public static string Html(PdfAnnotationIndex index,PdfAnnotationHighlights highlights,string name){ highlights.Validate(index); if(highlights.IDs.Length==0) throw new InvalidDataException("請先將批註列為重點。"); index=index.ResolvingConversations(); var conversations=index.Conversations!; var ids=highlights.IDs.ToHashSet(StringComparer.Ordinal); var items=index.Items.ToDictionary(i=>i.Id,StringComparer.Ordinal); var sections=new List<string>(); foreach(var conversation in conversations){ var refs=conversation.ItemIDs.Where(ids.Contains).Select(id=>items[id]).ToArray(); if(refs.Length==0) continue; var section=new System.Text.StringBuilder($"<section><h2>{PdfAnnotationItem.ConversationTitle(conversation.ItemIDs.Select(id=>items[id]))} {sections.Count+1}</h2>"); foreach(PdfAnnotationItem item in refs){ section.Append($"<article><h3>第 {item.Page+1} 頁 · {Escaped(item.Label)}</h3>"); if(item.Author.Length>0) section.Append($"<p>作者：{Escaped(item.Author)}</p>"); if(item.Subject.Length>0) section.Append($"<p>主旨：{Escaped(item.Subject)}</p>"); if(item.RelationshipLabel.Length>0) section.Append($"<p>{Escaped(item.RelationshipLabel)}</p>"); if(item.Hidden) section.Append("<p>原文件中的隱藏批註</p>"); if(item.BrokenReply) section.Append("<p>批註關係待核對</p>"); if(item.TextWarning!=null) section.Append($"<p>{Escaped(item.TextWarning)}</p>"); section.Append($"<pre>{Escaped(item.Text.Length==0 ? item.TextWarning==null ? "（沒有文字內容）" : "內容待核對" : item.Text)}</pre></article>"); } sections.Add(section.Append("</section>").ToString()); } return "<!doctype html><html lang=\"zh-Hant\"><meta charset=\"utf-8\"><meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'\"><title>批註重點</title><style>body{font:16px/1.5 system-ui;max-width:900px;margin:40px auto;padding:0 24px;color:#203b35;overflow-wrap:anywhere}article{border-left:3px solid #128371;padding:8px 16px;margin:16px 0;break-inside:avoid}pre{font:inherit;white-space:pre-wrap;overflow-wrap:anywhere}h2{border-bottom:1px solid #ccc;padding-bottom:8px}h2,h3{break-after:avoid}p,pre{orphans:3;widows:3}@page{size:A4;margin:16mm}@media print{body{font-size:11pt;max-width:none;margin:0;padding:0;color:#000}article{break-inside:auto}}</style><h1>批註重點</h1><p>"+Escaped(name)+$"</p><p>{ids.Count} 則重點；僅列使用者選取的原文，未由 AI 摘要。此報告可能含個資，尚未去識別化。</p>"+string.Concat(sections)+"</html>"; }
 /// <summary>
 /// The source is fingerprinted again so the report matches the file on disk. CreateNew never
 /// overwrites: an existing name moves on to the _2 through _10000 suffixes. Any failure while
 /// writing, cancellation included, deletes the partial file and rethrows.
 /// </summary>
 public static async Task<string> Save(string source,PdfAnnotationIndex index,PdfAnnotationHighlights highlights,CancellationToken token=default){ if(await LocalStore.Fingerprint(source,token)!=index.Fingerprint) throw new IOException("文件已變更，請重新讀取；未輸出重點。"); string text=Html(index,highlights,Path.GetFileName(source)); token.ThrowIfCancellationRequested(); string basePath=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(source))!,Path.GetFileNameWithoutExtension(source)+"_批註重點"); for(int i=1;i<=10000;i++){ string path=basePath + (i==1 ? "" : "_"+i) + ".html"; FileStream stream; try{ stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);} catch(IOException) when(File.Exists(path) || Directory.Exists(path)){continue;} try{ try{ if(!OperatingSystem.IsWindows()) File.SetUnixFileMode(path,UnixFileMode.UserRead|UnixFileMode.UserWrite); await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(text),token); await stream.FlushAsync(token); } finally { await stream.DisposeAsync(); } return path; } catch { File.Delete(path); throw; } } throw new IOException("無法找到未使用的輸出檔名。"); }
}
