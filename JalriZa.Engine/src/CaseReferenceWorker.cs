/*
 * Dispatches a case-reference request to a store built over the local store and returns whatever
 * that store call yields. The request must name the case-reference operation and carry a command;
 * the command's action picks one store method. Actions that change references take a required base
 * revision, while resolving checks a revision only when one is given.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalriZa.Core;

namespace JalriZa.Engine;

public static class CaseReferenceWorker
{
    public static async Task<object> Run(LocalStore local,WorkerRequest request,CancellationToken token=default)
    {if(request.Operation!="case-references"||request.CaseReference is not CaseReferenceCommand command)throw new InvalidDataException("缺少案件引用操作。");
        var store=new CaseReferenceStore(local);var source=request.Source;
        // A local function, so only the editing actions read the revision. Null or negative values
        // throw; for example, -1 is rejected and 0 is accepted.
        int base_()=>command.Revision is int value&&value>=0?value:throw new InvalidDataException("缺少案件引用版本，請重新讀取。");
        switch(command.Action)
        {
            case "list":return store.Load(source,token);
            case "workspace-source":return await store.WorkspaceUnit(source,command.WorkspaceTarget??throw new InvalidDataException("請先選取工作頁。"),token);
            case "capture-workspace":return await store.CaptureWorkspace(source,command.WorkspaceTarget??throw new InvalidDataException("請先選取工作頁。"),request.CaseHit??throw new InvalidDataException("請先選取引用文字。"),token);
            case "table-sources":return await store.TableUnits(source,command.TableSelection??throw new InvalidDataException("請先選取表格。"),token);
            case "capture-table":return await store.CaptureTable(source,command.TableSelection??throw new InvalidDataException("請先選取表格。"),request.CaseHit??throw new InvalidDataException("請先選取引用文字。"),token);
            case "capture":return await store.Capture(source,request.CaseHit??throw new InvalidDataException("請先選取一處原文。"),token);
            case "put":return await store.Put(source,command.Reference??throw new InvalidDataException("缺少引用內容。"),base_(),token);
            case "remove":return await store.Remove(source,command.Id??throw new InvalidDataException("請先選取引用。"),base_(),token);
            // Undo and redo share one call, and the flag is true only for redo.
            case "undo":case "redo":return await store.History(source,base_(),command.Action=="redo",token);
            case "resolve":
            {
                // Unlike the editing actions, a missing revision skips this check. A mismatch
                // throws IOException rather than InvalidDataException.
                var journal=store.Load(source,token);if(command.Revision is int revision&&revision!=journal.Revision)throw new IOException("案件引用已被其他視窗修改，請重新讀取後再前往原文。");
                var reference=journal.References().FirstOrDefault(r=>r.Id==command.Id)
                              ??throw new InvalidDataException("找不到引用或引用方向無效。");
                // Side must be exactly "from" or "to". Any other value gives the same error as an
                // unknown id.
                return await store.Resolve(source,command.Side switch{"from"=>reference.From,"to"=>reference.To,_=>throw new InvalidDataException("找不到引用或引用方向無效。")},token);
            }
            default:throw new InvalidDataException("引用操作無效。");
        }
    }
}
