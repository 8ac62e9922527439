using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Licensing;
using WangpanClient;

namespace Feedback {
    /// <summary>
    /// The persistent download queue. Tasks live in tasks.json, kept in SQLite by LegacyTaskStore.
    /// The UI gets copies; the resolvers get the live task and read back what these methods set.
    /// Every change is saved before the method returns.
    /// </summary>
    internal sealed class DownloadManager {
        private static readonly string[] ResumableStates = { "暂停", "失败", "等待授权", "待重新获取下载地址", "待保存" };
        private readonly object sync = new object();
        private readonly string tasksPath;
        private readonly LegacyTaskStore store;
        private List<DownloadTask> tasks;
        private readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>();
        private long revision;

        /// <summary>The link source a queued or running task was registered with.</summary>
        private sealed class Job {
            internal Func<DownloadTask, bool, CancellationToken, Task<CloudFileInfo>> ShareResolver;
        }

        internal DownloadManager(string tasksPath) {
            this.tasksPath = Path.GetFullPath(tasksPath);
            store = new LegacyTaskStore(this.tasksPath);
            tasks = store.LoadTasks();
            // No link source is registered after a start, so nothing is queued or running: those
            // tasks wait for 继续. Nothing is saved here, as a pending authorization switch refuses saves.
            foreach (DownloadTask task in tasks) {
                if (task.State == "排队" || task.State == "下载中") { task.State = "暂停"; task.Rate = 0; }
                if (task.RetiredGenerations == null) task.RetiredGenerations = new List<string>();
            }
        }

        internal long DisplayRevision { get { return Interlocked.Read(ref revision); } }

        /// <summary>True while a task is queued, running, or still saving after a pause.</summary>
        internal bool Active { get { lock (sync) return jobs.Count > 0; } }

        internal bool TryGetRunning(out bool active) {
            active = false;
            if (!Monitor.TryEnter(sync)) return false;
            try { active = jobs.Count > 0; return true; } finally { Monitor.Exit(sync); }
        }

        /// <summary>
        /// Copies in stored order, without waiting for the lock. The queue is locked while an
        /// authorization switch waits for its check on the next start.
        /// </summary>
        internal bool TrySnapshot(out DownloadTask[] snapshot, out bool locked) {
            snapshot = null;
            locked = false;
            if (!Monitor.TryEnter(sync)) return false;
            try { snapshot = tasks.Select(LegacyTaskStore.CloneTask).ToArray(); } finally { Monitor.Exit(sync); }
            locked = File.Exists(AuthSwitchJournal.GetMarkerPath(tasksPath));
            return true;
        }

        internal DownloadTask[] GetTasksSnapshot() { lock (sync) return tasks.Select(LegacyTaskStore.CloneTask).ToArray(); }

        /// <summary>
        /// One file-name component that Windows accepts: reserved characters become "_", trailing
        /// dots and spaces go, and device names such as "CON" get a leading "_".
        /// </summary>
        internal static string SanitizeFileName(string name) {
            string clean = new string((name ?? "").Select(c => c < 32 || "\"<>|:*?\\/".IndexOf(c) >= 0 ? '_' : c).ToArray()).TrimEnd('.', ' ');
            if (Regex.IsMatch(clean, @"\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\..*)?\z", RegexOptions.IgnoreCase)) clean = "_" + clean;
            return clean.Length == 0 ? "_" : clean;
        }

        /// <summary>The full path of fileName under directory; a path that leaves it is refused.</summary>
        internal static string BuildSafePath(string directory, string fileName) {
            string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(root, fileName));
            if (path.Length <= root.Length || !path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("保存路径不合法");
            // 235 characters leave room under the 260-character Windows limit.
            if (path.Length > 235) throw new IOException("保存路径过长，请选择较短目录");
            return path;
        }

        internal static LicenseBinding GetAuthorization(DownloadTask task) {
            return new LicenseBinding(task.V2Instance, task.V2License, task.V2Device, task.V2BindingVersion);
        }

        internal static bool IsResumable(DownloadTask task) { return ResumableStates.Contains(task.State); }

        /// <summary>
        /// Queues share files under outputDirectory, keeping their share folders. An MD5 is kept
        /// only from the official share metadata; every 100 files share one batch, the most one
        /// resolve request carries.
        /// </summary>
        internal void QueueFiles(Dictionary<string, object>[] files, Dictionary<string, object> shareData, LicenseSelectionStore.SelectionState selection, string shareIdentity, string outputDirectory, int workers, Func<DownloadTask, bool, CancellationToken, Task<CloudFileInfo>> resolver) {
            if (files.Length > 20000) throw new IOException("一次最多加入 20000 个文件路径");
            List<DownloadTask> added = new List<DownloadTask>();
            string batch = null;
            foreach (Dictionary<string, object> file in files) {
                string md5 = JsonHelper.GetString(file, "md5"), path = JsonHelper.GetString(file, "path");
                bool trusted = JsonHelper.GetString(file, "md5_source") == "official_share_metadata" && FileVerifier.IsMd5Text(md5);
                FileIdentity identity = new FileIdentity(JsonHelper.GetString(file, "id"), JsonHelper.GetLong(file, "size"), trusted ? md5 : null, trusted ? "official_share_metadata" : null);
                string relative = string.Join(Path.DirectorySeparatorChar.ToString(), path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(SanitizeFileName));
                if (added.Count % 100 == 0) batch = NewId();
                added.Add(new DownloadTask {
                    Key = NewId(), Id = identity.FileId, Name = JsonHelper.GetString(file, "name"), Path = path,
                    Share = JsonHelper.GetString(shareData, "url"), Code = JsonHelper.GetString(shareData, "pwd"),
                    Output = BuildSafePath(outputDirectory, relative), State = "排队", Size = identity.Size, Md5 = identity.Md5,
                    Workers = workers, PartGeneration = NewId(), V2Endpoint = selection.Endpoint,
                    V2Instance = selection.Binding.InstanceId, V2License = selection.Binding.LicenseId, V2Device = selection.Binding.DeviceId,
                    V2BindingVersion = selection.Binding.BindingVersion, V2ShareIdentity = shareIdentity, V2Batch = batch,
                    ProviderId = "baidu", ProviderType = "drive"
                });
            }
            lock (sync) {
                AddTasks(added);
                foreach (DownloadTask task in added) jobs[task.Key] = new Job { ShareResolver = resolver };
            }
        }

        /// <summary>
        /// Adds paused video tasks; MainForm then registers the media resolver for each key. The size
        /// is known only once the media plan is resolved.
        /// </summary>
        internal string[] AddVideoKeys(Dictionary<string, object>[] items, Dictionary<string, object> shareData, string endpoint, string instanceId, string outputDirectory) {
            if (items.Length > 20000) throw new IOException("一次最多加入 20000 个文件路径");
            List<DownloadTask> added = items.Select(item => MediaTaskFactory.CreateTask(item, shareData, endpoint, instanceId, outputDirectory)).ToList();
            foreach (DownloadTask task in added) { task.Size = -1; task.PartGeneration = NewId(); }
            lock (sync) AddTasks(added);
            return added.Select(task => task.Key).ToArray();
        }

        /// <summary>
        /// A save target may not exist yet, nor be the target of an unfinished task.
        /// </summary>
        private void AddTasks(List<DownloadTask> added) {
            HashSet<string> taken = new HashSet<string>(tasks.Where(task => task.State != "完成").Select(task => task.Output), StringComparer.OrdinalIgnoreCase);
            foreach (DownloadTask task in added) if (File.Exists(task.Output) || !taken.Add(task.Output)) throw new IOException("保存目标已存在，请选择其他保存目录");
            List<DownloadTask> all = tasks.Concat(added).ToList();
            store.SaveTasks(all, null);
            tasks = all;
            Bump();
        }

        /// <summary>
        /// Removes one task, or every completed one. A completed record that shares a batch or a
        /// resolve operation with an unfinished task stays, as that task may still need it.
        /// Saved files stay; the unfinished download data of a removed task goes.
        /// </summary>
        internal int RemoveTasks(string key, bool clearCompleted) {
            lock (sync) {
                if (jobs.Count > 0) throw new IOException("请先暂停下载，等待停止后再删除任务。");
                DownloadTask[] removed;
                if (clearCompleted) removed = tasks.Where(task => task.State == "完成" && !IsLinked(task)).ToArray();
                else {
                    removed = tasks.Where(task => task.Key == key).ToArray();
                    if (removed.Any(task => task.State == "完成" && IsLinked(task))) throw new IOException("此记录关联未完成批次，暂时保留");
                }
                List<DownloadTask> kept = tasks.Except(removed).ToList();
                store.SaveTasks(kept, null);
                tasks = kept;
                Bump();
                foreach (DownloadTask task in removed) foreach (string generation in Generations(task)) DeleteStaging(task, generation);
                return removed.Length;
            }
        }

        private bool IsLinked(DownloadTask done) {
            return tasks.Any(task => task.State != "完成" &&
                (!string.IsNullOrEmpty(done.V2ResolveOperation) && task.V2ResolveOperation == done.V2ResolveOperation ||
                 !string.IsNullOrEmpty(done.V2Batch) && task.V2Batch == done.V2Batch));
        }

        /// <summary>
        /// Runs under the platform authorization lock just before a resolve. An unbound task takes
        /// the selected authorization only from the service and instance it was read with; a bound
        /// task must still match it.
        /// </summary>
        internal void ApplyAuthorization(string key, string providerId, LicenseSelectionStore.SelectionState selection) {
            Update(key, task => {
                if (task.V2BindingVersion != 0) { GetAuthorization(task).EnsureSameBinding(selection.Binding); return; }
                if (!string.IsNullOrEmpty(task.V2Endpoint) && task.V2Endpoint != selection.Endpoint ||
                    !string.IsNullOrEmpty(task.V2Instance) && task.V2Instance != selection.Binding.InstanceId ||
                    !string.IsNullOrEmpty(task.ProviderId) && task.ProviderId != providerId)
                    throw new IOException("请先核对原服务地址再切换任务授权");
                task.V2Endpoint = selection.Endpoint;
                task.V2Instance = selection.Binding.InstanceId;
                task.V2License = selection.Binding.LicenseId;
                task.V2Device = selection.Binding.DeviceId;
                task.V2BindingVersion = selection.Binding.BindingVersion;
                task.ProviderId = providerId;
            });
        }

        /// <summary>Keeps V2DownloadTask, so the server does not count a resumed file again.</summary>
        internal void ClearOperations(string key) {
            Update(key, task => { task.V2ListOperation = null; task.V2ResolveOperation = null; });
        }

        /// <summary>
        /// Copies of the tasks that share the next resolve: the task, and its queued or running
        /// batch mates with no resolve yet, read from the same share under the same authorization,
        /// all new or all resumed on the server. They get a batch of their own, so
        /// SetBatchResolveOperation stamps exactly them.
        /// </summary>
        internal DownloadTask[] RequestDownloadUrl(string key) {
            lock (sync) {
                DownloadTask requested = Find(key);
                DownloadTask[] group = tasks.Where(task => task == requested ||
                    !string.IsNullOrEmpty(requested.V2Batch) && task.V2Batch == requested.V2Batch &&
                    (task.State == "排队" || task.State == "下载中") && string.IsNullOrEmpty(task.V2ResolveOperation) &&
                    task.Share == requested.Share && task.Code == requested.Code && task.V2ShareIdentity == requested.V2ShareIdentity &&
                    task.V2Endpoint == requested.V2Endpoint && task.V2Instance == requested.V2Instance && task.V2License == requested.V2License &&
                    task.V2Device == requested.V2Device && task.V2BindingVersion == requested.V2BindingVersion &&
                    string.IsNullOrEmpty(task.V2DownloadTask) == string.IsNullOrEmpty(requested.V2DownloadTask)).ToArray();
                string batch = NewId();
                foreach (DownloadTask task in group) task.V2Batch = batch;
                Save(group);
                return group.Select(LegacyTaskStore.CloneTask).ToArray();
            }
        }

        internal void SetListOperation(string key, string operationId) { Update(key, task => task.V2ListOperation = operationId); }

        /// <summary>Clears the list operation only if it is still this one.</summary>
        internal void ClearListOperation(string key, string operationId) {
            Update(key, task => { if (task.V2ListOperation == operationId) task.V2ListOperation = null; });
        }

        internal void SetShareIdentity(string key, string shareIdentity) {
            if (!Regex.IsMatch(shareIdentity ?? "", "\\A[0-9a-f]{64}\\z")) throw new IOException("原分享身份已变化");
            Update(key, task => {
                if (!string.IsNullOrEmpty(task.V2ShareIdentity) && task.V2ShareIdentity != shareIdentity) throw new IOException("原分享身份已变化");
                task.V2ShareIdentity = shareIdentity;
            });
        }

        internal void SetBatchResolveOperation(string batch, string operationId) {
            lock (sync) {
                DownloadTask[] stamped = string.IsNullOrEmpty(batch) ? new DownloadTask[0] : tasks.Where(task => task.V2Batch == batch && task.State != "完成" && string.IsNullOrEmpty(task.V2ResolveOperation)).ToArray();
                foreach (DownloadTask task in stamped) task.V2ResolveOperation = operationId;
                Save(stamped);
            }
        }

        /// <summary>A resolve job that ended failed is dropped from every task, so the next try starts a new one.</summary>
        internal void HandleResolveFailed(string key, string operationId, OperationJournal journal) {
            if (journal.GetTerminalStatus(operationId) == "failed") ClearResolve(operationId, null);
        }

        /// <summary>
        /// A resolve refused for an expired share_ref before any job was bound: the list operation
        /// that gave the share_ref goes too, so the retry reads the share again.
        /// </summary>
        internal void HandleResolveDenied(string key, string operationId, OperationJournal journal, ApiException error) {
            if (journal.GetBoundJob(operationId) == "") ClearResolve(operationId, key);
        }

        private void ClearResolve(string operationId, string listKey) {
            lock (sync) {
                DownloadTask[] changed = tasks.Where(task => task.V2ResolveOperation == operationId || task.Key == listKey).ToArray();
                foreach (DownloadTask task in changed) {
                    if (task.V2ResolveOperation == operationId) task.V2ResolveOperation = null;
                    if (task.Key == listKey) task.V2ListOperation = null;
                }
                Save(changed);
            }
        }

        internal void BindDownloadTask(string key, string operationId, LicenseBinding binding, string downloadTaskId) {
            Bind(key, operationId, binding, downloadTaskId, null);
        }

        internal void BindDownloadTaskWithMedia(string key, string operationId, LicenseBinding binding, string downloadTaskId, MediaPlan plan) {
            Bind(key, operationId, binding, downloadTaskId, plan);
        }

        /// <summary>
        /// Records the server's task id for the resolve this task runs under. A media task also
        /// locks the plan's content, so a later plan must match it, and learns its size.
        /// </summary>
        private void Bind(string key, string operationId, LicenseBinding binding, string downloadTaskId, MediaPlan plan) {
            if (!Regex.IsMatch(downloadTaskId ?? "", "\\A[0-9a-f]{32}\\z")) throw new IOException("下载任务编号不合法");
            Update(key, task => {
                if (task.V2ResolveOperation != operationId) throw new IOException("获取下载地址操作已变化");
                GetAuthorization(task).EnsureSameBinding(binding);
                if (!string.IsNullOrEmpty(task.V2DownloadTask) && task.V2DownloadTask != downloadTaskId) throw new IOException("下载任务编号已变化");
                task.V2DownloadTask = downloadTaskId;
                if (plan == null) return;
                if (string.IsNullOrEmpty(task.MediaLock)) task.MediaLock = MediaPlan.SerializeCanonical(plan.ParseLock());
                task.Size = plan.totalBytes;
            });
        }

        private void Update(string key, Action<DownloadTask> change) {
            lock (sync) {
                DownloadTask task = Find(key);
                change(task);
                Save(task);
            }
        }

        private DownloadTask Find(string key) {
            DownloadTask task = tasks.FirstOrDefault(item => item.Key == key);
            if (task == null) throw new IOException("任务记录不存在");
            return task;
        }

        private void Save(params DownloadTask[] changed) {
            store.SaveTasks(tasks, changed);
            Bump();
        }

        private void Bump() { Interlocked.Increment(ref revision); }

        private static string NewId() { return Guid.NewGuid().ToString("N"); }

        private static IEnumerable<string> Generations(DownloadTask task) {
            return task.RetiredGenerations.Concat(new[] { task.PartGeneration }).Where(generation => !string.IsNullOrEmpty(generation));
        }

        /// <summary>
        /// Download data of one generation sits beside the save target, on its volume, so a
        /// finished file is saved by a rename.
        /// </summary>
        private static string StagingDirectory(DownloadTask task, string generation) {
            return Path.Combine(Path.GetDirectoryName(task.Output), ".wangpan-" + generation);
        }

        private static void DeleteStaging(DownloadTask task, string generation) {
            try { string directory = StagingDirectory(task, generation); if (Directory.Exists(directory)) Directory.Delete(directory, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
