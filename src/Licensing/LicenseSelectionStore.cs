/*
 * Persists the chosen license endpoint and binding as a JSON file, with sidecar files for a
 * revision token and a pending recovery intent. Every read and write runs under a static
 * in-process lock and a named cross-process mutex, both reentrant for the owning thread, so nested
 * calls such as LoadSelection inside ReplaceSelectionIfUnchanged do not deadlock. Each
 * WriteSelection stores a new random revision and clears any intent, and callers compare a
 * revision read earlier to see whether another writer changed the selection in between.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Feedback;

namespace Licensing {
internal sealed class LicenseSelectionStore
{
	internal sealed class SelectionState
	{
		internal readonly string Endpoint;
		internal readonly LicenseBinding Binding;

		internal SelectionState(string endpoint, LicenseBinding binding)
		{
			// Endpoints are normalized to the absolute URI without trailing slashes, so stored and
			// supplied endpoints compare as plain strings.
			string str = new ServiceEndpoint(endpoint, false).ServiceUri.AbsoluteUri;
			this.Endpoint = str.TrimEnd(new char[1]
			{
				'/'
			});
			if (binding == null)
				throw new ArgumentException();
			this.Binding = binding;
		}
	}
	private sealed class SelectionLock : IDisposable
	{
		private readonly Mutex mutex;

		internal SelectionLock(string path)
		{
			// The name hashes the upper-cased full path, so differently cased spellings of one
			// path share a lock; the Local prefix limits the mutex to the current session.
			this.mutex = new Mutex(false, "Local\\Wangpan.Selection." + ActivationProtocol.HashSha256Hex(Encoding.UTF8.GetBytes(path.ToUpperInvariant())));
			bool flag = false;
			try
			{
				try
				{
					flag = this.mutex.WaitOne(TimeSpan.FromSeconds(5.0));
				}
				catch (AbandonedMutexException)
				{
					// An abandoned mutex is still acquired by the waiting thread, so it counts as
					// obtained.
					flag = true;
				}
				if (!flag)
					throw new IOException("另一客户端正在修改授权，请稍后重试");
			}
			catch
			{
				// After five seconds without the mutex the handle is disposed without a release,
				// because it was never held.
				this.mutex.Dispose();
				throw;
			}
		}

		public void Dispose()
		{
			try
			{
				this.mutex.ReleaseMutex();
			}
			finally
			{
				this.mutex.Dispose();
			}
		}
	}

	/// <summary>
	/// Shared by all instances, so threads of one process are serialized before they contend for
	/// the mutex.
	/// </summary>
	private static readonly object SyncRoot = new object();

	private readonly string selectionPath;

	internal LicenseSelectionStore(string targetPath)
	{
		if (string.IsNullOrWhiteSpace(targetPath))
			throw new ArgumentException();
		selectionPath = Path.GetFullPath(targetPath);
	}

	internal SelectionState LoadSelection()
	{
		lock (SyncRoot)
		{
			using (new SelectionLock(this.selectionPath))
			{
				if (!File.Exists(this.selectionPath))
					throw new InvalidOperationException("请先选择授权");
				using (FileStream fileStream = new FileStream(this.selectionPath, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					if (fileStream.Length > 8192L)
						throw new IOException("授权选择文件过大");
					// One byte more than the limit is allocated so that a file that grew after the
					// length check is still caught.
					byte[] array = new byte[8193];
					int num = 0;
					int num2;
					while (num < array.Length && (num2 = fileStream.Read(array, num, array.Length - num)) > 0)
						num += num2;
					if (num > 8192)
						throw new IOException("授权选择文件过大");
					try
					{
						string @string = (new UTF8Encoding(false, true)).GetString(array, 0, num);
						object schema;
						object bindingVersion;
						Dictionary<string, object> dictionary = JsonHelper.DeserializeJson(@string);
						// Exactly six keys are required: schema equal to 1, endpoint, instance,
						// license, device and an integer binding version.
						if (dictionary == null || dictionary.Count != 6 || !dictionary.TryGetValue("schema", out schema) || !(schema is int) || (int)schema != 1 || !dictionary.TryGetValue("binding", out bindingVersion) || !(bindingVersion is int) && !(bindingVersion is long))
							throw new IOException("授权选择格式不合法");
						return new SelectionState(ReadField(dictionary, "endpoint"), new LicenseBinding(ReadField(dictionary, "instance"), ReadField(dictionary, "license"), ReadField(dictionary, "device"), Convert.ToInt64(bindingVersion)));
					}
					catch (ArgumentException e1)
					{
						// ArgumentException thrown during validation is reported as a format
						// error.
						throw new IOException("授权选择格式不合法", e1);
					}
				}
			}
		}
	}

	private static string ReadField(Dictionary<string, object> dictionary, string key)
	{
		object value;
		if (!dictionary.TryGetValue(key, out value) || !(value is string))
			throw new IOException("授权选择字段不合法");
		return (string)value;
	}

	private Dictionary<string, object> ReadSidecar(string suffix)
	{
		string path = this.selectionPath + suffix;
		if (!File.Exists(path))
			return null;
		// Sidecars must be ordinary files of 1 to 2048 bytes that are read in full; a short read
		// throws.
		if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != (FileAttributes)0)
			throw new IOException("授权意图文件不可重定向");
		using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
		{
			if (fileStream.Length < 1L || fileStream.Length > 2048L)
				throw new IOException("授权意图大小不合法");
			byte[] array = new byte[(int)fileStream.Length];
			int num = 0;
			int num2;
			while (num < array.Length && (num2 = fileStream.Read(array, num, array.Length - num)) > 0)
				num += num2;
			if (num != array.Length)
				throw new IOException();
			return JsonHelper.DeserializeJson(new UTF8Encoding(false, true).GetString(array));
		}
	}
	private string ReadRevision()
	{
		Dictionary<string, object> dictionary = this.ReadSidecar(".revision.json");
		if (dictionary == null)
			return "";
		if (dictionary.Count != 1)
			throw new IOException("选择修订不合法");
		string value = ReadField(dictionary, "revision");
		// Constructed only to require 32 lowercase hex characters, the format that Guid "N" output
		// has.
		new LicenseBinding(value, value, value, 1L);
		return value;
	}

	internal string GetRevision()
	{
		lock (SyncRoot)
		{
			using (new SelectionLock(this.selectionPath))
			{
				return this.ReadRevision();
			}
		}
	}

	internal bool WriteRecoveryIntent(string operation, string endpoint, string expectedRevision)
	{
		new LicenseBinding(operation, operation, operation, 1L);
		string str1 = new ServiceEndpoint(endpoint, false).ServiceUri.AbsoluteUri;
		string str2 = str1.TrimEnd(new char[1]
		{
			'/'
		});
		lock (SyncRoot)
		{
			using (new SelectionLock(this.selectionPath))
			{
				// Compare-and-set: the intent is written only if no selection write happened since
				// the caller read expectedRevision.
				if (this.ReadRevision() != expectedRevision)
					return false;
				string str3 = this.selectionPath + ".recovery-intent.json";
				Dictionary<string, object> obj3 = new Dictionary<string, object>();
				obj3.Add("operation", operation);
				obj3.Add("endpoint", str2);
				obj3.Add("revision", expectedRevision);
				JsonHelper.WriteAllTextAtomic(str3, JsonHelper.SerializeJson(obj3));
				return true;
			}
		}
	}

	private bool MatchesRecoveryIntent(string operation, string endpoint)
	{
		Dictionary<string, object> dictionary = this.ReadSidecar(".recovery-intent.json");
		if (dictionary == null)
			return false;
		if (dictionary.Count != 3)
			throw new IOException("恢复意图不合法");
		// An intent matches only while the revision it recorded is still current, so any later
		// WriteSelection makes it stale.
		return ReadField(dictionary, "operation") == operation && ReadField(dictionary, "endpoint") == endpoint && ReadField(dictionary, "revision") == this.ReadRevision();
	}

	internal bool CheckRecoveryIntent(string operation, string endpoint)
	{
		string str1 = new ServiceEndpoint(endpoint, false).ServiceUri.AbsoluteUri;
		string text = str1.TrimEnd(new char[1]
		{
			'/'
		});
		lock (SyncRoot)
		{
			using (new SelectionLock(this.selectionPath))
				return this.MatchesRecoveryIntent(operation, text);
		}
	}

	internal bool CommitRecoveryIntent(string operation, string endpoint, LicenseBinding expected)
	{
		string str1 = new ServiceEndpoint(endpoint, false).ServiceUri.AbsoluteUri;
		string endpoint2 = str1.TrimEnd(new char[1]
		{
			'/'
		});
		lock (SyncRoot)
		{
			using (new SelectionLock(this.selectionPath))
			{
				if (!this.MatchesRecoveryIntent(operation, endpoint2))
					return false;
				// WriteSelection deletes the intent, so committing the same intent a second time
				// returns false.
				this.WriteSelection(endpoint2, expected);
				return true;
			}
		}
	}

	internal bool ReplaceSelectionIfUnchanged(SelectionState selection, string expectedRevision, string cleanupEndpoint)
	{
		if (selection == null)
			throw new ArgumentException();
		string str1 = new ServiceEndpoint(cleanupEndpoint, false).ServiceUri.AbsoluteUri;
		string text = str1.TrimEnd(new char[1]
		{
			'/'
		});
		lock (SyncRoot)
		{
			using (new SelectionLock(this.selectionPath))
			{
				// Returns false without writing when the revision, binding or endpoint differs
				// from what the caller saw.
				if (this.ReadRevision() != expectedRevision)
					return false;
				SelectionState current = this.LoadSelection();
				try
				{
					selection.Binding.EnsureSameBinding(current.Binding);
				}
				catch (InvalidOperationException)
				{
					return false;
				}
				catch (IOException)
				{
					return false;
				}
				if (current.Endpoint != selection.Endpoint)
					return false;
				// When only the cleanup endpoint differs, the selection is rewritten with the
				// current binding, which also rotates the revision.
				if (current.Endpoint != text)
					this.WriteSelection(text, current.Binding);
				return true;
			}
		}
	}

	internal void WriteSelection(string endpoint, LicenseBinding expected)
	{
		SelectionState state = new SelectionState(endpoint, expected);
		lock (SyncRoot)
		{
			using (new SelectionLock(this.selectionPath))
			{
				// The binding is recorded in history before any selection file changes, so a
				// failure there leaves the selection as it was.
				new BindingHistory(Path.GetDirectoryName(this.selectionPath)).RecordBinding(expected.InstanceId);
				File.Delete(this.selectionPath + ".recovery-intent.json");
				string str1 = this.selectionPath + ".revision.json";
				Dictionary<string, object> obj6 = new Dictionary<string, object>();
				// The new revision is written before the selection itself, so revision checks see
				// a change even if the selection write then fails.
				obj6.Add("revision", Guid.NewGuid().ToString("N"));
				JsonHelper.WriteAllTextAtomic(str1, JsonHelper.SerializeJson(obj6));
				string str2 = this.selectionPath;
				Dictionary<string, object> obj7 = new Dictionary<string, object>();
				obj7.Add("schema", 1);
				obj7.Add("endpoint", state.Endpoint);
				obj7.Add("instance", expected.InstanceId);
				obj7.Add("license", expected.LicenseId);
				obj7.Add("device", expected.DeviceId);
				obj7.Add("binding", expected.BindingVersion);
				JsonHelper.WriteAllTextAtomic(str2, JsonHelper.SerializeJson(obj7));
			}
		}
	}

	internal T RunWithSelection<T>(SelectionState expected, Func<T> operation)
	{
		if (expected == null || operation == null)
			throw new ArgumentException();
		lock (SyncRoot)
		{
			// The operation runs while both locks are held, so the selection cannot change until
			// it returns.
			using (new SelectionLock(this.selectionPath))
			{
				SelectionState current = this.LoadSelection();
				expected.Binding.EnsureSameBinding(current.Binding);
				if (current.Endpoint != expected.Endpoint)
					throw new InvalidOperationException("授权服务已变化，请重新读取文件");
				return operation();
			}
		}
	}
}
}
