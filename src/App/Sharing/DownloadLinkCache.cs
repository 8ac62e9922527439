/*
 * Caches one download link descriptor per file, encrypted with Windows DPAPI for the current user.
 * SaveLink turns the descriptor into JSON, protects it with entropy derived from the scope and
 * writes it as Base64 text. LoadLink reverses those steps with the same scope, and returns null
 * instead of throwing when the file is missing, oversized or unreadable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using WangpanClient;

namespace App.Sharing {
    internal static class DownloadLinkCache {
        /// <summary>
        /// Hashing a fixed prefix plus the scope gives 32 bytes of entropy, so a file saved under
        /// one scope fails to unprotect under another.
        /// </summary>
        private static byte[] DeriveEntropy(string scope) { using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) return sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("Wangpan.Link.1\n" + scope)); }
        internal static void SaveLink(string path, string scope, MediaDescriptor media) {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("id", media.Id); values.Add("size", media.Size); values.Add("url", media.Url); values.Add("md5", media.Md5);
            Dictionary<string, object> headers = new Dictionary<string, object>(); headers.Add("User-Agent", media.UserAgent); values.Add("headers", headers);
            byte[] plain = System.Text.Encoding.UTF8.GetBytes(JsonHelper.Serialize(values));
            // This 32768-byte cap matches the plaintext check in LoadLink, so anything written
            // here passes that check on load.
            if (plain.Length > 32768) throw new IOException("下载地址缓存过大");
            try { JsonHelper.WriteText(path, Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(plain, DeriveEntropy(scope), System.Security.Cryptography.DataProtectionScope.CurrentUser))); }
            finally { Array.Clear(plain, 0, plain.Length); }
        }
        internal static MediaDescriptor LoadLink(string path, string scope) {
            if (!System.IO.File.Exists(path)) return null; byte[] plain = null;
            try {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    if (stream.Length > 65536) return null;
                    // The buffer is one byte larger than the limit, so a file that grows past
                    // 65536 bytes after the length check is still caught by the total check below.
                    byte[] buffer = new byte[65537]; int total = 0, read;
                    while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0) total += read;
                    if (total > 65536) return null;
                    // Strict UTF-8 decoding throws on invalid bytes. That, bad Base64, or a wrong
                    // scope or user all end in the catch blocks below and yield null.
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
