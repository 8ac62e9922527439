/*
 * Stores device-recovery requests as a versioned JSON list of records and serializes every read
 * and write through a per-file named mutex. Each public operation runs one Transaction that
 * reloads the whole file with Records, works on the in-memory list and, if it changed anything,
 * rewrites the whole list with Write. CreateRecord adds a request with no result. SaveResult later
 * attaches the service's reply to the record with the same request id. RecoveryRecord validates
 * every field in its constructor, so a record that loads or is about to be written always has
 * well-formed ids, an https endpoint and a bounded reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Feedback
{
    /// <summary>
    /// Keeps this client's device-recovery requests in one JSON file in the data directory, under
    /// a named mutex like PlatformAuthStore. A request is saved before it is sent, so a lost reply
    /// is resent under the same request id; the activation code is kept only as its SHA-256 hex.
    /// </summary>
    internal sealed class RecoveryStore
    {
        /// <summary>
        /// One mebibyte (1048576 bytes), shared by the size check on read and on write.
        /// </summary>
        private const long MaxFileBytes = 1048576L;
        private readonly string _path;

        internal RecoveryStore(string dataDirectory)
        {
            // The full path is also the mutex key, so relative spellings of the same directory
            // lock the same file.
            _path = Path.GetFullPath(Path.Combine(dataDirectory, "recovery-requests.private.json"));
        }

        /// <summary>
        /// Runs work while holding the mutex and returns its value, waiting at most five seconds.
        /// An abandoned mutex counts as acquired because WaitOne grants ownership before throwing.
        /// The mutex is released only if it was acquired, and an exception from work still releases
        /// it.
        /// </summary>
        private T Transaction<T>(Func<T> work)
        {
            // Named from a hash of the upper-cased full path, as PlatformAuthStore does.
            string name = "Local\\Wangpan.Recovery." + ActivationProtocol.HashSha256Hex(Encoding.UTF8.GetBytes(_path.ToUpperInvariant()));
            using (Mutex mutex = new Mutex(false, name))
            {
                bool acquired = false;
                try
                {
                    try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
                    catch (AbandonedMutexException) { acquired = true; }
                    if (!acquired) throw new IOException("另一客户端正在更新恢复申请");
                    return work();
                }
                finally { if (acquired) mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// A missing file reads as no requests; a redirected, oversized or malformed one is an
        /// IOException.
        /// </summary>
        private List<RecoveryRecord> Records()
        {
            if (!File.Exists(_path)) return new List<RecoveryRecord>();
            if ((File.GetAttributes(_path) & FileAttributes.ReparsePoint) != 0) throw new IOException("恢复申请文件不可重定向");
            if (new FileInfo(_path).Length > MaxFileBytes) throw new IOException("恢复申请文件过大");
            try
            {
                Dictionary<string, object> root = JsonHelper.DeserializeJson(File.ReadAllText(_path, new UTF8Encoding(false, true)));
                object schema;
                // Only an int value of 1 under "schema" is accepted. A missing or differently
                // typed schema fails the same way.
                if (root == null || !root.TryGetValue("schema", out schema) || !(schema is int) || (int)schema != 1) throw new IOException("恢复申请格式不合法");
                return JsonHelper.GetObjectList(root, "requests").Select(RecoveryRecord.FromRow).ToList();
            }
            catch (Exception ex)
            {
                // Bad casts, missing keys or the record constructor's ArgumentException in a row
                // all become one IOException. Any other exception, including FromRow's own
                // IOException, passes through unchanged.
                if (ex is ArgumentException || ex is InvalidCastException || ex is KeyNotFoundException || ex is InvalidOperationException || ex is NullReferenceException) throw new IOException("恢复申请格式不合法", ex);
                throw;
            }
        }

        private void Write(List<RecoveryRecord> records)
        {
            // Every record is written, including the unchanged ones, and a record with no reply is
            // written with a null "result".
            string json = JsonHelper.SerializeJson(new Dictionary<string, object> { { "schema", 1 }, { "requests", records.Select(record => record.ToRow()).ToArray() } });
            // A file the reader would refuse is never written.
            if (Encoding.UTF8.GetByteCount(json) > MaxFileBytes) throw new IOException("恢复申请记录过多");
            JsonHelper.WriteAllTextAtomic(_path, json);
        }

        internal RecoveryRecord[] GetRecords(string instanceId, string fingerprint)
        {
            // Returns records that match both the instance and the fingerprint. An empty array
            // means no request was saved for that pair.
            return Transaction(() => Records().Where(record => record.InstanceId == instanceId && record.Fingerprint == fingerprint).ToArray());
        }

        /// <summary>
        /// The saved reply (application_id, query_token, status), or null while the service has
        /// not confirmed the request.
        /// </summary>
        internal Dictionary<string, object> ReadResult(RecoveryRecord record)
        {
            // The reply comes from the record just loaded by request id and not from the passed
            // object, so a copy taken before SaveResult still sees the saved reply.
            return Transaction(() => Find(Records(), record).Result);
        }

        internal RecoveryRecord CreateRecord(string endpoint, string instanceId, string deviceId, string fingerprint, string code, string reason)
        {
            // The code is hashed before the lock is taken, so the plain code never enters the
            // stored list.
            string codeHash = RecoveryRecord.HashActivationCode(code);
            return Transaction(() =>
            {
                List<RecoveryRecord> records = Records();
                // Sequence rises per code, so the newest request for a code is the highest.
                int sequence = records.Where(item => item.CodeHash == codeHash).Select(item => item.Sequence).DefaultIfEmpty(0).Max() + 1;
                RecoveryRecord created = new RecoveryRecord(Guid.NewGuid().ToString("N"), endpoint, instanceId, deviceId, fingerprint, codeHash, sequence, reason, null);
                records.Add(created);
                Write(records);
                return created;
            });
        }

        /// <summary>
        /// A new request for the same device and code, allowed only after the original was
        /// rejected, expired or superseded.
        /// </summary>
        internal RecoveryRecord CreateRetry(RecoveryRecord original, string originalStatus, string code, string reason)
        {
            // The status comes from the caller and is not read from the store.
            if (originalStatus != "rejected" && originalStatus != "expired" && originalStatus != "superseded") throw new InvalidOperationException("原申请不能重新申请");
            // The same code must be given again, since only its hash is kept. The retry copies
            // endpoint, instance, device and fingerprint from the original.
            original.VerifyCode(code);
            return CreateRecord(original.Endpoint, original.InstanceId, original.DeviceId, original.Fingerprint, code, reason);
        }

        internal void SaveResult(RecoveryRecord record, Dictionary<string, object> result)
        {
            Transaction(() =>
            {
                List<RecoveryRecord> records = Records();
                RecoveryRecord saved = Find(records, record);
                Dictionary<string, object> kept = new Dictionary<string, object>();
                // Only the three reply keys are kept, and each must be a string. Extra keys in the
                // reply are dropped, so FromRow's exact three-entry check holds on the next read.
                foreach (string key in RecoveryRecord.ResultKeys)
                {
                    object value;
                    if (!result.TryGetValue(key, out value) || !(value is string)) throw new IOException("恢复响应字段不合法");
                    kept.Add(key, value);
                }
                // The record is replaced at its own index, which keeps list order and leaves its
                // request id and sequence unchanged.
                records[records.IndexOf(saved)] = new RecoveryRecord(saved.RequestId, saved.Endpoint, saved.InstanceId, saved.DeviceId, saved.Fingerprint, saved.CodeHash, saved.Sequence, saved.Reason, kept);
                Write(records);
                // Transaction needs a return value, and this one is ignored.
                return true;
            });
        }

        private static RecoveryRecord Find(List<RecoveryRecord> records, RecoveryRecord record)
        {
            // An unknown id throws the IOException below. More than one record with the id makes
            // SingleOrDefault throw InvalidOperationException, which reaches the caller as it is.
            RecoveryRecord found = records.SingleOrDefault(item => item.RequestId == record.RequestId);
            if (found == null) throw new IOException("恢复申请记录不存在");
            return found;
        }

        /// <summary>
        /// Immutable once built, so attaching a reply means building a new record with every other
        /// field copied.
        /// </summary>
        internal sealed class RecoveryRecord
        {
            internal readonly string RequestId;
            internal readonly string Endpoint;
            internal readonly string InstanceId;
            internal readonly string DeviceId;
            internal readonly string Fingerprint;
            internal readonly string CodeHash;
            internal readonly int Sequence;
            internal readonly string Reason;
            /// <summary>
            /// Null until SaveResult stores a reply. Otherwise it holds exactly the three
            /// ResultKeys as strings.
            /// </summary>
            internal readonly Dictionary<string, object> Result;
            internal static readonly string[] ResultKeys = { "application_id", "query_token", "status" };

            /// <summary>
            /// Ids are lowercase hex (32 for request, instance and device, 64 for fingerprint and
            /// code hash), the endpoint an https address and the reason 1 to 1000 characters.
            /// </summary>
            internal RecoveryRecord(string requestId, string endpoint, string instanceId, string deviceId, string fingerprint, string codeHash, int sequence, string reason, Dictionary<string, object> result)
            {
                // A whitespace-only reason is rejected, and so is a sequence of zero or less.
                if (!Hex(requestId, 32) || !Hex(instanceId, 32) || !Hex(deviceId, 32) || !Hex(fingerprint, 64) || !Hex(codeHash, 64) ||
                    endpoint == null || !endpoint.StartsWith("https://", StringComparison.Ordinal) || sequence < 1 || string.IsNullOrWhiteSpace(reason) || reason.Length > 1000)
                    throw new ArgumentException("恢复申请记录不合法");
                RequestId = requestId; Endpoint = endpoint; InstanceId = instanceId; DeviceId = deviceId; Fingerprint = fingerprint;
                CodeHash = codeHash; Sequence = sequence; Reason = reason; Result = result;
            }

            private static bool Hex(string value, int length)
            {
                // The \A and \z anchors reject trailing newlines, which $ would allow, and the
                // character class rejects uppercase hex.
                return value != null && Regex.IsMatch(value, "\\A[0-9a-f]{" + length + "}\\z");
            }

            internal void VerifyCode(string code)
            {
                if (HashActivationCode(code) != CodeHash) throw new IOException("原授权码与原申请不一致");
            }

            internal static string HashActivationCode(string code)
            {
                // The code is normalized before hashing, so two inputs that normalize alike match
                // in VerifyCode and share one sequence.
                return ActivationProtocol.HashSha256Hex(Encoding.ASCII.GetBytes(ActivationProtocol.NormalizeActivationCode(code)));
            }

            internal static RecoveryRecord FromRow(Dictionary<string, object> row)
            {
                object result;
                row.TryGetValue("result", out result);
                // A missing key and an explicit null both mean no reply. A present reply must have
                // exactly three entries, all strings, under the expected keys.
                if (result != null && !(result is Dictionary<string, object> saved && saved.Count == 3 && ResultKeys.All(key => saved.TryGetValue(key, out object value) && value is string))) throw new IOException("恢复申请结果不合法");
                // Field names differ from file keys here: InstanceId is read from "instance" and
                // DeviceId from "device". ToRow writes them back under the same keys.
                return new RecoveryRecord((string)row["request_id"], (string)row["endpoint"], (string)row["instance"], (string)row["device"], (string)row["fingerprint"], (string)row["code_hash"], (int)row["sequence"], (string)row["reason"], (Dictionary<string, object>)result);
            }

            internal Dictionary<string, object> ToRow()
            {
                return new Dictionary<string, object> {
                    { "request_id", RequestId }, { "endpoint", Endpoint }, { "instance", InstanceId }, { "device", DeviceId },
                    { "fingerprint", Fingerprint }, { "code_hash", CodeHash }, { "sequence", Sequence }, { "reason", Reason }, { "result", Result }
                };
            }
        }
    }
}
