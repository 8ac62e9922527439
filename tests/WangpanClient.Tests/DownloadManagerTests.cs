/*
 * Exercises DownloadManager's task list without downloading anything. Each test either queues
 * share files through Queue, whose link source never answers, or writes a tasks.json by hand. It
 * then checks the snapshot, the file on disk, or a second DownloadManager opened on the same path.
 * The tests cover order and reload after a restart, migration of an older task array, refusal to
 * remove active or batch-linked tasks, cleaning of save paths under the output folder, grouping of
 * resolve operations by batch, and which selection may authorize a task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Feedback;
using Licensing;
using WangpanClient;
using Xunit;

public class DownloadManagerTests : IDisposable
{
    /// <summary>
    /// These three ids make up the LicenseBinding built by Selection;
    /// AuthorizationIsTakenOnlyFromTheSameService changes only the binding's last argument to get a
    /// selection that must be refused.
    /// </summary>
    const string Instance = "0123456789abcdef0123456789abcdef", License = "11111111111111111111111111111111", Device = "22222222222222222222222222222222";
    static readonly string ShareIdentity = new string('a', 64);
    /// <summary>
    /// A new GUID for each test instance, so tests never share a task file or output folder.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "dm-" + Guid.NewGuid().ToString("N"));
    string TasksPath => Path.Combine(folder, "tasks.json");
    string Output => Path.Combine(folder, "out");

    /// <summary>
    /// Only IOException is swallowed, and DirectoryNotFoundException is one, so a test that never
    /// created the folder still disposes cleanly.
    /// </summary>
    public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }

    /// <summary>
    /// The service address and the binding ending in 1; other tests compare against this exact
    /// selection.
    /// </summary>
    static LicenseSelectionStore.SelectionState Selection() =>
        new LicenseSelectionStore.SelectionState("https://api.service.example", new LicenseBinding(Instance, License, Device, 1));

    /// <summary>
    /// Builds the dictionary shape QueueFiles reads. The name is the last path segment, so
    /// "docs/a.txt" gives "a.txt". The md5 and its md5_source are added only when a hash is passed;
    /// otherwise the task's Md5 stays null.
    /// </summary>
    static Dictionary<string, object> File(string id, string path, long size, string md5 = null) {
        var file = new Dictionary<string, object> { { "id", id }, { "name", path.Split('/').Last() }, { "path", path }, { "size", size } };
        if (md5 != null) { file["md5"] = md5; file["md5_source"] = "official_share_metadata"; }
        return file;
    }

    static readonly Dictionary<string, object> Share = new Dictionary<string, object> { { "url", "https://pan.baidu.com/s/1abc" }, { "pwd", "x7q2" } };

    // A link source that never answers: the task stays queued or running.
    static Task<CloudFileInfo> Waiting(DownloadTask task, bool refresh, CancellationToken token) => new TaskCompletionSource<CloudFileInfo>().Task;

    /// <summary>
    /// Creates the folder, then a manager over TasksPath, and queues every file in one call. The
    /// link source is Waiting, so the tasks stay queued or running for the whole test.
    /// </summary>
    DownloadManager Queue(params Dictionary<string, object>[] files) {
        Directory.CreateDirectory(folder);
        var manager = new DownloadManager(TasksPath);
        manager.QueueFiles(files, Share, Selection(), ShareIdentity, Output, 16, Waiting);
        return manager;
    }

    [Fact]
    public void QueuedFilesAreListedInOrderAndSurviveARestart()
    {
        // The first file carries a hash and a nested path; the second has neither.
        var manager = Queue(File("1001", "docs/a.txt", 5, new string('b', 32)), File("1002", "b.bin", 7));
        Assert.True(manager.TrySnapshot(out DownloadTask[] tasks, out bool locked));
        Assert.False(locked);
        Assert.Equal(new[] { "a.txt", "b.bin" }, tasks.Select(task => task.Name));
        // The output mirrors the share path below Output, so "docs/a.txt" becomes
        // Output/docs/a.txt.
        Assert.Equal(Path.Combine(Output, "docs", "a.txt"), tasks[0].Output);
        Assert.Equal(new string('b', 32), tasks[0].Md5);
        Assert.Null(tasks[1].Md5);
        Assert.All(tasks, task => Assert.Equal("下载中", task.State));

        // Nothing is registered after a start, so queued and running tasks come back paused, ready
        // for 继续.
        DownloadTask[] again = new DownloadManager(TasksPath).GetTasksSnapshot();
        // Key, output, batch and size are joined per task, so a single comparison checks each
        // identity field and the order after reload.
        Assert.Equal(tasks.Select(task => task.Key + task.Output + task.V2Batch + task.Size), again.Select(task => task.Key + task.Output + task.V2Batch + task.Size));
        Assert.All(again, task => { Assert.Equal("暂停", task.State); Assert.True(DownloadManager.IsResumable(task)); });
    }

    [Fact]
    public void OldTaskArrayIsMigrated()
    {
        Directory.CreateDirectory(folder);
        // A bare JSON array with a leading BOM, which is the older layout. The second record
        // stopped mid-download with 4 of 20 bytes done and no Output.
        System.IO.File.WriteAllText(TasksPath, "\uFEFF[{\"Key\":\"k1\",\"Name\":\"a.mp4\",\"State\":\"完成\",\"Output\":\"/x/a.mp4\",\"Size\":9,\"Done\":9,\"RetiredGenerations\":null},{\"Key\":\"k2\",\"Name\":\"b.zip\",\"State\":\"下载中\",\"Size\":20,\"Done\":4}]");
        DownloadTask[] tasks = new DownloadManager(TasksPath).GetTasksSnapshot();
        Assert.Equal(new[] { "k1", "k2" }, tasks.Select(task => task.Key));
        Assert.Equal("完成", tasks[0].State);
        Assert.Equal("/x/a.mp4", tasks[0].Output);
        // An interrupted download comes back paused and keeps its Done count of 4.
        Assert.Equal("暂停", tasks[1].State);
        Assert.Equal(4, tasks[1].Done);
        // Migration keeps the old file at the path LegacyTaskStore gives. It then rewrites
        // TasksPath, whose text starts with the upgrade marker.
        Assert.True(System.IO.File.Exists(LegacyTaskStore.GetBackupPath(TasksPath)));
        Assert.StartsWith("盘速速任务已升级", System.IO.File.ReadAllText(TasksPath));
        // A third load reads the rewritten file and still finds both tasks.
        Assert.Equal(2, new DownloadManager(TasksPath).GetTasksSnapshot().Length);
    }

    [Fact]
    public void RemovingIsRefusedWhileATaskIsQueuedOrRunning()
    {
        var manager = Queue(File("1001", "a.txt", 5));
        string key = manager.GetTasksSnapshot()[0].Key;
        Assert.True(manager.Active);
        // With the task still active, removing it by key throws IOException asking the user to
        // pause first; the snapshot still holds the task afterwards.
        var error = Assert.Throws<IOException>(() => manager.RemoveTasks(key, false));
        Assert.Equal("请先暂停下载，等待停止后再删除任务。", error.Message);
        Assert.Single(manager.GetTasksSnapshot());
    }

    [Fact]
    public void ClearingCompletedKeepsUnfinishedAndLinkedRecords()
    {
        Directory.CreateDirectory(folder);
        // "done" is alone in batch b1, while "linked" is finished but shares batch b2 with the
        // failed "open".
        System.IO.File.WriteAllText(TasksPath, "[{\"Key\":\"done\",\"State\":\"完成\",\"V2Batch\":\"b1\"},{\"Key\":\"linked\",\"State\":\"完成\",\"V2Batch\":\"b2\"},{\"Key\":\"open\",\"State\":\"失败\",\"V2Batch\":\"b2\"}]");
        var manager = new DownloadManager(TasksPath);
        // Clearing completed tasks (key null, flag true) removes only "done", giving a count of 1,
        // because "linked"'s batch still holds an unfinished task.
        Assert.Equal(1, manager.RemoveTasks(null, true));
        Assert.Equal(new[] { "linked", "open" }, manager.GetTasksSnapshot().Select(task => task.Key));
        // Removing "linked" by key is refused for the same reason.
        Assert.Contains("关联未完成批次", Assert.Throws<IOException>(() => manager.RemoveTasks("linked", false)).Message);
        // The failed task can be removed, after which only "linked" remains, also after a reload.
        Assert.Equal(1, manager.RemoveTasks("open", false));
        Assert.Equal(new[] { "linked" }, new DownloadManager(TasksPath).GetTasksSnapshot().Select(task => task.Key));
    }

    [Fact]
    public void SavePathsStayInsideTheChosenFolder()
    {
        // Traced from the expected outputs: ".." becomes "_"; ':' and '?' become '_'; the leading
        // '/' is dropped; the device name CON gets a "_" prefix; and "dots. " loses its trailing
        // dot and space.
        var manager = Queue(File("1001", "../../up/a:b?.txt", 5), File("1002", "/dir/CON", 5), File("1003", "dots. /../x", 5));
        string[] outputs = manager.GetTasksSnapshot().Select(task => task.Output).ToArray();
        Assert.Equal(Path.Combine(Output, "_", "_", "up", "a_b_.txt"), outputs[0]);
        Assert.Equal(Path.Combine(Output, "dir", "_CON"), outputs[1]);
        Assert.Equal(Path.Combine(Output, "dots", "_", "x"), outputs[2]);
        // BuildSafePath throws on an escaping relative path rather than rewriting it as QueueFiles
        // does.
        Assert.Throws<IOException>(() => DownloadManager.BuildSafePath(Output, Path.Combine("..", "a.txt")));
        Assert.Equal("保存路径过长，请选择较短目录", Assert.Throws<IOException>(() => DownloadManager.BuildSafePath(Output, new string('n', 240))).Message);
        // A target already taken by a queued task, or an existing file, is refused.
        Assert.Throws<IOException>(() => manager.QueueFiles(new[] { File("1004", "dir/CON", 1) }, Share, Selection(), ShareIdentity, Output, 16, Waiting));
        // The refused call adds no task; the count stays at 3.
        Assert.Equal(3, manager.GetTasksSnapshot().Length);
    }

    [Fact]
    public void OneResolveStampsExactlyTheTasksOfItsRequest()
    {
        var manager = Queue(File("1001", "a.txt", 5), File("1002", "b.txt", 5), File("1003", "c.txt", 5));
        DownloadTask[] tasks = manager.GetTasksSnapshot();
        // The three tasks were queued together, so one batch operation stamps all of them; the
        // 32-character values only need to be distinguishable.
        manager.SetListOperation(tasks[1].Key, new string('3', 32));
        manager.SetBatchResolveOperation(tasks[1].V2Batch, new string('9', 32));
        // The third keeps its resolve; the first two, cleared, go into the next request together.
        manager.ClearOperations(tasks[0].Key);
        manager.ClearOperations(tasks[1].Key);
        // Begun from the first task, the new group takes both cleared tasks and leaves the third,
        // which still holds its resolve.
        DownloadTask[] group = manager.BeginResolveBatch(tasks[0].Key);
        Assert.Equal(new[] { tasks[0].Key, tasks[1].Key }, group.Select(task => task.Key));
        manager.SetBatchResolveOperation(group[0].V2Batch, new string('4', 32));
        // Setting the new batch's resolve stamps tasks 0 and 1 with the '4' value, while the third
        // keeps its '9' value.
        Assert.Equal(new[] { new string('4', 32), new string('4', 32), new string('9', 32) }, manager.GetTasksSnapshot().Select(task => task.V2ResolveOperation));
        // ClearOperations also removed the list operation set earlier.
        Assert.Null(manager.GetTasksSnapshot()[1].V2ListOperation);
    }

    [Fact]
    public void AuthorizationIsTakenOnlyFromTheSameService()
    {
        var manager = Queue(File("1001", "a.txt", 5));
        string key = manager.GetTasksSnapshot()[0].Key;
        // Same service and ids, but the binding ends in 2; this selection is refused with
        // InvalidOperationException.
        var other = new LicenseSelectionStore.SelectionState("https://api.service.example", new LicenseBinding(Instance, License, Device, 2));
        Assert.Throws<InvalidOperationException>(() => manager.ApplyAuthorization(key, "baidu", other));
        manager.ApplyAuthorization(key, "baidu", Selection());

        var media = new Dictionary<string, object> { { "id", "5001" }, { "title", "第一集" }, { "media_reference", new Dictionary<string, object> { { "kind", "video" }, { "aid", 7 }, { "cid", 5001 } } } };
        string video = manager.AddVideoTasks(new[] { media }, new Dictionary<string, object> { { "url", "https://www.bilibili.com/video/av7" } }, "https://api.service.example", Instance, Output).Single();
        // The right binding on a different service address is refused with IOException, telling
        // the user to check the original service address.
        var foreign = new LicenseSelectionStore.SelectionState("https://other.example", new LicenseBinding(Instance, License, Device, 1));
        Assert.Equal("请先核对原服务地址再切换任务授权", Assert.Throws<IOException>(() => manager.ApplyAuthorization(video, "bilibili", foreign)).Message);
        manager.ApplyAuthorization(video, "bilibili", Selection());
        // Read back through a new manager, so the assertions show that the authorization was saved
        // to disk.
        DownloadTask bound = new DownloadManager(TasksPath).GetTasksSnapshot().Single(task => task.Key == video);
        Assert.Equal(new LicenseBinding(Instance, License, Device, 1).LicenseId, DownloadManager.GetAuthorization(bound).LicenseId);
        // A video task's output is its title plus ".mp4". Its Size is -1 here;
        // TwoStreamVideoIsSavedAsOneMp4 shows it becoming the stream total once a plan is bound.
        Assert.Equal(Path.Combine(Output, "第一集.mp4"), bound.Output);
        Assert.Equal(-1, bound.Size);
    }
}
