/*
 * Keeps a bounded, time-limited list of diagnostic events in memory and in a JSON file, and packs
 * them with local log files into a gzip upload. Initialize binds to a directory, reloads stored
 * events only if they carry the same executable hash, and starts a timer that prunes and saves
 * when changes are pending. Shutdown for the same directory saves and unbinds. The record methods
 * build entries, hash any task text, and pass them to Append, which drops them while no directory
 * is bound. SyncRoot guards all shared static state, including for timer callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace App.Sharing {
    internal static partial class FeedbackHistory {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Kept in append order, oldest first, which the count trim relies on.
        /// </summary>
        private static readonly List<Dictionary<string, object>> Events = new List<Dictionary<string, object>>();
        /// <summary>
        /// A null historyPath means unbound: Append, Save and the upload all check for it.
        /// </summary>
        private static string artifactHash, historyPath;
        private static Timer flushTimer;
        /// <summary>
        /// Set when events change and cleared only after a successful Save, so the timer rewrites
        /// the file only when needed.
        /// </summary>
        private static bool dirty;
        internal static long UnixNow() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        internal static void Initialize(string directory) {
            lock (SyncRoot) {
                try {
                    var path = Path.Combine(directory, "feedback-history.private.json");
                    // Returning here leaves the whole method, so a repeat call for the same
                    // directory adds no second startup event.
                    if (historyPath == path) return;
                    historyPath = path;
                    artifactHash = JsonHelper.GetString(BuildClientInfo(), "artifact");
                    Events.Clear();
                    // A file over 10 MiB (10485760 bytes) is ignored and history starts empty.
                    if (File.Exists(historyPath) && new FileInfo(historyPath).Length <= 10485760) {
                        var stored = JsonHelper.DeserializeJson(File.ReadAllText(historyPath, Encoding.UTF8));
                        // History written by a different executable hash is discarded; malformed
                        // entries are skipped one by one.
                        if (JsonHelper.GetString(stored, "artifact") == artifactHash && stored.ContainsKey("events")) foreach (var item in JsonHelper.GetObjectList(stored, "events")) if (IsValidEvent(item)) Events.Add(item);
                    }
                    PruneAndTouch(UnixNow()); dirty = true; Save();
                    flushTimer?.Dispose();
                    // Flushes every 5 seconds after a 5-second first delay; the old timer is
                    // disposed first, so only one runs.
                    flushTimer = new Timer(OnTimer, null, 5000, 5000);
                } catch (Exception) {
                    // historyPath may already be set here, so later events are still recorded and
                    // saved; the timer saves them periodically.
                    Events.Clear();
                    if (flushTimer == null) flushTimer = new Timer(OnTimer, null, 5000, 5000);
                }
            }
            Append(new Dictionary<string, object> { ["stage"] = "startup", ["outcome"] = "started" });
        }
        private static void PruneNow() => RemoveExpired(UnixNow());
        private static void RemoveExpired(long now) {
            var before = Events.Count;
            // 259200 seconds is 72 hours; with now = 1,000,000, events older than 740,800 are
            // dropped.
            Events.RemoveAll(item => JsonHelper.GetLong(item, "time") < now - 259200);
            // Keeps the newest 1000; with 1005 events, the first 5 are removed.
            if (Events.Count > 1000) Events.RemoveRange(0, Events.Count - 1000);
            if (before != Events.Count) dirty = true;
        }
        /// <summary>
        /// Also refreshes the directory timestamp to now, even when nothing expired.
        /// </summary>
        internal static void PruneAndTouch(long now) { lock (SyncRoot) { RemoveExpired(now); if (historyPath != null) FileTimestamps.TouchDirectory(Path.GetDirectoryName(historyPath), DateTimeOffset.FromUnixTimeSeconds(now).UtcDateTime); } }
        private static void Save() {
            if (historyPath != null) { JsonHelper.WriteAllTextAtomic(historyPath, JsonHelper.SerializeJson(new Dictionary<string, object> { ["artifact"] = artifactHash, ["events"] = Events })); dirty = false; }
        }
        /// <summary>
        /// Ignored unless the directory matches the bound one; save errors are swallowed so
        /// unbinding still happens.
        /// </summary>
        internal static void Shutdown(string directory) {
            lock (SyncRoot) {
                if (historyPath != Path.Combine(directory, "feedback-history.private.json")) return;
                try { PruneNow(); Save(); } catch (Exception) { }
                flushTimer?.Dispose(); flushTimer = null; historyPath = null; Events.Clear();
            }
        }
        private static void Append(Dictionary<string, object> entry) {
            try {
                lock (SyncRoot) {
                    if (historyPath == null) return;
                    // The entry itself is stamped with the time, so callers must not reuse the
                    // dictionary.
                    entry["time"] = UnixNow(); Events.Add(entry); PruneNow(); dirty = true;
                }
            } catch (Exception) { }
        }
        internal static void RecordStageEvent(string stage, string provider = "unknown", string task = null, string outcome = "requested") {
            var entry = new Dictionary<string, object> { ["stage"] = stage, ["provider"] = provider, ["outcome"] = outcome };
            // Stores only the first 32 hex digits of the SHA-256, never the task text.
            if (task != null) entry["task"] = ActivationProtocol.HashSha256Hex(Encoding.UTF8.GetBytes(task)).Substring(0, 32);
            Append(entry);
        }
        internal static void RecordRouteEvent(string route, int status, string requestId, string code = "ok") {
            // Authorization terms are checked first, so "/shares/auth" counts as authorization,
            // not query.
            var stage = route.Contains("auth") || route.Contains("licenses") || route.Contains("devices") || route.Contains("recovery") ? "authorization" : route.Contains("shares") ? "query" : "request";
            var entry = new Dictionary<string, object> { ["stage"] = stage, ["status"] = status, ["route"] = route };
            // A request id or code that does not match its pattern is left out instead of stored.
            if (Regex.IsMatch(requestId ?? "", @"\A[a-f0-9]{32}\z")) entry["request_id"] = requestId;
            if (Regex.IsMatch(code ?? "", @"\A[a-z0-9_]{1,80}\z")) entry["code"] = code;
            Append(entry);
        }
        private static string DescribeType(Type type) {
            if (type == null) return "unknown";
            // Uses the open generic definition, so type arguments never show up in the name.
            if (type.IsGenericType) type = type.GetGenericTypeDefinition();
            return type.FullName ?? type.Name;
        }
        internal static void RecordError(Exception error, string stage = "failure", string task = null) {
            try {
                var entry = new Dictionary<string, object> { ["stage"] = stage, ["type"] = DescribeType(error.GetType()), ["raw_error"] = error.ToString() };
                if (task != null) entry["task"] = ActivationProtocol.HashSha256Hex(Encoding.UTF8.GetBytes(task)).Substring(0, 32);
                if (error is ServiceException serviceError) { entry["status"] = serviceError.HttpStatus; entry["code"] = serviceError.ErrorCode; }
                // If an error is both kinds, this code replaces the service code.
                if (error is CodedException codedError) entry["code"] = codedError.ErrorCode;
                entry["frames"] = (new StackTrace(error, true).GetFrames() ?? new StackFrame[0]).Select(DescribeFrame).ToArray(); Append(entry);
                // Errors are saved at once instead of waiting for the timer.
                lock (SyncRoot) Save();
            } catch (Exception) { }
        }
        internal static Dictionary<string, object> BuildClientInfo() {
            var assembly = Assembly.GetExecutingAssembly();
            // The offset format has no sign, so it is prefixed: an offset of minus five hours
            // gives "05:00" and becomes "-05:00".
            var info = new Dictionary<string, object> { ["kind"] = "windows", ["version"] = assembly.GetName().Version.ToString(), ["build"] = assembly.ManifestModule.ModuleVersionId.ToString("N"), ["system"] = Environment.OSVersion.Version.ToString(), ["timezone"] = (TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow) < TimeSpan.Zero ? "-" : "+") + TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).ToString("hh\\:mm"), ["network"] = "unknown" };
            // When the assembly file is missing, no artifact is added and the history hash becomes
            // null.
            if (File.Exists(assembly.Location)) info["artifact"] = ActivationProtocol.HashSha256Hex(File.ReadAllBytes(assembly.Location));
            return info;
        }
        /// <summary>
        /// Callers must hold SyncRoot with historyPath set; logs must be real directories and
        /// files, and the walk stops once more than 128 files are found.
        /// </summary>
        private static object[] CollectLocalLogs() {
            var root = Path.GetDirectoryName(historyPath);
            var files = new List<string>();
            files.AddRange(Directory.GetFiles(root, "last-*.json"));
            files.AddRange(Directory.GetFiles(root, "*.log"));
            var pending = new Stack<string>();
            var logs = Path.Combine(root, "logs");
            if (Directory.Exists(logs)) pending.Push(logs);
            while (pending.Count > 0) {
                var folder = pending.Pop();
                if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) throw new IOException("日志目录暂时无法读取，请检查后重试。");
                files.AddRange(Directory.GetFiles(folder));
                foreach (var child in Directory.GetDirectories(folder)) pending.Push(child);
                if (files.Count > 128) throw new IOException("日志超过上传限制，请联系管理员后重试。");
            }
            var result = new List<object>();
            long total = 0;
            // Sorted by ordinal path for stable order; each name is relative with forward slashes,
            // so root\logs\a\x.log becomes "logs/a/x.log", and the total may not pass 10 MiB.
            foreach (var file in files.Distinct().OrderBy(Identity, StringComparer.Ordinal)) {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("日志文件暂时无法读取，请检查后重试。");
                total += new FileInfo(file).Length;
                if (total > 10485760 || result.Count >= 128) throw new IOException("日志超过上传限制，请联系管理员后重试。");
                var data = File.ReadAllBytes(file);
                result.Add(new Dictionary<string, object> { ["name"] = file.Substring(root.Length + 1).Replace('\\', '/'), ["encoding"] = "base64", ["data"] = Convert.ToBase64String(data) });
            }
            return result.ToArray();
        }
        internal static byte[] BuildUploadPayload(Dictionary<string, object> client) {
            lock (SyncRoot) {
                if (historyPath == null) throw new IOException("日志暂不可用");
                PruneAndTouch(UnixNow());
                using (var buffer = new MemoryStream()) {
                    // leaveOpen keeps the buffer usable after the gzip stream is disposed, and
                    // that disposal flushes the last compressed bytes before ToArray.
                    using (var gzip = new GZipStream(buffer, CompressionMode.Compress, true)) {
                        // Truncated is true at 1000 events, the cap, because older events may have
                        // been dropped.
                        var json = Encoding.UTF8.GetBytes(JsonHelper.SerializeJson(new Dictionary<string, object> { ["schema"] = 1, ["client"] = client, ["events"] = Events.ToArray(), ["truncated"] = Events.Count >= 1000, ["local_logs"] = CollectLocalLogs() }));
                        if (json.Length > 10485760) throw new IOException("日志超过上传限制，请联系管理员后重试。");
                        gzip.Write(json, 0, json.Length);
                    }
                    var compressed = buffer.ToArray();
                    // The uncompressed JSON may be up to 10 MiB, and the compressed payload up to
                    // 2 MiB (2097152 bytes).
                    if (compressed.Length > 2097152) throw new IOException("日志超过上传限制，请联系管理员后重试。");
                    return compressed;
                }
            }
        }
        private static void OnTimer(object state) {
            // Errors are swallowed so a failed flush never crashes the timer thread; dirty stays
            // set and the next tick retries.
            lock (SyncRoot) { try { PruneAndTouch(UnixNow()); if (dirty) Save(); } catch (Exception) { } }
        }
        /// <summary>
        /// Records only type and method names, with no file paths or line numbers.
        /// </summary>
        private static Dictionary<string, object> DescribeFrame(StackFrame frame) {
            var method = frame.GetMethod();
            return new Dictionary<string, object> { ["type"] = DescribeType(method?.DeclaringType), ["method"] = method?.Name ?? "unknown" };
        }
        private static string Identity(string value) => value;
    }
}
