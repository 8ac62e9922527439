/*
 * Keeps a single versioned record holding a cards dictionary in one DPAPI-protected file under the
 * given directory. Load returns a fresh version 1 record when the file is absent, and validates
 * the record's shape otherwise. Save writes to a temporary file and swaps it into place. Neither
 * method takes the lock itself, so callers that need exclusive access wrap Load and Save in
 * AcquireLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace App.Sharing {
    internal sealed class OrderRecoveryStore {
        private readonly string path; private readonly byte[] entropy;
        /// <summary>
        /// The entropy includes the upper-cased full path, so a copied or moved file no longer
        /// unprotects.
        /// </summary>
        internal OrderRecoveryStore(string directory) { path = System.IO.Path.GetFullPath(System.IO.Path.Combine(directory, "checkout.private.bin")); entropy = System.Text.Encoding.UTF8.GetBytes("Ixrabex.Checkout.1\n" + path.ToUpperInvariant()); }
        /// <summary>
        /// FileShare.None makes a second open fail with an IOException until the returned stream is
        /// disposed.
        /// </summary>
        internal IDisposable AcquireLock() { return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        internal Dictionary<string, object> Load() {
            if (!File.Exists(path)) { Dictionary<string, object> empty = new Dictionary<string, object>(); empty.Add("version", 1); empty.Add("cards", new Dictionary<string, object>()); return empty; }
            FileInfo info = new FileInfo(path); if ((info.Attributes & System.IO.FileAttributes.ReparsePoint) != 0 || info.Length > 1048576) throw new IOException("订单恢复记录不合法");
            // A different user or path makes Unprotect throw CryptographicException, which
            // propagates to the caller.
            byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            try { Dictionary<string, object> record = JsonHelper.Parse(System.Text.Encoding.UTF8.GetString(plain)); if (JsonHelper.GetLong(record, "version") != 1 || JsonHelper.GetDictionary(record, "cards") == null) throw new IOException("订单恢复记录不合法"); return record; }
            finally { Array.Clear(plain, 0, plain.Length); }
        }
        internal void Save(Dictionary<string, object> record) {
            byte[] plain = System.Text.Encoding.UTF8.GetBytes(JsonHelper.Serialize(record)); string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                if (plain.Length > 900000) throw new IOException("订单恢复记录过大");
                byte[] cipher = System.Security.Cryptography.ProtectedData.Protect(plain, entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // CreateNew with a random name avoids clobbering another temporary file, and
                // Flush(true) puts the ciphertext on disk before the swap.
                using (FileStream stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(cipher, 0, cipher.Length); stream.Flush(true); }
                if (File.Exists(path)) File.Replace(tempPath, path, null); else File.Move(tempPath, path);
            }
            finally { Array.Clear(plain, 0, plain.Length); if (File.Exists(tempPath)) File.Delete(tempPath); }
        }
    }
}
