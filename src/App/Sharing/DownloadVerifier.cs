/*
 * Reuses a file that another finished download task already saved, instead of downloading it
 * again. A candidate must share the task's binding fields, share identity, file id, size and
 * source, where ComputeSourceKey gives the key that HasSameSource checks against
 * V2CompletedSource. Its output file is then re-hashed against the recorded SHA-256, and also
 * against info.Md5 when that is valid. Only after that is it copied to the destination and the
 * copy hashed again. Failed checks return false before anything is created, while I/O errors and
 * cancellation surface as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
namespace App.Sharing
{
    internal static class DownloadVerifier
    {
        /// <summary>
        /// Hashes the download URL and user agent joined by a newline, so a different URL or user agent
        /// gives a different key.
        /// </summary>
        internal static string ComputeSourceKey(ChecksumInfo info)
        {
            return ActivationProtocol.HashSha256Hex(System.Text.Encoding.UTF8.GetBytes(info.DownloadUrl + "\n" + info.UserAgent));
        }
        private static bool HasSameSource(WangpanClient.DownloadTask candidate, WangpanClient.DownloadTask task, ChecksumInfo info)
        {
            // && binds tighter than ||. A match needs either the same resolve operation plus the
            // recorded completed-source key, or valid MD5s on both tasks that each equal
            // info.Md5.
            return candidate.V2ResolveOperation == task.V2ResolveOperation && candidate.V2CompletedSource == ComputeSourceKey(info) || FileIntegrity.IsValidHash(info.Md5) && FileIntegrity.IsValidHash(candidate.Md5) && FileIntegrity.IsValidHash(task.Md5) && candidate.Md5.Equals(info.Md5, StringComparison.OrdinalIgnoreCase) && task.Md5.Equals(info.Md5, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns true only when the destination now holds a verified copy, and false means the
        /// caller still has to download the file.
        /// </summary>
        internal static bool TryCopyVerifiedDuplicate(WangpanClient.DownloadTask task, ChecksumInfo info, IEnumerable<WangpanClient.DownloadTask> tasks, string destination, System.Threading.CancellationToken cancellationToken)
        {
            // The checksum info must describe this exact task (same id and size), and the task
            // must carry the resolve and share fields that the candidate search compares.
            if (info == null || info.FileId != task.Id || info.Size != task.Size || string.IsNullOrEmpty(task.V2ResolveOperation) || string.IsNullOrEmpty(task.V2ShareIdentity))
            {
                return false;
            }
            // Takes the first match in enumeration order, so it needs a task other than this one
            // in state "完成" whose recorded Sha256 is exactly 64 lowercase hex digits and whose
            // output file exists.
            var source = tasks.FirstOrDefault(other => other.Key != task.Key && other.State == "完成" && other.V2Instance == task.V2Instance && other.V2License == task.V2License && other.V2Device == task.V2Device && other.V2BindingVersion == task.V2BindingVersion && other.V2ShareIdentity == task.V2ShareIdentity && other.Id == task.Id && other.Size == task.Size && HasSameSource(other, task, info) && Regex.IsMatch(other.Sha256 ?? "", "\\A[0-9a-f]{64}\\z") && System.IO.File.Exists(other.Output));
            // An existing destination is never overwritten, and a source output that is a reparse
            // point (such as a symbolic link) is rejected.
            if (source == null || System.IO.File.Exists(destination) || (System.IO.File.GetAttributes(source.Output) & System.IO.FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }
            using FileStream stream = new FileStream(source.Output, FileMode.Open, FileAccess.Read, FileShare.Read);
            // A file whose length differs from the expected size is rejected before any hashing.
            if (stream.Length != task.Size)
            {
                return false;
            }
            string sha256Hex;
            using SHA256 sha256 = SHA256.Create();
            using MD5 md5 = MD5.Create();
            byte[] buffer = new byte[1024 * 256];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                // This loop is outside the try block, so cancellation here leaves no destination
                // file to clean up.
                cancellationToken.ThrowIfCancellationRequested();
                sha256.TransformBlock(buffer, 0, read, buffer, 0);
                // MD5 is fed only when info has a valid MD5, so the extra hash costs nothing
                // otherwise.
                if (FileIntegrity.IsValidHash(info.Md5))
                {
                    md5.TransformBlock(buffer, 0, read, buffer, 0);
                }
            }
            sha256.TransformFinalBlock(new byte[0], 0, 0);
            // For example, hash bytes 0xAB, 0x01 become "AB-01" and then "ab01", matching the
            // lowercase form required of source.Sha256.
            sha256Hex = BitConverter.ToString(sha256.Hash).Replace("-", "").ToLowerInvariant();
            if (FileIntegrity.IsValidHash(info.Md5))
            {
                md5.TransformFinalBlock(new byte[0], 0, 0);
                if (!info.Md5.Equals(BitConverter.ToString(md5.Hash).Replace("-", "").ToLowerInvariant(), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            if (sha256Hex != source.Sha256)
            {
                return false;
            }
            // The same read-only stream is rewound and reused for the copy, so the bytes copied
            // come from the file handle that was just verified.
            stream.Position = 0;
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            bool created = false;
            try
            {
                // CreateNew throws if the destination appeared since the earlier check, and
                // created is set only after the open succeeds, so the catch never deletes a file
                // this call did not create.
                using (FileStream target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    created = true;
                    byte[] copyBuffer = new byte[1024 * 256];
                    int copied;
                    while ((copied = stream.Read(copyBuffer, 0, copyBuffer.Length)) > 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        target.Write(copyBuffer, 0, copied);
                    }
                    // Flush(true) pushes the data through to disk before the copy is re-read for
                    // hashing.
                    target.Flush(true);
                }
                cancellationToken.ThrowIfCancellationRequested();
                // The copy is re-read from disk, and a mismatch throws so the catch removes the
                // bad file.
                if (FileHashing.ComputeSha256(destination) != sha256Hex)
                {
                    throw new IOException("多路径副本检查失败");
                }
                return true;
            }
            catch
            {
                // On cancellation, failure or hash mismatch, the destination this call created is
                // deleted before the exception is rethrown.
                if (created && System.IO.File.Exists(destination))
                {
                    System.IO.File.Delete(destination);
                }
                throw;
            }
        }
    }
}
