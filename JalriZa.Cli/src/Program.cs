using System.Reflection;
using System.Text;
using JalriZa.Cli;
using JalriZa.Core;

/// <summary>
/// Routes args[0] to its command class, or answers one worker request for "worker". Usage errors
/// print the command's own usage text and exit 2; other failures print their description and exit
/// 1. Both go to stderr, so stdout holds only the command's JSON.
/// </summary>
internal static class Program
{
    const string Usage = "用法：JalriZa.Cli 命令 …；命令為 arrange、project-reference、project-search、project-index、project-selection、"
        + "comparison-session、document-assist、document-compare、document-revise、work-recovery、keyword-search、keyword-apply、mcp、"
        + "markup-draft、outline、pdf-content、revision-draft、stamp-library、tables、table-session、batch、archive、annotation-highlights、"
        + "agent-recommend|restore|check|analyze|status|export FILE [--candidate ID]。";

    static async Task<int> Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        // Under the dotnet host, child runs must pass this assembly's path before their arguments,
        // as MCPCommands does.
        string[] prefix = Path.GetFileNameWithoutExtension(Environment.ProcessPath).Equals("dotnet", StringComparison.OrdinalIgnoreCase)
            ? [Assembly.GetExecutingAssembly().Location] : [];
        if (args is ["worker"]) return await Worker.Run(prefix);
        using var cancel = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancel.Cancel(); };
        var token = cancel.Token;
        try
        {
            var store = new LocalStore();
            var worker = new WorkerClient(Environment.ProcessPath!, prefix, store);
            var projects = new Projects(store);
            var workflow = new Workflow(store, worker);
            switch (args.FirstOrDefault())
            {
                case "arrange": await ArrangementCommands.Run(args, store, worker, token); break;
                case "project-reference": await CaseReferenceCommands.Run(args, token); break;
                case "project-search" or "project-index": await CaseSearchCommands.Run(args, worker, token); break;
                case "project-selection": CaseSelectionCommands.Run(args, projects); break;
                case "comparison-session": await ComparisonSessionCommands.Run(args, worker, token); break;
                case "document-assist": await DocumentAssistanceCommands.Run(args, worker, store, token); break;
                case "document-compare": await DocumentComparisonCommands.Run(args, worker, store, token); break;
                case "document-revise": await DocumentRevisionCommands.Run(args, worker, store, token); break;
                case "work-recovery": InitializationRecoveryCommands.Run(args, store); break;
                case "keyword-search" or "keyword-apply": await KeywordCommands.Run(args, store, token); break;
                case "mcp": await MCPCommands.Run(args, store, token); break;
                case "markup-draft": await MarkupDraftCommands.Run(args, worker, store, token); break;
                case "outline": await OutlineCommands.Run(args, store, token); break;
                case "pdf-content": await PdfContentCommands.Run(args, worker, store, token); break;
                case "revision-draft": await RevisionDraftCommands.Run(args, worker, store, token); break;
                case "stamp-library": await StampLibraryCommands.Run(args, worker, store, token); break;
                case "tables": await TableExtractionCommands.Run(args, worker, store, token); break;
                case "table-session": await TableSessionCommands.Run(args, worker, token); break;
                case "batch": await BatchCommands.Run(args, store, worker, token); break;
                case "archive": await ArchiveCommands.Run(args, store, token); break;
                case "annotation-highlights": await AnnotationHighlightCommands.Run(args, worker, store, token); break;
                case "agent-recommend" or "agent-restore" or "agent-check" or "agent-analyze" or "agent-status" or "agent-export"
                    when args.Length > 1: await AgentCommands.Run(args, store, workflow, token); break;
                default: throw new ArgumentException(Usage);
            }
            return 0;
        }
        catch (ArgumentException error)
        {
            // The agent commands throw a bare ArgumentException, which has no usage text of its own.
            Console.Error.WriteLine(error.Message == new ArgumentException().Message ? Usage : error.Message);
            return 2;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(ProcessingErrors.Describe(error));
            return 1;
        }
    }
}
