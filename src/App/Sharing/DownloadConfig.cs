/*
 * Loads a JSON settings file that holds a download folder and a server URL, tracks whether that
 * file is missing, blank or unreadable, and writes changes back. The constructor reads the file
 * once: a missing file or blank output means initialization is needed, and any other read failure
 * marks the file corrupt and keeps the error text. The three public writers run one at a time on a
 * shared task chain, and all of them end in Persist. Persist writes a copy of the settings through
 * the injected writer and only then updates in-memory state under the lock. The default folder is
 * the shell Downloads folder, or else the profile's Downloads folder, with an Ixrabex subfolder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using App.Media;

namespace App.Sharing {
    internal sealed class DownloadConfig {
        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(ref Guid folderId, uint flags, IntPtr token, out IntPtr path);
        /// <summary>
        /// Guards every mutable field, so each property returns a value consistent with the last
        /// Persist or the constructor.
        /// </summary>
        private readonly object sync = new object();
        private readonly string configPath;
        private readonly Func<string> defaultFolderProvider;
        private readonly Action<string, long> verifyFolder;
        private readonly Action<string, string> writeFile;
        /// <summary>
        /// Tail of the serialized work chain; it starts already completed so the first queued
        /// action runs at once.
        /// </summary>
        private System.Threading.Tasks.Task queue = System.Threading.Tasks.Task.FromResult(0);
        private System.Collections.Generic.Dictionary<string, object> settings = new System.Collections.Generic.Dictionary<string, object>();
        /// <summary>
        /// The server default survives only when the file cannot be read; a readable file replaces
        /// it with whatever is stored under "server".
        /// </summary>
        private string output = "", suggestedOutput = "", server = "http://127.0.0.1:18765", readError = "", initializationError = "";
        private string backupPath = "";
        private bool needsInitialization, isCorrupt;
        /// <summary>
        /// Any delegate left null falls back to the real folder lookup, directory check or atomic
        /// writer.
        /// </summary>
        internal DownloadConfig(string path, Func<string> defaultFolder = null, Action<string, long> verify = null, Action<string, string> write = null) {
            configPath = Path.GetFullPath(path);
            defaultFolderProvider = defaultFolder ?? GetDefaultDownloadRoot;
            verifyFolder = verify ?? SaveDirectoryValidator.VerifySaveDirectory;
            writeFile = write ?? JsonHelper.WriteAllTextAtomic;
            try {
                var stored = JsonHelper.DeserializeJson(File.ReadAllText(configPath));
                // A null result goes to the general catch below, so it is reported as corrupt
                // rather than as needing initialization.
                if (stored == null) throw new IOException("配置内容不是有效的设置对象");
                settings = stored;
                server = JsonHelper.GetString(settings, "server");
                output = JsonHelper.GetString(settings, "output");
                // A whitespace-only output counts as unset and is blanked, so Output never returns
                // stray spaces.
                needsInitialization = string.IsNullOrWhiteSpace(output);
                if (needsInitialization) output = "";
            } catch (FileNotFoundException) { needsInitialization = true; } catch (DirectoryNotFoundException) { needsInitialization = true; } catch (Exception error) { isCorrupt = true; readError = error.Message; output = ""; }
            // A default-folder lookup failure is kept in InitializationError, and SuggestedOutput
            // stays empty.
            if (output.Length > 0) suggestedOutput = output;
            else { try { suggestedOutput = defaultFolderProvider(); } catch (Exception error) { initializationError = error.Message; } }
        }
        internal string Output { get { lock (sync) return output; } }
        internal string SuggestedOutput { get { lock (sync) return suggestedOutput; } }
        internal string Server { get { lock (sync) return server; } }
        internal bool NeedsInitialization { get { lock (sync) return needsInitialization; } }
        internal bool IsCorrupt { get { lock (sync) return isCorrupt; } }
        internal string ReadError { get { lock (sync) return readError; } }
        internal string InitializationError { get { lock (sync) return initializationError; } }
        internal string BackupPath { get { lock (sync) return backupPath; } }
        /// <summary>
        /// Each action chains after the previous one; ContinueWith runs whether that step faulted
        /// or not, so one failure never blocks later saves, while the returned task faults if this
        /// action throws.
        /// </summary>
        private Task Enqueue(Action action) {
            lock (sync) return queue = queue.ContinueWith(previous => action(), TaskScheduler.Default);
        }
        internal Task SetOutputAsync(string serverUrl) {
            return Enqueue(() => {
                // Acts only on a missing or blank folder that is not corrupt; otherwise the task
                // completes without writing.
                lock (sync) if (!needsInitialization || isCorrupt) return;
                try {
                    var folder = NormalizeFolder(defaultFolderProvider());
                    // Published before verification so the caller can show the folder that was
                    // tried even if the check below throws.
                    lock (sync) suggestedOutput = folder;
                    verifyFolder(folder, 0);
                    Persist(folder, serverUrl, false);
                } catch (Exception error) {
                    // Recorded, then rethrown so the returned task faults.
                    lock (sync) initializationError = error.Message;
                    throw;
                }
            });
        }
        /// <summary>
        /// The only writer that passes replaceCorrupt as true, so it can overwrite an unreadable
        /// file after backing it up.
        /// </summary>
        internal Task SetOutputAndServerAsync(string folderInput, string serverUrl) {
            return Enqueue(() => {
                var folder = NormalizeFolder(folderInput);
                verifyFolder(folder, 0);
                Persist(folder, serverUrl, true);
            });
        }
        /// <summary>
        /// Rewrites the current folder with a new server URL, skipping corrupt or uninitialized
        /// state and not re-verifying the folder.
        /// </summary>
        internal Task ReapplyOutputAsync(string serverUrl) {
            return Enqueue(() => {
                string folder;
                lock (sync) {
                    if (isCorrupt || needsInitialization || string.IsNullOrWhiteSpace(output)) return;
                    folder = output;
                }
                Persist(folder, serverUrl, false);
            });
        }
        private void Persist(string folder, string serverUrl, bool replaceCorrupt) {
            System.Collections.Generic.Dictionary<string, object> updated;
            bool corrupt;
            lock (sync) {
                // Works on a copy, so unrelated stored keys are kept and in-memory settings stay
                // untouched if the write fails.
                updated = new System.Collections.Generic.Dictionary<string, object>(settings);
                corrupt = isCorrupt;
            }
            if (corrupt) {
                if (!replaceCorrupt) throw new IOException("配置无法读取，原文件已保留，请重新保存下载目录。");
                // Yields a name like settings.json.corrupt-<17-digit UTC stamp>-<32 hex
                // digits>.bak; the GUID keeps names distinct within one millisecond, because
                // File.Copy refuses to overwrite.
                var backup = configPath + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".bak";
                File.Copy(configPath, backup);
                lock (sync) backupPath = backup;
            }
            updated["server"] = serverUrl ?? "";
            updated["output"] = folder;
            // If writing throws, nothing below runs and all flags keep their previous values.
            writeFile(configPath, JsonHelper.SerializeJson(updated));
            lock (sync) {
                settings = updated;
                output = folder;
                suggestedOutput = folder;
                server = serverUrl ?? "";
                needsInitialization = false;
                isCorrupt = false;
                readError = "";
                initializationError = "";
            }
        }
        /// <summary>
        /// Accepts only a drive-rooted absolute path; for example, "  d:/Media  " is trimmed,
        /// passes the drive check and GetFullPath returns "d:\Media", while "Media" or a UNC path
        /// is rejected.
        /// </summary>
        internal static string NormalizeFolder(string input) {
            var trimmed = (input ?? "").Trim();
            if (!IsDriveRootedPath(trimmed)) throw new IOException("请输入完整的本地文件夹路径。");
            try {
                // A colon after the drive letter, as in "C:\a:b", is rejected; the
                // ArgumentException is turned into the user message below.
                if (trimmed.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || trimmed.IndexOf(':', 2) >= 0) throw new ArgumentException();
                return Path.GetFullPath(trimmed);
            } catch (PathTooLongException error) {
                throw new IOException("保存路径过长，请选择较短目录", error);
            } catch (Exception error) {
                if (error is ArgumentException || error is NotSupportedException) throw new IOException("请输入完整的本地文件夹路径。", error);
                throw;
            }
        }
        /// <summary>
        /// Needs an ASCII drive letter, a colon and a separator, so "C:" and "C:foo" fail.
        /// </summary>
        private static bool IsDriveRootedPath(string path) => path != null && path.Length >= 3 && (path[0] >= 'A' && path[0] <= 'Z' || path[0] >= 'a' && path[0] <= 'z') && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
        internal static string GetDefaultDownloadRoot() => ResolveDownloadRoot(GetShellDownloadsFolder, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        /// <summary>
        /// Takes a drive path from the provider through NormalizeFolder, or a UNC path with at
        /// least a server and share part and no colon; for example, "\\srv\share\dl" has three
        /// parts and is accepted, while "\\srv" falls back. Provider errors are swallowed, but an
        /// invalid userProfile in the fallback throws to the caller.
        /// </summary>
        internal static string ResolveDownloadRoot(Func<string> downloadsProvider, string userProfile) {
            string root = null;
            try {
                var downloads = downloadsProvider();
                if (IsDriveRootedPath(downloads)) root = NormalizeFolder(downloads);
                else if (!string.IsNullOrWhiteSpace(downloads) && downloads.StartsWith(@"\\", StringComparison.Ordinal) && downloads.IndexOfAny(Path.GetInvalidPathChars()) < 0 && downloads.IndexOf(':') < 0 && downloads.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Length >= 2) root = Path.GetFullPath(downloads);
            } catch (Exception) { }
            if (root == null) root = Path.Combine(NormalizeFolder(userProfile), "Downloads");
            // The result is always a "Ixrabex" subfolder of the chosen root.
            return Path.Combine(root, "Ixrabex");
        }
        private static string GetShellDownloadsFolder() {
            var downloadsId = new Guid("374DE290-123F-4565-9164-39C4925E467B");
            var pathPointer = IntPtr.Zero;
            try {
                // A non-zero result or a null pointer gives null, which sends ResolveDownloadRoot
                // to the profile fallback; the finally frees any returned buffer in either case.
                return SHGetKnownFolderPath(ref downloadsId, 0x00004000u, IntPtr.Zero, out pathPointer) == 0 && pathPointer != IntPtr.Zero ? Marshal.PtrToStringUni(pathPointer) : null;
            } finally {
                if (pathPointer != IntPtr.Zero) Marshal.FreeCoTaskMem(pathPointer);
            }
        }
    }
}
