/*
 * Opens a DownloadSession for a download task: it connects to an endpoint, loads the device key
 * for the task's binding and opens a session with that key. A saved selection's endpoint replaces
 * the task's own endpoint only when the selection holds the same binding.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Feedback;

namespace Licensing {
internal static class DownloadSessionFactory
{
	internal static Task<DownloadSession> OpenDownloadTaskAsync(WangpanClient.DownloadTask task, CancellationToken cancellationToken)
	{
		return DownloadSessionFactory.OpenSessionAsync(task.V2Endpoint, DownloadManager.GetAuthorization(task), cancellationToken);
	}

	internal static Task<DownloadSession> OpenDownloadTaskWithStateAsync(WangpanClient.DownloadTask task, CancellationToken cancellationToken, LicenseSelectionStore.SelectionState selection)
	{
		LicenseBinding binding = DownloadManager.GetAuthorization(task);
		string endpoint = selection == null ? task.V2Endpoint : binding.ChooseEndpoint(task.V2Endpoint, selection.Endpoint, selection.Binding);
		return DownloadSessionFactory.OpenSessionAsync(endpoint, binding, cancellationToken);
	}

	internal static async Task<DownloadSession> OpenSessionAsync(string endpoint, LicenseBinding expected, CancellationToken cancellationToken)
	{
		if (expected == null)
			throw new ArgumentException();
		RequestSender channel = new RequestSender(new ServiceEndpoint(endpoint, false));
		DeviceKey adapter = null;
		try
		{
			// Until the DownloadSession is built this method owns the key and the channel, and the
			// catch disposes both on any failure, including cancellation.
			adapter = DeviceKey.OpenExisting(expected.InstanceId);
			Dictionary<string, object> response = await new EnrollmentClient(channel, expected.InstanceId).OpenSession(adapter, expected.DeviceId, expected.LicenseId, cancellationToken).ConfigureAwait(false);
			// Cancellation that arrives during the await still aborts, so no session is returned
			// once the token is cancelled.
			cancellationToken.ThrowIfCancellationRequested();
			return new DownloadSession(channel, adapter, expected, response, true);
		}
		catch
		{
			if (adapter != null)
				adapter.Dispose();
			channel.Dispose();
			throw;
		}
	}
}
}
