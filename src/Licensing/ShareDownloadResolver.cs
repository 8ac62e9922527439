/*
 * Resolves a download address for one file of a public share through a chain of remote jobs: list
 * the share, run a license preflight check, then submit a resolve job whose operation id is
 * recorded for the whole batch. ResolveAsync opens a session, checks its binding against the
 * task's authorization and calls FetchAsync. It fetches a second time after an expired result, or
 * after service unavailability when the journal already marks the earlier resolve as failed.
 * FetchAsync writes list, share identity, resolve and bound task ids back through the
 * DownloadManager, so a later call resumes from the recorded operation instead of relisting.
 * ResolveBatchEntries ties each batch file to the identity recorded in the journal, rebuilding
 * that record from task metadata when it is missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Feedback;
using WangpanClient;

namespace Licensing
{
    // 公开分享文件的下载解析：读取目录、下载前检查与批次身份锁定
    internal sealed class ShareDownloadResolver
    {
        private readonly OperationJournal journal;
        private readonly DownloadManager manager;
        /// <summary>
        /// Factory for the session used by one ResolveAsync call; the session is disposed when that
        /// call returns or throws.
        /// </summary>
        private readonly Func<DownloadTask, CancellationToken, Task<DownloadSession>> openSession;

        internal ShareDownloadResolver(
            DownloadManager manager, OperationJournal journal,
            Func<DownloadTask, CancellationToken, Task<DownloadSession>> openSession)
        {
            if (manager == null || journal == null || openSession == null) throw new ArgumentException();
            this.manager = manager;
            this.journal = journal;
            this.openSession = openSession;
        }

        internal async Task<CloudFileInfo> ResolveAsync(
            DownloadTask task, bool refreshCache, CancellationToken ct)
        {
            LicenseBinding binding = DownloadManager.GetAuthorization(task);
            // Clearing the stored operations makes FetchAsync start again from a new share
            // listing.
            if (refreshCache) manager.ClearOperations(task.Key);
            // Read before any fetch: a ServiceUnavailableException gets a second attempt only when
            // the journal already records the previous resolve operation's terminal status as
            // "failed"; otherwise it propagates.
            bool hadFailure = !string.IsNullOrEmpty(task.V2ResolveOperation) &&
                journal.GetTerminalStatus(task.V2ResolveOperation) == "failed";
            using (DownloadSession session = await openSession(task, ct))
            {
                session.Binding.EnsureSameBinding(binding);
                var client = new JobClient(journal, binding);
                Dictionary<string, object> snapshot = null;
                bool resultExpired = false;
                bool retryAfterUnavailable = false;
                try { snapshot = await FetchAsync(task, client, session, ct); }
                catch (ServiceUnavailableException)
                {
                    if (!hadFailure) throw;
                    retryAfterUnavailable = true;
                }
                catch (ResultExpiredException)
                {
                    // An expired result clears the recorded operations so the second FetchAsync
                    // submits fresh list and resolve jobs; errors from that second fetch are not
                    // caught.
                    resultExpired = true;
                }
                if (retryAfterUnavailable)
                {
                    ct.ThrowIfCancellationRequested();
                    snapshot = await FetchAsync(task, client, session, ct);
                }
                if (resultExpired)
                {
                    manager.ClearOperations(task.Key);
                    snapshot = await FetchAsync(task, client, session, ct);
                }
                // Read after fetching because FetchAsync may have just written the batch check
                // record.
                FileIdentity[] entries = ResolveBatchEntries(task);
                CloudFileInfo[] files = DownloadUrlResolver.ResolveFiles(snapshot, entries);
                // First throws if the resolved files contain no entry with this task's id.
                return files.First(file => file.FileId == task.Id);
            }
        }

        /// <summary>
        /// Recursive calls pass allowRetry false, so a share_ref_expired response is retried at
        /// most once per chain.
        /// </summary>
        private async Task<Dictionary<string, object>> FetchAsync(
            DownloadTask task, JobClient client, DownloadSession session,
            CancellationToken ct, bool allowRetry = true)
        {
            if (string.IsNullOrEmpty(task.V2ResolveOperation))
            {
                // Every task in the batch is checked against the listing below, so one changed
                // file fails the whole batch.
                DownloadTask[] tasks = manager.BeginResolveBatch(task.Key);
                // A list job is submitted only when none is recorded; ExecuteAsync below then
                // reads the id back from task.V2ListOperation.
                if (string.IsNullOrEmpty(task.V2ListOperation))
                {
                    var listPayload = new Dictionary<string, object>();
                    listPayload.Add("url", task.Share);
                    if (!string.IsNullOrEmpty(task.Code)) listPayload.Add("pwd", task.Code);
                    manager.SetListOperation(task.Key, client.Submit("/v2/shares/list", listPayload));
                }
                Dictionary<string, object> listResult;
                try { listResult = await client.ExecuteAsync(task.V2ListOperation, session, ct); }
                catch (ServiceUnavailableException)
                {
                    // Clearing the list operation on unavailability makes the next call submit a
                    // new list job instead of polling the old one.
                    manager.ClearListOperation(task.Key, task.V2ListOperation);
                    throw;
                }
                foreach (DownloadTask item in tasks) VerifyShareFiles(item, listResult);
                manager.SetShareIdentity(task.Key, JsonHelper.GetString(listResult, "share_identity"));
                string shareRef = JsonHelper.GetString(listResult, "share_ref");
                // The share reference must be exactly 32 lowercase hex characters; \A and \z
                // reject a trailing newline that $ would allow.
                if (!Regex.IsMatch(shareRef, "\\A[0-9a-f]{32}\\z"))
                    throw new IOException("分享快照不合法");
                // Distinct sends one id when two tasks point at the same file.
                string[] fileIds = tasks.Select(item => item.Id).Distinct().ToArray();
                var preflightPayload = new Dictionary<string, object>();
                preflightPayload.Add("share_ref", shareRef);
                preflightPayload.Add("file_ids", fileIds);
                // Resumed tasks carry their earlier download task id. A batch mixing them with new
                // tasks, e.g. file A resumed and file B new, is rejected.
                if (tasks.Any(item => !string.IsNullOrEmpty(item.V2DownloadTask)))
                {
                    if (tasks.Any(item => string.IsNullOrEmpty(item.V2DownloadTask)))
                        throw new IOException("新任务和续传任务必须分开获取下载地址");
                    // With duplicate file ids, the first task's download task id is sent for that
                    // file.
                    preflightPayload.Add("task_ids", tasks.GroupBy(item => item.Id)
                        .ToDictionary(group => group.Key, group => group.First().V2DownloadTask));
                }
                Dictionary<string, object> preflightResult = null;
                bool shareRefExpired = false;
                try
                {
                    preflightResult = await session.RequestJsonAsync(
                        "POST", "/v2/licenses/preflight", preflightPayload, ct);
                }
                catch (ApiException error)
                {
                    // Only a first-attempt 409 with share_ref_expired is recovered: the list
                    // operation is cleared and FetchAsync reruns with allowRetry false, relisting
                    // and re-running the preflight.
                    if (!allowRetry || error.StatusCode != 409 || error.ErrorCode != "share_ref_expired") throw;
                    manager.ClearListOperation(task.Key, task.V2ListOperation);
                    ct.ThrowIfCancellationRequested();
                    shareRefExpired = true;
                }
                if (shareRefExpired) return await FetchAsync(task, client, session, ct, false);
                // One file is checked directly against the authorization; several files go through
                // PreflightChecker with the file count.
                if (fileIds.Length == 1)
                {
                    VerifyLicenseAuthorization(preflightResult, DownloadManager.GetAuthorization(task));
                }
                else
                {
                    var checker = new PreflightChecker(DownloadManager.GetAuthorization(task));
                    checker.RegisterFileCount(preflightResult, fileIds.Length);
                    checker.GetCountedTotal();
                }
                ct.ThrowIfCancellationRequested();
                // Added after the preflight request, so force_refresh goes only into the resolve
                // payload.
                preflightPayload.Add("force_refresh", true);
                string resolveOperationId = client.Submit("/v2/shares/resolve", preflightPayload);
                // The batch check is stored under the new resolve operation id, one identity per
                // distinct file id, before that id is recorded on the batch.
                BatchShareOperations.WriteBatchCheck(journal, resolveOperationId,
                    tasks.GroupBy(item => item.Id).Select(group => CreateIdentity(group.First())));
                manager.SetBatchResolveOperation(task.V2Batch, resolveOperationId);
            }
            // Called for its checks: it throws when this task's size or MD5 does not match the
            // batch record.
            ResolveBatchEntries(task);
            string resolveOperation = task.V2ResolveOperation;
            Dictionary<string, object> resolveResult = null;
            bool retryResolve = false;
            try { resolveResult = await client.ExecuteAsync(resolveOperation, session, ct); }
            catch (ServiceUnavailableException)
            {
                manager.HandleResolveFailed(task.Key, resolveOperation, journal);
                throw;
            }
            catch (ApiException error)
            {
                // The retry is allowed only when the journal shows no job bound to this resolve
                // operation.
                if (!allowRetry || error.StatusCode != 409 || error.ErrorCode != "share_ref_expired" ||
                    journal.GetBoundJob(resolveOperation) != "")
                    throw;
                manager.HandleResolveDenied(task.Key, resolveOperation, journal, error);
                retryResolve = true;
            }
            if (retryResolve)
            {
                ct.ThrowIfCancellationRequested();
                return await FetchAsync(task, client, session, ct, false);
            }
            // The result is discarded here; ResolveFiles is called so that a response that does not
            // match the batch entries fails before the task is bound.
            DownloadUrlResolver.ResolveFiles(resolveResult, ResolveBatchEntries(task));
            // Single requires exactly one file with this task's id in the response.
            Dictionary<string, object> matchedFile = JsonHelper.GetObjectList(resolveResult, "files")
                .Single(file => JsonHelper.GetString(file, "id") == task.Id);
            // Stores the server's task_id, which a later preflight sends in task_ids when the
            // download resumes.
            manager.BindDownloadTask(task.Key, resolveOperation, session.Binding,
                JsonHelper.GetString(matchedFile, "task_id"));
            return resolveResult;
        }

        private static FileIdentity CreateIdentity(DownloadTask task)
        {
            // With no MD5 both hash and source are null, so a source is never recorded without a
            // hash.
            return new FileIdentity(task.Id, task.Size,
                string.IsNullOrEmpty(task.Md5) ? null : task.Md5,
                string.IsNullOrEmpty(task.Md5) ? null : "official_share_metadata");
        }

        /// <summary>
        /// Returns every identity in the task's resolve batch after checking that this task's size
        /// and MD5 match its own entry; throws IOException otherwise.
        /// </summary>
        internal FileIdentity[] ResolveBatchEntries(DownloadTask task)
        {
            OperationJournal.OperationRecord record = journal.LoadOperation(task.V2ResolveOperation);
            DownloadManager.GetAuthorization(task).EnsureSameBinding(record.Identity);
            FileIdentity[] entries = BatchShareOperations.ReadBatchCheck(journal, record.OperationId);
            // No stored check: rebuild it from file_ids in the recorded request body and the
            // current task snapshot.
            if (entries == null)
            {
                Dictionary<string, object> body = JsonHelper.DeserializeJson(Encoding.UTF8.GetString(record.Body));
                string[] fileIds = ((IEnumerable)body["file_ids"]).Cast<string>().ToArray();
                DownloadTask[] tasks = manager.GetTasksSnapshot();
                FileIdentity[] built = fileIds.Select(fileId =>
                {
                    // A task counts only when its file id, share, endpoint, instance, license,
                    // device, binding version and resolve operation all match.
                    DownloadTask[] matchingTasks = tasks.Where(item =>
                        item.Id == fileId &&
                        item.V2ShareIdentity == task.V2ShareIdentity &&
                        item.V2Endpoint == task.V2Endpoint &&
                        item.V2Instance == task.V2Instance &&
                        item.V2License == task.V2License &&
                        item.V2Device == task.V2Device &&
                        item.V2BindingVersion == task.V2BindingVersion &&
                        item.V2ResolveOperation == record.OperationId).ToArray();
                    // Fails when no task matches or when matching tasks disagree on size or MD5.
                    if (matchingTasks.Length == 0 || matchingTasks.Any(item =>
                            item.Size != matchingTasks[0].Size || item.Md5 != matchingTasks[0].Md5))
                        throw new IOException("批次文件元数据缺失或不一致");
                    return CreateIdentity(matchingTasks[0]);
                }).ToArray();
                // Written then read back, so the returned entries always come from the journal's
                // stored form.
                BatchShareOperations.WriteBatchCheck(journal, record.OperationId, built);
                entries = BatchShareOperations.ReadBatchCheck(journal, record.OperationId);
            }
            // SingleOrDefault throws if the record holds two entries for one file id.
            FileIdentity matched = entries.SingleOrDefault(entry => entry.FileId == task.Id);
            // Size must match exactly. MD5 is compared case-insensitively, and only when the task
            // has one; the entry must then have one too.
            if (matched == null || matched.Size != task.Size ||
                !string.IsNullOrEmpty(task.Md5) &&
                (matched.Md5 == null || !task.Md5.Equals(matched.Md5, StringComparison.OrdinalIgnoreCase)))
            {
                throw new IOException("当前任务与原批次检查身份不符");
            }
            return entries;
        }

        /// <summary>
        /// Checks that a task's file is still in the listing with the same share identity, size,
        /// non-directory type, official MD5 and path.
        /// </summary>
        internal static void VerifyShareFiles(DownloadTask task, Dictionary<string, object> listResult)
        {
            string shareIdentity = JsonHelper.GetString(listResult, "share_identity");
            // The share identity must be 64 lowercase hex characters, and equal to the task's
            // stored identity when one is set.
            if (!Regex.IsMatch(shareIdentity, "\\A[0-9a-f]{64}\\z") ||
                !string.IsNullOrEmpty(task.V2ShareIdentity) && task.V2ShareIdentity != shareIdentity)
            {
                throw new IOException("原分享身份已变化");
            }
            bool found = false;
            bool pathMatched = false;
            foreach (Dictionary<string, object> file in JsonHelper.GetObjectList(listResult, "files"))
            {
                if (JsonHelper.GetString(file, "id") != task.Id) continue;
                object size, isDir;
                // Size must be boxed as int or long and equal task.Size; is_dir must be a bool
                // that is false. A size of 1024L passes for task.Size 1024; a double fails.
                if (!file.TryGetValue("size", out size) || !(size is int) && !(size is long) ||
                    Convert.ToInt64(size) != task.Size || !file.TryGetValue("is_dir", out isDir) ||
                    !(isDir is bool) || (bool)isDir)
                {
                    throw new IOException("原文件身份已变化");
                }
                // MD5 is checked only when the task's MD5 is valid MD5 text, and then only an
                // official_share_metadata source is accepted.
                if (FileVerifier.IsMd5Text(task.Md5))
                {
                    if (JsonHelper.GetString(file, "md5_source") != "official_share_metadata" ||
                        !task.Md5.Equals(JsonHelper.GetString(file, "md5"), StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("原文件内容版本已变化");
                    }
                }
                found = true;
                // Several entries may share the id; each must pass the checks above, and at least
                // one must carry the task's path.
                if (JsonHelper.GetString(file, "path") == task.Path) pathMatched = true;
            }
            if (!found || !pathMatched)
                throw new IOException("原文件路径已不在分享中，请重新读取目录");
        }

        /// <summary>
        /// Validates a single-file preflight result: newly_counted, license id, device, binding
        /// version and enough remaining quota.
        /// </summary>
        internal static void VerifyLicenseAuthorization(Dictionary<string, object> result, LicenseBinding binding)
        {
            object counted, authorizationValue;
            // newly_counted must be an integer of 0 or 1, and authorization must be a JSON object.
            if (!result.TryGetValue("newly_counted", out counted) || !(counted is int) && !(counted is long) ||
                Convert.ToInt64(counted) < 0L || Convert.ToInt64(counted) > 1L ||
                !result.TryGetValue("authorization", out authorizationValue) ||
                !(authorizationValue is Dictionary<string, object>))
            {
                throw new IOException("下载前检查查结果不合法");
            }
            var authorization = (Dictionary<string, object>)authorizationValue;
            object version, remaining;
            // Remaining quota must cover the new count: newly_counted 1 with remaining 0 fails,
            // while 0 with remaining 0 passes.
            if (JsonHelper.GetString(authorization, "id") != binding.LicenseId ||
                JsonHelper.GetString(authorization, "device_id") != binding.DeviceId ||
                !authorization.TryGetValue("binding_version", out version) ||
                !(version is int) && !(version is long) ||
                Convert.ToInt64(version) != binding.BindingVersion ||
                !authorization.TryGetValue("remaining", out remaining) ||
                !(remaining is int) && !(remaining is long) ||
                Convert.ToInt64(remaining) < Convert.ToInt64(counted))
            {
                throw new IOException("下载前检查查授权或额度不一致");
            }
        }
    }
}
