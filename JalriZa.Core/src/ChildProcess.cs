/*
 * Runs a worker executable as a child process: the input string goes to standard input, and
 * standard output comes back as a string, with a deadline and output size caps. WorkerClient
 * prepares each request. It picks a working directory, creates a unique work folder, and sets
 * environment variables pointing the child at it. It then passes the JSON-encoded request to
 * ChildProcess.Run. While waiting, it polls a progress file every 150 ms to report changes and
 * enforce an inactivity limit. It then decodes the reply, and deletes the work folder whether or
 * not the request succeeds.
 */
using System.Diagnostics;
using System.Text;

namespace JalriZa.Core;

public static class ChildProcess {
    public static async Task<string> Run(string executable, IEnumerable<string> args,
        string input, TimeSpan timeout, CancellationToken token = default, int maxChars = 40_000_000,
        IReadOnlyDictionary<string, string>? environment = null) {
        // Invalid UTF-8 on standard output throws while reading, while standard error decodes
        // leniently; standard input is written without a BOM.
        using var process = new Process { StartInfo = new(executable) {
            UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,
            RedirectStandardOutput=true,RedirectStandardError=true,
            StandardInputEncoding=new UTF8Encoding(false),
            StandardOutputEncoding=new UTF8Encoding(false,true),
            StandardErrorEncoding=Encoding.UTF8}};
        foreach(var a in args)process.StartInfo.ArgumentList.Add(a);
        if(environment != null) {
            foreach(var e in environment)process.StartInfo.Environment[e.Key]=e.Value;
        }
        // Caller cancellation or the timeout cancels the reads, the input write and the exit wait
        // alike.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout);
        if(!process.Start())throw new IOException("無法啟動本機工作程序。");
        try {
            using var group = WindowsProcessGroup.Attach(process);
            // Reads 8192-char chunks to end of stream; with cap 64,000 and 60,000 chars held, a
            // further 8,192 would make 68,192, so the process is stopped and the call throws
            // rather than keeping part of the chunk.
            async Task<string> readLimited(StreamReader reader,int cap) {
                var text=new StringBuilder();var buffer=new char[8192];int count;
                while((count=await reader.ReadAsync(buffer.AsMemory(),deadline.Token))>0) {
                    if(text.Length+count>cap) {
                        Stop(process);throw new InvalidDataException("工作程序輸出過大。");
                    }
                    text.Append(buffer,0,count);
                }
                return text.ToString();
            }
            // Both readers start before input is written, so a child writing output while still
            // reading input cannot stall on a full pipe.
            var stdout=readLimited(process.StandardOutput,maxChars);
            var stderr=readLimited(process.StandardError,64_000);
            await process.StandardInput.WriteAsync(input.AsMemory(),deadline.Token);
            // Closing input tells the child no more data is coming.
            process.StandardInput.Close();
            await Task.WhenAll(stdout,stderr,process.WaitForExitAsync(deadline.Token)).WaitAsync(deadline.Token);
            // Only the last 1600 characters of standard error go into the message.
            if(process.ExitCode != 0)throw new InvalidOperationException(
                $"本機工作程序未完成（代碼 {process.ExitCode}）："+(stderr.Result.Length<=1600
                    ?stderr.Result:stderr.Result[^1600..]).Trim());
            return await stdout;
        } catch(OperationCanceledException) {
            Stop(process);
            if(token.IsCancellationRequested)throw;
            throw new TimeoutException("本頁處理超時，已停止工作程序；請人工確認或稍後重試。");
        } catch {
            Stop(process);throw;
        }
    }

    /// <summary>
    /// Kills the whole process tree if it is still running, then waits up to 5 s and throws
    /// IOException if it has not exited; InvalidOperationException from these calls is ignored.
    /// </summary>
    static void Stop(Process process) {
        try {
            if(!process.HasExited) {
                process.Kill(entireProcessTree:true);
            }
            if(!process.WaitForExit(5_000)) {
                throw new IOException("工作程序尚未完全結束，請稍後重試；未確認暫存清理完成。");
            }
        } catch(InvalidOperationException) {}
    }
}

public sealed class WorkerClient {
    readonly string executable;
    readonly string[]? prefix;
    readonly LocalStore? store;
    /// <summary>
    /// Count of requests in flight, changed only through Interlocked.
    /// </summary>
    int active;
    /// <summary>
    /// Replaced by Close; each request links to the instance current when it starts.
    /// </summary>
    CancellationTokenSource stopping=new();
    public WorkerClient(string executable,string[]? prefix=null,LocalStore? store=null){
        this.executable=executable;this.prefix=prefix;this.store=store;
    }

    public async Task<T> Request<T>(WorkerRequest request,CancellationToken token=default,
        Action<WorkerProgress>? progress=null,TimeSpan? timeout=null,TimeSpan? inactivityTimeout=null) {
        token.ThrowIfCancellationRequested();
        var activeStore=store??new LocalStore();
        // Validated again after ProgressFile is set.
        activeStore.Workspace?.ValidateRequest(request,activeStore);
        // An explicit output uses its folder; the three export-style operations use the configured
        // output directory or the source's folder; anything else uses JALRIZA_JOB_TEMP or the
        // system temp path.
        var directory=request.Output!=null?Path.GetDirectoryName(Path.GetFullPath(request.Output))!
            :request.Operation is "export" or "office-to-pdf" or "markdown"
                ?activeStore.LoadSettings().OutputDirectory??Path.GetDirectoryName(
                    Path.GetFullPath(request.Source))!
                :Environment.GetEnvironmentVariable("JALRIZA_JOB_TEMP") ?? Path.GetTempPath();
        if(request.Operation is "pdf-protect" or "pdf-flatten" or "pdf-markup")
            directory=Path.GetDirectoryName(Path.GetFullPath(request.Source))!;
        // Saves from a non-isolated store go under its root, and a folder that is a reparse point
        // (link or junction) is rejected.
        if(!activeStore.IsIsolated && request.Operation is "pdf-form-save" or "pdf-design-save" or "pdf-signature-save") {
            directory=Path.Combine(activeStore.Root,
                request.Operation=="pdf-signature-save"?"SignedOriginals":"FilledForms");
            Directory.CreateDirectory(directory);
            if(File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("無法使用本機表單資料夾。");
        }
        // An isolated store confines work to Root/WorkerTemp, except for the two table exports and
        // a pdf-content export with an output path.
        if(activeStore.IsIsolated && request.Operation is not
                ("tables-export-original" or "table-session-export")) {
            if(!(request.Operation=="pdf-content" && request.Content?.Action=="export"
                    && request.Output!=null)) {
                directory=Path.Combine(activeStore.Root,"WorkerTemp");
                if(File.GetAttributes(activeStore.Root).HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("案件工作目錄不可使用連結。");
                Directory.CreateDirectory(directory);
                if(File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("案件暫存目錄不可使用連結。");
            }
        }
        // The "N" format gives 32 hex digits with no dashes.
        var work=Path.Combine(directory,".jalriza-work-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        if(!OperatingSystem.IsWindows()) {
            // Owner-only access on Unix.
            File.SetUnixFileMode(work,
                UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);
        }
        try {
            Interlocked.Increment(ref active);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token, stopping.Token);
        if(request.Operation == "pdf-flatten") {
            inactivityTimeout??=TimeSpan.FromMinutes(2);
        }
        // A progress file is requested only when someone reads it: a callback or an inactivity
        // limit.
        if(progress!=null||inactivityTimeout.HasValue)
            request=request with { ProgressFile=Path.Combine(work,"progress.json") };
        // An explicit timeout wins; otherwise, for example, an unlisted operation with the default
        // 45 s page timeout gets 45+15 = 60 s.
        var limit=timeout??TimeSpan.FromSeconds(request.Operation switch {
            "pdf-protect" or "pdf-flatten" or "workspace-split" or "native-markdown" or "restore-project"
                or "export" or "bundle" or "office-to-pdf" or "images-to-pdf" or "bundle-folder"
                or "draft" or "merge" or "split" or "workspace-extract-work" or "workspace-split-work"
                or "arrangement-create-work" or "workspace-append" or "workspace-extract" or "split-pair"
                or "raw-markdown" or "markdown" or "restore" => 3_600,
            _ when request.Operation=="compression-preview"=>300,
                "office-layout" or "office-locate" or "office-revision-select"=>210,
            _=>(request.Settings?.PageTimeoutSeconds??45)+15
        });
        var environment=new Dictionary<string,string>{
            ["JALRIZA_JOB_TEMP"]=work,["JALRIZA_DATA_DIR"]=activeStore.Root,
            ["JALRIZA_SHARED_DATA_DIR"]=activeStore.SharedRoot};
        // Set to an empty string when there is no workspace.
        if(activeStore.Workspace!=null)environment["JALRIZA_CASE_ROOT"]=activeStore.Workspace.Root;
        else environment["JALRIZA_CASE_ROOT"]="";
        activeStore.Workspace?.ValidateRequest(request,activeStore);
        if(activeStore.IsIsolated) {
            // The trailing separator keeps temp paths inside the work folder.
            foreach(var name in new[]{"TMP","TEMP","TMPDIR"})
                environment[name]=work+Path.DirectorySeparatorChar;
        }
        // Arguments are the prefix followed by "worker"; office-page output may be up to
        // 60,000,000 characters.
        var task=ChildProcess.Run(executable,(prefix??[]).Concat(["worker"]),Json.Encode(request),limit,
            deadline.Token,request.Operation=="office-page"?60_000_000:40_000_000,environment);
        string? previousProgress=null;
        Stopwatch activity=Stopwatch.StartNew();
        string stdout;
        try {
            while(!task.IsCompleted) {
                token.ThrowIfCancellationRequested();
                ReportProgress();
                // Inactivity counts from the last changed progress contents, so a worker that
                // writes nothing new for the limit is stopped even while running.
                if(inactivityTimeout != null && activity.Elapsed>inactivityTimeout) throw new TimeoutException(
                    request.Operation is "document-revise" or "document-revise-all"
                        ?"本機改稿超時，已停止工作程序；原文件未變更。":
                    request.Operation=="document-assist"
                        ?"本機摘要超時，已停止工作程序；原文件與遮蔽進度未變更。"
                        :"本頁處理超時，已停止工作程序；未儲存未完成的 PDF。");
                await Task.WhenAny(task,Task.Delay(150));
            }
            stdout=await task;
            ReportProgress();
        } catch(Exception first) {
            // Cancelling stops the child through ChildProcess; an IOException from it, such as a
            // process that did not exit, replaces the original error, and other task errors are
            // dropped.
            deadline.Cancel();
            try { await task; } catch(IOException) { throw; } catch {}
            throw;
        }
        using var envelope=System.Text.Json.JsonDocument.Parse(stdout);
        // A top-level object with workerError becomes an InvalidOperationException carrying its
        // string.
        if(envelope.RootElement.ValueKind==System.Text.Json.JsonValueKind.Object&&
                envelope.RootElement.TryGetProperty("workerError",out var error))
            throw new InvalidOperationException(error.GetString());
        return Json.Decode<T>(stdout);
        void ReportProgress() {
            if(request.ProgressFile==null)return;
            WorkerProgress? value=null;
            try {
                if(File.Exists(request.ProgressFile)) {
                    // This InvalidDataException is not an IOException, so it escapes here and ends
                    // the request.
                    if(new FileInfo(request.ProgressFile).Length>4096)
                        throw new InvalidDataException("工作進度格式無效。");
                    var current=File.ReadAllText(request.ProgressFile);
                    if(current!=previousProgress) {value=Json.Decode<WorkerProgress>(current);previousProgress=current;}
                }
            } catch(IOException) {
                // A read that fails mid-write is skipped until the next poll.
                return;
            }
            // Only changed contents reset the inactivity clock and reach the callback.
            if(value!=null){
                activity.Restart();
                progress?.Invoke(value);
            }
        }
        } finally {
            Interlocked.Decrement(ref active);
            // The work folder is removed recursively after failures too.
            Directory.Delete(work,true);
        }
    }

    /// <summary>Whether a request's worker process is still running.</summary>
    public bool HasActiveRequest=>Volatile.Read(ref active)>0;

    /// <summary>Stops the worker processes still running; later requests start new ones.</summary>
    public void Close() {
        // The new source is swapped in before cancelling, so requests started afterwards link to
        // an uncancelled token.
        var old=Interlocked.Exchange(ref stopping,new());
        old.Cancel();
        old.Dispose();
    }
}
