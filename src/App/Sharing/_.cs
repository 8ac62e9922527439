using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using WangpanClient;

namespace App.Sharing {
    /// <summary>
    /// Journals an account switch in a marker file beside the task store, so the saved tasks can be
    /// kept or cleared once the account actually in use is known on the next start.
    /// </summary>
    internal static class AuthSwitchJournal {
        /// <summary>
        /// The revision is formatted with the invariant culture so the same identity always gives
        /// the same string, e.g. "p:u:d:3", whatever the machine locale.
        /// </summary>
        internal static string FormatIdentity(global::App.Media.AccountIdentity identity) { return identity.Provider + ":" + identity.UserId + ":" + identity.DeviceId + ":" + identity.Revision.ToString(CultureInfo.InvariantCulture); }
        internal static string GetMarkerPath(string tasksPath) { return tasksPath + ".authorization-reset.private.json"; }
        internal static void BeginSwitch(string tasksPath, global::App.Media.AccountIdentity before, global::App.Media.AccountIdentity after, string tasksJson) {
            // Only one switch can be pending; a second switch is refused until the first is
            // reconciled.
            if (File.Exists(GetMarkerPath(tasksPath))) throw new IOException("上次授权切换尚未核对，请重新打开软件");
            if (File.Exists(global::App.Media.DownloadTaskDatabase.GetDatabasePath(tasksPath))) {
                string markerPath = GetMarkerPath(tasksPath);
                Dictionary<string, object> record = new Dictionary<string, object>();
                record.Add("schema", 2); record.Add("before", FormatIdentity(before)); record.Add("after", FormatIdentity(after));
                // The marker is written before the database switch starts, so if the switch is
                // interrupted the marker remains and forces reconciliation.
                JsonHelper.WriteText(markerPath, JsonHelper.Serialize(record));
                global::App.Media.DownloadTaskDatabase.BeginAuthorizationSwitch(tasksPath);
                return;
            }
            // With no database, the tasks are embedded in the marker as a snapshot (schema 1, four
            // keys); schema 2 holds only the two identities.
            Dictionary<string, object> legacyRecord = new Dictionary<string, object>();
            legacyRecord.Add("schema", 1); legacyRecord.Add("before", FormatIdentity(before)); legacyRecord.Add("after", FormatIdentity(after));
            // Raises the serializer limit to 8,388,608 characters so large task lists still
            // round-trip.
            JavaScriptSerializer serializer = new JavaScriptSerializer(); serializer.MaxJsonLength = 8388608;
            legacyRecord.Add("tasks", serializer.DeserializeObject(tasksJson));
            JsonHelper.WriteText(GetMarkerPath(tasksPath), JsonHelper.Serialize(legacyRecord));
        }
        /// <summary>
        /// Does nothing when no marker exists. Keeps the tasks if the current account equals
        /// "before" and clears them if it equals "after".
        /// </summary>
        internal static void CompleteSwitch(string tasksPath, global::App.Media.AuthorizationChoice choice) {
            string markerPath = GetMarkerPath(tasksPath);
            if (!File.Exists(markerPath)) return;
            try {
                if (new FileInfo(markerPath).Length > 16777216) throw new IOException("恢复记录过大");
                Dictionary<string, object> record = JsonHelper.Parse(File.ReadAllText(markerPath));
                long schema = JsonHelper.GetLong(record, "schema");
                // The key count is checked per schema (4 for schema 1, 3 for schema 2), so a
                // marker carrying extra or missing keys is rejected.
                if ((schema != 1 || record.Count != 4) && (schema != 2 || record.Count != 3)) throw new IOException("恢复记录不合法");
                string current = FormatIdentity(choice.Resolve().Identity), before = JsonHelper.GetString(record, "before"), after = JsonHelper.GetString(record, "after");
                if (before == after || string.IsNullOrEmpty(before) || string.IsNullOrEmpty(after)) throw new IOException("恢复授权不合法");
                // Any other account matches neither side, so the marker is left in place rather
                // than guessing.
                if (current != before && current != after) throw new IOException("授权选择与恢复记录不一致");
                if (schema == 2) {
                    if (!File.Exists(global::App.Media.DownloadTaskDatabase.GetDatabasePath(tasksPath))) throw new IOException("授权恢复数据库缺失");
                    global::App.Media.DownloadTaskDatabase.CompleteAuthorizationSwitch(tasksPath, current == before);
                } else {
                    string tasksJson = JsonHelper.Serialize(record["tasks"]);
                    JavaScriptSerializer serializer = new JavaScriptSerializer(); serializer.MaxJsonLength = 8388608;
                    List<WangpanClient.DownloadTask> tasks = serializer.Deserialize<List<WangpanClient.DownloadTask>>(tasksJson);
                    if (File.Exists(global::App.Media.DownloadTaskDatabase.GetDatabasePath(tasksPath))) {
                        global::App.Media.DownloadTaskDatabase database = new global::App.Media.DownloadTaskDatabase(tasksPath); database.Open();
                        // The snapshot goes into the database if one exists by now; otherwise it
                        // goes back to the JSON file.
                        database.ReplaceAll(current == before ? tasks : new List<WangpanClient.DownloadTask>(), null, true);
                    } else JsonHelper.WriteText(tasksPath, current == before ? tasksJson : "[]");
                }
                // The marker is deleted only after success; any failure is rethrown with the
                // marker still there, so the next start can retry.
                File.Delete(markerPath);
            } catch (Exception ex) { throw new IOException("授权切换尚未完成核对，原文件已保留，请重新打开软件后重试", ex); }
        }
        internal static void EnsureNoPendingSwitch(string tasksPath) { if (File.Exists(GetMarkerPath(tasksPath))) throw new IOException("授权切换正在等待核对，请完全退出软件后重试"); }
        /// <summary>
        /// Errors are swallowed; if the database discard throws, the marker is not deleted.
        /// </summary>
        internal static void DiscardPendingSwitch(string tasksPath) {
            try { global::App.Media.DownloadTaskDatabase.DiscardAuthorizationSwitch(tasksPath); File.Delete(GetMarkerPath(tasksPath)); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
    internal static class DownloadLinkCache {
        /// <summary>
        /// Hashing the scope gives 32 bytes of entropy, so a link saved under one scope fails to
        /// decrypt under another and loads as null.
        /// </summary>
        private static byte[] DeriveEntropy(string scope) { using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) return sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("Wangpan.Link.1\n" + scope)); }
        internal static void SaveLink(string path, string scope, MediaDescriptor media) {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("id", media.Id); values.Add("size", media.Size); values.Add("url", media.Url); values.Add("md5", media.Md5);
            Dictionary<string, object> headers = new Dictionary<string, object>(); headers.Add("User-Agent", media.UserAgent); values.Add("headers", headers);
            byte[] plain = System.Text.Encoding.UTF8.GetBytes(JsonHelper.Serialize(values));
            // The plaintext is capped at 32768 bytes, the same limit LoadLink accepts.
            if (plain.Length > 32768) throw new IOException("下载地址缓存过大");
            try { JsonHelper.WriteText(path, Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(plain, DeriveEntropy(scope), System.Security.Cryptography.DataProtectionScope.CurrentUser))); }
            finally { Array.Clear(plain, 0, plain.Length); }
        }
        internal static MediaDescriptor LoadLink(string path, string scope) {
            if (!System.IO.File.Exists(path)) return null; byte[] plain = null;
            // Every expected failure (missing, oversized, undecryptable or malformed file) returns
            // null, so it counts as a cache miss.
            try {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    if (stream.Length > 65536) return null;
                    // One byte beyond the 65536 limit is read, so a file that grows after the
                    // length check is still detected.
                    byte[] buffer = new byte[65537]; int total = 0, read;
                    while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0) total += read;
                    if (total > 65536) return null;
                    // Strict UTF-8 decoding throws on invalid bytes, which the ArgumentException
                    // handler turns into null.
                    plain = System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(new UTF8Encoding(false, true).GetString(buffer, 0, total)), DeriveEntropy(scope), System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    if (plain.Length > 32768) return null;
                    Dictionary<string, object> values = JsonHelper.Parse(new UTF8Encoding(false, true).GetString(plain));
                    if (values == null) return null;
                    return MediaDescriptor.FromDictionary(values);
                }
            }
            catch (System.Security.Cryptography.CryptographicException) { return null; }
            catch (ArgumentException) { return null; }
            catch (System.IO.IOException) { return null; }
            catch (FormatException) { return null; }
            catch (InvalidCastException) { return null; }
            catch (KeyNotFoundException) { return null; }
            finally { if (plain != null) Array.Clear(plain, 0, plain.Length); }
        }
    }
}
