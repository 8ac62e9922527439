/*
 * Persists per-platform authorization grants in one JSON catalog and runs every read and write
 * under a named OS mutex derived from the catalog's full path, so callers in other processes of
 * the same session take turns. Writes use optimistic concurrency: each grant carries a random
 * revision, and an update lands only when the caller names the revision it last saw. A recovery
 * flow first stores a side file with the endpoint and each provider's revision (BeginRecovery),
 * then replays grants against those revisions, tagging them with the operation id so a repeated
 * replay is accepted without rewriting. RunWithGrant and TryRunWithGrant run work under the lock,
 * and only if the caller's grant is still the stored one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using App.Sharing;

namespace App.Media
{
    internal sealed class AuthorizationStore
    {
        internal const string AuthorizationFileName = "universal-authorizations.json";
        /// <summary>
        /// Absolute catalog path; also the base name for recovery side files and the input to the
        /// mutex name.
        /// </summary>
        private readonly string path;

        internal AuthorizationStore(string value)
        {
            this.path = Path.GetFullPath(value);
        }

        /// <summary>
        /// Waits up to five seconds for the lock and turns a timeout into an IOException, for
        /// callers that must not silently skip the operation.
        /// </summary>
        private T Guarded<T>(Func<T> operation)
        {
            T value;
            if (!Guarded(operation, TimeSpan.FromSeconds(5), out value))
                throw new IOException("另一客户端正在更新平台授权");
            return value;
        }

        /// <summary>
        /// Returns false with default(T) when the lock is not obtained within timeout; exceptions
        /// from operation escape after the mutex is released. Nested calls on one thread, such as
        /// ValidateRecoveryRevision reaching UpdateInternal, succeed because a Windows mutex may be
        /// re-acquired by the thread that owns it.
        /// </summary>
        private bool Guarded<T>(Func<T> operation, TimeSpan timeout, out T value)
        {
            // Upper-casing before hashing makes paths that differ only in letter case share one
            // mutex.
            using (var guard = new Mutex(false, "Local\\Wangpan.Platforms." + Protocol.Sha256Hex(Encoding.UTF8.GetBytes(path.ToUpperInvariant()))))
            {
                bool taken = false;
                try
                {
                    // An abandoned mutex is still handed to this thread as owned, so it counts as
                    // taken and must be released in the finally block.
                    try { taken = guard.WaitOne(timeout); }
                    catch (AbandonedMutexException) { taken = true; }
                    if (!taken) { value = default(T); return false; }
                    value = operation();
                    return true;
                }
                finally
                {
                    if (taken) guard.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Maps each accepted provider id to its fixed type and rejects any other id with an
        /// IOException; callers use it both to derive a type and just to validate an id.
        /// </summary>
        private static string ProviderType(string providerId)
        {
            if (providerId == "universal") return "universal";
            if (providerId == "baidu") return "drive";
            if (providerId == "bilibili") return "video";
            throw new IOException("未知授权平台");
        }

        /// <summary>
        /// Parse and conversion failures, including malformed UTF-8, which surfaces as an
        /// ArgumentException, reach callers as one IOException; IOExceptions thrown by the checks
        /// pass through unchanged.
        /// </summary>
        private List<PlatformGrant> Read()
        {
            try
            {
                return DecodeCatalog();
            }
            catch (Exception exception) when (exception is ArgumentException || exception is InvalidCastException || exception is System.Collections.Generic.KeyNotFoundException || exception is InvalidOperationException || exception is FormatException || exception is OverflowException || exception is UnauthorizedAccessException)
            {
                throw new IOException("平台授权格式不合法", exception);
            }
        }

        private List<PlatformGrant> DecodeCatalog()
        {
            // A missing catalog counts as an empty one, so the first write for a provider must
            // expect revision "".
            if (!File.Exists(path)) return new List<PlatformGrant>();
            // Symbolic links and other reparse points are refused rather than followed.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("平台授权文件不可重定向");
            byte[] bytes;
            using (var stream = File.OpenRead(path))
            {
                // The 64 KiB cap also keeps the int cast below in range.
                if (stream.Length > 64 * 1024) throw new IOException("平台授权文件过大");
                bytes = new byte[(int)stream.Length];
                int offset = 0, read;
                while (offset < bytes.Length && (read = stream.Read(bytes, offset, bytes.Length - offset)) > 0) offset += read;
                if (offset != bytes.Length) throw new IOException("平台授权读取不完整");
            }
            var root = JsonHelper.Parse(new UTF8Encoding(false, true).GetString(bytes));
            object schema;
            // The root must hold exactly two keys: schema, equal to the int 1, and platforms.
            if (root == null || root.Count != 2 || !root.TryGetValue("schema", out schema) || !(schema is int) || (int)schema != 1)
                throw new IOException("平台授权格式不合法");
            object values;
            // Strings and objects are enumerable too, so they are excluded explicitly and only an
            // array passes.
            if (!root.TryGetValue("platforms", out values) || !(values is System.Collections.IEnumerable) || values is string || values is System.Collections.IDictionary)
                throw new IOException("平台授权格式不合法");
            var result = new List<PlatformGrant>();
            var seen = new HashSet<string>();
            foreach (object item in (System.Collections.IEnumerable)values)
            {
                var record = item as Dictionary<string, object>;
                if (record == null) throw new IOException("平台授权条目不合法");
                string id = JsonHelper.Required(record, "provider_id"), revision = JsonHelper.Required(record, "revision");
                bool hasRecovery = record.ContainsKey("recovery_operation");
                string recovery = hasRecovery ? JsonHelper.Required(record, "recovery_operation") : null;
                // Eight keys are required, or nine when recovery_operation is present, which is
                // exactly what UpdateInternal writes. A repeated provider_id, a provider_type
                // other than the one derived from the id, or a binding that is neither int nor
                // long rejects the whole catalog.
                if (record.Count != (hasRecovery ? 9 : 8) || !seen.Add(id) || JsonHelper.Required(record, "provider_type") != ProviderType(id) || !record.TryGetValue("binding", out object version) || !(version is int) && !(version is long))
                    throw new IOException("平台授权条目不合法");
                // These AccessCredential objects are discarded; the values go through its
                // constructor only so that anything it rejects also rejects the entry.
                if (hasRecovery) new AccessCredential(recovery, recovery, recovery, 1);
                new AccessCredential(revision, revision, revision, 1);
                result.Add(new PlatformGrant(id, ProviderType(id), revision, new AuthorizationFileStore.ServiceBinding(JsonHelper.Required(record, "endpoint"), new AccessCredential(JsonHelper.Required(record, "instance"), JsonHelper.Required(record, "license"), JsonHelper.Required(record, "device"), Convert.ToInt64(version))), recovery));
            }
            return result;
        }

        /// <summary>
        /// The snapshot is taken under the lock, but the file may change as soon as this returns.
        /// </summary>
        internal PlatformGrant[] GetGrants()
        {
            return Guarded(SnapshotInternal);
        }

        /// <summary>
        /// The side file sits next to the catalog, e.g. the catalog path plus ".recovery-op1.json"
        /// for operation id op1.
        /// </summary>
        private string RecoveryPath(string operationId) { new AccessCredential(operationId, operationId, operationId, 1); return path + ".recovery-" + operationId + ".json"; }
        /// <summary>
        /// Returns null when no intent exists. Otherwise the record must hold exactly endpoint and
        /// revisions, and each revision key must be a known provider id with a string value.
        /// </summary>
        private Dictionary<string, object> ReadRecovery(string operationId)
        {
            string p = RecoveryPath(operationId);
            if (!File.Exists(p)) return null;
            if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0 || new FileInfo(p).Length > 4096) throw new IOException("恢复意图文件不合法");
            var record = JsonHelper.Parse(File.ReadAllText(p, new UTF8Encoding(false, true)));
            if (record.Count != 2 || !record.ContainsKey("endpoint") || !record.ContainsKey("revisions")) throw new IOException("恢复意图格式不合法");
            string endpoint = JsonHelper.Required(record, "endpoint");
            // Normalizing the stored endpoint must give it back unchanged, so a trailing slash or
            // any form ApiEndpoint would rewrite is refused.
            if (new ApiEndpoint(endpoint, false).UriWithoutGrant.AbsoluteUri.TrimEnd('/') != endpoint) throw new IOException("恢复意图地址不合法");
            var revisions = JsonHelper.Dictionary(record, "revisions");
            foreach (var item in revisions) { ProviderType(item.Key); string value = item.Value as string; if (value == null) throw new IOException("恢复意图修订不合法"); new AccessCredential(value, value, value, 1); }
            return record;
        }

        /// <summary>
        /// Immutable catalog entry; RecoveryOperation is null unless the grant was last written
        /// with a recovery operation id.
        /// </summary>
        internal sealed class PlatformGrant
        {
            internal readonly string ProviderId, ProviderType, Revision, RecoveryOperation;
            internal readonly AuthorizationFileStore.ServiceBinding Binding;

            internal PlatformGrant(string id, string type, string revision, AuthorizationFileStore.ServiceBinding binding, string recovery = null)
            {
                ProviderId = id; ProviderType = type; Revision = revision; Binding = binding; RecoveryOperation = recovery;
            }
        }

        /// <summary>
        /// Records an intent once. A repeat call with the same id and endpoint keeps the first
        /// snapshot, a different endpoint throws, and duplicate provider ids make Dictionary.Add
        /// throw.
        /// </summary>
        internal void BeginRecovery(string operationId, string endpoint, PlatformGrant[] providers)
        {
            // Normalized before taking the lock, so a malformed endpoint fails without touching
            // any file.
            string endpointAddress = new ApiEndpoint(endpoint, false).UriWithoutGrant.AbsoluteUri.TrimEnd('/');
            Guarded<bool>(delegate()
            {
                var existing = ReadRecovery(operationId);
                if (existing != null) { if (JsonHelper.Required(existing, "endpoint") != endpointAddress) throw new IOException("恢复申请地址不一致"); return true; }
                var values = new Dictionary<string, object>(); foreach (var provider in providers) values.Add(provider.ProviderId, provider.Revision);
                string target = RecoveryPath(operationId);
                var next = new Dictionary<string, object> { { "endpoint", endpointAddress }, { "revisions", values } };
                JsonHelper.WriteAtomically(target, JsonHelper.Serialize(next));
                return true;
            });
        }
        /// <summary>
        /// The endpoint is compared verbatim with the stored normalized address, so callers must
        /// pass the normalized form to get true.
        /// </summary>
        internal bool HasRecoveryIntentFor(string operationId, string endpoint)
        {
            return Guarded(delegate()
            {
                var record = ReadRecovery(operationId);
                return record != null && JsonHelper.Required(record, "endpoint") == endpoint;
            });
        }
        /// <summary>
        /// Stores the recovered grant only if the provider's revision still equals the one captured
        /// by BeginRecovery ("" if it had none then), or accepts an earlier replay of the same
        /// operation. Returns false when no intent matches or the revision has moved on.
        /// </summary>
        internal bool ValidateRecoveryRevision(string operationId, string endpoint, string providerId, string providerType, AccessCredential credentials)
        {
            return Guarded(delegate()
            {
                var record = ReadRecovery(operationId);
                if (record == null || JsonHelper.Required(record, "endpoint") != endpoint) return false;
                var revisions = JsonHelper.Dictionary(record, "revisions");
                string old = revisions.ContainsKey(providerId) ? JsonHelper.Required(revisions, providerId) : "";
                return AddRecoveredGrant(providerId, providerType, new AuthorizationFileStore.ServiceBinding(endpoint, credentials), old, operationId);
            });
        }
        internal bool AddGrant(string providerId, string providerType, AuthorizationFileStore.ServiceBinding binding, string expectedRevision)
        {
            return UpdateInternal(providerId, providerType, binding, expectedRevision, null);
        }
        internal bool AddRecoveredGrant(string providerId, string providerType, AuthorizationFileStore.ServiceBinding binding, string expectedRevision, string recoveryOperation)
        {
            new AccessCredential(recoveryOperation, recoveryOperation, recoveryOperation, 1);
            return UpdateInternal(providerId, providerType, binding, expectedRevision, recoveryOperation);
        }
        /// <summary>
        /// Succeeds only when expectedRevision equals the stored revision, or "" when none is
        /// stored, then saves binding under a fresh 32-hex-digit revision. Example: two callers
        /// both holding "" for baidu; the first writes r1 and gets true, the second sees r1 != ""
        /// and gets false.
        /// </summary>
        private bool UpdateInternal(string providerId, string providerType, AuthorizationFileStore.ServiceBinding binding, string expectedRevision, string recoveryOperation)
        {
            // Argument errors are raised before taking the lock; an unknown providerId throws
            // IOException from ProviderType instead.
            if (providerType != ProviderType(providerId) || binding == null || expectedRevision == null) throw new ArgumentException();
            return Guarded(delegate()
            {
                var items = Read();
                var current = items.SingleOrDefault(item => item.ProviderId == providerId);
                // Replay of the same recovery operation: the stored grant must match apart from
                // the raw token and have the same endpoint, and nothing is rewritten, so repeating
                // a recovery step returns true.
                if (recoveryOperation != null && current != null && current.RecoveryOperation == recoveryOperation)
                {
                    current.Binding.Grant.EnsureSameExceptRawToken(binding.Grant);
                    if (current.Binding.Endpoint != binding.Endpoint) throw new IOException("恢复操作服务地址不一致");
                    return true;
                }
                string actual = current == null ? "" : current.Revision;
                if (actual != expectedRevision) return false;
                items.RemoveAll(item => item.ProviderId == providerId);
                // A non-recovery write passes null here, which drops any recovery_operation the
                // old entry had.
                items.Add(new PlatformGrant(providerId, providerType, Guid.NewGuid().ToString("N"), binding, recoveryOperation));
                // Entries are written in ordinal provider-id order (baidu, bilibili, universal),
                // so the file content does not depend on insertion order.
                var records = items.OrderBy(item => item.ProviderId, StringComparer.Ordinal).Select(delegate(PlatformGrant item)
                {
                    var record = new Dictionary<string, object>
                    {
                        { "provider_id", item.ProviderId }, { "provider_type", item.ProviderType }, { "revision", item.Revision },
                        { "endpoint", item.Binding.Endpoint }, { "instance", item.Binding.Grant.Instance },
                        { "license", item.Binding.Grant.License }, { "device", item.Binding.Grant.Device }, { "binding", item.Binding.Grant.Binding }
                    };
                    return record;
                }).ToArray();
                // recovery_operation is added only when set, keeping the key count at the eight or
                // nine that DecodeCatalog requires.
                for (int i = 0; i < records.Length; i++)
                {
                    var item = items.Single(candidate => candidate.ProviderId == JsonHelper.Required(records[i], "provider_id"));
                    if (item.RecoveryOperation != null) records[i]["recovery_operation"] = item.RecoveryOperation;
                }
                var root = new Dictionary<string, object> { { "schema", 1 }, { "platforms", records } };
                JsonHelper.WriteAtomically(path, JsonHelper.Serialize(root));
                return true;
            });
        }

        private PlatformGrant[] SnapshotInternal()
        {
            return Read().ToArray();
        }

        internal PlatformGrant GetGrant(string providerId)
        {
            // Rejects unknown ids before waiting on the lock.
            ProviderType(providerId);
            return Guarded(delegate()
            {
                var value = Read().SingleOrDefault(item => item.ProviderId == providerId);
                if (value == null) throw new IOException("请先授权对应平台");
                return value;
            });
        }

        /// <summary>
        /// Reports a changed endpoint or credentials, ignoring the raw token, as an IOException.
        /// Only the read runs under the lock; these comparisons run after it is released.
        /// </summary>
        internal PlatformGrant GetValidatedGrant(string providerId, AuthorizationFileStore.ServiceBinding expectedBinding)
        {
            var current = GetGrant(providerId);
            if (expectedBinding == null || current.Binding.Endpoint != expectedBinding.Endpoint) throw new IOException("授权服务已变化，请重新读取分享");
            try { expectedBinding.Grant.EnsureSameExceptRawToken(current.Binding.Grant); }
            catch (InvalidOperationException) { throw new IOException("请使用当前授权重新读取分享"); }
            return current;
        }

        /// <summary>
        /// Runs only inside Guarded, so the checks and operation share one hold of the lock, and no
        /// writer using this store can replace the grant between check and use. Any mismatch,
        /// including a removed grant, throws RevisionChangedException.
        /// </summary>
        private T RunIfCurrent<T>(PlatformGrant expected, Func<T> operation)
        {
            if (expected == null || operation == null) throw new ArgumentException();
            var current = Read().SingleOrDefault(item => item.ProviderId == expected.ProviderId);
            if (current == null || current.Revision != expected.Revision) throw new RevisionChangedException();
            try { expected.Binding.Grant.EnsureSameExceptRawToken(current.Binding.Grant); }
            catch (InvalidOperationException) { throw new RevisionChangedException(); }
            if (expected.Binding.Endpoint != current.Binding.Endpoint) throw new RevisionChangedException();
            return operation();
        }

        internal T RunWithGrant<T>(PlatformGrant expected, Func<T> operation)
        {
            return Guarded(() => RunIfCurrent(expected, operation));
        }

        /// <summary>
        /// Derives from IOException, so handlers for IOException catch it too.
        /// </summary>
        internal sealed class RevisionChangedException : IOException
        {
            internal RevisionChangedException() : base("授权已更换，请重新查询后再加入下载。") { }
        }

        /// <summary>
        /// With a zero timeout, if another holder has the lock this returns false at once with
        /// value defaulted and operation not run.
        /// </summary>
        internal bool TryRunWithGrant<T>(PlatformGrant expected, Func<T> operation, out T value)
        {
            return Guarded(() => RunIfCurrent(expected, operation), TimeSpan.Zero, out value);
        }
    }
}
