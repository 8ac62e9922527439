/*
 * Keeps a capped log of feedback events in memory and in a JSON file in one directory, and packs
 * it with local log files into a gzip upload. Start binds the static state to a directory and
 * reloads saved history only when it came from the same assembly build, identified by a SHA-256 of
 * the assembly file; Stop saves the history and unbinds it. The Record methods append through
 * AddEvent, which only marks the list dirty. A five-second timer, or an explicit save, writes it
 * out. Every access to the shared list, path, dirty flag and timer happens under SyncRoot.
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
using Licensing;

namespace Feedback {
	static partial class FeedbackHistory {
		/// <summary>
		/// Monitor locks are reentrant, so methods holding it can call others that take it again,
		/// such as BuildUploadPayload calling PruneAndTouch.
		/// </summary>
		static readonly object SyncRoot = new object();
		/// <summary>
		/// A null historyPath means not started; AddEvent, SaveHistory and BuildUploadPayload check
		/// it before doing anything.
		/// </summary>
		static string historyPath, artifactId;
		static Timer flushTimer;
		/// <summary>
		/// Cleared only after a write succeeds, so a failed save is tried again on the next timer
		/// tick.
		/// </summary>
		static bool isDirty;
		/// <summary>
		/// Kept oldest first, in the order added; PruneEvents relies on this to trim from the
		/// front.
		/// </summary>
		static readonly List<Dictionary<string, object>> events = new List<
			Dictionary<string, object>
		>();

		internal static long UnixTimeNow() =>
			DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		internal static void Start(string directory) {
			string path;
			Dictionary<string, object> saved;
			lock (SyncRoot)
				try {
					path = Path.Combine(directory, "feedback-history.private.json");
					// Starting again for the same file returns at once, keeping the loaded events
					// and timer and adding no second startup event.
					if (historyPath == path)
						return;
					historyPath = path;
					artifactId = JsonHelper.GetString(BuildClientInfo(), "artifact");
					events.Clear();
					// A history file over 10 MiB (10485760 bytes) is not read, so the list starts
					// empty.
					if (
						File.Exists(historyPath) &&
						new FileInfo(historyPath).Length <= 10485760L
					) {
						saved = JsonHelper.DeserializeJson(
							File.ReadAllText(historyPath, Encoding.UTF8)
						);
						// History from a different build (artifact hash mismatch) is dropped, and
						// only entries passing IsValidEvent are kept.
						if (
							JsonHelper.GetString(saved, "artifact") == artifactId &&
							saved.ContainsKey("events")
						)
							foreach (
								var item in JsonHelper.GetObjectList(saved, "events")
									.Where(
										IsValidEvent
									)
							) events.Add(item);
					}
					// Applies the age and count limits to the loaded entries, then writes at once
					// so the file matches the pruned list.
					PruneAndTouch(UnixTimeNow());
					isDirty = true;
					SaveHistory();
					if (flushTimer != null)
						flushTimer.Dispose();
					// Replaces any timer left from a previous directory; the first tick comes
					// after five seconds.
					flushTimer = new Timer(OnFlushTimer, null, 5000, 5000);
				} catch (Exception) {
					// historyPath was already assigned, so recording continues from an empty list.
					events.Clear();
					// A history that could not be read still gets its periodic save.
					if (flushTimer == null)
						flushTimer = new Timer(OnFlushTimer, null, 5000, 5000);
				}
			// Runs outside the lock; AddEvent takes it again and stamps the time.
			AddEvent(
				new Dictionary<string, object> {
					{ "stage", "startup" }, { "outcome", "started" }
				}
			);
		}
		/// <summary>
		/// A loaded event needs a whole-number time and a stage; one without would make pruning
		/// throw and cost the whole history.
		/// </summary>
		static bool IsValidEvent(Dictionary<string, object> item) =>
			item != null &&
			item.TryGetValue("time", out object time) && (time is int || time is long) &&
			item.TryGetValue("stage", out object stage) && stage is string text && text.Length > 0;
		static void PruneNow() => PruneEvents(UnixTimeNow());
		static void PruneEvents(long now) {
			int countBefore = events.Count;
			// 259200 seconds is three days: with now = 1000000, events whose time is below 740800
			// are removed.
			events.RemoveAll(item => JsonHelper.GetLong(item, "time") < now - 259200L);
			// Keeps the newest 1000: with 1005 events, RemoveRange(0, 5) drops the five oldest.
			if (events.Count > 1000)
				events.RemoveRange(0, events.Count - 1000);
			// Only a change in count marks the list dirty, so an idle tick doesn't rewrite the
			// file.
			if (countBefore != events.Count)
				isDirty = true;
		}
		internal static void PruneAndTouch(long now) {
			lock (SyncRoot) {
				PruneEvents(now);
				if (historyPath != null)
					FileTimes.TouchDirectory(
						Path.GetDirectoryName(historyPath),
						DateTimeOffset.FromUnixTimeSeconds(now).UtcDateTime
					);
			}
		}
		static void SaveHistory() {
			if (historyPath != null) {
				// If this write throws, isDirty stays set.
				JsonHelper.WriteAllTextAtomic(
					historyPath,
					JsonHelper.SerializeJson(
						new Dictionary<string, object> {
							{ "artifact", artifactId }, { "events", events }
						}
					)
				);
				isDirty = false;
			}
		}
		internal static void Stop(string directory) {
			lock (SyncRoot) {
				// A Stop for a directory other than the started one is ignored.
				if (historyPath != Path.Combine(directory, "feedback-history.private.json"))
					return;
				// Save failures are swallowed so the timer is still disposed and the state reset.
				try {
					PruneNow();
					SaveHistory();
				} catch (Exception) { }
				if (flushTimer != null)
					flushTimer.Dispose();
				flushTimer = null;
				historyPath = null;
				events.Clear();
			}
		}
		static void AddEvent(Dictionary<string, object> entry) {
			try {
				lock (SyncRoot) {
					if (historyPath == null)
						return;
					// The time is always set here, overwriting any "time" the caller supplied.
					entry["time"] = UnixTimeNow();
					events.Add(entry);
					PruneNow();
					isDirty = true;
				}
			} catch (Exception) { }
		}
		internal static void RecordProviderEvent(
			string stage,
			string provider = "unknown",
			string taskKey = null,
			string outcome = "requested"
		) {
			var entry = new Dictionary<string, object> {
				{ "stage", stage }, { "provider", provider }, { "outcome", outcome }
			};
			if (taskKey != null)
				entry["task"] = ActivationProtocol.HashSha256Hex(Encoding.UTF8.GetBytes(taskKey)).Substring(0, 32);
			AddEvent(entry);
		}
		internal static void RecordRouteEvent(
			string route,
			int status,
			string requestId,
			string code = "ok"
		) {
			// The first match wins: a route containing "auth", "licenses", "devices" or "recovery"
			// is "authorization" even if it also contains "shares"; "/v1/shares/list" becomes
			// "query" and "/v1/ping" becomes "request".
			var entry = new Dictionary<string, object> {
				{
					"stage",
						route.Contains("auth") ||
							route.Contains("licenses") ||
							route.Contains("devices") ||
							route.Contains("recovery")
							? "authorization"
							: route.Contains("shares")
							? "query"
							: "request"
				}, { "status", status }, { "route", route }
			};
			// The request id is kept only as exactly 32 lowercase hex characters, and the code
			// only as 1 to 80 lowercase letters, digits or underscores; otherwise the field is
			// left out.
			if (Regex.IsMatch(requestId ?? "", "\\A[a-f0-9]{32}\\z"))
				entry["request_id"] = requestId;
			if (Regex.IsMatch(code ?? "", "\\A[a-z0-9_]{1,80}\\z"))
				entry["code"] = code;
			AddEvent(entry);
		}
		/// <summary>
		/// Generic types are reduced to their definition, so List&lt;int&gt; is reported as
		/// "System.Collections.Generic.List`1"; Name is used when FullName is null.
		/// </summary>
		static string DescribeType(Type type) =>
			type == null
				? "unknown"
				: (type.IsGenericType ? type.GetGenericTypeDefinition() : type)
					.FullName ??
					type.Name;
		internal static void RecordException(
			Exception exception,
			string stage = "failure",
			string taskKey = null
		) {
			try {
				var entry = new Dictionary<string, object> {
					{ "stage", stage },
					{ "type", DescribeType(exception.GetType()) },
					{ "raw_error", exception.ToString() }
				};
				if (taskKey != null)
					entry["task"] = ActivationProtocol.HashSha256Hex(Encoding.UTF8.GetBytes(taskKey)).Substring(0, 32);
				var apiError = exception as ApiException;
				if (apiError != null) {
					entry["status"] = apiError.StatusCode;
					entry["code"] = apiError.ErrorCategory;
				}
				var serviceError = exception as FeedbackServiceException;
				if (serviceError != null)
					entry["code"] = serviceError.ErrorCode;
				// DescribeFrame reduces each frame to its type and method names; a trace with no
				// frames gives an empty array.
				entry["frames"] = (new StackTrace(exception, true).GetFrames() ??
					new StackFrame[0])
					.Select(DescribeFrame)
					.ToArray();
				AddEvent(entry);
				// Written at once instead of waiting for the timer; this does nothing when not
				// started.
				lock (SyncRoot)
					SaveHistory();
			} catch (Exception) { }
		}
		internal static Dictionary<string, object> BuildClientInfo() {
			var assembly = Assembly.GetExecutingAssembly();
			// The sign of the timezone is added separately because the "hh\:mm" format has none;
			// an offset of minus five hours gives "-05:00".
			var info = new Dictionary<string, object> {
				{ "kind", "windows" },
				{
					"version",
					assembly.GetName().Version.ToString()
				},
				{ "build", assembly.ManifestModule.ModuleVersionId.ToString("N") },
				{
					"system",
					Environment.OSVersion.Version.ToString()
				},
				{
					"timezone",
					(
						TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow) <
							TimeSpan.Zero
							? "-"
							: "+"
					) +
						TimeZoneInfo.Local
							.GetUtcOffset(DateTime.UtcNow)
							.ToString("hh\\:mm")
				},
				{ "network", "unknown" }
			};
			// Left out when the assembly file isn't found; Start compares this hash with the saved
			// history.
			if (File.Exists(assembly.Location))
				info["artifact"] = ActivationProtocol.HashSha256Hex(File.ReadAllBytes(assembly.Location));
			return info;
		}
		static object[] CollectLocalLogs() {
			var directory = Path.GetDirectoryName(historyPath);
			var files = new List<string>();
			// Top-level last-*.json and *.log files, plus everything under logs, walked with a
			// stack instead of recursion.
			files.AddRange(Directory.GetFiles(directory, "last-*.json"));
			files.AddRange(Directory.GetFiles(directory, "*.log"));
			var pending = new Stack<string>();
			var logsDirectory = Path.Combine(directory, "logs");
			if (Directory.Exists(logsDirectory))
				pending.Push(logsDirectory);
			while (pending.Count > 0) {
				var current = pending.Pop();
				// A reparse point such as a symbolic link or junction aborts the whole collection
				// instead of being followed.
				if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
					throw new IOException("日志目录暂时无法读取，请检查后重试。");
				files.AddRange(Directory.GetFiles(current));
				foreach (var child in Directory.GetDirectories(current))
					pending.Push(child);
				// The walk stops once more than 128 candidates are found, before any file is read.
				if (files.Count > 128)
					throw new IOException("日志超过上传限制，请联系管理员后重试。");
			}
			var logs = new List<object>();
			long totalLength = 0;
			// Distinct and ordinal sorting fix the order. The size is taken from FileInfo before
			// reading, so the 10 MiB total or the 128-file limit fails before the file that would
			// exceed it is loaded.
			foreach (var file in files.Distinct().OrderBy(name => name, StringComparer.Ordinal)) {
				if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
					throw new IOException("日志文件暂时无法读取，请检查后重试。");
				if ((totalLength += new FileInfo(file).Length) > 10485760L ||
					logs.Count >= 128)
					throw new IOException("日志超过上传限制，请联系管理员后重试。");
				var data = File.ReadAllBytes(file);
				logs.Add(
					new Dictionary<string, object> {
						{
							"name",
							file.Substring(directory.Length + 1).Replace('\\', '/')
						},
						{ "encoding", "base64" },
						{ "data", Convert.ToBase64String(data) }
					}
				);
			}
			return logs.ToArray();
		}
		// 同一锁内封存，保证事件和日志集合匹配。
		internal static byte[] BuildUploadPayload(Dictionary<string, object> client) {
			lock (SyncRoot) {
				if (historyPath == null)
					throw new IOException("日志暂不可用");
				PruneAndTouch(UnixTimeNow());
				using (var output = new MemoryStream())
				using (var gzip = new GZipStream(output, CompressionMode.Compress, true)) {
					var json = Encoding.UTF8.GetBytes(
						JsonHelper.SerializeJson(
							new Dictionary<string, object> {
								{ "schema", 1 },
								{ "client", client },
								{ "events", events.ToArray() },
								{
									"truncated",
									events.Count >= 1000
								},
								{ "local_logs", CollectLocalLogs() }
							}
						)
					);
					// The raw JSON is capped at 10 MiB and the gzip result at 2 MiB, the
					// attachment size PostFeedbackAsync accepts.
					if (json.Length > 10485760)
						throw new IOException("日志超过上传限制，请联系管理员后重试。");
					gzip.Write(json, 0, json.Length);
					// Disposing flushes the final gzip block; leaveOpen keeps output readable for
					// ToArray.
					gzip.Dispose();
					var compressed = output.ToArray();
					if (compressed.Length > 2097152)
						throw new IOException("日志超过上传限制，请联系管理员后重试。");
					return compressed;
				}
			}
		}
		/// <summary>
		/// Runs on a thread-pool thread; exceptions are swallowed because an unhandled one in a
		/// Timer callback ends the process.
		/// </summary>
		static void OnFlushTimer(object state) {
			lock (SyncRoot)
				try {
					PruneAndTouch(UnixTimeNow());
					if (isDirty)
						SaveHistory();
				} catch (Exception) { }
		}
		/// <summary>
		/// File and line data captured by the StackTrace are not recorded.
		/// </summary>
		static Dictionary<string, object> DescribeFrame(StackFrame frame) {
			var method = frame.GetMethod();
			return new Dictionary<string, object> {
				{ "type", DescribeType(method?.DeclaringType) },
				{ "method", method?.Name ?? "unknown" }
			};
		}
	}
}
