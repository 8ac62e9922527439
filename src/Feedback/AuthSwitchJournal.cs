/*
 * Keeps a marker file beside the task list while the licence binding switches, so that an
 * interrupted switch can be settled on the next start. BeginSwitch records the before and after
 * identities. When no task database exists it also stores the task list itself (schema 1);
 * otherwise it backs up the database (schema 2). CompleteSwitch compares the currently selected
 * binding with the record, then keeps or clears the tasks depending on whether the selection still
 * equals the old identity. It deletes the marker only after that succeeds. BeginSwitch and
 * EnsureNoPendingSwitch refuse to go on while a marker exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;
using Licensing;

namespace Feedback {
    internal static class AuthSwitchJournal {
        /// <summary>
        /// Joins the four binding fields with colons. Two bindings count as the same identity
        /// exactly when these strings are equal, which is how CompleteSwitch matches the current
        /// selection.
        /// </summary>
        internal static string FormatIdentity(LicenseBinding identity) { return identity.InstanceId + ":" + identity.LicenseId + ":" + identity.DeviceId + ":" + identity.BindingVersion.ToString(CultureInfo.InvariantCulture); }
        internal static string GetMarkerPath(string tasksPath) { return tasksPath + ".authorization-reset.private.json"; }
        internal static void BeginSwitch(string tasksPath, LicenseBinding before, LicenseBinding after, string tasksJson) {
            // A marker from an earlier switch must be settled by CompleteSwitch first; overwriting
            // it would lose which task list belongs to which identity.
            if (File.Exists(GetMarkerPath(tasksPath))) throw new IOException("上次授权切换尚未核对，请重新打开软件");
            if (File.Exists(LegacyTaskStore.GetDatabasePath(tasksPath))) {
                string markerPath = GetMarkerPath(tasksPath);
                Dictionary<string, object> record = new Dictionary<string, object>();
                record.Add("schema", 2); record.Add("before", FormatIdentity(before)); record.Add("after", FormatIdentity(after));
                // The marker is written before the backup is taken.
                JsonHelper.WriteAllTextAtomic(markerPath, JsonHelper.SerializeJson(record));
                LegacyTaskStore.BackupTasks(tasksPath);
                return;
            }
            Dictionary<string, object> legacyRecord = new Dictionary<string, object>();
            legacyRecord.Add("schema", 1); legacyRecord.Add("before", FormatIdentity(before)); legacyRecord.Add("after", FormatIdentity(after));
            JavaScriptSerializer serializer = new JavaScriptSerializer(); serializer.MaxJsonLength = 8388608;
            // The task list is parsed back into objects, so it is stored as JSON structure inside
            // the record rather than as an escaped string.
            legacyRecord.Add("tasks", serializer.DeserializeObject(tasksJson));
            JsonHelper.WriteAllTextAtomic(GetMarkerPath(tasksPath), JsonHelper.SerializeJson(legacyRecord));
        }
        internal static void CompleteSwitch(string tasksPath, LicenseSelectionStore choice) {
            string markerPath = GetMarkerPath(tasksPath);
            if (!File.Exists(markerPath)) return;
            try {
                if (new FileInfo(markerPath).Length > 16777216) throw new IOException("恢复记录过大");
                Dictionary<string, object> record = JsonHelper.DeserializeJson(File.ReadAllText(markerPath));
                long schema = JsonHelper.GetLong(record, "schema");
                // A schema 1 record holds four keys: schema, before, after and tasks. A schema 2
                // record holds only the first three, so any extra or missing key rejects the
                // record.
                if ((schema != 1 || record.Count != 4) && (schema != 2 || record.Count != 3)) throw new IOException("恢复记录不合法");
                string current = FormatIdentity(choice.LoadSelection().Binding), before = JsonHelper.GetString(record, "before"), after = JsonHelper.GetString(record, "after");
                if (before == after || string.IsNullOrEmpty(before) || string.IsNullOrEmpty(after)) throw new IOException("恢复授权不合法");
                // When the selection matches neither identity, the record cannot tell which task
                // list applies, so nothing changes and the marker stays.
                if (current != before && current != after) throw new IOException("授权选择与恢复记录不一致");
                if (schema == 2) {
                    if (!File.Exists(LegacyTaskStore.GetDatabasePath(tasksPath))) throw new IOException("授权恢复数据库缺失");
                    LegacyTaskStore.RestoreTasks(tasksPath, current == before);
                } else {
                    string tasksJson = JsonHelper.SerializeJson(record["tasks"]);
                    JavaScriptSerializer serializer = new JavaScriptSerializer(); serializer.MaxJsonLength = 8388608;
                    List<WangpanClient.DownloadTask> tasks = serializer.Deserialize<List<WangpanClient.DownloadTask>>(tasksJson);
                    if (File.Exists(LegacyTaskStore.GetDatabasePath(tasksPath))) {
                        LegacyTaskStore database = new LegacyTaskStore(tasksPath); database.LoadTasks();
                        // When the selection still equals the old identity the recorded tasks come
                        // back; otherwise the list is emptied.
                        database.SaveTasks(current == before ? tasks : new List<WangpanClient.DownloadTask>(), null, true);
                    } else JsonHelper.WriteAllTextAtomic(tasksPath, current == before ? tasksJson : "[]");
                }
                // Deleted only after the tasks are written, so a failure above leaves the marker
                // for the next start to retry.
                File.Delete(markerPath);
            } catch (Exception ex) { throw new IOException("授权切换尚未完成核对，原文件已保留，请重新打开软件后重试", ex); }
        }
        internal static void EnsureNoPendingSwitch(string tasksPath) { if (File.Exists(GetMarkerPath(tasksPath))) throw new IOException("授权切换正在等待核对，请完全退出软件后重试"); }
        internal static void DiscardPendingSwitch(string tasksPath) {
            // The backup is cleared before the marker. IO and access errors are swallowed, so
            // discarding does not throw for either.
            try { LegacyTaskStore.ClearResetBackup(tasksPath); File.Delete(GetMarkerPath(tasksPath)); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
