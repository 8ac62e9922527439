using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Feedback;

namespace Licensing {
internal static class BatchShareOperations
{
	/// <summary>
	/// Accepts only resolve requests carrying 1 to 100 distinct string ids. Their order defines the
	/// order of the check payload.
	/// </summary>
	private static string[] ReadRequestedFileIds(OperationJournal.OperationRecord request)
	{
		if (request.Route != "/v2/shares/resolve")
			throw new IOException("批次操作类型不符");
		Dictionary<string, object> dictionary =
			JsonHelper.DeserializeJson(new UTF8Encoding(false, true).GetString(request.Body));
		if (!dictionary.TryGetValue("file_ids", out object obj1) || !(obj1 is System.Collections.IEnumerable) || obj1 is string)
			throw new IOException("批次文件集合不合法");
		object[] array = ((System.Collections.IEnumerable)obj1).Cast<object>().ToArray<object>();
		if (array.Length < 1 || array.Length > 100 || array.Any(delegate(object id) { return !(id is string); }))
			throw new IOException("批次文件集合不合法");
		string[] strArray = array.Cast<string>().ToArray<string>();
		if (strArray.Distinct<string>().Count<string>() != strArray.Length)
			throw new IOException("批次编号重复");
		return strArray;
	}

	internal static void WriteBatchCheck(OperationJournal adapter, string session, IEnumerable<FileIdentity> expected)
	{
		string[] strArray = ReadRequestedFileIds(adapter.LoadOperation(session));
		FileIdentity[] array = expected.ToArray<FileIdentity>();
		// The identities must be non-null, have unique ids, and number the same as the requested
		// ids. Each id is then looked up, so the set must match exactly.
		if (array.Length != strArray.Length ||
		    array.Any(delegate(FileIdentity id) { return (object)id == null; }) ||
		    array.Select(delegate(FileIdentity id) { return id.FileId; }).Distinct<string>().Count<string>() != array.Length)
			throw new IOException("批次检查文件集合不符");
		Dictionary<string, object>[] objArray = strArray.Select<string, Dictionary<string, object>>((Func<string, Dictionary<string, object>>) delegate(string id)
		{
			FileIdentity identity = array.SingleOrDefault((Func<FileIdentity, bool>) (x => x.FileId == id));
			if (identity == null)
				throw new IOException("批次检查文件缺失");
			Dictionary<string, object> dictionary = new Dictionary<string, object>
			{
				{
					"id",
					(object) identity.FileId
				},
				{
					"size",
					(object) identity.Size
				}
			};
			if (identity.Md5 != null)
				dictionary.Add("md5", (object) identity.Md5.ToLowerInvariant());
			return dictionary;
		}).ToArray<Dictionary<string, object>>();
		adapter.SaveFilesPayload(session, Encoding.UTF8.GetBytes(
			JsonHelper.SerializeJson((object) new Dictionary<string, object>
			{
				{
					"files",
					(object) objArray
				}
			})));
	}

	/// <summary>
	/// Returns null when no check has been saved. Otherwise each entry must match the requested id
	/// at the same position.
	/// </summary>
	internal static FileIdentity[] ReadBatchCheck(OperationJournal adapter, string session)
	{
		string[] left = ReadRequestedFileIds(adapter.LoadOperation(session));
		byte[] bytes = adapter.ReadFilesPayload(session);
		if (bytes == null)
			return null;
		Dictionary<string, object> dictionary =
			JsonHelper.DeserializeJson(new UTF8Encoding(false, true).GetString(bytes));
		if (dictionary.Count != 1)
			throw new IOException("批次检查格式不合法");
		Dictionary<string, object>[] objArray = JsonHelper.GetObjectList(dictionary, "files").ToArray<Dictionary<string, object>>();
		if (objArray.Length != left.Length)
			throw new IOException("批次检查文件集合不符");
		FileIdentity[] identities = new FileIdentity[left.Length];
		for (int index = 0; index < left.Length; ++index)
		{
			Dictionary<string, object> dictionary1 = objArray[index];
			// An entry holds id and size, plus md5 only when present. A present md5 must be a
			// string.
			if (dictionary1.Count != 2 + (dictionary1.ContainsKey("md5") ? 1 : 0) ||
			    JsonHelper.GetString(dictionary1, "id") != left[index] ||
			    !dictionary1.TryGetValue("size", out object obj1) ||
			    (!(obj1 is int) && !(obj1 is long) || dictionary1.TryGetValue("md5", out object _) && (dictionary1["md5"] == null || !(dictionary1["md5"] is string))))
				throw new IOException("批次检查身份不合法");
			if (dictionary1.ContainsKey("md5")) {
				// Stored digests are reconstructed with the only source FileIdentity accepts for
				// an MD5.
				identities[index] = new FileIdentity(left[index], Convert.ToInt64(obj1), JsonHelper.GetString(dictionary1, "md5"), "official_share_metadata");
			} else {
				identities[index] = new FileIdentity(left[index], Convert.ToInt64(obj1), null, null);
			}
		}
		return identities;
	}
}
}
