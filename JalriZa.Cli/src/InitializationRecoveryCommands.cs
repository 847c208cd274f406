/*
 * Handles the work-recovery command. "status" prints the initialization inspection as JSON.
 * "retry" needs a snapshot hash that passes HashValid plus "--yes", and an optional sixth argument
 * "--use-backup" sets the backup flag. Any other argument shape throws with the usage text.
 */
using JalriZa.Core;

// Explicit local-only inspection and retry of document initialization recovery.
internal static class InitializationRecoveryCommands
{
    public static void Run(string[] args, LocalStore store)
    {
        if (args.SequenceEqual(new[] { "work-recovery", "status" }))
        {
            Console.WriteLine(Json.Encode(DocumentInitialization.Inspect(store)));
            return;
        }
        // Arguments are matched by fixed position, so the options must appear in exactly this
        // order.
        if ((args.Length is 5 or 6) && args[1] == "retry" && args[2] == "--snapshot"
            && PageTransferSnapshot.HashValid(args[3]) && args[4] == "--yes"
            && (args.Length == 5 || args[5] == "--use-backup"))
        {
            Console.WriteLine(Json.Encode(DocumentInitialization.Retry(
                store, args[3], args.Length == 6)));
            return;
        }
        throw new ArgumentException(
            "請使用 work-recovery status，或 work-recovery retry --snapshot HASH --yes [--use-backup]。回傳只供本機人工檢查，不包含文件內文。");
    }
}
