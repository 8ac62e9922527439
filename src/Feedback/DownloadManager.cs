using System;
using System.Collections.Generic;
using System.Diagnostics;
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
    /// Every change is saved before the method returns. Two tasks download at once, using the 32
    /// connections the program allows at 16 per task.
    /// </summary>
    internal sealed class DownloadManager {
        private const int RunningLimit = 2;
        private static readonly string[] ResumableStates = { "暂停", "失败", "等待授权", "待重新获取下载地址", "待保存" };
        private readonly object sync = new object();
        private readonly string tasksPath;
        private readonly LegacyTaskStore store;
        private List<DownloadTask> tasks;
        private readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>();
        private long revision;

        /// <summary>
        /// The link source a queued or running task was registered with, and its worker once it runs.
        /// Binding, when set, is the authorization the task was resumed under.
        /// </summary>
        private sealed class Job {
            internal Func<DownloadTask, bool, CancellationToken, Task<CloudFileInfo>> ShareResolver;
            internal Func<DownloadTask, bool, CancellationToken, Task<MediaPlan>> MediaResolver;
            internal RemoteDownloadClient Client;
            internal LicenseBinding Binding;
            internal bool RetrySave;
            internal CancellationTokenSource Cancel;
            internal Task Worker;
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
                Schedule();
            }
        }

        /// <summary>
        /// Adds paused video tasks; MainForm then registers the media resolver for each key. The size
        /// is known only once the media plan is resolved.
        /// </summary>
        internal string[] AddVideoTasks(Dictionary<string, object>[] items, Dictionary<string, object> shareData, string endpoint, string instanceId, string outputDirectory) {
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
        internal DownloadTask[] BeginResolveBatch(string key) {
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

        internal void RegisterMediaResolver(string key, Func<DownloadTask, bool, CancellationToken, Task<MediaPlan>> resolver) { Resume(key, new Job { MediaResolver = resolver }); }

        /// <summary>Queues a share task that has no authorization bound yet.</summary>
        internal void RegisterShareResolver(string key, Func<DownloadTask, bool, CancellationToken, Task<CloudFileInfo>> resolver) { Resume(key, new Job { ShareResolver = resolver }); }

        /// <summary>Queues a task of the first service version, which gets its link from that service.</summary>
        internal void ResumeWithService(string key, RemoteDownloadClient client) { Resume(key, new Job { Client = client }); }

        internal void ResumeWithAuthorization(string key, LicenseBinding binding, Func<DownloadTask, bool, CancellationToken, Task<CloudFileInfo>> resolver) { Resume(key, new Job { ShareResolver = resolver, Binding = binding }); }

        /// <summary>Queues the save of a downloaded and checked file whose save failed.</summary>
        internal void RetrySave(string key) { Resume(key, new Job { RetrySave = true }); }

        /// <summary>
        /// Queues a resumable task. A queued or running one stays as it is; one whose worker is
        /// still saving after a pause must wait.
        /// </summary>
        private void Resume(string key, Job job) {
            lock (sync) {
                DownloadTask task = Find(key);
                if (jobs.ContainsKey(key)) {
                    if (task.State == "排队" || task.State == "下载中") return;
                    throw new IOException("正在暂停，请稍后点击继续");
                }
                if (!IsResumable(task)) return;
                Enqueue(task, job);
                Schedule();
                Save(task);
            }
        }

        /// <summary>
        /// Resumes every resumable task the way MainForm resumes one. Tasks still saving after a
        /// pause, and old-service tasks when no client is given, are left; nothing resumes while
        /// an authorization switch waits. Returns the number queued.
        /// </summary>
        internal int ResumeAllTasks(RemoteDownloadClient client, Func<DownloadTask, bool, CancellationToken, Task<CloudFileInfo>> shareResolver, Func<DownloadTask, bool, CancellationToken, Task<MediaPlan>> mediaResolver) {
            lock (sync) {
                if (File.Exists(AuthSwitchJournal.GetMarkerPath(tasksPath))) return 0;
                List<DownloadTask> queued = new List<DownloadTask>();
                foreach (DownloadTask task in tasks) {
                    if (!IsResumable(task) || jobs.ContainsKey(task.Key)) continue;
                    Job job = !string.IsNullOrEmpty(task.PendingPublishSha256) ? new Job { RetrySave = true }
                        : task.Kind == "media" ? new Job { MediaResolver = mediaResolver }
                        : string.IsNullOrEmpty(task.V2Instance) ? (client == null ? null : new Job { Client = client })
                        : new Job { ShareResolver = shareResolver, Binding = task.V2BindingVersion == 0 ? null : GetAuthorization(task) };
                    if (job == null) continue;
                    Enqueue(task, job);
                    queued.Add(task);
                }
                Schedule();
                Save(queued.ToArray());
                return queued.Count;
            }
        }

        private void Enqueue(DownloadTask task, Job job) {
            jobs[task.Key] = job;
            task.State = "排队";
            task.Rate = 0;
            task.Note = null;
        }

        internal void PauseTask(string key) { Pause(task => task.Key == key); }

        internal void PauseAllTasks() { Pause(task => true); }

        /// <summary>
        /// A queued task stops at once. A running one is told to stop and stays Active until its
        /// worker has saved the progress; the download data is kept for 继续.
        /// </summary>
        private void Pause(Func<DownloadTask, bool> selected) {
            List<CancellationTokenSource> stopping = new List<CancellationTokenSource>();
            lock (sync) {
                DownloadTask[] paused = tasks.Where(task => selected(task) && (task.State == "排队" || task.State == "下载中")).ToArray();
                foreach (DownloadTask task in paused) {
                    task.State = "暂停";
                    task.Note = "已检查已下载内容保留";
                    task.Rate = 0;
                    Job job;
                    if (!jobs.TryGetValue(task.Key, out job)) continue;
                    if (job.Worker == null) jobs.Remove(task.Key); else stopping.Add(job.Cancel);
                }
                Save(paused);
            }
            // Cancelling outside the lock, so a worker that stops at once can finish.
            foreach (CancellationTokenSource cancel in stopping) cancel.Cancel();
        }

        /// <summary>
        /// 重新下载 for a task whose content changed: a new generation starts from nothing, the old
        /// download data stays until the new file is saved. The MD5 is learned again from the new
        /// link, and a media task accepts a new plan.
        /// </summary>
        internal void RestartFromScratch(string key) {
            Update(key, task => {
                if (jobs.ContainsKey(key)) throw new IOException("正在暂停，请等待停止后继续");
                if (task.State != "待确认内容版本") return;
                if (!string.IsNullOrEmpty(task.PartGeneration)) task.RetiredGenerations.Add(task.PartGeneration);
                task.PartGeneration = NewId();
                task.Done = 0; task.Rate = 0; task.Refreshes = 0;
                task.Sha256 = null; task.PendingPublishSha256 = null; task.Md5 = null; task.MediaLock = null;
                task.MediaOutput = null; task.MediaOutputSize = 0; task.V2CompletedSource = null;
                task.V2ListOperation = null; task.V2ResolveOperation = null;
                DownloadStatistics.ResetDownloadStatistics(task);
                task.State = "暂停";
                task.Note = "新副本从头下载；旧已下载内容保留到新文件完成";
            });
        }

        /// <summary>Starts queued tasks in list order while fewer than two run.</summary>
        private void Schedule() {
            int running = jobs.Values.Count(job => job.Worker != null);
            foreach (DownloadTask task in tasks) {
                Job job;
                if (running >= RunningLimit) break;
                if (task.State != "排队" || !jobs.TryGetValue(task.Key, out job) || job.Worker != null) continue;
                task.State = "下载中";
                task.Refreshes = 0;
                if (string.IsNullOrEmpty(task.PartGeneration)) task.PartGeneration = NewId();
                job.Cancel = new CancellationTokenSource();
                job.Worker = Task.Run(() => RunAsync(task, job));
                running++;
            }
            Bump();
        }

        private async Task RunAsync(DownloadTask task, Job job) {
            Exception failure = null;
            try {
                if (job.RetrySave) RetrySaveDownloaded(task);
                else if (job.MediaResolver != null) await DownloadMediaAsync(task, job, job.Cancel.Token);
                else await DownloadFileAsync(task, job, job.Cancel.Token);
            } catch (Exception ex) { failure = ex; }
            lock (sync) {
                try {
                    // A paused task keeps its state; the save below is what Active waits for.
                    if (failure != null && !(job.Cancel.IsCancellationRequested && task.State == "暂停")) Fail(task, failure);
                    task.Rate = 0;
                    Save(task);
                } catch (Exception ex) {
                    ErrorReporter.ScheduleReport(tasksPath, task.Key, ex);
                } finally {
                    jobs.Remove(task.Key);
                    Schedule();
                }
            }
        }

        /// <summary>The state and note a failed run leaves, as StatusText and ErrorReporter show them.</summary>
        private void Fail(DownloadTask task, Exception error) {
            ApiException api = error as ApiException;
            if (!string.IsNullOrEmpty(task.PendingPublishSha256)) {
                task.State = "待保存";
                task.Note = "保存未完成，原检查记录保留；检查目标和暂存后点击重试保存";
            } else if (error is ResourceChangedException || error is IntegrityException || api != null && api.ErrorCode == "file_changed" ||
                new[] { "文件内容版本变化", "文件检查失败", "文件内容版本发生变化", "原文件内容版本已变化" }.Contains(error.Message)) {
                task.State = "待确认内容版本";
                task.Note = error is IntegrityException ? "缺少可信原文件信息，旧已下载内容保留；不能跨新链接自动续传" : api != null ? api.Message : "文件内容或版本已变化，不能合并原下载已下载内容。";
            } else if (error is ServiceException || error is ServiceUnavailableException || error is ResultExpiredException) {
                task.State = "待重新获取下载地址";
                task.Note = ErrorReporter.GetUserMessage(error);
            } else if (error is InvalidOperationException || error is PlatformAuthStore.AuthorizationChangedException || api != null && (api.StatusCode == 403 || ApiException.IsLicenseError(api)) ||
                new[] { "请先选择授权", "请先核对原服务地址再切换任务授权", ServerEndpointGuard.ForeignGrantMessage }.Contains(error.Message)) {
                task.State = "等待授权";
                task.Note = ErrorReporter.FindErrorMessage(error, error.Message);
            } else {
                task.State = "失败";
                task.Note = ErrorReporter.GetUserMessage(error);
                ErrorReporter.ScheduleReport(tasksPath, task.Key, error);
            }
        }

        /// <summary>
        /// A share file, or a file of the first service version: an earlier finished copy of the
        /// same file is copied, otherwise the file is downloaded in checked chunks, resuming from
        /// the saved ones. Up to three expired links are replaced on the way.
        /// </summary>
        private async Task DownloadFileAsync(DownloadTask task, Job job, CancellationToken token) {
            SetNote(task, "正在获取新直链");
            CloudFileInfo info = await ResolveFileAsync(task, job, false, token);
            string part = Path.Combine(StagingDirectory(task, task.PartGeneration), "file.part"), manifest = part + ".chunks";
            Stopwatch watch = Stopwatch.StartNew();
            long network = 0, carried = 0;
            bool resumed = File.Exists(manifest), copied = !resumed && CopyVerifier.TryCopyVerified(task, info, GetTasksSnapshot(), part, token);
            // Saved chunks are reused only if both sides name the same trusted MD5.
            if (resumed) FileVerifier.ValidateHashConsistency(task.Md5, info.Md5, true);
            else if (copied) SetNote(task, "已检查同文件副本，保存其他选择路径");
            else Change(task, item => {
                DownloadStatistics.ResetDownloadStatistics(item);
                // An MD5 learned from the link is checked with the next resolve, which is why the
                // current one goes.
                if (string.IsNullOrEmpty(item.Md5) && FileVerifier.IsMd5Text(info.Md5)) { item.Md5 = info.Md5; item.V2ResolveOperation = null; }
            });
            // The chunk record belongs to this file and generation, whatever link serves it.
            string resource = "file:" + task.Id + ":" + task.Size + ":" + task.PartGeneration;
            while (!copied) {
                SetNote(task, "直连百度 CDN");
                try {
                    await new ChunkDownloader().DownloadAsync(info, resource, part, manifest, task.Workers, token, Progress(task, watch, received => network = carried + received));
                    break;
                } catch (ServiceException) when (task.Refreshes < 3) { }
                carried = network;
                Change(task, item => { item.Refreshes++; item.Note = "链接失效，自动重取（" + item.Refreshes + "/3）"; });
                info = await ResolveFileAsync(task, job, true, token);
                FileVerifier.ValidateHashConsistency(task.Md5, info.Md5, true);
            }
            FileVerifier.VerifyFileHash(part, string.IsNullOrEmpty(task.Md5) ? info.Md5 : task.Md5);
            string sha256 = ChunkDownloader.Sha256FileHex(part);
            Change(task, item => {
                item.PendingPublishSha256 = sha256;
                item.V2CompletedSource = CopyVerifier.ComputeKey(info);
                if (!copied) item.Note = "完整文件待保存";
                DownloadStatistics.SetDownloadStatistics(item, network, watch.ElapsedMilliseconds);
            });
            Publish(task, part, null);
        }

        private async Task<CloudFileInfo> ResolveFileAsync(DownloadTask task, Job job, bool refresh, CancellationToken token) {
            if (job.Binding != null) GetAuthorization(task).EnsureSameBinding(job.Binding);
            if (job.Client == null) return await job.ShareResolver(task, refresh, token);
            Dictionary<string, object> request = RemoteDownloadClient.BuildShareRequest(task.Share, task.Code);
            request["id"] = task.Id;
            request["path"] = task.Path;
            CloudFileInfo info = CloudFileInfo.CreateFromResponse(await job.Client.RequestDownloadUrlAsync("/v1/jobs", request, token));
            if (info.FileId != task.Id || info.Size != task.Size) throw new IOException("获取下载地址返回其他文件");
            return info;
        }

        /// <summary>
        /// A video: its streams are downloaded into the task's staging folder, merged into one MP4
        /// (or copied when there is one stream), checked and saved.
        /// </summary>
        private async Task DownloadMediaAsync(DownloadTask task, Job job, CancellationToken token) {
            SetNote(task, "正在获取新直链");
            MediaPlan plan = await job.MediaResolver(task, false, token);
            string staging = StagingDirectory(task, task.PartGeneration);
            Stopwatch watch = Stopwatch.StartNew();
            long network = 0;
            if (!Directory.Exists(staging)) Change(task, DownloadStatistics.ResetDownloadStatistics);
            SetNote(task, "下载音视频");
            string merged = await OfflineDownloader.DownloadMediaWithMergeAsync(refresh => job.MediaResolver(task, refresh, token), plan, staging, task.Workers, token,
                Progress(task, watch, received => network = received),
                (video, audio, directory, cancel) => { SetNote(task, "正在合并 MP4"); return MediaMerger.MergeAsync(video, audio, directory, cancel); });
            string sha256 = ChunkDownloader.Sha256FileHex(merged);
            Change(task, item => {
                item.MediaOutput = merged;
                item.MediaOutputSize = new FileInfo(merged).Length;
                item.PendingPublishSha256 = sha256;
                item.Note = "MP4 待保存";
                DownloadStatistics.SetDownloadStatistics(item, network, watch.ElapsedMilliseconds);
            });
            Publish(task, merged, "MP4 已保存");
        }

        /// <summary>
        /// Saves again a file that was checked but not saved. The staged file must still hash to
        /// the checked value; a file already moved to the target before the record was saved needs
        /// only the record.
        /// </summary>
        private void RetrySaveDownloaded(DownloadTask task) {
            SetNote(task, "重试保存已检查文件");
            bool media = task.Kind == "media";
            string staged = media ? task.MediaOutput : Path.Combine(StagingDirectory(task, task.PartGeneration), "file.part");
            if (!File.Exists(staged) && File.Exists(task.Output) && ChunkDownloader.Sha256FileHex(task.Output) == task.PendingPublishSha256) { Complete(task, media ? "MP4 已保存" : null); return; }
            if (media && new FileInfo(staged).Length != task.MediaOutputSize || ChunkDownloader.Sha256FileHex(staged) != task.PendingPublishSha256) throw new IOException("暂存文件已变化");
            Publish(task, staged, media ? "MP4 已保存" : null);
        }

        /// <summary>Moves the checked file to its target, which it never overwrites.</summary>
        private void Publish(DownloadTask task, string staged, string note) {
            if (File.Exists(task.Output)) throw new IOException("保存目标已存在，请选择其他保存目录");
            DiskSpaceGuard.VerifySaveDirectory(Path.GetDirectoryName(task.Output), 0);
            File.Move(staged, task.Output);
            Complete(task, note);
        }

        /// <summary>The file is saved: its download data, old generations included, goes.</summary>
        private void Complete(DownloadTask task, string note) {
            foreach (string generation in Generations(task)) DeleteStaging(task, generation);
            Change(task, item => {
                item.Sha256 = item.PendingPublishSha256;
                item.PendingPublishSha256 = null;
                item.MediaOutput = null;
                item.MediaOutputSize = 0;
                item.RetiredGenerations.Clear();
                item.Done = item.Size;
                item.Rate = 0;
                item.State = "完成";
                item.Note = note;
            });
        }

        /// <summary>
        /// Progress from the download parts: bytes done, and bytes received this run, from which the
        /// speed column shows MiB/s over about a second.
        /// </summary>
        private Action<long, long> Progress(DownloadTask task, Stopwatch watch, Action<long> received) {
            long lastBytes = 0;
            double lastSeconds = 0;
            return (done, bytes) => {
                received(bytes);
                lock (sync) {
                    task.Done = done;
                    double seconds = watch.Elapsed.TotalSeconds;
                    if (bytes < lastBytes) lastBytes = bytes;
                    if (seconds - lastSeconds >= 1) {
                        task.Rate = (bytes - lastBytes) / 1048576.0 / (seconds - lastSeconds);
                        lastBytes = bytes;
                        lastSeconds = seconds;
                    }
                    Bump();
                }
            };
        }

        /// <summary>A note shown while the task runs; a pause note is kept.</summary>
        private void SetNote(DownloadTask task, string note) {
            lock (sync) if (task.State == "下载中") { task.Note = note; Bump(); }
        }

        private void Change(DownloadTask task, Action<DownloadTask> change) {
            lock (sync) { change(task); Save(task); }
        }

        private void Update(string key, Action<DownloadTask> change) {
            lock (sync) Change(Find(key), change);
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
