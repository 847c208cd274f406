/// <summary>
/// Serves MCP requests read from standard input, one newline-terminated line at a time, and writes
/// replies through Console.Write. The server's child-process callback relaunches this same
/// executable with the given arguments and a six-hour limit. The server is closed on every exit,
/// including errors and cancellation.
/// </summary>
internal static class MCPCommands
{
    public static async Task Run(string[] args, JalriZa.Core.LocalStore store, CancellationToken token)
    {
        if (args.Length != 3 || args[1] != "--roots-json") throw new ArgumentException("請使用 mcp --roots-json '[\"本機絕對目錄\"]'。");
        var scope = new JalriZa.Core.MCPInputScope(args[2], store.Root);
        var executable = Environment.ProcessPath;
        // Under the dotnet host the process path is dotnet itself, so the assembly path is put
        // before the arguments for the child to reach this program.
        var prefix = Path.GetFileNameWithoutExtension(executable).Equals("dotnet", StringComparison.OrdinalIgnoreCase)
            ? (IEnumerable<string>)[System.Reflection.Assembly.GetExecutingAssembly().Location] : [];
        var server = new JalriZa.Core.MCPServer(scope, JalriZa.Core.UpdateTarget.Current.Version,
            (arguments, cancel) => JalriZa.Core.ChildProcess.Run(executable, prefix.Concat(arguments), "", TimeSpan.FromHours(6),
                cancel), Console.Write);
        using var input = Console.OpenStandardInput();
        var frame = new List<byte>();
        var buffer = new byte[4096];
        var utf8 = new System.Text.UTF8Encoding(false, true);
        try
        {
            for (int count; (count = await input.ReadAsync(buffer, token)) > 0;)
                for (var offset = 0; offset < count; offset++)
                    if (buffer[offset] == 10)
                    {
                        string line;
                        try { line = utf8.GetString(frame.ToArray()); }
                        catch (System.Text.DecoderFallbackException) { line = "{"; }
                        frame.Clear();
                        await server.Receive(line);
                    }
                    else
                    {
                        frame.Add(buffer[offset]);
                        if (frame.Count > 64 * 1024) throw new InvalidDataException("MCP請求過大。");
                    }
            // Bytes left after the last newline mean the stream ended in the middle of a request.
            if (frame.Count != 0) throw new InvalidDataException("MCP輸入未完成。");
        }
        finally { await server.Close(); }
    }
}
