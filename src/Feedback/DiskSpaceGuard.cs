/*
 * Checks a save directory before writing to it. It rejects a negative size, creates the directory,
 * and refuses reparse points anywhere from the directory up to the root. It then requires a ready
 * drive with enough free space, and proves the directory is writable by writing and flushing one
 * byte to a temporary file. Each failure throws IOException.
 */
using System;
using System.IO;

namespace Feedback {
    static class DiskSpaceGuard {
        internal static void VerifySaveDirectory(string directory,long requiredBytes) {
            if(requiredBytes<0) {throw new IOException("预计保存大小不合法");}
            directory=Path.GetFullPath(directory);Directory.CreateDirectory(directory);
            for(var dir=new DirectoryInfo(directory);dir!=null;dir=dir.Parent) {
                if((dir.Attributes & FileAttributes.ReparsePoint)!=0) {throw new IOException("保存目录不可重定向");}
            }
            var drive=new DriveInfo(Path.GetPathRoot(directory));
            if(!drive.IsReady) {throw new IOException("保存磁盘不可用");}
            if(requiredBytes>drive.AvailableFreeSpace) {throw new IOException("保存磁盘剩余空间不足");}
            var temp=Path.Combine(directory,".wangpan-write-"+Guid.NewGuid().ToString("N")+".tmp");
            // CreateNew with a fresh Guid name never overwrites an existing file, and
            // DeleteOnClose removes the probe when the stream closes.
            using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.DeleteOnClose)) {
                stream.WriteByte(0);
                // Flush(true) pushes the byte through to the disk, so write failures surface here
                // and not later.
                stream.Flush(true);
            }
        }
    }
}
