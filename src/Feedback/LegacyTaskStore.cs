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
    private readonly string legacyPath; private string revision; private readonly Dictionary<string, string> payloads = new Dictionary<string, string>(); private readonly Dictionary<string, int> positions = new Dictionary<string, int>();
    internal LegacyTaskStore(string a) { legacyPath = a; }
    internal static string GetDatabasePath(string a) { return a + ".sqlite3"; }
    internal static string GetBackupPath(string a) { return a + ".pre-sqlite.bak"; }
    private void FinalizeMigration(SqliteDatabase c) {
        byte[] d, p = Encoding.UTF8.GetBytes(UpgradedNotice);
        string l = GetBackupPath(legacyPath), pr = legacyPath;
        if (File.Exists(pr) && (File.GetAttributes(pr) & FileAttributes.ReparsePoint) != 0) throw new IOException("旧任务记录不可重定向");
        // A file that already holds exactly the upgrade notice means this step finished earlier,
        // so a second run returns without touching the backup.
        if (File.Exists(pr) && new FileInfo(pr).Length == p.Length && File.ReadAllText(pr,Encoding.UTF8) == UpgradedNotice) return;
        if (File.Exists(pr) && new FileInfo(pr).Length > 64 * 1024 * 1024) throw new IOException("旧任务记录过大，原文件已保留");
        d = File.Exists(pr) ? File.ReadAllBytes(pr) : new byte[0];
        // The legacy bytes must hash to the value recorded at migration time; an absent file
        // hashes as empty input and only passes if the migration also read no file.
        if (Sha256Hex(d) != c.QueryString("SELECT v FROM task_meta WHERE k='legacy_sha256'")) throw new IOException("旧任务文件已变化，请保留文件并联系管理员处理");
        // An existing backup is accepted only if it matches the migrated bytes exactly, so a retry
        // never overwrites a good backup with different content.
        if (File.Exists(l)) {
            if ((File.GetAttributes(l) & FileAttributes.ReparsePoint) != 0 ||
                new FileInfo(l).Length != d.Length || Sha256Hex(File.ReadAllBytes(l)) != Sha256Hex(d)) throw new IOException("任务迁移备份不一致，原文件已保留");
        } else using (FileStream f = new FileStream(l, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(d, 0, d.Length); f.Flush(true); }
        // The notice is written to a fresh uniquely named file and then swapped in, so the legacy
        // path never holds a partly written notice; the finally block removes the temp file if the
        // swap fails.
        pr = legacyPath + ".upgrade-" + Guid.NewGuid().ToString("N");
        try {
            using (FileStream f = new FileStream(pr, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(p, 0, p.Length); f.Flush(true); }
            if (File.Exists(legacyPath)) File.Replace(pr, legacyPath, null); else File.Move(pr, legacyPath);
        } finally { if (File.Exists(pr)) File.Delete(pr); }
    }
    private SqliteDatabase OpenDatabase() { return new SqliteDatabase(GetDatabasePath(legacyPath)); }
    private static string Sha256Hex(byte[] a) { using (SHA256 b = SHA256.Create()) return BitConverter.ToString(b.ComputeHash(a)).Replace("-", "").ToLowerInvariant(); }
    internal static WangpanClient.DownloadTask CloneTask(WangpanClient.DownloadTask a) { return a.Clone(); }
    private static bool SupportsJson(SqliteDatabase a) { try { return a.QueryString("SELECT json_valid('{}')") == "1"; } catch (IOException) { return false; } }
    private static readonly FieldInfo[] TaskFields = typeof(WangpanClient.DownloadTask).GetFields();
    private static string BuildFieldColumns() { return string.Join(",", TaskFields.Select(FieldColumnSql)); }
    private static readonly Type[] FieldTypes = TaskFields.Select(GetFieldType).ToArray();
    private static readonly Action<WangpanClient.DownloadTask, object>[] FieldSetters = TaskFields.Select(CreateSetter).ToArray();
    private static string FieldColumnSql(FieldInfo a) {
        // json_extract turns a JSON array into its text and a JSON null into SQL NULL, which is
        // why list fields need the json_type check.
        if (a.FieldType != typeof(List<string>)) return "json_extract(payload,'$." + a.Name + "')";
        return "CASE WHEN json_type(payload,'$." + a.Name + "')='null' THEN 'null' ELSE json_extract(payload,'$." + a.Name + "') END"; }
    private static Type GetFieldType(FieldInfo a) { return a.FieldType; }
    private static Action<WangpanClient.DownloadTask, object> CreateSetter(FieldInfo a) {
        ParameterExpression r = Expression.Parameter(typeof(WangpanClient.DownloadTask), "row"), v = Expression.Parameter(typeof(object), "value");
        return Expression.Lambda<Action<WangpanClient.DownloadTask, object>>(Expression.Assign(Expression.Field(r, a), Expression.Convert(v, a.FieldType)), r, v).Compile(); }
    private static WangpanClient.DownloadTask ReadTypedRow(SqliteDatabase.SqliteStatement a) {
        // Typed columns start at index 3, after k, position and payload. SQL NULL leaves the field
        // at its default value.
        WangpanClient.DownloadTask b = new WangpanClient.DownloadTask(); for (int i = 0; i < TaskFields.Length; i++) { int c = i + 3; if (a.IsNull(c)) continue; Type t = FieldTypes[i]; string v = a.GetText(c); object w;
            // Lists arrive as the text 'null' or JSON text, and the CASE in FieldColumnSql keeps a
            // JSON null separate from a missing field. Booleans come from json_extract as 1 or 0.
            if (t == typeof(string)) w = v; else if (t == typeof(long)) w = long.Parse(v, CultureInfo.InvariantCulture); else if (t == typeof(int)) w = int.Parse(v, CultureInfo.InvariantCulture); else if (t == typeof(double)) w = double.Parse(v, CultureInfo.InvariantCulture); else if (t == typeof(bool)) w = v == "1"; else w = v == "null" ? null : v == "[]" ? new List<string>() : new JavaScriptSerializer().Deserialize<List<string>>(v);
            FieldSetters[i](b, w); } return b; }
    private List<WangpanClient.DownloadTask> ReadRows(SqliteDatabase a, bool b) {
        List<WangpanClient.DownloadTask> c = new List<WangpanClient.DownloadTask>(); payloads.Clear(); positions.Clear();
        using (SqliteDatabase.SqliteStatement p = a.Prepare("SELECT k,position,payload" + (b ? "," + BuildFieldColumns() : "") + " FROM task_rows ORDER BY position")) while (p.Step()) {
            string d = p.GetText(0), x = p.GetText(2);
            WangpanClient.DownloadTask v = b ? ReadTypedRow(p) : new JavaScriptSerializer().Deserialize<WangpanClient.DownloadTask>(x);
            // Each row's key column must equal the Key inside its payload and be non-empty. Keys
            // then stay unique in payloads because Add throws on a duplicate.
            if (v == null || v.Key != d || string.IsNullOrEmpty(d)) throw new IOException("任务数据库身份不一致");
            c.Add(v); payloads.Add(d, x); positions.Add(d, int.Parse(p.GetText(1), CultureInfo.InvariantCulture)); }
        return c;
    }
    internal List<WangpanClient.DownloadTask> LoadTasks() {
        using (SqliteDatabase a = OpenDatabase()) {
            a.Execute("CREATE TABLE IF NOT EXISTS task_meta(k TEXT PRIMARY KEY,v TEXT NOT NULL)"); a.Execute("CREATE TABLE IF NOT EXISTS task_rows(k TEXT PRIMARY KEY,position INTEGER NOT NULL,payload TEXT NOT NULL)");
            a.Execute("CREATE INDEX IF NOT EXISTS task_rows_position ON task_rows(position)");
            if (a.QueryString("SELECT v FROM task_meta WHERE k='schema'") == null) { byte[] d = File.Exists(legacyPath) ? File.ReadAllBytes(legacyPath) : new byte[0]; string s; if (d.Length > 64 * 1024 * 1024) throw new IOException("旧任务记录过大，原文件已保留"); s = d.Length != 0 ? Encoding.UTF8.GetString(d).TrimStart('\uFEFF') : "[]";
                List<WangpanClient.DownloadTask> t = null; int n;
                if (SupportsJson(a)) { if (a.QueryString("SELECT json_valid(?)",s) != "1" || a.QueryString("SELECT json_type(?)",s) != "array")
                        throw new IOException("旧任务记录不合法，原文件已保留");
                    // Every element must be an object with a non-empty text Key before any row is
                    // inserted. Duplicate keys are caught later by the PRIMARY KEY constraint.
                    if (a.QueryString("SELECT count(*) FROM json_each(?) WHERE type<>'object' OR json_type(value,'$.Key') IS NOT 'text' OR length(json_extract(value,'$.Key'))=0",s) != "0")
                        throw new IOException("旧任务编号缺失，原文件已保留");
                    n = int.Parse(a.QueryString("SELECT count(*) FROM json_each(?)",s),CultureInfo.InvariantCulture);
                    // The array index from json_each becomes the position, so the original list
                    // order is kept.
                    a.InTransaction(() => { a.Execute("INSERT INTO task_rows(k,position,payload) SELECT json_extract(value,'$.Key'),CAST(key AS INTEGER),value FROM json_each(?)",s);
                        t = ReadRows(a,true);
                        revision = a.QueryString("SELECT v FROM task_meta WHERE k='revision'") ?? "0";
                        // Re-reading the legacy file inside the transaction catches a write that
                        // landed after it was first read; throwing here rolls back the inserted
                        // rows, so no schema marker or hash is stored for a half-seen file.
                        if (File.Exists(legacyPath) && Sha256Hex(File.ReadAllBytes(legacyPath)) != Sha256Hex(d)) throw new IOException("旧任务记录已变化，请重新打开软件"); a.Execute("INSERT INTO task_meta(k,v) VALUES('legacy_sha256',?)",Sha256Hex(d));
                        a.Execute("INSERT INTO task_meta(k,v) VALUES('schema','1')");
                    }); } else { JavaScriptSerializer m = new JavaScriptSerializer(); m.MaxJsonLength = 64 * 1024 * 1024; var z = m.Deserialize<List<WangpanClient.DownloadTask>>(s);
                    n = z.Count; HashSet<string> k = new HashSet<string>(); List<string> j = new List<string>(); foreach (var v in z) { if (string.IsNullOrEmpty(v.Key) || !k.Add(v.Key)) throw new IOException("旧任务编号重复或缺失，原文件已保留"); j.Add(JsonHelper.SerializeJson(v)); }
                    a.InTransaction(() => { for (int i = 0; i < z.Count; i++) a.Execute("INSERT INTO task_rows(k,position,payload) VALUES(?,?,?)", z[i].Key, i, j[i]);
                        if (File.Exists(legacyPath) && Sha256Hex(File.ReadAllBytes(legacyPath)) != Sha256Hex(d)) throw new IOException("旧任务记录已变化，请重新打开软件"); a.Execute("INSERT INTO task_meta(k,v) VALUES('legacy_sha256',?)",Sha256Hex(d));
                        a.Execute("INSERT INTO task_meta(k,v) VALUES('schema','1')");
                    }); }
                // The row count must match the number of source elements before the legacy file is
                // replaced with the notice.
                if (a.QueryString("SELECT count(*) FROM task_rows") != n.ToString(CultureInfo.InvariantCulture)) throw new IOException("任务迁移核对失败，原文件已保留"); FinalizeMigration(a);
                if (t != null) return t; }
            else if (a.QueryString("SELECT v FROM task_meta WHERE k='schema'") != "1") throw new IOException("任务数据库版本不支持"); FinalizeMigration(a); a.Execute("BEGIN"); try { var o = ReadRows(a, SupportsJson(a)); revision = a.QueryString("SELECT v FROM task_meta WHERE k='revision'") ?? "0"; a.Execute("COMMIT"); return o; } catch { try { a.Execute("ROLLBACK"); } catch (IOException) { } throw; } } }
    internal void SaveTasks(IList<WangpanClient.DownloadTask> a, WangpanClient.DownloadTask[] b, bool c = false) {
        // The full scan runs when no changed tasks are given, when the count differs from the
        // loaded rows, or when a given task is unknown. Otherwise only the given tasks are
        // compared, and removals can only be seen in the full scan.
        bool d = b == null || payloads.Count != a.Count || b.Any(IsUnknown); Dictionary<string, string> p = new Dictionary<string, string>(); Dictionary<string, int> q = new Dictionary<string, int>(); HashSet<string> v = new HashSet<string>();
        // New keys get positions after the current maximum, so positions held by earlier rows are
        // never reused. With positions {0, 1, 5}, the next two new tasks get 6 and 7.
        int next = positions.Count == 0 ? 0 : positions.Values.Max() + 1;
        // A stored row is written only if its serialized JSON differs from the cached payload;
        // unchanged tasks cost no write.
        if (d) for (int i = 0; i < a.Count; i++) { WangpanClient.DownloadTask t = a[i]; if (string.IsNullOrEmpty(t.Key) || !v.Add(t.Key)) throw new IOException("任务编号重复或缺失"); string s = JsonHelper.SerializeJson(t); string o; int w; if (!positions.TryGetValue(t.Key, out w)) w = next++; if (!payloads.TryGetValue(t.Key, out o) || o != s) { p[t.Key] = s; q[t.Key] = w; } }
        else foreach (WangpanClient.DownloadTask t in b) { string s = JsonHelper.SerializeJson(t); if (payloads[t.Key] != s) { p[t.Key] = s; q[t.Key] = positions[t.Key]; } }
        string[] m = d ? payloads.Keys.Where(n => !v.Contains(n)).ToArray() : new string[0]; if (p.Count == 0 && m.Length == 0) return;
        string r = Guid.NewGuid().ToString("N");
        // The flag c skips the pending-switch check; every other save refuses while a switch is
        // pending.
        using (SqliteDatabase s = OpenDatabase()) s.InTransaction(() => { if (!c) AuthSwitchJournal.EnsureNoPendingSwitch(legacyPath);
            // The revision read at load or last save must still be current. Another instance's
            // save changes it, and this save then aborts instead of overwriting that instance's
            // changes.
            if ((s.QueryString("SELECT v FROM task_meta WHERE k='revision'") ?? "0") != revision) throw new IOException("任务记录已被其他实例更新，请重新打开软件");
            foreach (string n in m) s.Execute("DELETE FROM task_rows WHERE k=?", n);
            foreach (KeyValuePair<string, string> x in p) s.Execute("INSERT OR REPLACE INTO task_rows(k,position,payload) VALUES(?,?,?)", x.Key, q[x.Key], x.Value);
            s.Execute("INSERT OR REPLACE INTO task_meta(k,v) VALUES('revision',?)", r); });
        // The in-memory caches are updated only after the transaction commits, so a failed save
        // leaves them matching the database.
        revision = r;
        foreach (string n in m) { payloads.Remove(n); positions.Remove(n); }
        foreach (KeyValuePair<string, string> x in p) { payloads[x.Key] = x.Value; positions[x.Key] = q[x.Key]; }
    }
    private bool IsUnknown(WangpanClient.DownloadTask a) { return !payloads.ContainsKey(a.Key); }
    internal static void BackupTasks(string a) { using (SqliteDatabase b = new SqliteDatabase(GetDatabasePath(a))) b.InTransaction(() => { b.Execute("CREATE TABLE IF NOT EXISTS task_reset_backup(k TEXT PRIMARY KEY,position INTEGER,payload TEXT)");
        b.Execute("DELETE FROM task_reset_backup"); b.Execute("INSERT INTO task_reset_backup SELECT k,position,payload FROM task_rows");
        b.Execute("INSERT OR REPLACE INTO task_meta(k,v) VALUES('reset_backup','1')"); }); }
    internal static void RestoreTasks(string a, bool b) { using (SqliteDatabase c = new SqliteDatabase(GetDatabasePath(a))) c.InTransaction(() => { string d = c.QueryString("SELECT v FROM task_meta WHERE k='reset_backup'");
        // Restoring replaces the rows only when a backup is flagged. Passing false clears the rows
        // instead.
        if (b && d == "1") { c.Execute("DELETE FROM task_rows"); c.Execute("INSERT INTO task_rows SELECT k,position,payload FROM task_reset_backup"); }
        if (!b) c.Execute("DELETE FROM task_rows"); if (d == "1") c.Execute("DELETE FROM task_reset_backup"); c.Execute("DELETE FROM task_meta WHERE k='reset_backup'");
        // A new revision forces any open instance to fail its next save rather than overwrite the
        // restored or cleared rows.
        c.Execute("INSERT OR REPLACE INTO task_meta(k,v) VALUES('revision',?)", Guid.NewGuid().ToString("N")); }); }
    /// <summary>
    /// When no database file exists, this returns early rather than creating an empty database.
    /// </summary>
    internal static void ClearResetBackup(string a) { if (!File.Exists(GetDatabasePath(a))) return; using (SqliteDatabase b = new SqliteDatabase(GetDatabasePath(a))) b.InTransaction(() => { if (b.QueryString("SELECT v FROM task_meta WHERE k='reset_backup'") == "1") b.Execute("DELETE FROM task_reset_backup");
        b.Execute("DELETE FROM task_meta WHERE k='reset_backup'"); }); }
}}
namespace Licensing {
internal sealed class RowCache {
    private readonly Dictionary<string, CacheEntry> entries = new Dictionary<string, CacheEntry>(); internal int Count { get { return entries.Count; } }
    internal static bool SameTask(WangpanClient.DownloadTask b, WangpanClient.DownloadTask c) { return b.Key == c.Key && b.Name == c.Name && b.State == c.State && b.Done == c.Done && b.Size == c.Size && b.Rate == c.Rate && b.Note == c.Note; }
    internal object GetCell(WangpanClient.DownloadTask b, int c) { if (c < 0 || c >= 5) throw new ArgumentOutOfRangeException("column"); CacheEntry d;
        if (entries.TryGetValue(b.Key, out d) && SameTask(d.Task, b)) return d.Cells[c];
        // Once 256 entries are held, the whole cache is cleared instead of evicting single
        // entries.
        if (entries.Count >= 256) entries.Clear(); object[] e = new object[5]; for (int f = 0; f < e.Length; f++) e[f] = BuildCell(b, f);
        // A snapshot of the compared fields is stored, because the live task object may change in
        // place and would then always match itself.
        entries[b.Key] = new CacheEntry { Task = new WangpanClient.DownloadTask { Key = b.Key, Name = b.Name, State = b.State, Done = b.Done, Size = b.Size, Rate = b.Rate, Note = b.Note }, Cells = e };
        return e[c]; }
    private static object BuildCell(WangpanClient.DownloadTask b, int c) { switch(c) { case 0: return b.Name; case 1: return Feedback.StatusText.NormalizeStatus(b.State);
        // Progress is Done/Size, for example 512 of 2048 gives "25.0%". Speed is Rate × 1048576 /
        // 1000000, for example 1 gives "1.05".
        case 2: return b.Size != 0 ? (100.0 * b.Done / b.Size).ToString("F1") + "%" : b.State=="完成"?"100%":"0%"; case 3: return b.State=="下载中"?(b.Rate * 1048576.0 / 1000000.0).ToString("F2"):""; default: return b.State=="完成"?"文件已保存，可打开文件。":ErrorReporter.LocalizeMessage(b.Note); } }
    private sealed class CacheEntry { internal WangpanClient.DownloadTask Task; internal object[] Cells; }
}}
