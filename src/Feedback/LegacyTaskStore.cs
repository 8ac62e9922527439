/*
 * Moves a JSON array of download tasks from a legacy file into an SQLite database, then serves
 * loads and saves from that database. It keeps per-key payloads and positions in memory so saves
 * write only the rows that differ. LoadTasks creates the tables and migrates once when no schema
 * row exists: in SQL through json_each when the engine has JSON functions, otherwise through
 * JavaScriptSerializer. FinalizeMigration then verifies the legacy file's hash, backs the file up
 * and overwrites it with a fixed notice. SaveTasks depends on state filled by LoadTasks, including
 * the revision used to detect writes by another instance. Static helpers snapshot and restore rows
 * for a reset, and RowCache memoizes five display cells per task.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace Feedback {
internal sealed class LegacyTaskStore {
    private const string UpgradedNotice = "盘速速任务已升级，请使用新版软件。原任务备份位于同目录的 .pre-sqlite.bak 文件。";
    /// <summary>
    /// payloads and positions mirror task_rows by key as this instance last read or wrote them.
    /// revision is the task_meta revision from that moment and is compared on every save.
    /// </summary>
    private readonly string legacyPath; private string revision; private readonly Dictionary<string, string> payloads = new Dictionary<string, string>(); private readonly Dictionary<string, int> positions = new Dictionary<string, int>();
    internal LegacyTaskStore(string tasksPath) { legacyPath = tasksPath; }
    internal static string GetDatabasePath(string tasksPath) { return tasksPath + ".sqlite3"; }
    internal static string GetBackupPath(string tasksPath) { return tasksPath + ".pre-sqlite.bak"; }
    /// <summary>
    /// Every check below throws IOException before the legacy file is replaced, so a failure leaves
    /// the original file in place. This method runs after every load, so a migration interrupted
    /// after commit is completed on the next load.
    /// </summary>
    private void FinalizeMigration(SqliteDatabase database) {
        byte[] legacyBytes, noticeBytes = Encoding.UTF8.GetBytes(UpgradedNotice);
        string backupPath = GetBackupPath(legacyPath);
        // A reparse point (such as a symbolic link) at the legacy path is refused before anything
        // reads, copies or replaces it.
        if (File.Exists(legacyPath) && (File.GetAttributes(legacyPath) & FileAttributes.ReparsePoint) != 0) throw new IOException("旧任务记录不可重定向");
        // The length is compared before reading the text, so a large file is not read just to rule
        // it out. A match means an earlier call already finished, and nothing else happens.
        if (File.Exists(legacyPath) && new FileInfo(legacyPath).Length == noticeBytes.Length && File.ReadAllText(legacyPath,Encoding.UTF8) == UpgradedNotice) return;
        if (File.Exists(legacyPath) && new FileInfo(legacyPath).Length > 64 * 1024 * 1024) throw new IOException("旧任务记录过大，原文件已保留");
        legacyBytes = File.Exists(legacyPath) ? File.ReadAllBytes(legacyPath) : new byte[0];
        // A missing legacy file hashes as zero bytes, the same way LoadTasks hashed it when the
        // file was absent, so the comparison still holds.
        if (Sha256Hex(legacyBytes) != database.QueryString("SELECT v FROM task_meta WHERE k='legacy_sha256'")) throw new IOException("旧任务文件已变化，请保留文件并联系管理员处理");
        // An existing backup is accepted only if it is not a reparse point and matches in length
        // and hash. Otherwise it is written with CreateNew, so no existing file is overwritten,
        // and Flush(true) pushes it to disk before the legacy file changes.
        if (File.Exists(backupPath)) {
            if ((File.GetAttributes(backupPath) & FileAttributes.ReparsePoint) != 0 ||
                new FileInfo(backupPath).Length != legacyBytes.Length || Sha256Hex(File.ReadAllBytes(backupPath)) != Sha256Hex(legacyBytes)) throw new IOException("任务迁移备份不一致，原文件已保留");
        } else using (FileStream stream = new FileStream(backupPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(legacyBytes, 0, legacyBytes.Length); stream.Flush(true); }
        // The notice goes to a uniquely named temp file first and is then swapped in, so the
        // legacy path never holds a partly written notice. The finally block removes the temp file
        // whenever the swap did not consume it.
        string tempPath = legacyPath + ".upgrade-" + Guid.NewGuid().ToString("N");
        try {
            using (FileStream stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(noticeBytes, 0, noticeBytes.Length); stream.Flush(true); }
            if (File.Exists(legacyPath)) File.Replace(tempPath, legacyPath, null); else File.Move(tempPath, legacyPath);
        } finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
    }
    private SqliteDatabase OpenDatabase() { return new SqliteDatabase(GetDatabasePath(legacyPath)); }
    /// <summary>
    /// Produces 64 lowercase hex characters without dashes, the same form stored under
    /// legacy_sha256, so the string comparisons line up.
    /// </summary>
    private static string Sha256Hex(byte[] data) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
    internal static WangpanClient.DownloadTask CloneTask(WangpanClient.DownloadTask task) { return task.Clone(); }
    /// <summary>
    /// An IOException from the probe counts as no JSON support, which selects the serializer-based
    /// migration and untyped row reading.
    /// </summary>
    private static bool SupportsJson(SqliteDatabase database) { try { return database.QueryString("SELECT json_valid('{}')") == "1"; } catch (IOException) { return false; } }
    /// <summary>
    /// TaskFields, FieldTypes and FieldSetters share indexes, and BuildFieldColumns emits columns
    /// in the same order. FieldTypes and FieldSetters must stay declared after TaskFields, because
    /// static initializers run in text order.
    /// </summary>
    private static readonly FieldInfo[] TaskFields = typeof(WangpanClient.DownloadTask).GetFields();
    private static string BuildFieldColumns() { return string.Join(",", TaskFields.Select(FieldColumnSql)); }
    private static readonly Type[] FieldTypes = TaskFields.Select(GetFieldType).ToArray();
    private static readonly Action<WangpanClient.DownloadTask, object>[] FieldSetters = TaskFields.Select(CreateSetter).ToArray();
    /// <summary>
    /// json_extract gives SQL NULL for both a missing member and an explicit JSON null. For list
    /// fields, the CASE turns an explicit null into the text 'null', so ReadTypedRow can assign
    /// null instead of keeping the constructor default.
    /// </summary>
    private static string FieldColumnSql(FieldInfo field) {
        if (field.FieldType != typeof(List<string>)) return "json_extract(payload,'$." + field.Name + "')";
        return "CASE WHEN json_type(payload,'$." + field.Name + "')='null' THEN 'null' ELSE json_extract(payload,'$." + field.Name + "') END"; }
    private static Type GetFieldType(FieldInfo field) { return field.FieldType; }
    /// <summary>
    /// Expression.Convert unboxes or casts the value, so the value must already be of the field's
    /// type, or null for a reference-type field.
    /// </summary>
    private static Action<WangpanClient.DownloadTask, object> CreateSetter(FieldInfo field) {
        ParameterExpression row = Expression.Parameter(typeof(WangpanClient.DownloadTask), "row"), value = Expression.Parameter(typeof(object), "value");
        return Expression.Lambda<Action<WangpanClient.DownloadTask, object>>(Expression.Assign(Expression.Field(row, field), Expression.Convert(value, field.FieldType)), row, value).Compile(); }
    /// <summary>
    /// Columns 0 to 2 are k, position and payload, so field i is read from column i+3. A NULL
    /// column leaves the constructor's default value. Numbers are parsed with the invariant
    /// culture, and JSON true arrives from json_extract as 1.
    /// </summary>
    private static WangpanClient.DownloadTask ReadTypedRow(SqliteDatabase.SqliteStatement statement) {
        WangpanClient.DownloadTask task = new WangpanClient.DownloadTask(); for (int i = 0; i < TaskFields.Length; i++) { int column = i + 3; if (statement.IsNull(column)) continue; Type type = FieldTypes[i]; string text = statement.GetText(column); object value;
            if (type == typeof(string)) value = text; else if (type == typeof(long)) value = long.Parse(text, CultureInfo.InvariantCulture); else if (type == typeof(int)) value = int.Parse(text, CultureInfo.InvariantCulture); else if (type == typeof(double)) value = double.Parse(text, CultureInfo.InvariantCulture); else if (type == typeof(bool)) value = text == "1"; else value = text == "null" ? null : text == "[]" ? new List<string>() : new JavaScriptSerializer().Deserialize<List<string>>(text);
            FieldSetters[i](task, value); } return task; }
    /// <summary>
    /// Clears and refills payloads and positions, so afterwards they describe exactly the rows
    /// read. A row whose decoded Key is empty or differs from its k column aborts the whole read.
    /// </summary>
    private List<WangpanClient.DownloadTask> ReadRows(SqliteDatabase database, bool typedColumns) {
        List<WangpanClient.DownloadTask> tasks = new List<WangpanClient.DownloadTask>(); payloads.Clear(); positions.Clear();
        using (SqliteDatabase.SqliteStatement statement = database.Prepare("SELECT k,position,payload" + (typedColumns ? "," + BuildFieldColumns() : "") + " FROM task_rows ORDER BY position")) while (statement.Step()) {
            string key = statement.GetText(0), payload = statement.GetText(2);
            WangpanClient.DownloadTask task = typedColumns ? ReadTypedRow(statement) : new JavaScriptSerializer().Deserialize<WangpanClient.DownloadTask>(payload);
            if (task == null || task.Key != key || string.IsNullOrEmpty(key)) throw new IOException("任务数据库身份不一致");
            tasks.Add(task); payloads.Add(key, payload); positions.Add(key, int.Parse(statement.GetText(1), CultureInfo.InvariantCulture)); }
        return tasks;
    }
    internal List<WangpanClient.DownloadTask> LoadTasks() {
        using (SqliteDatabase database = OpenDatabase()) {
            // The CREATE statements are idempotent. A missing schema row in task_meta is what
            // marks the database as not yet migrated.
            database.Execute("CREATE TABLE IF NOT EXISTS task_meta(k TEXT PRIMARY KEY,v TEXT NOT NULL)"); database.Execute("CREATE TABLE IF NOT EXISTS task_rows(k TEXT PRIMARY KEY,position INTEGER NOT NULL,payload TEXT NOT NULL)");
            database.Execute("CREATE INDEX IF NOT EXISTS task_rows_position ON task_rows(position)");
            // A missing or empty legacy file migrates as "[]", a file over 64 MiB is refused, and
            // a leading BOM is stripped before parsing.
            if (database.QueryString("SELECT v FROM task_meta WHERE k='schema'") == null) { byte[] legacyBytes = File.Exists(legacyPath) ? File.ReadAllBytes(legacyPath) : new byte[0]; string legacyJson; if (legacyBytes.Length > 64 * 1024 * 1024) throw new IOException("旧任务记录过大，原文件已保留"); legacyJson = legacyBytes.Length != 0 ? Encoding.UTF8.GetString(legacyBytes).TrimStart('\uFEFF') : "[]";
                List<WangpanClient.DownloadTask> migrated = null; int sourceCount;
                // The whole text is validated in SQL before any row is written: it must be an
                // array, and each element must be an object with a non-empty text Key.
                if (SupportsJson(database)) { if (database.QueryString("SELECT json_valid(?)",legacyJson) != "1" || database.QueryString("SELECT json_type(?)",legacyJson) != "array")
                        throw new IOException("旧任务记录不合法，原文件已保留");
                    // IS NOT 'text' also catches a missing Key, because json_type returns NULL
                    // then.
                    if (database.QueryString("SELECT count(*) FROM json_each(?) WHERE type<>'object' OR json_type(value,'$.Key') IS NOT 'text' OR length(json_extract(value,'$.Key'))=0",legacyJson) != "0")
                        throw new IOException("旧任务编号缺失，原文件已保留");
                    sourceCount = int.Parse(database.QueryString("SELECT count(*) FROM json_each(?)",legacyJson),CultureInfo.InvariantCulture);
                    // The json_each key is the array index, so positions keep the legacy order:
                    // for example, [{"Key":"a"},{"Key":"b"}] becomes rows (a,0) and (b,1). A
                    // duplicate Key violates the primary key, so the insert fails.
                    database.InTransaction(() => { database.Execute("INSERT INTO task_rows(k,position,payload) SELECT json_extract(value,'$.Key'),CAST(key AS INTEGER),value FROM json_each(?)",legacyJson);
                        migrated = ReadRows(database,true);
                        revision = database.QueryString("SELECT v FROM task_meta WHERE k='revision'") ?? "0";
                        // The file is hashed again inside the transaction, so a change since it
                        // was read throws before legacy_sha256 and the schema row are written.
                        if (File.Exists(legacyPath) && Sha256Hex(File.ReadAllBytes(legacyPath)) != Sha256Hex(legacyBytes)) throw new IOException("旧任务记录已变化，请重新打开软件"); database.Execute("INSERT INTO task_meta(k,v) VALUES('legacy_sha256',?)",Sha256Hex(legacyBytes));
                        database.Execute("INSERT INTO task_meta(k,v) VALUES('schema','1')");
                    }); } else { JavaScriptSerializer serializer = new JavaScriptSerializer(); serializer.MaxJsonLength = 64 * 1024 * 1024; var legacyTasks = serializer.Deserialize<List<WangpanClient.DownloadTask>>(legacyJson);
                    sourceCount = legacyTasks.Count; HashSet<string> seenKeys = new HashSet<string>(); List<string> serialized = new List<string>(); foreach (var task in legacyTasks) { if (string.IsNullOrEmpty(task.Key) || !seenKeys.Add(task.Key)) throw new IOException("旧任务编号重复或缺失，原文件已保留"); serialized.Add(JsonHelper.SerializeJson(task)); }
                    database.InTransaction(() => { for (int i = 0; i < legacyTasks.Count; i++) database.Execute("INSERT INTO task_rows(k,position,payload) VALUES(?,?,?)", legacyTasks[i].Key, i, serialized[i]);
                        if (File.Exists(legacyPath) && Sha256Hex(File.ReadAllBytes(legacyPath)) != Sha256Hex(legacyBytes)) throw new IOException("旧任务记录已变化，请重新打开软件"); database.Execute("INSERT INTO task_meta(k,v) VALUES('legacy_sha256',?)",Sha256Hex(legacyBytes));
                        database.Execute("INSERT INTO task_meta(k,v) VALUES('schema','1')");
                    }); }
                // The row count must equal the source element count before the legacy file is
                // touched.
                if (database.QueryString("SELECT count(*) FROM task_rows") != sourceCount.ToString(CultureInfo.InvariantCulture)) throw new IOException("任务迁移核对失败，原文件已保留"); FinalizeMigration(database);
                // On the serializer path migrated stays null, so control falls through to the
                // shared read below, where FinalizeMigration finds the notice and returns early.
                if (migrated != null) return migrated; }
            else if (database.QueryString("SELECT v FROM task_meta WHERE k='schema'") != "1") throw new IOException("任务数据库版本不支持"); FinalizeMigration(database); database.Execute("BEGIN"); try { var tasks = ReadRows(database, SupportsJson(database)); revision = database.QueryString("SELECT v FROM task_meta WHERE k='revision'") ?? "0"; database.Execute("COMMIT"); return tasks; } catch { try { database.Execute("ROLLBACK"); } catch (IOException) { } throw; } } }
    internal void SaveTasks(IList<WangpanClient.DownloadTask> tasks, WangpanClient.DownloadTask[] changed, bool skipSwitchCheck = false) {
        // A full scan is forced when changed is null, when the task count differs from the loaded
        // rows, or when any changed task has an unknown key. Only a full scan can detect removals.
        bool fullScan = changed == null || payloads.Count != tasks.Count || changed.Any(IsUnknown); Dictionary<string, string> changedPayloads = new Dictionary<string, string>(); Dictionary<string, int> changedPositions = new Dictionary<string, int>(); HashSet<string> seenKeys = new HashSet<string>();
        // New keys get positions after the current maximum, so positions 0, 1 and 5 give next = 6.
        // A key already stored keeps its position even if the list order changed.
        int next = positions.Count == 0 ? 0 : positions.Values.Max() + 1;
        if (fullScan) for (int i = 0; i < tasks.Count; i++) { WangpanClient.DownloadTask task = tasks[i]; if (string.IsNullOrEmpty(task.Key) || !seenKeys.Add(task.Key)) throw new IOException("任务编号重复或缺失"); string json = JsonHelper.SerializeJson(task); string stored; int position; if (!positions.TryGetValue(task.Key, out position)) position = next++; if (!payloads.TryGetValue(task.Key, out stored) || stored != json) { changedPayloads[task.Key] = json; changedPositions[task.Key] = position; } }
        else foreach (WangpanClient.DownloadTask task in changed) { string json = JsonHelper.SerializeJson(task); if (payloads[task.Key] != json) { changedPayloads[task.Key] = json; changedPositions[task.Key] = positions[task.Key]; } }
        // With nothing changed and nothing removed, the method returns without opening the
        // database or changing revision.
        string[] removedKeys = fullScan ? payloads.Keys.Where(key => !seenKeys.Contains(key)).ToArray() : new string[0]; if (changedPayloads.Count == 0 && removedKeys.Length == 0) return;
        string newRevision = Guid.NewGuid().ToString("N");
        // skipSwitchCheck skips the pending-switch check; every other save refuses while a switch is
        // pending.
        using (SqliteDatabase database = OpenDatabase()) database.InTransaction(() => { if (!skipSwitchCheck) AuthSwitchJournal.EnsureNoPendingSwitch(legacyPath);
            // Optimistic concurrency: any save by another instance stores a new revision, so this
            // check rejects writes based on stale rows.
            if ((database.QueryString("SELECT v FROM task_meta WHERE k='revision'") ?? "0") != revision) throw new IOException("任务记录已被其他实例更新，请重新打开软件");
            foreach (string key in removedKeys) database.Execute("DELETE FROM task_rows WHERE k=?", key);
            foreach (KeyValuePair<string, string> entry in changedPayloads) database.Execute("INSERT OR REPLACE INTO task_rows(k,position,payload) VALUES(?,?,?)", entry.Key, changedPositions[entry.Key], entry.Value);
            database.Execute("INSERT OR REPLACE INTO task_meta(k,v) VALUES('revision',?)", newRevision); });
        // The in-memory state is updated only after InTransaction returns without throwing, so a
        // failed save leaves payloads, positions and revision as they were.
        revision = newRevision;
        foreach (string key in removedKeys) { payloads.Remove(key); positions.Remove(key); }
        foreach (KeyValuePair<string, string> entry in changedPayloads) { payloads[entry.Key] = entry.Value; positions[entry.Key] = changedPositions[entry.Key]; }
    }
    private bool IsUnknown(WangpanClient.DownloadTask task) { return !payloads.ContainsKey(task.Key); }
    /// <summary>
    /// Replaces any earlier snapshot with the current rows and sets the reset_backup flag in the
    /// same transaction. The revision is not changed.
    /// </summary>
    internal static void BackupTasks(string tasksPath) { using (SqliteDatabase database = new SqliteDatabase(GetDatabasePath(tasksPath))) database.InTransaction(() => { database.Execute("CREATE TABLE IF NOT EXISTS task_reset_backup(k TEXT PRIMARY KEY,position INTEGER,payload TEXT)");
        database.Execute("DELETE FROM task_reset_backup"); database.Execute("INSERT INTO task_reset_backup SELECT k,position,payload FROM task_rows");
        database.Execute("INSERT OR REPLACE INTO task_meta(k,v) VALUES('reset_backup','1')"); }); }
    /// <summary>
    /// Restoring with the flag set replaces all rows with the snapshot. Restoring without the flag
    /// leaves the rows untouched. Passing restore = false deletes all rows.
    /// </summary>
    internal static void RestoreTasks(string tasksPath, bool restore) { using (SqliteDatabase database = new SqliteDatabase(GetDatabasePath(tasksPath))) database.InTransaction(() => { string backupFlag = database.QueryString("SELECT v FROM task_meta WHERE k='reset_backup'");
        if (restore && backupFlag == "1") { database.Execute("DELETE FROM task_rows"); database.Execute("INSERT INTO task_rows SELECT k,position,payload FROM task_reset_backup"); }
        // The flag and snapshot are cleared in every case, and a new revision is stored, so an
        // instance holding the old revision fails its next save.
        if (!restore) database.Execute("DELETE FROM task_rows"); if (backupFlag == "1") database.Execute("DELETE FROM task_reset_backup"); database.Execute("DELETE FROM task_meta WHERE k='reset_backup'");
        database.Execute("INSERT OR REPLACE INTO task_meta(k,v) VALUES('revision',?)", Guid.NewGuid().ToString("N")); }); }
    /// <summary>
    /// Returns before opening the database when its file does not exist.
    /// </summary>
    internal static void ClearResetBackup(string tasksPath) { if (!File.Exists(GetDatabasePath(tasksPath))) return; using (SqliteDatabase database = new SqliteDatabase(GetDatabasePath(tasksPath))) database.InTransaction(() => { if (database.QueryString("SELECT v FROM task_meta WHERE k='reset_backup'") == "1") database.Execute("DELETE FROM task_reset_backup");
        database.Execute("DELETE FROM task_meta WHERE k='reset_backup'"); }); }
}}
namespace Licensing {
/// <summary>
/// Keeps formatted cells by task key. At 256 entries the whole cache is cleared instead of evicting
/// a single entry.
/// </summary>
internal sealed class RowCache {
    private readonly Dictionary<string, CacheEntry> entries = new Dictionary<string, CacheEntry>(); internal int Count { get { return entries.Count; } }
    /// <summary>
    /// Only the fields shown in cells are compared, so a change to any other field does not rebuild
    /// the cells.
    /// </summary>
    internal static bool SameTask(WangpanClient.DownloadTask cached, WangpanClient.DownloadTask current) { return cached.Key == current.Key && cached.Name == current.Name && cached.State == current.State && cached.Done == current.Done && cached.Size == current.Size && cached.Rate == current.Rate && cached.Note == current.Note; }
    internal object GetCell(WangpanClient.DownloadTask task, int column) { if (column < 0 || column >= 5) throw new ArgumentOutOfRangeException("column"); CacheEntry entry;
        if (entries.TryGetValue(task.Key, out entry) && SameTask(entry.Task, task)) return entry.Cells[column];
        if (entries.Count >= 256) entries.Clear(); object[] cells = new object[5]; for (int index = 0; index < cells.Length; index++) cells[index] = BuildCell(task, index);
        // Stores a separate copy of the compared fields, so later changes to the caller's task
        // object are detected on the next lookup.
        entries[task.Key] = new CacheEntry { Task = new WangpanClient.DownloadTask { Key = task.Key, Name = task.Name, State = task.State, Done = task.Done, Size = task.Size, Rate = task.Rate, Note = task.Note }, Cells = cells };
        return cells[column]; }
    private static object BuildCell(WangpanClient.DownloadTask task, int column) { switch(column) { case 0: return task.Name; case 1: return Feedback.StatusText.NormalizeStatus(task.State);
        // For example, Done 512 and Size 2048 give "25.0%", and Rate 10 gives "10.49". Both are
        // formatted with the current culture's decimal separator. With Size 0, the percentage is
        // 100% only when State equals the literal that column 4 also tests.
        case 2: return task.Size != 0 ? (100.0 * task.Done / task.Size).ToString("F1") + "%" : task.State=="完成"?"100%":"0%"; case 3: return task.State=="下载中"?(task.Rate * 1048576.0 / 1000000.0).ToString("F2"):""; default: return task.State=="完成"?"文件已保存，可打开文件。":ErrorReporter.LocalizeMessage(task.Note); } }
    /// <summary>
    /// Task holds the copied fields used for comparison, and Cells holds the five formatted values
    /// in column order.
    /// </summary>
    private sealed class CacheEntry { internal WangpanClient.DownloadTask Task; internal object[] Cells; }
}}
