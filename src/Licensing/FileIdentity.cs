/*
 * Validates a file's id, size and optional md5: the id is a decimal of up to 30 digits without
 * leading zeros, the size is 0 to 549755813888, an md5 needs the official_share_metadata source,
 * and having no md5 requires having no source.
 */
using System.IO;
using System.Text.RegularExpressions;
using Feedback;

namespace Licensing {
internal sealed class FileIdentity
{
	internal readonly string FileId;
	internal readonly long Size;
	internal readonly string Md5;

	internal FileIdentity(string id, long size, string md5, string md5Source)
	{
		if (id == null || !Regex.IsMatch(id, "\\A(?:0|[1-9][0-9]{0,29})\\z") || size < 0L || size > 549755813888L)
			throw new IOException("文件身份不合法");
		if (md5 != null)
		{
			if (!FileVerifier.IsMd5Text(md5) || md5Source != "official_share_metadata")
				throw new IOException("文件摘要来源不可信");
		}
		if (md5 == null && md5Source != null)
			throw new IOException("文件摘要缺失");
		this.FileId = id;
		this.Size = size;
		this.Md5 = md5;
	}
}
}
