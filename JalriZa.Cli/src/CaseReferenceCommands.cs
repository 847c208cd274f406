/*
 * Handles case reference commands. Arguments after the first are read as --key value pairs plus an
 * optional --include-text flag, and --action chooses list, create, remove, undo, redo, resolve,
 * workspace-source or table-sources, each accepting only its own keys. Every action works through
 * one CaseReferenceStore over a new LocalStore and prints a single JSON object. Positions are
 * 1-based on the command line and in output but 0-based inside the store. Source names, locations,
 * quoted text, labels and notes appear only when --include-text is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalriZa.Core;
using JalriZa.Engine;
using static JalriZa.Core.Json;
internal static class CaseReferenceCommands {
  public static async Task Run(string[]args,CancellationToken token){var options=new Dictionary<string,string>();var include=false;
    // A repeated key, a key with no following value, or any argument not starting with -- throws.
    // A second --include-text is read as a key/value pair, and the allowed-key check below then
    // rejects it.
    for(var i=1;i<args.Length;i++){if(args[i]=="--include-text"&&!include){include=true;continue;}if(!args[i].StartsWith("--")||i+1>=args.Length||!options.TryAdd(args[i],args[++i]))throw new ArgumentException("引用參數無效。");}
    // Req is a local function declared further down and is callable here. The Guid is
    // re-serialized to its canonical lowercase form, so differently formatted input names the same
    // project string.
    if(!Guid.TryParse(Req("--project"),out var projectGuid))throw new ArgumentException("請指定有效案件識別碼。");var project=projectGuid.ToString();
    var action=options.GetValueOrDefault("--action")??"list";string[] allowed=action switch{"list"=>[],"create"=>["--revision","--label","--note","--from-hash","--from-position","--from-offset","--from-length","--to-hash","--to-position","--to-offset","--to-length","--from-table-session","--from-table-revision","--to-table-session","--to-table-revision"],"remove"=>["--revision","--id"],"undo" or "redo"=>["--revision"],"resolve"=>["--id","--side"],"workspace-source"=>["--workspace-hash","--page-id","--workspace-revision","--occurrence"],"table-sources"=>["--table-session","--table-revision"],_=>throw new ArgumentException("引用操作請使用 list、create、resolve、workspace-source、table-sources、remove、undo 或 redo。")};
    // Only unexpected keys are rejected here; required keys fail later, when Req or Num reads
    // them.
    if(options.Keys.Except(allowed.Concat(["--project","--action"])).Any())throw new ArgumentException("此引用操作含不支援的參數。");
    var store=new CaseReferenceStore(new LocalStore());
    // Num rejects unparsable text and values below minimum. For example, --from-length 0 fails
    // because lengths use minimum 1, while offset 0 is accepted.
    string Req(string key)=>options.GetValueOrDefault(key)??throw new ArgumentException("缺少 "+key);int Num(string key,int minimum=0){if(!int.TryParse(Req(key),out var value)||value<minimum)throw new ArgumentException(key+" 必須為有效非負整數。");return value;}
    // A -table-session key selects a table anchor, which needs -table-revision, -offset and
    // -length and forbids -hash and -position. Otherwise a text anchor needs -hash, -position,
    // -offset and -length, and the position is shifted to 0-based: --from-position 3 is captured
    // as 2.
    async Task<CaseReferenceAnchor> Anchor(string prefix){if(options.TryGetValue(prefix+"-table-session",out var tableSession)){if(options.ContainsKey(prefix+"-hash")||options.ContainsKey(prefix+"-position"))throw new ArgumentException("表格引用不可混用頁文字位置。");return await store.CapturePdfTable(project,new(tableSession,Num(prefix+"-table-revision")),Num(prefix+"-offset"),Num(prefix+"-length",1),token);}if(options.ContainsKey(prefix+"-table-revision"))throw new ArgumentException("缺少表格工作識別。");return await store.Capture(project,Req(prefix+"-hash"),Num(prefix+"-position",1)-1,Num(prefix+"-offset"),Num(prefix+"-length",1),token);}
    // Offset and length are reported in UTF-16 code units. Adding 1 to Position undoes the shift
    // made in Anchor. Table anchors are marked so their range is read against the table snapshot
    // text.
    Dictionary<string,object?> Metadata(CaseReferenceAnchor anchor){var metadata=new Dictionary<string,object?>{["fingerprint"]=anchor.Fingerprint,["kind"]=anchor.Kind,["position"]=anchor.Position+1,["offsetUTF16"]=anchor.Offset,["lengthUTF16"]=anchor.Length};if(anchor.PdfTable!=null)metadata["rangeBasis"]="table-snapshot-text";if(include){metadata["sourceName"]=anchor.SourceName;metadata["location"]=anchor.Location;metadata["quote"]=anchor.Quote;}return metadata;}
    Dictionary<string,object?> UnitMetadata(CaseReferenceUnit value){var metadata=new Dictionary<string,object?>{["fingerprint"]=value.Fingerprint,["kind"]=value.Kind,["position"]=value.Position+1};if(value.PdfTable!=null)metadata["rangeBasis"]="table-snapshot-text";if(include){metadata["source"]=value.Source;metadata["location"]=value.Location;metadata["text"]=value.Text;}return metadata;}
    if(action=="table-sources"){var units=(await store.TableUnits(project,new(Req("--table-session"),Num("--table-revision")),token)).Select(UnitMetadata).ToArray();Console.WriteLine(Encode(new{project,current=true,source="original-source",units}));return;}
    // The page ID may be any int, and --occurrence is optional and passed as null when absent.
    if(action=="workspace-source"){if(!int.TryParse(Req("--page-id"),out var pageId))throw new ArgumentException("請提供有效工作頁識別。");var value=await store.WorkspaceUnit(project,new(Req("--workspace-hash"),pageId,Num("--workspace-revision"),options.GetValueOrDefault("--occurrence")),token);var metadata=new Dictionary<string,object?>{["fingerprint"]=value.Fingerprint,["kind"]=value.Kind,["position"]=value.Position+1};if(include){metadata["source"]=value.Source;metadata["location"]=value.Location;metadata["text"]=value.Text;}Console.WriteLine(Encode(new{project,current=true,source="original-source",reference=metadata}));return;}
    // Every branch below assigns journal except resolve, which prints its own result and returns.
    // Resolve defaults --side to "to" and replaces the stored position with the freshly resolved
    // one. If --id is missing, Req throws only while references are scanned; with no references,
    // the not-found error appears instead.
    CaseReferenceJournal journal;
    // The revision is parsed before either anchor is captured, so a bad revision fails before any
    // capture. The from anchor is captured before the to anchor, and a missing note becomes an
    // empty string.
    if(action=="create"){var revision=Num("--revision");var from=await Anchor("--from");var to=await Anchor("--to");journal=await store.Put(project,new(Guid.NewGuid().ToString(),Req("--label"),options.GetValueOrDefault("--note")??"",from,to),revision,token);}
    else if(action=="remove")journal=await store.Remove(project,Req("--id"),Num("--revision"),token);
    else if(action is "undo" or "redo")journal=await store.History(project,Num("--revision"),action=="redo",token);
    else if(action=="resolve"){var side=options.GetValueOrDefault("--side")??"to";var link=store.Load(project,token).References().FirstOrDefault(r=>r.Id==Req("--id"));if(link==null||side is not("from"or"to"))throw new ArgumentException("找不到引用或引用方向無效。");var selected=side=="from"?link.From:link.To;var value=await store.Resolve(project,selected,token);var metadata=Metadata(selected);metadata["position"]=value.Position+1;if(value.TableBounds!=null)metadata["tableBounds"]=value.TableBounds;if(include){metadata["source"]=value.Source;metadata["location"]=value.Location;}Console.WriteLine(Encode(new{project,id=link.Id,side,resolved=true,current=true,source="original-source",reference=metadata}));return;}
    else journal=store.Load(project,token);
    // The cursor counts the applied edits: undo is possible once it is above zero, and redo is
    // possible while edits remain beyond it.
    Console.WriteLine(Encode(new{project,revision=journal.Revision,canUndo=journal.Cursor>0,canRedo=journal.Cursor<journal.Edits.Length,current=true,source="original-source",references=journal.References().Select(r=>{var metadata=new Dictionary<string,object?>{["id"]=r.Id,["from"]=Metadata(r.From),["to"]=Metadata(r.To)};if(include){metadata["label"]=r.Label;metadata["note"]=r.Note;}return metadata;})}));
  }
}
