using System;
using System.IO;

namespace Feedback {
    static class FileTimes {
        /// <summary>
        /// Marks the data directory as used at the given time. Best effort: a redirected or
        /// unwritable directory is left as it is, and no failure reaches the caller.
        /// </summary>
        internal static void TouchDirectory(string directory, DateTime utc) {
            try {
                if (Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0)
                    Directory.SetLastWriteTimeUtc(directory, utc);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
