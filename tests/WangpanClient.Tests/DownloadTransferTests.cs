/*
 * Runs the real download engine against RangeServer, an HttpListener on a free loopback port that
 * serves in-memory files by byte range. Tests queue files through Queue with the Resolve delegate.
 * Resolve counts its calls, begins a resolve batch when the task has none, and points the download
 * at server.Prefix plus the name link returns. Tests then poll manager.Active through WaitFor and
 * Finished and inspect the snapshot, the output files and the server's request log. Setting
 * server.Gate holds ranges, so a test can pause, swap content or block the save at a chosen point.
 * The video test runs ffmpeg and ffprobe.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Feedback;
using Licensing;
using WangpanClient;
using Xunit;

/// <summary>
/// The download engine against a local range server. The resolver stands in for the licensed link
/// service: it keeps the task's resolve bookkeeping as the real one does and hands out an address
/// on this server, set directly on CloudFileInfo.
/// </summary>
public class DownloadTransferTests : IDisposable
{
    const string Instance = "0123456789abcdef0123456789abcdef", License = "11111111111111111111111111111111", Device = "22222222222222222222222222222222";
    readonly string folder = Path.Combine(Path.GetTempPath(), "dt-" + Guid.NewGuid().ToString("N"));
    readonly RangeServer server = new RangeServer();
    DownloadManager manager;
    /// <summary>
    /// Maps the refresh flag to a server path. Tests replace it to hand out a path the server
    /// answers with 403, then a working path on refresh.
    /// </summary>
    Func<bool, string> link = refresh => "f";
    /// <summary>
    /// Reported as the Md5 of every resolved link. Queue sets it to the content's hash, and
    /// ChangedFileWaitsForRestartWhichDownloadsItAgain sets it to the new content's hash.
    /// </summary>
    string linkMd5;
    /// <summary>
    /// Incremented with Interlocked because Resolve is called from download workers, not the test
    /// thread.
    /// </summary>
    int resolves;

    string Output => Path.Combine(folder, "out");
    static readonly LicenseBinding Binding = new LicenseBinding(Instance, License, Device, 1);
    static readonly Dictionary<string, object> Share = new Dictionary<string, object> { { "url", "https://pan.baidu.com/s/1abc" } };

    /// <summary>
    /// Each test gets its own manager over tasks.json in its own folder.
    /// </summary>
    public DownloadTransferTests() { Directory.CreateDirectory(folder); manager = new DownloadManager(Path.Combine(folder, "tasks.json")); }

    /// <summary>
    /// Stops the listener first, then removes the folder; an IOException during removal is ignored.
    /// </summary>
    public void Dispose() { server.Dispose(); try { Directory.Delete(folder, true); } catch (IOException) { } }

    /// <summary>
    /// On a refresh the task's operations are cleared, so the empty check below begins a new batch
    /// with a new GUID operation. The returned info carries the task's own id and size, the current
    /// link path, a fixed user agent and linkMd5.
    /// </summary>
    Task<CloudFileInfo> Resolve(DownloadTask task, bool refresh, CancellationToken token) {
        Interlocked.Increment(ref resolves);
        if (refresh) manager.ClearOperations(task.Key);
        if (string.IsNullOrEmpty(task.V2ResolveOperation)) { manager.BeginResolveBatch(task.Key); manager.SetBatchResolveOperation(task.V2Batch, Guid.NewGuid().ToString("N")); }
        return Task.FromResult(new CloudFileInfo { FileId = task.Id, Size = task.Size, DownloadUrl = server.Prefix + link(refresh), UserAgent = "test", Md5 = linkMd5 });
    }

    /// <summary>
    /// With trustedMd5, the file's md5 and linkMd5 are both set to the content's hash, so the link
    /// agrees with the share metadata. A given output folder replaces Output. The key returned is
    /// the last task in the snapshot, which is the one just queued.
    /// </summary>
    string Queue(string id, string path, byte[] content, bool trustedMd5 = true, string output = null) {
        var file = new Dictionary<string, object> { { "id", id }, { "name", path }, { "path", path }, { "size", (long)content.Length } };
        if (trustedMd5) { file["md5"] = linkMd5 = Md5(content); file["md5_source"] = "official_share_metadata"; }
        var selection = new LicenseSelectionStore.SelectionState("https://api.service.example", Binding);
        manager.QueueFiles(new[] { file }, Share, selection, new string('a', 64), output ?? Output, 16, Resolve);
        return manager.GetTasksSnapshot().Last().Key;
    }

    DownloadTask Get(string key) => manager.GetTasksSnapshot().Single(task => task.Key == key);

    /// <summary>
    /// Polls up to 1000 times with 20 ms between checks, about 20 seconds, then asserts once more
    /// so a timeout fails the test.
    /// </summary>
    static async Task WaitFor(Func<bool> done) {
        for (int i = 0; i < 1000 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    /// <summary>
    /// Waits until no task in the manager is active, not just this one, before reading the task.
    /// </summary>
    async Task<DownloadTask> Finished(string key) {
        await WaitFor(() => !manager.Active);
        return Get(key);
    }

    // Queues the file with only its first chunk answered, pauses it after that chunk, waits until
    // the download has stopped and lets the server answer again.
    async Task<string> PausedAfterFirstChunk(byte[] content) {
        // Only the range starting at 0 is answered; every later range waits on held until the end
        // of this helper.
        var held = new TaskCompletionSource<bool>();
        server.Gate = (path, start) => start == 0 ? Task.CompletedTask : held.Task;
        string key = Queue("1001", "a.bin", content);
        await WaitFor(() => Get(key).Done >= ChunkDownloader.ChunkSize);
        // Pausing sets the state at once, but the worker may still be running, so Finished waits
        // for it to stop.
        manager.PauseTask(key);
        Assert.Equal("暂停", Get(key).State);
        await Finished(key);
        // Gate is cleared before held is released, so held ranges finish and new requests are not
        // held again.
        server.Gate = null;
        held.SetResult(true);
        return key;
    }

    /// <summary>
    /// A seeded Random gives the same bytes for the same seed, and different seeds give different
    /// content of the same length.
    /// </summary>
    static byte[] Content(int length, int seed) { var bytes = new byte[length]; new Random(seed).NextBytes(bytes); return bytes; }
    /// <summary>
    /// Lowercase hex without dashes, the form the tasks store and compare.
    /// </summary>
    static string Md5(byte[] data) { using (var md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
    static string Sha256(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }

    [Fact]
    public async Task PausedFileResumesFromItsSavedChunks()
    {
        byte[] content = Content(1200000, 1);
        server.Files["/f"] = content;
        string key = await PausedAfterFirstChunk(content);
        DownloadTask paused = Get(key);
        // The note says the downloaded content was checked and kept, and Done equals exactly one
        // chunk.
        Assert.Equal("已检查已下载内容保留", paused.Note);
        Assert.Equal(ChunkDownloader.ChunkSize, paused.Done);

        manager.ResumeWithAuthorization(key, DownloadManager.GetAuthorization(paused), Resolve);
        DownloadTask done = await Finished(key);
        Assert.Equal("完成", done.State);
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(Output, "a.bin")));
        Assert.Equal(Sha256(content), done.Sha256);
        // The range at offset 0 was requested only once, so resuming reused the saved first chunk.
        Assert.Single(server.Log, request => request == "/f@0");
        // No ".wangpan-" work folder is left in Output once the task completes.
        Assert.False(Directory.EnumerateDirectories(Output, ".wangpan-*").Any());

        // The same file chosen for another folder is copied from the saved one.
        int requests = server.Log.Count;
        string copy = Queue("1001", "a.bin", content, true, Path.Combine(folder, "other"));
        Assert.Equal("完成", (await Finished(copy)).State);
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, "other", "a.bin")));
        Assert.Equal(requests, server.Log.Count);
    }

    [Fact]
    public async Task ExpiredLinkIsRefreshedUpToThreeTimes()
    {
        byte[] content = Content(700000, 2);
        server.Files["/new"] = content;
        // The first resolve hands out "expired", which the server answers with 403; the refresh
        // hands out "new".
        link = refresh => refresh ? "new" : "expired";
        string key = Queue("1001", "a.bin", content);
        DownloadTask done = await Finished(key);
        Assert.Equal("完成", done.State);
        Assert.Equal(1, done.Refreshes);
        Assert.Equal(content, File.ReadAllBytes(done.Output));

        resolves = 0;
        // With every link expired, 4 resolves means the first resolve plus three refreshes. The
        // task then waits for a new download address and can still be resumed.
        link = refresh => "expired";
        string lost = Queue("1002", "b.bin", content);
        DownloadTask waiting = await Finished(lost);
        Assert.Equal("待重新获取下载地址", waiting.State);
        Assert.Equal(4, resolves);
        Assert.True(DownloadManager.IsResumable(waiting));
    }

    [Fact]
    public async Task ChangedFileWaitsForRestartWhichDownloadsItAgain()
    {
        byte[] content = Content(1100000, 3), changed = Content(1100000, 4);
        server.Files["/f"] = content;
        string key = await PausedAfterFirstChunk(content);

        // The same length but different bytes, with linkMd5 now matching the new content.
        server.Files["/f"] = changed;
        linkMd5 = Md5(changed);
        manager.ResumeWithAuthorization(key, Binding, Resolve);
        DownloadTask stopped = await Finished(key);
        // The task stops awaiting confirmation of the content version and cannot be resumed until
        // RestartFromScratch returns it to paused.
        Assert.Equal("待确认内容版本", stopped.State);
        Assert.Equal("文件内容或版本已变化，不能合并原下载已下载内容。", stopped.Note);
        Assert.False(DownloadManager.IsResumable(stopped));

        manager.RestartFromScratch(key);
        Assert.Equal("暂停", Get(key).State);
        manager.ResumeWithAuthorization(key, Binding, Resolve);
        DownloadTask done = await Finished(key);
        Assert.Equal("完成", done.State);
        Assert.Equal(changed, File.ReadAllBytes(done.Output));
        Assert.Equal(linkMd5, done.Md5);
        // The restarted download saves the changed bytes with the new hash and leaves no retired
        // generations or work folder behind.
        Assert.Empty(done.RetiredGenerations);
        Assert.False(Directory.EnumerateDirectories(Output, ".wangpan-*").Any());
    }

    [Fact]
    public async Task FailedSaveWaitsForRetrySave()
    {
        byte[] content = Content(3000, 5);
        server.Files["/f"] = content;
        var held = new TaskCompletionSource<bool>();
        // Every range is held, so the test can place a foreign file at the target before any data
        // arrives.
        server.Gate = (path, start) => held.Task;
        string key = Queue("1001", "a.bin", content);
        Directory.CreateDirectory(Output);
        File.WriteAllText(Path.Combine(Output, "a.bin"), "someone else's");
        held.SetResult(true);
        DownloadTask pending = await Finished(key);
        // The download finished but the target was taken, so the task waits to be saved. It
        // records the SHA-256 of the content it holds and stays resumable.
        Assert.Equal("待保存", pending.State);
        Assert.Equal(Sha256(content), pending.PendingPublishSha256);
        Assert.True(DownloadManager.IsResumable(pending));

        File.Delete(Path.Combine(Output, "a.bin"));
        // Once the target is free, RetrySave completes the task and clears the pending hash.
        manager.RetrySave(key);
        DownloadTask done = await Finished(key);
        Assert.Equal("完成", done.State);
        Assert.Null(done.PendingPublishSha256);
        Assert.Equal(content, File.ReadAllBytes(done.Output));
    }

    [Fact]
    public async Task PauseAllAndResumeAllActOnEveryTask()
    {
        var held = new TaskCompletionSource<bool>();
        server.Gate = (path, start) => held.Task;
        byte[] content = Content(2000, 10);
        server.Files["/f"] = content;
        string[] keys = Enumerable.Range(0, 3).Select(i => Queue("100" + i, "f" + i, content)).ToArray();
        // Two run, the third waits in the queue.
        await WaitFor(() => manager.GetTasksSnapshot().Count(task => task.State == "下载中") == 2);
        Assert.Equal("排队", Get(keys[2]).State);

        // PauseAllTasks sets every state to paused immediately; the test then waits for the
        // workers to stop before opening the gate.
        manager.PauseAllTasks();
        Assert.All(manager.GetTasksSnapshot(), task => Assert.Equal("暂停", task.State));
        await WaitFor(() => !manager.Active);
        server.Gate = null;
        held.SetResult(true);

        // The call returns how many tasks it resumed: all 3 now, and 0 once they are complete.
        Assert.Equal(3, manager.ResumeAllTasks(null, Resolve, null));
        await WaitFor(() => !manager.Active);
        Assert.All(manager.GetTasksSnapshot(), task => Assert.Equal("完成", task.State));
        Assert.Equal(0, manager.ResumeAllTasks(null, Resolve, null));
    }

    [Fact]
    public async Task PausingTaskStaysActiveUntilItsWorkerStops()
    {
        // The resolver's answer completes only when the test sets it, so the worker stays inside
        // the resolve after the pause.
        var answer = new TaskCompletionSource<CloudFileInfo>();
        var selection = new LicenseSelectionStore.SelectionState("https://api.service.example", Binding);
        var file = new Dictionary<string, object> { { "id", "1001" }, { "name", "a.bin" }, { "path", "a.bin" }, { "size", 10L } };
        // A resolver that does not stop on cancellation keeps the worker.
        manager.QueueFiles(new[] { file }, Share, selection, new string('a', 64), Output, 16, (task, refresh, token) => answer.Task);
        string key = manager.GetTasksSnapshot()[0].Key;
        await WaitFor(() => Get(key).State == "下载中");
        manager.PauseTask(key);
        Assert.True(manager.Active);
        // While the task is pausing, resume and restart are refused with separate messages, and
        // ResumeAllTasks resumes nothing.
        Assert.Equal("正在暂停，请稍后点击继续", Assert.Throws<IOException>(() => manager.ResumeWithAuthorization(key, Binding, Resolve)).Message);
        Assert.Equal("正在暂停，请等待停止后继续", Assert.Throws<IOException>(() => manager.RestartFromScratch(key)).Message);
        Assert.Equal(0, manager.ResumeAllTasks(null, Resolve, null));
        // Completing the resolve as cancelled lets the worker end, and the task settles as paused.
        answer.SetException(new OperationCanceledException());
        DownloadTask paused = await Finished(key);
        Assert.Equal("暂停", paused.State);
    }

    [Fact]
    public async Task TwoStreamVideoIsSavedAsOneMp4()
    {
        // Two fragmented MP4 files made from ffmpeg test sources: one holds only video, the other
        // only audio.
        byte[] video = MakeMp4("-f lavfi -i testsrc=duration=1:size=64x48:rate=10 -c:v mpeg4"), audio = MakeMp4("-f lavfi -i sine=duration=1 -c:a aac");
        server.Files["/video"] = video;
        server.Files["/audio"] = audio;
        var item = new Dictionary<string, object> { { "id", "5001" }, { "title", "第一集" }, { "media_reference", new Dictionary<string, object> { { "kind", "video" }, { "aid", 7 }, { "cid", 5001 } } } };
        string key = manager.AddVideoTasks(new[] { item }, new Dictionary<string, object> { { "url", "https://www.bilibili.com/video/av7" } }, "https://api.service.example", Instance, Output).Single();
        var selection = new LicenseSelectionStore.SelectionState("https://api.service.example", Binding);
        // No resume call follows; after the resolver is registered the test only waits for the
        // task to finish. The resolver authorizes the task, begins a resolve batch if needed, and
        // binds the plan under that operation.
        manager.RegisterMediaResolver(key, (task, refresh, token) => {
            manager.ApplyAuthorization(task.Key, "bilibili", selection);
            if (string.IsNullOrEmpty(task.V2ResolveOperation)) { manager.BeginResolveBatch(task.Key); manager.SetBatchResolveOperation(task.V2Batch, Guid.NewGuid().ToString("N")); }
            MediaPlan plan = Plan(video, audio);
            manager.BindDownloadTaskWithMedia(task.Key, task.V2ResolveOperation, Binding, new string('c', 32), plan);
            return Task.FromResult(plan);
        });
        DownloadTask done = await Finished(key);
        Assert.Equal("完成", done.State);
        Assert.Equal("MP4 已保存", done.Note);
        // The size becomes the sum of both streams. The SHA-256 covers the merged file, and
        // ffprobe prints one codec_type per line, joined here as "video,audio".
        Assert.Equal(video.Length + audio.Length, done.Size);
        Assert.Equal(Path.Combine(Output, "第一集.mp4"), done.Output);
        Assert.Equal(Sha256(File.ReadAllBytes(done.Output)), done.Sha256);
        Assert.Equal("video,audio", Run("ffprobe", "-v error -show_entries stream=codec_type -of csv=p=0 \"" + done.Output + "\"").Trim().Replace("\n", ","));
        Assert.False(Directory.EnumerateDirectories(Output, ".wangpan-*").Any());
    }

    /// <summary>
    /// Each ETag is the quoted first 16 hex digits of the stream's SHA-256, the same formula
    /// RangeServer uses. The If-Match header therefore matches, and ranges get 206, not 412. The
    /// lock repeats each selection and identity under the reference the task was added with (aid 7,
    /// cid 5001).
    /// </summary>
    MediaPlan Plan(byte[] video, byte[] audio) {
        var streams = new List<object>(); var locked = new List<object>();
        foreach (var stream in new[] { new { Role = "video", Data = video }, new { Role = "audio", Data = audio } }) {
            string etag = "\"" + Sha256(stream.Data).Substring(0, 16) + "\"";
            var selection = new Dictionary<string, object> { { "role", stream.Role }, { "quality", 80 }, { "codec_id", 7 }, { "codec", "avc1" } };
            var identity = new Dictionary<string, object> { { "size", (long)stream.Data.Length }, { "prefix_sha256", Sha256(stream.Data.Take(1024).ToArray()) }, { "etag", etag } };
            streams.Add(new Dictionary<string, object> { { "role", stream.Role }, { "selection", selection }, { "identity", identity }, { "url", "https://cn.bilivideo.com/" + stream.Role },
                { "headers", new Dictionary<string, object> { { "User-Agent", "test" }, { "Referer", "https://www.bilibili.com/video/av7" }, { "If-Match", etag } } }, { "range_required", true }, { "cookie_required", false } });
            locked.Add(new Dictionary<string, object> { { "selection", selection }, { "identity", identity } });
        }
        MediaPlan plan = MediaPlan.ParsePlan(new Dictionary<string, object> { { "provider_id", "bilibili" }, { "kind", "media" }, { "container", "mp4" }, { "merge", "remux" }, { "streams", streams },
            { "total_bytes", (long)(video.Length + audio.Length) }, { "lock", new Dictionary<string, object> { { "reference", new Dictionary<string, object> { { "kind", "video" }, { "aid", 7 }, { "cid", 5001 } } }, { "streams", locked } } } });
        // The plan is checked with CDN addresses; the streams are then served from the local server.
        foreach (CloudFileInfo stream in plan.streams) stream.DownloadUrl = server.Prefix + stream.FileId;
        return plan;
    }

    byte[] MakeMp4(string input) {
        // Written under a GUID name in the test folder, so Dispose removes it.
        string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".mp4");
        // Fragmented, as DASH sites serve their streams.
        Run("ffmpeg", "-v error " + input + " -movflags frag_keyframe+empty_moov+default_base_moof -f mp4 \"" + path + "\"");
        return File.ReadAllBytes(path);
    }

    static string Run(string program, string arguments) {
        using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true })) {
            // Standard output is read to the end before WaitForExit, so a full pipe cannot stall
            // the child process. A nonzero exit code fails the test.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }

    /// <summary>
    /// Serves byte ranges of in-memory files with an ETag; an unknown path answers 403, as an
    /// expired CDN link does. Gate, when set, holds a range until its task completes.
    /// </summary>
    sealed class RangeServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        internal readonly string Prefix;
        internal readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
        internal readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
        /// <summary>
        /// Volatile because the test thread sets and clears it while Serve reads it on pool
        /// threads.
        /// </summary>
        internal volatile Func<string, long, Task> Gate;

        internal RangeServer() {
            // Raises this process's per-host client connection limit, so the engine's parallel
            // ranges to the loopback host can run at the same time.
            ServicePointManager.DefaultConnectionLimit = 32;
            // Binding to port 0 makes the OS pick a free port; the probe is stopped and that port
            // is used for the listener's prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Prefix);
            listener.Start();
            Task.Run(Accept);
        }

        /// <summary>
        /// Closing the listener makes GetContextAsync throw, which ends the loop. Each request runs
        /// on its own task, so a gated request does not block others.
        /// </summary>
        async Task Accept() {
            while (listener.IsListening) {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                var ignored = Task.Run(() => Serve(context));
            }
        }

        async Task Serve(HttpListenerContext context) {
            HttpListenerResponse response = context.Response;
            try {
                string path = context.Request.Url.AbsolutePath;
                // Unknown paths get 403 before the range is parsed, so those requests never appear
                // in Log.
                if (!Files.TryGetValue(path, out byte[] data)) { response.StatusCode = 403; response.Close(); return; }
                // Only an exact "bytes=start-end" header parses; otherwise long.Parse throws and
                // the catch aborts the response.
                Match range = Regex.Match(context.Request.Headers["Range"] ?? "", @"\Abytes=(\d+)-(\d+)\z");
                long start = long.Parse(range.Groups[1].Value), end = long.Parse(range.Groups[2].Value);
                // Entries look like "/f@0" and are logged before the gate, so held requests are
                // counted too.
                Log.Enqueue(path + "@" + start);
                Func<string, long, Task> gate = Gate;
                if (gate != null) await gate(path, start);
                string etag = "\"" + Sha256(data).Substring(0, 16) + "\"", match = context.Request.Headers["If-Match"];
                // A request whose If-Match differs from the current ETag gets 412.
                if (match != null && match != etag) { response.StatusCode = 412; response.Close(); return; }
                response.StatusCode = 206;
                response.AddHeader("ETag", etag);
                // For example, the first 100 bytes of a 3000-byte file give "bytes 0-99/3000" and
                // a length of 100.
                response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + data.Length);
                response.ContentLength64 = end - start + 1;
                await response.OutputStream.WriteAsync(data, (int)start, (int)(end - start + 1));
                response.Close();
            } catch (Exception) {
                // Any failure while serving, including the client going away, aborts the response;
                // an error while aborting is ignored.
                try { response.Abort(); } catch (Exception) { }
            }
        }

        public void Dispose() { listener.Close(); }
    }
}
