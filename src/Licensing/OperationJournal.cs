/*
 * Resolves download addresses for one media episode through submitted server jobs, and keeps an
 * encrypted per-user journal of those jobs on disk. MediaDownloadResolver submits a list job and
 * checks the returned catalog entry and media reference. It then runs a license preflight, submits
 * a resolve job, and turns the single returned file into a MediaPlan; job ids are stored through
 * DownloadManager so a later call can re-run them rather than submit new ones. OperationJournal
 * keeps each operation, its bound job, its terminal status and a files payload as separate
 * DPAPI-protected files, each tied to the operation body by a SHA-256 hash. All journal methods
 * share one static lock, and every method except SaveOperation first loads the saved operation
 * record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Feedback;
using WangpanClient;

namespace Licensing {
    /// <summary>
    /// Drives one task's media resolution: the DownloadManager holds the stored job ids and the
    /// results, the journal backs the JobClient, and the factory opens the HTTP session used for
    /// every request.
    /// </summary>
    internal sealed class MediaDownloadResolver {
        private readonly DownloadManager manager;
        private readonly OperationJournal journal;
        private readonly Func<DownloadTask, CancellationToken, Task<DownloadSession>> sessionFactory;
        internal MediaDownloadResolver(DownloadManager manager, OperationJournal journal, Func<DownloadTask, CancellationToken, Task<DownloadSession>> sessionFactory) {
            this.manager = manager;
            this.journal = journal;
            this.sessionFactory = sessionFactory;
        }
        /// <summary>
        /// Opens a session from the factory, checks that the task's license binding is the
        /// session's binding, and runs FetchMediaAsync at most twice; the session is disposed
        /// however the method exits.
        /// </summary>
        internal async Task<MediaPlan> ResolveAsync(DownloadTask task, bool refresh, CancellationToken cancel) {
            if (refresh) {
                // FetchMediaAsync submits new jobs only when the task's stored operation ids are
                // empty, so clearing them here decides whether stored jobs are re-run.
                this.manager.ClearOperations(task.Key);
            }
            using (DownloadSession session = await this.sessionFactory(task, cancel)) {
                LicenseBinding binding = DownloadManager.GetAuthorization(task);
                session.Binding.EnsureSameBinding(binding);
                JobClient client = new JobClient(this.journal, binding);
                // If attempt 0 throws ResultExpiredException, the task's operations are cleared
                // and attempt 1 runs from a fresh submission; the same exception on attempt 1 is
                // rethrown, and any other exception leaves at once.
                for (int attempt = 0; attempt < 2; attempt++) {
                    try {
                        return await this.FetchMediaAsync(task, client, session, cancel);
                    }
                    catch (ResultExpiredException) {
                        if (attempt != 0) {
                            throw;
                        }
                        this.manager.ClearOperations(task.Key);
                    }
                }
                throw new IOException("媒体获取下载地址结果已失效");
            }
        }
        /// <summary>
        /// Has two phases: when no resolve operation is stored, it lists the share, checks the
        /// episode and preflights the license before submitting a resolve job; then it runs the
        /// resolve job, whether just submitted or stored earlier, and binds the parsed plan to the
        /// task.
        /// </summary>
        private async Task<MediaPlan> FetchMediaAsync(DownloadTask task, JobClient client, DownloadSession session, CancellationToken cancel) {
            if (string.IsNullOrEmpty(task.V2ResolveOperation)) {
                this.manager.BeginResolveBatch(task.Key);
                if (string.IsNullOrEmpty(task.V2ListOperation)) {
                    // The list job is submitted with only the share URL, and only when no list id
                    // is stored, so a retry reuses the job already recorded.
                    this.manager.SetListOperation(task.Key, client.Submit("/v2/shares/list", new Dictionary<string, object> { { "url", task.Share } }));
                }
                Dictionary<string, object> listResponse;
                try {
                    listResponse = await client.ExecuteAsync(task.V2ListOperation, session, cancel);
                }
                catch (ServiceUnavailableException) {
                    // The stored list id is handed to ClearListOperation before the error goes up,
                    // so the list job is not simply re-run as it stands on the next call.
                    this.manager.ClearListOperation(task.Key, task.V2ListOperation);
                    throw;
                }
                Dictionary<string, object> catalog = JsonHelper.GetObject(listResponse, "catalog");
                // Only a catalog whose provider_id is exactly "bilibili" is accepted.
                if (JsonHelper.GetString(catalog, "provider_id") != "bilibili") {
                    throw new IOException("媒体目录平台不符");
                }
                // Exactly one catalog item must carry the task's id: zero matches and duplicate
                // matches both throw.
                Dictionary<string, object>[] items = JsonHelper.GetObjectList(catalog, "items").Where(item => JsonHelper.GetString(item, "id") == task.Id).ToArray();
                if (items.Length != 1) {
                    throw new IOException("原分集不存在或编号重复");
                }
                VerifyMediaReference(task, JsonHelper.GetObject(items[0], "media_reference"));
                string shareRef = JsonHelper.GetString(listResponse, "share_ref");
                // The share snapshot reference must be exactly 32 lowercase hex characters;
                // uppercase or extra whitespace fails.
                if (!Regex.IsMatch(shareRef, "\\A[0-9a-f]{32}\\z")) {
                    throw new IOException("媒体快照不合法");
                }
                Dictionary<string, object> request = new Dictionary<string, object>();
                request.Add("share_ref", shareRef);
                request.Add("file_ids", new string[] { task.Id });
                // task_ids is sent only when the task already has a download task id, mapping the
                // file id to that id.
                if (!string.IsNullOrEmpty(task.V2DownloadTask)) {
                    Dictionary<string, string> taskIds = new Dictionary<string, string>();
                    taskIds.Add(task.Id, task.V2DownloadTask);
                    request.Add("task_ids", taskIds);
                }
                Dictionary<string, object> response;
                try {
                    response = await session.RequestJsonAsync("POST", "/v2/licenses/preflight", request, cancel);
                }
                catch (ApiException error) {
                    // Only a 409 with error code share_ref_expired clears the list operation;
                    // every other API error is rethrown without touching stored state.
                    if (error.StatusCode == 409 && error.ErrorCode == "share_ref_expired") {
                        this.manager.ClearListOperation(task.Key, task.V2ListOperation);
                    }
                    throw;
                }
                ShareDownloadResolver.VerifyLicenseAuthorization(response, session.Binding);
                // Checked after preflight and before submission, so a cancelled call records no
                // resolve job.
                cancel.ThrowIfCancellationRequested();
                // The preflight request is reused for the resolve job with two extra flags; they
                // are added only after preflight, so preflight never sees them.
                request.Add("force_refresh", true);
                request.Add("allow_single_response", true);
                // The resolve id is stored for the whole batch (task.V2Batch), not just this task;
                // the next line reads it back from the task.
                this.manager.SetBatchResolveOperation(task.V2Batch, client.Submit("/v2/shares/resolve", request));
            }
            string operation = task.V2ResolveOperation;
            Dictionary<string, object> resolveResponse;
            try {
                resolveResponse = await client.ExecuteAsync(operation, session, cancel);
            }
            catch (ServiceUnavailableException) {
                this.manager.HandleResolveFailed(task.Key, operation, this.journal);
                throw;
            }
            catch (ApiException error) {
                // A share_ref_expired denial is handed to HandleResolveDenied only while the
                // journal shows no job bound to this operation; once a job is bound, the error is
                // just rethrown.
                if (error.StatusCode == 409 && error.ErrorCode == "share_ref_expired" && this.journal.GetBoundJob(operation) == "") {
                    this.manager.HandleResolveDenied(task.Key, operation, this.journal, error);
                }
                throw;
            }
            // A resolve for one file id must return exactly one file; none or several throw.
            Dictionary<string, object>[] files = JsonHelper.GetObjectList(resolveResponse, "files").ToArray();
            if (files.Length != 1) {
                throw new IOException("媒体获取下载地址结果数量不符");
            }
            MediaPlan plan = ParseMediaPlan(files[0], task);
            // Cancellation is checked before the plan and task_id are bound, so a cancelled call
            // leaves the task unbound.
            cancel.ThrowIfCancellationRequested();
            this.manager.BindDownloadTaskWithMedia(task.Key, operation, session.Binding, JsonHelper.GetString(files[0], "task_id"), plan);
            return plan;
        }
        /// <summary>
        /// Throws when the task has no stored reference, or when the canonical serialization of the
        /// stored reference differs from that of the given one; both sides pass through
        /// MediaPlan.SerializeCanonical and are compared as strings.
        /// </summary>
        private static void VerifyMediaReference(DownloadTask task, Dictionary<string, object> reference) {
            if (string.IsNullOrEmpty(task.MediaReference) || MediaPlan.SerializeCanonical(JsonHelper.DeserializeJson(task.MediaReference)) != MediaPlan.SerializeCanonical(reference)) {
                throw new IOException("媒体内容身份已变化");
            }
        }
        /// <summary>
        /// Checks the file's identity (same id, kind "media", 32-hex task_id), parses media_plan,
        /// and cross-checks size, reference and any saved lock before returning the plan.
        /// </summary>
        internal static MediaPlan ParseMediaPlan(Dictionary<string, object> file, DownloadTask task) {
            if (JsonHelper.GetString(file, "id") != task.Id || JsonHelper.GetString(file, "kind") != "media" || !Regex.IsMatch(JsonHelper.GetString(file, "task_id"), "\\A[0-9a-f]{32}\\z")) {
                throw new IOException("媒体获取下载地址结果身份不符");
            }
            MediaPlan mediaPlan = MediaPlan.ParsePlan(JsonHelper.GetObject(file, "media_plan"));
            object value;
            // size must be a JSON integer equal to the plan's totalBytes: a long 1048576 with
            // totalBytes 1048576 passes, while a double 1048576.0 fails the type test even though
            // the numbers agree.
            if (!file.TryGetValue("size", out value) || (!(value is int) && !(value is long) || Convert.ToInt64(value) != mediaPlan.totalBytes)) {
                throw new IOException("媒体总大小不符");
            }
            // The reference inside the plan's lock is checked against the task as well, so the
            // catalog entry and the plan must both name the same media.
            VerifyMediaReference(task, JsonHelper.GetObject(mediaPlan.ParseLock(), "reference"));
            // With no saved lock, any plan that passes the checks above is accepted; with one, the
            // new plan must match it.
            if (!string.IsNullOrEmpty(task.MediaLock)) {
                MediaPlan.CreatePlan(JsonHelper.DeserializeJson(task.MediaLock)).VerifyMatchingPlan(mediaPlan);
            }
            return mediaPlan;
        }
    }

    /// <summary>
    /// Stores operation records under root/operations-v2 as DPAPI CurrentUser blobs; every record
    /// is written once and later writes of the same content return without change.
    /// </summary>
    internal sealed class OperationJournal {
        private readonly string directory;
        /// <summary>
        /// Static, so every journal instance in the process serializes on it; C# lock is reentrant,
        /// which lets locked methods call each other.
        /// </summary>
        private static readonly object SyncRoot = new object();
        internal OperationJournal(string root) {
            directory = Path.GetFullPath(Path.Combine(root, "operations-v2"));
            Directory.CreateDirectory(directory);
            this.EnsureNotRedirected();
        }
        /// <summary>
        /// Accepts exactly 32 lowercase hex characters; null returns false.
        /// </summary>
        private static bool IsOperationId(string value) {
            return value != null && Regex.IsMatch(value, "\\A[0-9a-f]{32}\\z");
        }
        /// <summary>
        /// Walks from the journal directory up to the drive root and throws if any level is a
        /// reparse point such as a symlink or junction.
        /// </summary>
        private void EnsureNotRedirected() {
            for (DirectoryInfo current = new DirectoryInfo(directory); current != null; current = current.Parent) {
                if ((current.Attributes & FileAttributes.ReparsePoint) != 0) {
                    throw new IOException("操作记录目录不可重定向");
                }
            }
        }
        /// <summary>
        /// Validating the id first keeps separators and dots out of the file name; the redirection
        /// check is repeated on every call, not only at construction.
        /// </summary>
        private string GetRecordPath(string operation, bool job) {
            if (!IsOperationId(operation)) {
                throw new ArgumentException("操作编号不合法");
            }
            this.EnsureNotRedirected();
            return Path.Combine(directory, operation + (job ? ".job.private.bin" : ".private.bin"));
        }
        /// <summary>
        /// The entropy ties each blob to the upper-cased directory, the operation id and the record
        /// kind (the bool concatenates as "True" or "False"), so a file renamed or copied elsewhere
        /// fails to unprotect.
        /// </summary>
        private byte[] GetRecordEntropy(string operation, bool job) {
            return Encoding.UTF8.GetBytes("Wangpan.Operation.1\n" + this.directory.ToUpperInvariant() + "\n" + operation + "\n" + job);
        }
        private Dictionary<string, object> ReadRecord(string operation, bool job) {
            return this.ReadProtected(this.GetRecordPath(operation, job), this.GetRecordEntropy(operation, job));
        }
        /// <summary>
        /// Reads one protected file, unprotects it with the given entropy, decodes it as strict
        /// UTF-8 JSON, and zeroes the plaintext buffer on every exit path.
        /// </summary>
        private Dictionary<string, object> ReadProtected(string path, byte[] entropy) {
            // File.GetAttributes throws for a missing file, so callers that allow absence check
            // File.Exists first.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
                throw new IOException("操作文件不可重定向");
            }
            byte[] plain = null;
            try {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    // Ciphertext must be 1 to 65536 bytes; an empty file is rejected before any
                    // decryption.
                    if (stream.Length < 1L || stream.Length > 65536L) {
                        throw new IOException("操作记录大小不合法");
                    }
                    byte[] data = new byte[(int)stream.Length];
                    int offset = 0;
                    int read;
                    while (offset < data.Length && (read = stream.Read(data, offset, data.Length - offset)) > 0) {
                        offset += read;
                    }
                    // A short read or a byte past the expected length means the file changed while
                    // being read.
                    if (offset != data.Length || stream.ReadByte() != -1) {
                        throw new IOException("操作记录读取不完整");
                    }
                    plain = ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);
                    // 50000 matches the limit WriteProtected applies before encrypting.
                    if (plain.Length > 50000) {
                        throw new IOException("操作记录过大");
                    }
                    // The decoder throws on invalid bytes instead of substituting, so corrupt text
                    // fails here instead of yielding altered JSON.
                    return JsonHelper.DeserializeJson(new UTF8Encoding(false, true).GetString(plain));
                }
            }
            catch (CryptographicException error) {
                // Wrong entropy, a different user or tampered bytes surface as an IOException with
                // the crypto error as its cause.
                throw new IOException("操作记录保护检查失败", error);
            }
            finally {
                if (plain != null) {
                    Array.Clear(plain, 0, plain.Length);
                }
            }
        }
        private void WriteRecord(string operation, bool job, Dictionary<string, object> record) {
            this.WriteProtected(this.GetRecordPath(operation, job), this.GetRecordEntropy(operation, job), record);
        }
        /// <summary>
        /// Writes to a fresh random temporary file with CreateNew, flushes it to disk, then moves
        /// it into place; the two-argument File.Move throws if the target exists, so a record is
        /// never overwritten.
        /// </summary>
        private void WriteProtected(string path, byte[] entropy, Dictionary<string, object> record) {
            string tmp = Path.Combine(this.directory, Guid.NewGuid().ToString("N") + ".private.tmp");
            byte[] bytes = Encoding.UTF8.GetBytes(JsonHelper.SerializeJson(record));
            // The size check comes before the try block, so an oversize record creates no
            // temporary file.
            if (bytes.Length > 50000) {
                throw new IOException("操作记录过大");
            }
            try {
                byte[] protectedBytes = ProtectedData.Protect(bytes, entropy, DataProtectionScope.CurrentUser);
                using (FileStream stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    stream.Write(protectedBytes, 0, protectedBytes.Length);
                    stream.Flush(true);
                }
                File.Move(tmp, path);
            }
            finally {
                Array.Clear(bytes, 0, bytes.Length);
                // After a successful move the temporary name no longer exists; this removes it
                // only when protecting, writing or moving failed.
                if (File.Exists(tmp)) {
                    File.Delete(tmp);
                }
            }
        }
        /// <summary>
        /// Writes exactly eight fields, the count LoadOperation insists on; the body is stored as
        /// base64.
        /// </summary>
        internal void SaveOperation(OperationRecord operationRecord) {
            lock (SyncRoot) {
                string operation = operationRecord.OperationId;
                Dictionary<string, object> record = new Dictionary<string, object>();
                record.Add("schema", 1);
                record.Add("instance", operationRecord.Identity.InstanceId);
                record.Add("license", operationRecord.Identity.LicenseId);
                record.Add("device", operationRecord.Identity.DeviceId);
                record.Add("binding", operationRecord.Identity.BindingVersion);
                record.Add("operation", operationRecord.OperationId);
                record.Add("route", operationRecord.Route);
                record.Add("body", Convert.ToBase64String(operationRecord.Body));
                this.WriteRecord(operation, false, record);
            }
        }
        internal OperationRecord LoadOperation(string operationId) {
            lock (SyncRoot) {
                Dictionary<string, object> record = this.ReadRecord(operationId, false);
                object schema;
                object binding;
                // The record must have exactly eight keys, schema must be the int 1, binding must
                // be an int or long, and the stored operation id must equal the one requested.
                if (record == null || record.Count != 8 || !record.TryGetValue("schema", out schema) || !(schema is int) || (int)schema != 1 || !record.TryGetValue("binding", out binding) || (!(binding is int) && !(binding is long) || JsonHelper.GetString(record, "operation") != operationId)) {
                    throw new IOException("操作记录格式不合法");
                }
                // Conversion problems and the OperationRecord constructor's ArgumentException all
                // become IOException; the ArgumentException from an invalid id in ReadRecord is
                // raised before this try and is not converted.
                try {
                    return new OperationRecord(new LicenseBinding(JsonHelper.GetString(record, "instance"), JsonHelper.GetString(record, "license"), JsonHelper.GetString(record, "device"), Convert.ToInt64(binding)), operationId, JsonHelper.GetString(record, "route"), Convert.FromBase64String(JsonHelper.GetString(record, "body")));
                }
                catch (ArgumentException error) {
                    throw new IOException("操作记录格式不合法", error);
                }
                catch (FormatException error) {
                    throw new IOException("操作记录格式不合法", error);
                }
            }
        }
        /// <summary>
        /// Returns "" when no job file exists; otherwise the job file must hold exactly job and
        /// body_hash, with a 32-hex job and a hash equal to the current operation body's SHA-256.
        /// </summary>
        internal string GetBoundJob(string operationId) {
            lock (SyncRoot) {
                OperationRecord operationRecord = this.LoadOperation(operationId);
                if (!File.Exists(this.GetRecordPath(operationId, true))) {
                    return "";
                }
                Dictionary<string, object> record = this.ReadRecord(operationId, true);
                string job = JsonHelper.GetString(record, "job");
                if (record.Count != 2 || !IsOperationId(job) || JsonHelper.GetString(record, "body_hash") != ActivationProtocol.HashSha256Hex(operationRecord.Body)) {
                    throw new IOException("作业确认记录不一致");
                }
                return job;
            }
        }
        /// <summary>
        /// Write-once: binding the same job again returns quietly, binding a different one throws,
        /// and the job file records the body hash so a later body change is detected.
        /// </summary>
        internal void BindJob(string operationId, string jobId) {
            if (!IsOperationId(jobId)) {
                throw new ArgumentException();
            }
            lock (SyncRoot) {
                OperationRecord operationRecord = this.LoadOperation(operationId);
                string bound = this.GetBoundJob(operationId);
                if (bound != "") {
                    if (bound != jobId) {
                        throw new IOException("操作已绑定其他作业");
                    }
                    return;
                }
                this.WriteRecord(operationId, true, new Dictionary<string, object> { { "job", jobId }, { "body_hash", ActivationProtocol.HashSha256Hex(operationRecord.Body) } });
            }
        }
        /// <summary>
        /// GetRecordPath is called only for its id validation and redirection check; its result is
        /// discarded.
        /// </summary>
        private string GetTerminalPath(string operationId) {
            this.GetRecordPath(operationId, false);
            return Path.Combine(this.directory, operationId + ".terminal.private.bin");
        }
        private byte[] GetTerminalEntropy(string operationId) {
            return Encoding.UTF8.GetBytes("Wangpan.Operation.Terminal.1\n" + this.directory.ToUpperInvariant() + "\n" + operationId);
        }
        /// <summary>
        /// Returns "" when no terminal file exists; a terminal file is only valid with a bound job
        /// equal to its job field, a matching body hash and status "succeeded" or "failed".
        /// </summary>
        internal string GetTerminalStatus(string operationId) {
            lock (SyncRoot) {
                OperationRecord operationRecord = this.LoadOperation(operationId);
                string terminal = this.GetTerminalPath(operationId);
                if (!File.Exists(terminal)) {
                    return "";
                }
                Dictionary<string, object> record = this.ReadProtected(terminal, this.GetTerminalEntropy(operationId));
                string status = JsonHelper.GetString(record, "status");
                string job = this.GetBoundJob(operationId);
                if (record.Count != 3 || job.Length == 0 || JsonHelper.GetString(record, "job") != job || JsonHelper.GetString(record, "body_hash") != ActivationProtocol.HashSha256Hex(operationRecord.Body) || status != "succeeded" && status != "failed") {
                    throw new IOException("原作业终态记录不一致");
                }
                return status;
            }
        }
        /// <summary>
        /// The job must already be bound to this operation; repeating the same status returns
        /// quietly, while a different status throws, so a terminal state is final.
        /// </summary>
        internal void MarkTerminal(string operationId, string jobId, string status) {
            lock (SyncRoot) {
                OperationRecord operationRecord = this.LoadOperation(operationId);
                if (status != "succeeded" && status != "failed" || !IsOperationId(jobId) || this.GetBoundJob(operationId) != jobId) {
                    throw new IOException("原作业终态不合法");
                }
                string current = this.GetTerminalStatus(operationId);
                if (current.Length != 0) {
                    if (current != status) {
                        throw new IOException("原作业终态不可替换");
                    }
                    return;
                }
                this.WriteProtected(this.GetTerminalPath(operationId), this.GetTerminalEntropy(operationId), new Dictionary<string, object> { { "body_hash", ActivationProtocol.HashSha256Hex(operationRecord.Body) }, { "job", jobId }, { "status", status } });
            }
        }
        private string GetFilesPath(string operationId) {
            this.GetRecordPath(operationId, false);
            return Path.Combine(this.directory, operationId + ".files.private.bin");
        }
        private byte[] GetFilesEntropy(string operationId) {
            return Encoding.UTF8.GetBytes("Wangpan.Operation.Files.1\n" + this.directory.ToUpperInvariant() + "\n" + operationId);
        }
        /// <summary>
        /// Returns null when no files record exists; otherwise it must hold exactly body_hash and
        /// payload, with a matching hash and a decoded payload of 1 to 32768 bytes.
        /// </summary>
        internal byte[] ReadFilesPayload(string operationId) {
            lock (SyncRoot) {
                OperationRecord operationRecord = this.LoadOperation(operationId);
                string file = this.GetFilesPath(operationId);
                if (!File.Exists(file)) {
                    return null;
                }
                Dictionary<string, object> record = this.ReadProtected(file, this.GetFilesEntropy(operationId));
                if (record.Count != 2 || JsonHelper.GetString(record, "body_hash") != ActivationProtocol.HashSha256Hex(operationRecord.Body)) {
                    throw new IOException("批次检查记录不一致");
                }
                byte[] payload = Convert.FromBase64String(JsonHelper.GetString(record, "payload"));
                if (payload.Length < 1 || payload.Length > 32768) {
                    throw new IOException("批次检查记录大小不合法");
                }
                return payload;
            }
        }
        /// <summary>
        /// Write-once: a stored payload equal to the new one returns quietly, for example the same
        /// 40 bytes saved twice; any differing byte throws.
        /// </summary>
        internal void SaveFilesPayload(string operationId, byte[] payload) {
            if (payload == null || payload.Length < 1 || payload.Length > 32768) {
                throw new IOException("批次检查记录大小不合法");
            }
            lock (SyncRoot) {
                OperationRecord operationRecord = this.LoadOperation(operationId);
                byte[] current = this.ReadFilesPayload(operationId);
                if (current != null) {
                    if (Convert.ToBase64String(current) != Convert.ToBase64String(payload)) {
                        throw new IOException("批次检查记录不可替换");
                    }
                    return;
                }
                this.WriteProtected(this.GetFilesPath(operationId), this.GetFilesEntropy(operationId), new Dictionary<string, object> { { "body_hash", ActivationProtocol.HashSha256Hex(operationRecord.Body) }, { "payload", Convert.ToBase64String(payload) } });
            }
        }

        /// <summary>
        /// In-memory form of a journal entry; the constructor rejects any id, route or body that
        /// the journal would not accept.
        /// </summary>
        internal sealed class OperationRecord {
            internal readonly LicenseBinding Identity;
            internal readonly string OperationId;
            internal readonly string Route;
            private readonly byte[] body;
            internal OperationRecord(LicenseBinding identity, string operationId, string route, byte[] body) {
                // Only the list and resolve routes are allowed, and the body must be 1 to 32768
                // bytes.
                if (identity == null || !IsOperationId(operationId) || (route != "/v2/shares/list" && route != "/v2/shares/resolve" || (body == null || body.Length < 1 || body.Length > 32768))) {
                    throw new ArgumentException("操作记录不合法");
                }
                // The body must be strict UTF-8 JSON whose operation_id equals the record's id, so
                // a record cannot pair one id with another operation's body.
                if (JsonHelper.GetString(JsonHelper.DeserializeJson(new UTF8Encoding(false, true).GetString(body)), "operation_id") != operationId) {
                    throw new ArgumentException("操作正文编号不一致");
                }
                this.Identity = identity;
                this.OperationId = operationId;
                this.Route = route;
                // Cloned on the way in and again in Body, so no caller can change the bytes that
                // the hash checks depend on.
                this.body = (byte[])body.Clone();
            }
            internal byte[] Body { get { return (byte[])this.body.Clone(); } }
        }
    }

    /// <summary>
    /// Derives from IOException, so a handler catching IOException also receives this unless it
    /// tests the type first.
    /// </summary>
    internal sealed class QuotaChangedException : IOException {
        internal QuotaChangedException() : base("下载前检查查额度或周期已变化，请重新核对整份选择") {}
    }
}
