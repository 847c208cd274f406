/*
 * Dispatches the batch subcommands: args[1] selects the operation, args[2] must be a project Guid,
 * and the remaining arguments are item IDs, file paths or a single option. Each case checks its
 * own argument count and returns after its work. A count that fits no case falls through the
 * switch to the usage error at the end. Operations that change the batch print the project's batch
 * status as JSON through PrintStatus afterward, while status, report, enqueue and run print their
 * own JSON result on stdout.
 */
using JalriZa.Core;
using System;using System.IO;using System.Linq;using System.Threading;using System.Threading.Tasks;internal static class BatchCommands {
 public static async Task Run(string[] args, LocalStore store, WorkerClient worker, CancellationToken token) {if(args.Length<3||!Guid.TryParse(args[2],out var project))throw new ArgumentException("用法：batch add|include|exclude|convert|cancel-conversion|enqueue|status|move|report|auto-export|run|pause|retry PROJECT [文件SHA256或項目ID...]");var batches=new BatchProcessing(store,worker);switch(args[1]){
  // Item IDs go through Guid.Parse, so a malformed ID throws FormatException rather than the
  // ArgumentException that move and retry raise; duplicate IDs collapse in the HashSet. The flag
  // passed is true for include and false for exclude.
  case"include":case"exclude":if(args.Length>3){batches.SetIncluded(project,args.Skip(3).Select(Guid.Parse).ToHashSet(),args[1]=="include");PrintStatus();return;}break;
  // args[3] is a single value handed to ScheduleConversion, so item IDs start at args[4] and at
  // least one is required.
  case"convert":if(args.Length>4){batches.ScheduleConversion(project,args.Skip(4).Select(Guid.Parse).ToHashSet(),args[3]);PrintStatus();return;}break;
  case"cancel-conversion":if(args.Length>3){batches.CancelConversion(project,args.Skip(3).Select(Guid.Parse).ToHashSet());PrintStatus();return;}break;
  case"auto-export":if(args.Length==4){if(args[3]!="on"&&args[3]!="off")throw new ArgumentException("請使用 on 或 off。");batches.SetAutoExport(project,args[3]=="on");PrintStatus();return;}break;
  // All paths are checked before AddFiles runs, so one relative path rejects the whole command and
  // nothing is added.
  case"add":if(args.Length>3){if(args.Skip(3).Any(p=>!Path.IsPathFullyQualified(p)))throw new ArgumentException("請指定本機檔案的完整路徑。");await batches.AddFiles(project,args.Skip(3),token);PrintStatus();return;}break;
  case"move":if(args.Length>4){var direction=args[3] switch{"up"=>BatchMove.Up,"down"=>BatchMove.Down,"first"=>BatchMove.First,_=>throw new ArgumentException("方向請使用 up、down 或 first。")};var ids=args.Skip(4).Select(x=>Guid.TryParse(x,out var id)?id:throw new ArgumentException("無效的批次項目ID。")).ToHashSet();batches.Move(project,ids,direction);PrintStatus();return;}break;
  // With no extra argument the latest automatically saved report path is printed, and a missing
  // report becomes FileNotFoundException; Status is called first and its result is discarded.
  case"report":
   if(args.Length==3){batches.Status(project);var path=batches.LatestReportPath(project)??throw new FileNotFoundException("這個案件尚無自動保存的工作報告。");Console.WriteLine(Json.Encode(new{path,anonymous=false,aiReady=false}));return;}
   // FileMode.CreateNew makes an existing target fail with an IOException instead of overwriting
   // it. Single throws when no listed project matches the ID, and ToDictionary throws if two
   // history jobs of this project share a fingerprint.
   if(args.Length==4){var output=Path.GetFullPath(args[3]);if(!Path.GetExtension(output).Equals(".html",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("報告請另存新的 .html 檔案。");var owner=new Projects(store).List().Single(p=>p.Id==project.ToString());var outputs=store.History().Where(j=>j.ProjectId==owner.Id&&j.LastOutput!=null).ToDictionary(j=>j.Fingerprint,j=>j.LastOutput!);var html=BatchReport.Html(batches.Status(project),owner.Name,outputs);using(var file=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var writer=new StreamWriter(file))await writer.WriteAsync(html);Console.WriteLine(Json.Encode(new{path=output,anonymous=false,aiReady=false,warning="本機工作報告包含檔名與路徑，不是匿名 AI 交接文件。"}));return;}
   break;
  // With no item arguments, default (null) is passed instead of an empty sequence; per the usage
  // error this enqueues the whole project. No upper bound on the argument count is checked here.
  case"enqueue":
   Console.WriteLine(Json.Encode(batches.Enqueue(project,args.Length>3?args.Skip(3):default)));return;
  case"status":if(args.Length==3){Console.WriteLine(Json.Encode(batches.Status(project)));return;}break;
  case"pause":if(args.Length==3){batches.Pause(project);PrintStatus();return;}break;
  case"retry":if(args.Length>3){var ids=args.Skip(3).Select(x=>Guid.TryParse(x,out var id)?id:throw new ArgumentException("無效的批次項目ID。")).ToHashSet();batches.Retry(project,ids);PrintStatus();return;}break;
  // Progress goes to stderr as one JSON line per callback, so stdout carries only the final result
  // of Run.
  case"run":if(args.Length==3){Console.WriteLine(Json.Encode(await batches.Run(project,(item,fraction,message)=>Console.Error.WriteLine(Json.Encode(new{item=item.Id,fraction,message})),token)));return;}break;
 }throw new ArgumentException("批次參數不符；retry需指定項目ID，enqueue可省略文件SHA256以加入整案。");
 void PrintStatus()=>Console.WriteLine(Json.Encode(batches.Status(project)));}
}
