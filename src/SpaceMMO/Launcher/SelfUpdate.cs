/*
 * Keeps the launcher executable up to date using two processes. Check fetches a signed release
 * description and compares its sequence with the running build's. If it is newer, Check builds the
 * new executable from hash-checked chunks in a staging folder, then starts a copy of the current
 * executable there in apply mode. Apply, running from that copy, verifies everything again, waits
 * for the old launcher to exit and swaps the executables under a named mutex. It then waits for
 * the new build to call Ready; if that never happens, it restores the previous executable and
 * writes the sequence to launcher.failed so Check skips that release.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using SpaceMMO.Updates;
namespace SpaceMMO.Launcher;
internal static class SelfUpdate
{
    /// <summary>
    /// Read from the "LauncherSequence" assembly metadata; a missing or unparsable value gives 0,
    /// so any release with a positive sequence counts as newer.
    /// </summary>
    public static long Version => long.TryParse(Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a=>a.Key=="LauncherSequence")?.Value,out var n)?n:0;
    public static void Ready()
    {
        // Apply polls this file for exactly this sequence text to confirm that the updated build
        // started.
        Protocol.AtomicWrite(Path.Combine(AppContext.BaseDirectory,"launcher.ready"),Encoding.UTF8.GetBytes(Version.ToString()));
    }
    public static async Task<bool> Check(LauncherSettings settings,Action<string> status,bool play,CancellationToken ct)
    {
        // With redirects disabled, a 3xx reply fails EnsureSuccessStatusCode instead of being
        // followed.
        using var http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){BaseAddress=new Uri(settings.Endpoint.TrimEnd('/')+"/"),Timeout=TimeSpan.FromMinutes(3)};
        async Task<byte[]> Read(string path,int limit)
        {
            // Each read gets its own three-minute deadline, linked to the caller's token.
            using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromMinutes(3));
            using var response=await http.GetAsync(path,HttpCompletionOption.ResponseHeadersRead,deadline.Token);
            response.EnsureSuccessStatusCode();
            // The declared length is rejected early, but the loop below still counts the real
            // bytes, since the header may be absent.
            if(response.Content.Headers.ContentLength>limit)throw new InvalidDataException("Launcher download exceeds limit.");
            using var input=await response.Content.ReadAsStreamAsync(deadline.Token);
            using var result=new MemoryStream();
            var buffer=new byte[64*1024];int n;
            while((n=await input.ReadAsync(buffer,deadline.Token))>0)
            {
                if(result.Length+n>limit)throw new InvalidDataException("Launcher download exceeds limit.");
                result.Write(buffer,0,n);
            }
            return result.ToArray();
        }
        var envelope=await Read("launcher-latest.json",128*1024);
        var release=LauncherRelease.Verify(envelope,settings.PublicKey);
        // False means nothing to do; true is returned only once the helper has started.
        if(release.Sequence<=Version)return false;
        var root=AppContext.BaseDirectory;var failed=Protocol.SafePath(root,"launcher.failed");
        // A rolled-back sequence stays skipped until a higher one is published.
        if(File.Exists(failed)&&File.ReadAllText(failed)==release.Sequence.ToString()){status("Launcher update rolled back. Waiting for a newer release.");return false;}
        var stage=Protocol.SafePath(root,"self-update");
        Directory.CreateDirectory(stage);
        var payload=Protocol.SafePath(stage,"launcher.next.exe");
        // A staged file that already matches the size and hash is reused without downloading.
        if(!await Protocol.Matches(payload,release.Size,release.Hash,ct))
        {
            using(var output=new FileStream(payload,FileMode.Create,FileAccess.Write,FileShare.None,1<<16,true))
            {
                long done=0;
                foreach(var part in release.Parts)
                {
                    // Progress uses bytes written so far, e.g. 300 of 1200 shows 25%.
                    status($"Updating launcher… {done*100/release.Size}%");
                    // Chunks are addressed by content hash, and each one is capped at its declared
                    // size.
                    var bytes=await Read("chunks/"+part.Hash,part.Size);
                    if(bytes.Length!=part.Size||Protocol.Hash(bytes)!=part.Hash)throw new InvalidDataException("Launcher download failed verification.");
                    await output.WriteAsync(bytes,ct);done+=bytes.Length;
                }
                // Flush(true) pushes the data to disk before the whole file is hashed again.
                output.Flush(true);
            }
            if(!await Protocol.Matches(payload,release.Size,release.Hash,ct))throw new InvalidDataException("Launcher verification failed.");
        }
        Protocol.AtomicWrite(Protocol.SafePath(stage,"manifest.json"),envelope);
        var helper=Protocol.SafePath(stage,"apply.exe");
        // The helper runs from a copy, so the installed executable is not the running image and
        // can be replaced.
        File.Copy(Assembly.GetEntryAssembly()!.Location,helper,true);
        var start=new ProcessStartInfo(helper){UseShellExecute=false,WorkingDirectory=root,ArgumentList={"--apply-launcher-update",root}};
        start.ArgumentList.Add(Environment.ProcessId.ToString());
        // The start time, together with the PID, lets Apply tell the original launcher apart from
        // a later process that reuses the PID.
        start.ArgumentList.Add(Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks.ToString());
        start.ArgumentList.Add(play?"play":"open");
        if(Process.Start(start)is null)throw new IOException("Could not start launcher updater.");
        return true;
    }
    public static void Apply(string[] args)
    {
        // Expected: switch, install root, PID, start ticks, then "play" or "open".
        if(args.Length!=5)throw new InvalidDataException("Invalid updater arguments.");
        var root=Path.GetFullPath(args[1]);
        var stage=Protocol.SafePath(root,"self-update");
        if(!Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\','/').Equals(stage.TrimEnd('\\','/'),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Updater must run from its installation staging directory.");
        var settings=System.Text.Json.JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(Protocol.SafePath(root,"launcher.json")))!;
        // The manifest is verified again with the installed settings' key instead of relying on
        // what Check did.
        var release=LauncherRelease.Verify(File.ReadAllBytes(Protocol.SafePath(stage,"manifest.json")),settings.PublicKey);
        if(release.Sequence<=Version)throw new InvalidDataException("Launcher downgrade refused.");
        var next=Protocol.SafePath(stage,"launcher.next.exe");
        if(!Protocol.Matches(next,release.Size,release.Hash,CancellationToken.None).GetAwaiter().GetResult())throw new InvalidDataException("Staged launcher is damaged.");
        try
        {
            using var old=Process.GetProcessById(int.Parse(args[2]));
            // Waits only if the start time matches; if the process is already gone, GetProcessById
            // throws ArgumentException, which is ignored.
            if(old.StartTime.ToUniversalTime().Ticks==long.Parse(args[3])&&!old.WaitForExit(30000))throw new IOException("Launcher did not exit.");
        }
        catch(ArgumentException){}
        var exe=Protocol.SafePath(root,"SpaceMMO Launcher.exe");
        var previous=Protocol.SafePath(root,"launcher.previous.exe");
        using var mutex=new Mutex(false,@"Local\SpaceMMO.Launcher");
        bool locked;
        // An abandoned mutex still counts as acquired.
        try{locked=mutex.WaitOne(30000);}catch(AbandonedMutexException){locked=true;}
        if(!locked)throw new IOException("Another launcher is still open.");
        try
        {
            // Moves the staged file over the launcher and keeps the old one as
            // launcher.previous.exe for rollback.
            File.Replace(next,exe,previous);
        }
        finally{mutex.ReleaseMutex();}
        mutex.Dispose();
        var ready=Protocol.SafePath(root,"launcher.ready");
        // Cleared so that only a marker written by the new build counts.
        if(File.Exists(ready))File.Delete(ready);
        Process? started=null;
        try
        {
            started=Start(exe,root,args[4]=="play");
            // 120 polls of 250 ms give about 30 seconds, ending early if the new process exits.
            for(int i=0;i<120;i++)
            {
                if(File.Exists(ready)&&File.ReadAllText(ready)==release.Sequence.ToString())return;
                if(started.HasExited)break;
                Thread.Sleep(250);
            }
            throw new IOException("Updated launcher failed to start; restoring previous launcher.");
        }
        catch
        {
            // Rollback: stop the new build, put the previous executable back, record the failed
            // sequence and start the old launcher without play.
            if(started is not null&&!started.HasExited){started.Kill();started.WaitForExit(5000);}
            File.Replace(previous,exe,Protocol.SafePath(stage,"failed.exe"));
            Protocol.AtomicWrite(Protocol.SafePath(root,"launcher.failed"),Encoding.UTF8.GetBytes(release.Sequence.ToString()));
            Start(exe,root,false);
            throw;
        }
        finally{started?.Dispose();}
    }
    static Process Start(string exe,string root,bool play)
    {
        var start=new ProcessStartInfo(exe){UseShellExecute=false,WorkingDirectory=root};
        if(play)start.ArgumentList.Add("spacemmo://play");
        return Process.Start(start)??throw new IOException("Launcher could not restart.");
    }
}
