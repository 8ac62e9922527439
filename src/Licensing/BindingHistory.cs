/*
 * Keeps one marker file per instance id under a binding-history folder, and the file's exact bytes
 * prove the id was bound. RecordBinding writes it once, while HasBinding checks it and fails on
 * redirected paths or altered contents.
 */
using System.IO;
using System.Text;

namespace Licensing {
internal sealed class BindingHistory
{
	private readonly string historyDirectory;

	internal BindingHistory(string privateDir)
	{
		this.historyDirectory = Path.Combine(Path.GetFullPath(privateDir), "binding-history");
	}

	private string GetRecordPath(string id)
	{
        // Constructed only for its validation: the id must be 32 lowercase hex characters, so it
        // cannot bring path separators into the file name.
        new LicenseBinding(id, id, id, 1L);
		return Path.Combine(this.historyDirectory, id + ".bound");
	}

	private static void EnsureNotReparsePoint(string path)
	{
		if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != (FileAttributes)0)
			throw new IOException("绑定历史路径不合法");
	}

	internal bool HasBinding(string id)
	{
		string str = this.GetRecordPath(id);
		// A file where the folder should be, or a folder where the record should be, throws
		// instead of counting as no binding.
		if (File.Exists(this.historyDirectory) || Directory.Exists(str))
			throw new IOException("绑定历史路径不合法");
		if (Directory.Exists(this.historyDirectory))
			BindingHistory.EnsureNotReparsePoint(this.historyDirectory);
		if (!File.Exists(str))
			return false;
		BindingHistory.EnsureNotReparsePoint(str);
		byte[] bytes = Encoding.ASCII.GetBytes("WPBOUND1" + id);
		using (FileStream fileStream = new FileStream(str, FileMode.Open, FileAccess.Read, FileShare.Read))
		{
			// The record must equal the fixed prefix plus the id byte for byte, with no trailing
			// data.
			if (fileStream.Length != bytes.Length)
				throw new IOException("绑定历史记录损坏");
			foreach (byte num in bytes)
			{
				if (fileStream.ReadByte() != num)
					throw new IOException("绑定历史记录损坏");
			}
			if (fileStream.ReadByte() != -1)
				throw new IOException("绑定历史记录损坏");
		}
		return true;
	}

	internal void RecordBinding(string id)
	{
		string path = this.GetRecordPath(id);
		Directory.CreateDirectory(this.historyDirectory);
		BindingHistory.EnsureNotReparsePoint(this.historyDirectory);
		if (this.HasBinding(id))
			return;
		byte[] bytes = Encoding.ASCII.GetBytes("WPBOUND1" + id);
		try
		{
			// CreateNew fails if another writer got there first, and the catch then accepts the
			// outcome when that record is valid; Flush(true) pushes the bytes to disk before
			// returning.
			using (FileStream fileStream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				fileStream.Write(bytes, 0, bytes.Length);
				fileStream.Flush(true);
			}
		}
		catch (IOException)
		{
			if (this.HasBinding(id))
				return;
			throw;
		}
	}
}
}
