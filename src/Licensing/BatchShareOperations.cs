/*
 * Stores and reloads a per-operation check list of file identities for a journaled share-resolve
 * request. The writer and the reader both re-parse the journaled request to get the requested ids,
 * so the saved payload stays tied to that request: entries are written and expected back in the
 * request's id order, one per id. ReadBatchCheck returns null until WriteBatchCheck has saved a
 * payload for the operation.
 */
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
	/// Accepts only the resolve route and a file_ids array of 1 to 100 entries that are all
	/// distinct strings; anything else, including a bare string, throws IOException.
	/// </summary>
	private static string[] ReadRequestedFileIds(OperationJournal.OperationRecord request)
	{
		if (request.Route != "/v2/shares/resolve")
			throw new IOException("批次操作类型不符");
		Dictionary<string, object> body =
			JsonHelper.DeserializeJson(new UTF8Encoding(false, true).GetString(request.Body));
		if (!body.TryGetValue("file_ids", out object fileIdsValue) || !(fileIdsValue is System.Collections.IEnumerable) || fileIdsValue is string)
			throw new IOException("批次文件集合不合法");
		object[] values = ((System.Collections.IEnumerable)fileIdsValue).Cast<object>().ToArray<object>();
		if (values.Length < 1 || values.Length > 100 || values.Any(delegate(object id) { return !(id is string); }))
			throw new IOException("批次文件集合不合法");
		string[] ids = values.Cast<string>().ToArray<string>();
		if (ids.Distinct<string>().Count<string>() != ids.Length)
			throw new IOException("批次编号重复");
		return ids;
	}

	internal static void WriteBatchCheck(OperationJournal journal, string operationId, IEnumerable<FileIdentity> expected)
	{
		string[] requestedIds = ReadRequestedFileIds(journal.LoadOperation(operationId));
		FileIdentity[] identities = expected.ToArray<FileIdentity>();
		// Equal counts plus non-null, distinct ids mean the lookup below can miss only when an
		// expected id is not among the requested ones.
		if (identities.Length != requestedIds.Length ||
		    identities.Any(delegate(FileIdentity identity) { return identity == null; }) ||
		    identities.Select(delegate(FileIdentity identity) { return identity.FileId; }).Distinct<string>().Count<string>() != identities.Length)
			throw new IOException("批次检查文件集合不符");
		// Output follows the request order, not the order of expected; e.g. request ["7","42"]
		// with identities for 42 then 7 saves 7 first, then 42.
		Dictionary<string, object>[] files = requestedIds.Select<string, Dictionary<string, object>>(delegate(string id)
		{
			FileIdentity identity = identities.SingleOrDefault(x => x.FileId == id);
			if (identity == null)
				throw new IOException("批次检查文件缺失");
			Dictionary<string, object> dictionary = new Dictionary<string, object>
			{
				{
					"id",
					identity.FileId
				},
				{
					"size",
					identity.Size
				}
			};
			// md5 is lowercased when present and left out when absent, which is why ReadBatchCheck
			// counts keys as 2 plus an optional md5.
			if (identity.Md5 != null)
				dictionary.Add("md5", identity.Md5.ToLowerInvariant());
			return dictionary;
		}).ToArray<Dictionary<string, object>>();
		journal.SaveFilesPayload(operationId, Encoding.UTF8.GetBytes(
			JsonHelper.SerializeJson(new Dictionary<string, object>
			{
				{
					"files",
					files
				}
			})));
	}

	internal static FileIdentity[] ReadBatchCheck(OperationJournal journal, string operationId)
	{
		string[] requestedIds = ReadRequestedFileIds(journal.LoadOperation(operationId));
		byte[] bytes = journal.ReadFilesPayload(operationId);
		if (bytes == null)
			return null;
		Dictionary<string, object> dictionary =
			JsonHelper.DeserializeJson(new UTF8Encoding(false, true).GetString(bytes));
		if (dictionary.Count != 1)
			throw new IOException("批次检查格式不合法");
		Dictionary<string, object>[] entries = JsonHelper.GetObjectList(dictionary, "files").ToArray<Dictionary<string, object>>();
		if (entries.Length != requestedIds.Length)
			throw new IOException("批次检查文件集合不符");
		FileIdentity[] identities = new FileIdentity[requestedIds.Length];
		for (int index = 0; index < requestedIds.Length; ++index)
		{
			Dictionary<string, object> entry = entries[index];
			// Each entry must hold exactly id and size, plus md5 when present; the id must match
			// the request at the same position, and size must be an int or long.
			if (entry.Count != 2 + (entry.ContainsKey("md5") ? 1 : 0) ||
			    JsonHelper.GetString(entry, "id") != requestedIds[index] ||
			    !entry.TryGetValue("size", out object size) ||
			    (!(size is int) && !(size is long) || entry.TryGetValue("md5", out object _) && (entry["md5"] == null || !(entry["md5"] is string))))
				throw new IOException("批次检查身份不合法");
			// Restoring the source tag lets a stored md5 pass FileIdentity's rule that an md5
			// comes only with that source.
			if (entry.ContainsKey("md5")) {
				identities[index] = new FileIdentity(requestedIds[index], Convert.ToInt64(size), JsonHelper.GetString(entry, "md5"), "official_share_metadata");
			} else {
				identities[index] = new FileIdentity(requestedIds[index], Convert.ToInt64(size), null, null);
			}
		}
		return identities;
	}
}
}
