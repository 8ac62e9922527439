/*
 * Reuses an already finished download as a verified local copy, and builds a status text for a
 * licence plan. TryCopyVerified checks the requested task against the file info, then picks a
 * completed task with matching identity fields and the same source (HasSameSource, which uses
 * ComputeKey or MD5 agreement). It re-hashes that task's file and compares the result with the
 * recorded SHA-256. It then copies the bytes from the same handle to a new file and hashes the
 * written file again. PlanStatusFormatter turns a quota summary and a licence dictionary into
 * multi-line text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;
using WangpanClient;

namespace Feedback {
internal static class CopyVerifier {
    /// <summary>
    /// Hashes the download URL and user agent, joined by a newline and encoded as UTF-8;
    /// HasSameSource compares the result with a task's V2CompletedSource.
    /// </summary>
    internal static string ComputeKey(CloudFileInfo info) {
        byte[] bytes = Encoding.UTF8.GetBytes(info.DownloadUrl + "\n" + info.UserAgent);
        return ActivationProtocol.HashSha256Hex(bytes);
    }
    /// <summary>
    /// A candidate matches in one of two ways. Either it shares the resolve operation and recorded
    /// the same source key, or all three MD5 values are well-formed and equal ignoring case, so a
    /// missing MD5 never matches by that route.
    /// </summary>
    private static bool HasSameSource(DownloadTask candidate, DownloadTask requested, CloudFileInfo info)
    {
        return (candidate.V2ResolveOperation == requested.V2ResolveOperation
            && candidate.V2CompletedSource == ComputeKey(info))
            || (FileVerifier.IsMd5Text(info.Md5)
            && FileVerifier.IsMd5Text(candidate.Md5)
            && FileVerifier.IsMd5Text(requested.Md5)
            && candidate.Md5.Equals(info.Md5, StringComparison.OrdinalIgnoreCase)
            && requested.Md5.Equals(info.Md5, StringComparison.OrdinalIgnoreCase));
    }

    internal static bool TryCopyVerified(DownloadTask task, CloudFileInfo info, IEnumerable<DownloadTask> tasks, string destination, CancellationToken token)
    {
        // Empty resolve operations or share identities are rejected here, so two tasks that both
        // lack them are never paired by the equality tests below.
        if (info == null || info.FileId != task.Id || info.Size != task.Size
            || string.IsNullOrEmpty(task.V2ResolveOperation)
            || string.IsNullOrEmpty(task.V2ShareIdentity))
        {
            return false;
        }
        // The source must be another task in the fixed completed state, with every identity field
        // equal and a recorded SHA-256 of exactly 64 lowercase hex digits; the first such task in
        // enumeration order wins.
        var source = tasks.FirstOrDefault(other => other.Key != task.Key && other.State == "\u5b8c\u6210"
            && other.V2Instance == task.V2Instance && other.V2License == task.V2License
            && other.V2Device == task.V2Device && other.V2BindingVersion == task.V2BindingVersion
            && other.V2ShareIdentity == task.V2ShareIdentity && other.Id == task.Id
            && other.Size == task.Size && CopyVerifier.HasSameSource(other, task, info)
            && Regex.IsMatch(other.Sha256 ?? "", "\\A[0-9a-f]{64}\\z") && File.Exists(other.Output));
        // The destination is never overwritten, and a source that is a reparse point is refused
        // rather than followed.
        if (source == null || File.Exists(destination) ||
            (File.GetAttributes(source.Output)
            & FileAttributes.ReparsePoint) != 0) return false;
        // FileShare.Read blocks writers while the handle is open, so the bytes hashed are the
        // bytes later copied.
        using (var input = new FileStream(
                source.Output, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (input.Length != task.Size) return false;
            string sha256Hex; byte[] buffer; int read;
            using (SHA256 sha256 = SHA256.Create())
            using (MD5 md5 = MD5.Create())
            {
                // Reads run in 256 KiB blocks, and cancellation is checked once per block.
                buffer = new byte[262144];
                while ((read = input.Read(buffer, 0,
                        buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    sha256.TransformBlock(buffer, 0, read, buffer, 0);
                    // MD5 is fed only when info carries a well-formed MD5; otherwise the md5
                    // instance goes unused.
                    if (FileVerifier.IsMd5Text(info.Md5))
                    {
                        md5.TransformBlock(buffer, 0, read, buffer, 0);
                    }
                }
                sha256.TransformFinalBlock(
                    new byte[0], 0, 0);
                // Produces lowercase hex without dashes, the form the regex above requires; for
                // example, bytes 0xAB 0x01 become "AB-01" and then "ab01".
                sha256Hex = BitConverter.ToString(
                    sha256.Hash).Replace("-", "")
                    .ToLowerInvariant();
                if (FileVerifier.IsMd5Text(info.Md5))
                {
                    md5.TransformFinalBlock(
                        new byte[0], 0, 0);
                    if (!info.Md5.Equals(BitConverter
                        .ToString(md5.Hash)
                        .Replace("-", "")
                        .ToLowerInvariant(),
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
            }
            if (sha256Hex !=
                source.Sha256) return false;
            // Rewinds so the copy reads from the handle that was just verified.
            input.Position = 0;
            Directory.CreateDirectory(
                Path.GetDirectoryName(destination));
            bool created = false;
            try
            {
                // CreateNew throws if the destination appeared after the earlier check; created
                // becomes true only after the open succeeds, so the catch never deletes a file
                // made elsewhere.
                using (var output = new FileStream(
                    destination, FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None))
                {
                    created = true;
                    byte[] copyBuffer = new byte[262144];
                    int copied;
                    while ((copied = input.Read(copyBuffer, 0,
                            copyBuffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        output.Write(copyBuffer, 0, copied);
                    }
                    // Flush(true) writes through to disk before the destination is hashed again.
                    output.Flush(true);
                }
                token.ThrowIfCancellationRequested();
                // An independent hash of the written file; a mismatch throws, and the catch then
                // removes the copy.
                if (ChunkDownloader.Sha256FileHex(destination) != sha256Hex)
                {
                    throw new IOException(
                        "\u591a\u8def\u5f84\u526f\u672c\u68c0\u67e5\u5931\u8d25");
                }
                return true;
            }
            catch
            {
                // Any failure or cancellation after the copy starts removes the partial file, so
                // no unverified copy is left at the destination; a file this call did not create
                // stays.
                if (created && File.Exists(destination)) File.Delete(destination);
                // Rethrowing lets cancellation and I/O errors reach the caller instead of turning
                // into a false return.
                throw;
            }
        }
    }
}

internal static class PlanStatusFormatter
{
    internal static string BuildStatusText(global::Licensing.QuotaSummary summary,
        Dictionary<string, object> license, long now)
    {
        string package = summary.Package;
        // Chooses the first label set for the remaining and used lines; the other package codes
        // use the second set.
        bool daily = package == "month" || package == "year" || package == "permanent";
        // Known package codes map to fixed labels, and any other code gets the final fallback
        // label.
        string packageText = package == "single" ? "\u5355\u6587\u4ef6" : package == "day"
            ? "24\u5c0f\u65f6" : package == "month" ? "30\u5929" : package == "year"
            ? "365\u5929" : package == "permanent" ? "\u6c38\u4e45"
            : "\u5957\u9910\u5f85\u786e\u8ba4";
        // The indexer needs the "expires_at" key to be present; a null value counts as 0, meaning
        // no expiry.
        object expiresValue = license["expires_at"];
        long expiresAt = expiresValue == null ? 0 : Convert.ToInt64(expiresValue);
        // An active licence whose expiry is at or before now gets the same label as an expired
        // one; an expiry of 0 keeps it in the active label.
        string stateText = summary.State == "active" ? expiresAt > 0 && expiresAt <= now ? "\u5df2\u5230\u671f"
            : "\u53ef\u7528" : summary.State == "expired" ? "\u5df2\u5230\u671f"
            : summary.State == "revoked" ? "\u5df2\u505c\u7528" : summary.State == "issued"
            ? "\u672a\u6fc0\u6d3b" : "\u6682\u4e0d\u53ef\u7528";
        string expiryText;
        if (expiresAt == 0)
        {
            expiryText = "\u957f\u671f\u6709\u6548";
        }
        else
        {
            // Expiry is read as Unix seconds and shown at UTC+8; for example, 86400 becomes
            // 1970-01-02 00:00 UTC and prints as "1970-01-02 08:00".
            DateTimeOffset epoch = new DateTimeOffset(1970, 1, 1, 0, 0,
                0, TimeSpan.Zero);
            DateTimeOffset expiresUtc = epoch.AddSeconds(expiresAt);
            DateTimeOffset expiresBeijing = expiresUtc.ToOffset(TimeSpan.FromHours(8));
            expiryText = expiresBeijing.ToString("yyyy-MM-dd HH:mm") +
                "\uff08\u5317\u4eac\u65f6\u95f4\uff09";
        }
        // Four lines: state and package, remaining count, used and reserved counts, and then
        // expiry.
        string text = stateText + " · " + packageText + "\n" +
            (daily ? "\u4eca\u65e5\u5269\u4f59\uff1a" : "\u5269\u4f59\uff1a")
            + summary.Remaining + " \u6b21\n" + (daily
            ? "\u4eca\u65e5\u5df2\u7528\uff1a" : "\u5df2\u7528\uff1a") + summary.Used +
            " \u6b21 · \u5904\u7406\u4e2d\uff1a" + summary.Reserved + " \u6b21\n\u6709\u6548\u671f\uff1a" +
            expiryText;
        // The "bound_file" key must exist for single packages; whether its value is null selects
        // one of two lines.
        if (package == "single") text += "\n" + (license["bound_file"] == null
            ? "\u53ef\u4e0b\u8f7d\u4e00\u4e2a\u6587\u4ef6\uff0c\u9996\u6b21\u4e0b\u8f7d\u540e\u786e\u5b9a\u3002"
            : "\u4ec5\u53ef\u4e0b\u8f7d\u9996\u6b21\u4f7f\u7528\u7684\u6587\u4ef6\u3002");
        object maintenance;
        // A line is appended only when "maintenance" holds a nested dictionary whose state is not
        // "ready"; a missing or non-dictionary value adds nothing.
        if (license.TryGetValue("maintenance", out maintenance)
                && maintenance is Dictionary<string, object>
                && JsonHelper.GetString((Dictionary<string, object>)maintenance, "state") != "ready")
            text += "\n服务正在维护，请稍后再试。";
        return text;
    }
}
}
