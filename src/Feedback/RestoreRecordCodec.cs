/*
 * Downloads chunked media with bounded retries that stop if the remote file changes, and turns an
 * exported restore record into a signed one. ImportRecord reads the record file and ReadRecord
 * accepts it only in canonical form. The service's /v2/info response supplies the version limits,
 * instance id and server time. SignRestoreRecord checks the record against the local device key
 * and signs it, and WriteRecordFileAtomic writes the result. SerializeCanonical and QuoteString
 * define the single text form used both for the canonical check and for the signed hashes.
 */
using System.Windows.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Licensing;

namespace Feedback
{
static class MediaStreamDownloader
{
    internal static async Task DownloadStreamAsync(Func<bool, Task<CloudFileInfo>> source, CloudFileInfo media, string resourceKey, string partPath, string manifestPath, int parallelism, CancellationToken cancellation, Action<long, long> progressCallback, Action<int> retryCallback)
    {
        // Single-response media skips the chunked path and its change checks entirely.
        if (media.IsSingleResponse) { await MediaDownloader.DownloadWholeAsync(source, media, resourceKey, partPath, manifestPath, cancellation, progressCallback, retryCallback); return; }
        if (media.ETag == null) throw new IOException("缺少媒体资源版本");
        // The FileId and resume key taken from the first description are what every refetched
        // description must match.
        string expectedFileId = media.FileId, expectedResumeKey = MediaDownloadGuard.BuildResumeKey(media, resourceKey);
        long carriedBytes = 0;
        // Attempts 0 through 3 give at most four tries, so retryCallback receives 1, 2 or 3.
        for (int attempt = 0; attempt <= 3; attempt++)
        {
            // carriedBytes totals bytes reported by earlier failed attempts, so progress keeps
            // growing across retries. For example, if attempt 0 reported 700 bytes before failing,
            // attempt 1 reports 700 + received.
            long lastReported = 0, baseOffset = carriedBytes;
            // lastReported is written with Interlocked in the callback and read with Interlocked
            // in the catch, so the catch sees a whole value.
            Action<long, long> chunkProgress = (value, received) => { Interlocked.Exchange(ref lastReported, received); progressCallback(value, baseOffset + received); };
            cancellation.ThrowIfCancellationRequested();
            // The flag is false only on the first try, so every retry asks the source for a fresh
            // description.
            CloudFileInfo resource = await source(attempt > 0);
            cancellation.ThrowIfCancellationRequested();
            // A different FileId or resume key from a refetched source means the remote file
            // changed mid-download; continuing would splice bytes from two versions, so the download
            // stops instead of retrying.
            if (resource.ETag == null || resource.FileId != expectedFileId || MediaDownloadGuard.BuildResumeKey(resource, resourceKey) != expectedResumeKey) throw new ResourceChangedException();
            try { await new ChunkDownloader().DownloadAsync(resource, resourceKey, partPath, manifestPath, parallelism, cancellation, chunkProgress); break; }
            catch (ServiceException) { cancellation.ThrowIfCancellationRequested(); if (attempt == 3) throw; carriedBytes += Interlocked.Read(ref lastReported); retryCallback(attempt + 1); }
        }
    }
}
static class RestoreImporter
{
    /// <summary>
    /// Returns 0 on success and 1 if any step throws, including reading, version check, key
    /// opening, signing and writing.
    /// </summary>
    internal static int ImportRecord(string serviceUrl, string recordPath, string outputPath)
    {
        try
        {
            Dictionary<string, object> record;
            // The file is capped at 524288 bytes before reading. The decoder throws on invalid
            // UTF-8 and does not detect a byte order mark.
            using (FileStream input = new FileStream(recordPath, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (input.Length > 524288) throw new IOException(); using (StreamReader reader = new StreamReader(input, new UTF8Encoding(false, true), false)) record = RestoreRecordCodec.ReadRecord(reader.ReadToEnd()); }
            // One 30-second token bounds the info request, including its retries.
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            using (RequestSender sender = new RequestSender(new ServiceEndpoint(serviceUrl, false)))
            {
                Dictionary<string, object> info = sender.SendWithRetryAsync("GET", "/v2/info", new byte[0], null, timeout.Token).GetAwaiter().GetResult();
                VersionGuard.EnsureCompatible((int)JsonHelper.GetLong(info, "protocol_major"), (int)JsonHelper.GetLong(info, "protocol_minor"), JsonHelper.GetString(info, "min_client_version"));
                // The device key is opened for the instance id the service reports, and it is
                // disposed in the finally block even if signing or writing fails.
                string instanceId = JsonHelper.GetString(info, "instance_id"); DeviceKey key = DeviceKey.OpenExisting(instanceId);
                try { Dictionary<string, object> signed = RestoreRecordCodec.SignRestoreRecord(record, instanceId, key.Spki, key.Fingerprint, RiskReportBuilder.BuildRiskReport(JsonHelper.GetLong(info, "server_time")), key.SignData); RestoreRecordCodec.WriteRecordFileAtomic(outputPath, signed); } finally { if (key != null) key.Dispose(); }
            }
            return 0;
        }
        catch { return 1; }
    }
}
static class RestoreRecordCodec
{
    internal static void WriteRecordFileAtomic(string path, Dictionary<string, object> record)
    {
        // The temporary name sits beside the target so File.Move stays within one directory, and
        // the GUID keeps concurrent writers apart.
        string fullPath = Path.GetFullPath(path), tempPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var security = new System.Security.AccessControl.FileSecurity();
        // Inheritance is blocked and inherited rules are discarded, so only the current user and
        // LocalSystem get access.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null), System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        try
        {
            // Flush(true) pushes the bytes to disk before the rename, so the target name never
            // points at a partly written file.
            using (FileStream output = new FileStream(tempPath, FileMode.CreateNew, System.Security.AccessControl.FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, security)) { byte[] bytes = new UTF8Encoding(false, true).GetBytes(SerializeCanonical(record)); output.Write(bytes, 0, bytes.Length); output.Flush(true); }
            File.Move(tempPath, fullPath);
        }
        finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
    }
    internal static Dictionary<string, object> ReadRecord(string text)
    {
        // The size limit is checked again on the string itself, so callers that pass text directly
        // get the same 524288-byte bound.
        if (text == null || Encoding.UTF8.GetByteCount(text) > 524288) throw new ArgumentException("恢复记录过大");
        Dictionary<string, object> record = JsonHelper.DeserializeJson(text);
        // Round-tripping rejects any text that is not exactly canonical. For example,
        // {"b":1,"a":2} fails because the canonical form is {"a":2,"b":1}. Whitespace inside the
        // JSON and unsupported value types are rejected too.
        if (SerializeCanonical(record) != text.Trim()) throw new ArgumentException("请使用管理员导出的规范恢复记录");
        return record;
    }
    static readonly string[] RequiredDeviceFields = new[] { "id", "platform", "spki", "fingerprint", "protection", "risk", "recovery_hint", "evidence", "created_at", "seen_at" };
    /// <summary>
    /// Comparing ordinal-sorted key sequences fails on both missing and extra keys.
    /// </summary>
    static void EnsureExactFields(Dictionary<string, object> record, IEnumerable<string> fields) { if (!record.Keys.OrderBy(k => k, StringComparer.Ordinal).SequenceEqual(fields.OrderBy(k => k, StringComparer.Ordinal))) throw new ArgumentException("恢复记录字段不完整"); }
    /// <summary>
    /// \A and \z anchor the whole string, so a trailing newline or uppercase hex is rejected.
    /// Exactly 32 lowercase hex digits are required.
    /// </summary>
    static string GetHexId(Dictionary<string, object> record, string field) { string value = JsonHelper.GetString(record, field); if (!Regex.IsMatch(value, "\\A[0-9a-f]{32}\\z")) throw new ArgumentException("恢复记录编号无效"); return value; }
    internal static Dictionary<string, object> SignRestoreRecord(Dictionary<string, object> record, string instanceId, string spki, string fingerprint, Dictionary<string, object> riskReport, Func<byte[], string> sign)
    {
        EnsureExactFields(record, new[] { "instance_id", "restore_id", "device" }); GetHexId(record, "instance_id"); string restoreId = GetHexId(record, "restore_id");
        if (JsonHelper.GetString(record, "instance_id") != instanceId) throw new ArgumentException("恢复记录与服务实例不一致");
        Dictionary<string, object> device = JsonHelper.GetObject(record, "device"); EnsureExactFields(device, RequiredDeviceFields); GetHexId(device, "id");
        // Only a record made for this platform and for the same public key and fingerprint as the
        // opened key can be signed.
        if (JsonHelper.GetString(device, "platform") != "windows" || JsonHelper.GetString(device, "spki") != spki || JsonHelper.GetString(device, "fingerprint") != fingerprint) throw new ArgumentException("恢复记录与原设备信息不一致");
        // Each line of the message is plain ASCII hex or a fixed tag. The device and risk report
        // are included as hashes of their canonical text, so any change to either one changes the
        // signed bytes.
        string message = "WANGPAN-RESTORE-DEVICE-1\n" + instanceId + "\n" + restoreId + "\n" + ActivationProtocol.HashSha256Hex(Encoding.UTF8.GetBytes(SerializeCanonical(device))) + "\n" + ActivationProtocol.HashSha256Hex(Encoding.UTF8.GetBytes(SerializeCanonical(riskReport))) + "\n";
        Dictionary<string, object> signed = new Dictionary<string, object> { { "instance_id", instanceId }, { "restore_id", restoreId }, { "device", device }, { "risk_report", riskReport }, { "signature", sign(Encoding.ASCII.GetBytes(message)) } };
        // The output is held to the same 524288-byte bound that ReadRecord enforces.
        if (Encoding.UTF8.GetByteCount(SerializeCanonical(signed)) > 524288) throw new ArgumentException("签署结果超过导入上限");
        return signed;
    }
    internal static string SerializeCanonical(object value)
    {
        if (value == null) return "null";
        // Keys are sorted ordinally so equal dictionaries always serialize to identical text with
        // no whitespace.
        if (value is Dictionary<string, object> map) return "{" + string.Join(",", map.Keys.OrderBy(k => k, StringComparer.Ordinal).Select(k => QuoteString(k) + ":" + SerializeCanonical(map[k]))) + "}";
        if (value is string) return QuoteString((string)value);
        if (value is bool) return (bool)value ? "true" : "false";
        // Only int and long are accepted, formatted with the invariant culture. For example, 42L
        // becomes 42.
        if (value is int || value is long) return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        throw new ArgumentException("恢复记录包含不支持的数据类型");
    }
    static string QuoteString(string text)
    {
        StringBuilder builder = new StringBuilder("\""); for (int index = 0; index < text.Length; index++) { char current = text[index]; if (char.IsHighSurrogate(current)) { if (index + 1 >= text.Length || !char.IsLowSurrogate(text[index + 1])) throw new ArgumentException("恢复记录文本无效"); builder.Append(current).Append(text[++index]); continue; } if (char.IsLowSurrogate(current)) throw new ArgumentException("恢复记录文本无效"); switch (current) { case '\"': builder.Append("\\\""); break; case '\\': builder.Append("\\\\"); break; case '\b': builder.Append("\\b"); break; case '\f': builder.Append("\\f"); break; case '\n': builder.Append("\\n"); break; case '\r': builder.Append("\\r"); break; case '\t': builder.Append("\\t"); break; default: if (current < 32) builder.Append("\\u" + ((int)current).ToString("x4")); else builder.Append(current); break; } } return builder.Append('\"').ToString();
    }
}
static class ServerEndpointGuard
{
    internal const string ApiBaseUrl = "https://api.service.example";
    internal const string ForeignGrantMessage = "这份授权来自其他服务，记录已保留；请联系授权提供方确认。";
    internal static void EnsureOfficialEndpoint(string url)
    {
        // The URL is normalized through ServiceEndpoint and trailing slashes are trimmed, then it
        // is compared ordinally with ApiBaseUrl. Any difference throws IOException carrying
        // ForeignGrantMessage.
        if (!string.Equals(new ServiceEndpoint(url, false).ServiceUri.AbsoluteUri.TrimEnd('/'), ApiBaseUrl, StringComparison.Ordinal)) throw new IOException(ForeignGrantMessage);
    }
}
}
