/*
 * Keeps the client's update policy and tells the rest of the program whether this build may keep
 * working. Initialize sets the data folder and loads the cached policy. CheckForUpdateAsync
 * fetches a fresh policy, or ApplyUpdateResponse takes the "update" object of a server reply, and
 * both pass it to ApplyPolicy. ApplyPolicy stores and caches the policy, then cancels
 * BusinessCancellation when the installed version is below the minimum. All shared state is read
 * and written under syncRoot, and Changed is raised outside it.
 */
namespace Feedback
{
	internal static class UpdateManager
	{
		private static readonly object syncRoot = new object();
		/// <summary>
		/// Lets only one update check run at a time; a second caller waits for the first to finish.
		/// </summary>
		private static readonly System.Threading.SemaphoreSlim checkGate = new System.Threading.SemaphoreSlim(1, 1);
		/// <summary>
		/// MinValue makes the first check after Initialize run whatever its force flag.
		/// </summary>
		private static System.DateTime lastCheck = System.DateTime.MinValue;
		private static string dataDirectory;

		private static UpgradeInfo currentPolicy;

		private static string lastError = "";

		/// <summary>
		/// When set, it replaces the GET of /v2/client-updates/windows, and the RequestSender is
		/// still created but unused.
		/// </summary>
		private static System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, object>>> fetchOverride;

		/// <summary>
		/// Cancelled by ApplyPolicy when the policy forces an update, and replaced with a fresh
		/// source once a later policy stops forcing it.
		/// </summary>
		private static System.Threading.CancellationTokenSource businessSource = new System.Threading.CancellationTokenSource();

		internal static System.Threading.CancellationToken BusinessCancellation
		{
			get
			{
				System.Threading.CancellationToken result;
				lock (syncRoot)
				{
					// A forcing policy hands out an already-cancelled token, so work started
					// afterwards stops at once even before businessSource is cancelled.
					result = ((currentPolicy != null && currentPolicy.IsBelowMinimum(Installed)) ? new System.Threading.CancellationToken(canceled: true) : businessSource.Token);
				}
				return result;
			}
		}

		internal static event System.Action Changed;

		/// <summary>
		/// UpgradeInfo accepts only 2 to 4 dotted numbers, so Forced and the reminder throw
		/// IOException for a ProductVersion of any other form.
		/// </summary>
		internal static string Installed => System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(UpdateManager).Assembly.Location).ProductVersion;

		internal static bool Configured
		{
			get
			{
				bool result;
				lock (syncRoot)
				{
					result = dataDirectory != null;
				}
				return result;
			}
		}

		internal static bool Forced
		{
			get
			{
				bool result;
				lock (syncRoot)
				{
					result = currentPolicy != null && currentPolicy.IsBelowMinimum(Installed);
				}
				return result;
			}
		}

		internal static UpgradeInfo Policy
		{
			get
			{
				UpgradeInfo current;
				lock (syncRoot)
				{
					current = currentPolicy;
				}
				return current;
			}
		}

		internal static string Error
		{
			get
			{
				string result;
				lock (syncRoot)
				{
					result = lastError;
				}
				return result;
			}
		}

		internal static void Initialize(string directory, System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, object>>> fetch = null)
		{
			lock (syncRoot)
			{
				dataDirectory = directory;
				fetchOverride = fetch;
				// Resetting the policy and the source here drops any earlier forcing state,
				// because a new directory or fetch starts clean.
				currentPolicy = null;
				businessSource = new System.Threading.CancellationTokenSource();
				lastError = "";
				lastCheck = System.DateTime.MinValue;
				if (dataDirectory == null)
				{
					return;
				}
				try
				{
					string cachePath = System.IO.Path.Combine(dataDirectory, "client-update.json");
					if (System.IO.File.Exists(cachePath))
					{
						System.Collections.Generic.Dictionary<string, object> cached = JsonHelper.DeserializeJson(System.IO.File.ReadAllText(cachePath));
						// A cache written for another service address is ignored, so its policy
						// never applies to this one.
						if (JsonHelper.GetString(cached, "service") == ServerEndpointGuard.ApiBaseUrl)
						{
							// A malformed cached policy throws in UpgradeInfo and is only
							// recorded, leaving the policy null.
							currentPolicy = new UpgradeInfo(JsonHelper.GetObject(cached, "policy"));
						}
					}
				}
				catch (System.Exception e)
				{
					FeedbackHistory.RecordException(e, "update_cache", null);
				}
			}
		}

		internal static bool IsKnownRoute(string route)
		{
			if (!(route == "/v2/shares/list") && !(route == "/v2/shares/resolve") && !(route == "/v2/licenses/preflight") && !(route == "/v2/jobs/status"))
			{
				// Besides the four fixed routes, only a job path with exactly 32 lowercase hex
				// digits matches. "/v2/jobs/" plus 32 such digits returns true, and a null route
				// is tested as "" and returns false.
				return System.Text.RegularExpressions.Regex.IsMatch(route ?? "", "\\A/v2/jobs/[0-9a-f]{32}\\z");
			}
			return true;
		}

		internal static async System.Threading.Tasks.Task CheckForUpdateAsync(bool force, System.Threading.CancellationToken token)
		{
			if (!Configured)
			{
				return;
			}
			await checkGate.WaitAsync(token).ConfigureAwait(false);
			try
			{
				lock (syncRoot)
				{
					// Unforced checks within five seconds of the last attempt return here. That
					// includes a failed attempt, because lastCheck is set in the finally below.
					// Such a return skips RaiseChanged.
					if (!force && System.DateTime.UtcNow - lastCheck < System.TimeSpan.FromSeconds(5.0))
					{
						return;
					}
				}
				using (System.Threading.CancellationTokenSource linkedSource = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token))
				{
					using (global::Licensing.RequestSender client = new global::Licensing.RequestSender(new global::Licensing.ServiceEndpoint(ServerEndpointGuard.ApiBaseUrl, false)))
					{
						// The caller's token is linked in, so either the caller or this
						// five-second limit stops the request.
						linkedSource.CancelAfter(5000);
						try
						{
							try
							{
								System.Collections.Generic.Dictionary<string, object> response;
								if (fetchOverride != null)
								{
									response = await fetchOverride(linkedSource.Token).ConfigureAwait(false);
								}
								else
								{
									response = await client.SendWithRetryAsync("GET", "/v2/client-updates/windows", new byte[0], null, linkedSource.Token).ConfigureAwait(false);
								}
								ApplyPolicy(new UpgradeInfo(response));
								lock (syncRoot)
								{
									lastError = "";
								}
							}
							catch (System.Exception e)
							{
								// Only a cancellation by the caller propagates. A timeout or any
								// other failure becomes lastError and leaves the previous policy
								// in force.
								if (token.IsCancellationRequested)
								{
									throw;
								}
								lock (syncRoot)
								{
									lastError = "暂时无法检查更新，请检查网络后重试。";
								}
								FeedbackHistory.RecordException(e, "check_update", null);
							}
						}
						finally
						{
							lock (syncRoot)
							{
								lastCheck = System.DateTime.UtcNow;
							}
						}
					}
				}
			}
			finally
			{
				checkGate.Release();
			}
			// Raised after every completed check, so listeners also see a new Error when the fetch
			// failed.
			RaiseChanged();
		}

		internal static void ApplyUpdateResponse(System.Collections.Generic.Dictionary<string, object> dict)
		{
			try
			{
				ApplyPolicy(new UpgradeInfo(JsonHelper.GetObject(dict, "update")));
			}
			catch (System.Exception e)
			{
				FeedbackHistory.RecordException(e, "update_response", null);
			}
		}

		private static void ApplyPolicy(UpgradeInfo info)
		{
			System.Threading.CancellationTokenSource cancellationTokenSource = null;
			lock (syncRoot)
			{
				currentPolicy = info;
				// The source is only captured here and cancelled after the lock is released and
				// Changed has run, so registered callbacks never run while syncRoot is held.
				if (info.IsBelowMinimum(Installed))
				{
					cancellationTokenSource = businessSource;
				}
				else if (businessSource.IsCancellationRequested)
				{
					businessSource = new System.Threading.CancellationTokenSource();
				}
				try
				{
					if (dataDirectory != null)
					{
						// Only the validated RawFields are written, tagged with the current
						// service address that Initialize compares on the next load.
						JsonHelper.WriteAllTextAtomic(System.IO.Path.Combine(dataDirectory, "client-update.json"), JsonHelper.SerializeJson(new { service = ServerEndpointGuard.ApiBaseUrl, policy = info.RawFields }));
					}
				}
				catch (System.Exception e)
				{
					FeedbackHistory.RecordException(e, "update_cache", null);
				}
			}
			RaiseChanged();
			cancellationTokenSource?.Cancel();
		}

		private static void RaiseChanged()
		{
			// Copying the delegate first keeps a concurrent unsubscribe from leaving a null
			// between the check and the call.
			System.Action action = Changed;
			if (action != null)
			{
				action();
			}
		}

		internal static async System.Threading.Tasks.Task RequireUpdateAsync(System.Threading.CancellationToken token)
		{
			// Forcing the check bypasses the five-second throttle. If it fails, the cached or
			// earlier policy decides whether ThrowIfUpdateRequired throws.
			await CheckForUpdateAsync(true, token).ConfigureAwait(false);
			ThrowIfUpdateRequired();
		}

		internal static void ThrowIfUpdateRequired()
		{
			if (Forced)
			{
				throw new global::Licensing.ApiException(426, "client_update_required", 0);
			}
		}

		internal static bool ShouldShowReminder(bool always)
		{
			bool result;
			lock (syncRoot)
			{
				if (currentPolicy == null || !currentPolicy.IsUpdateAvailable(Installed))
				{
					result = false;
				}
				else
				{
					if (!always)
					{
						// The date is taken eight hours ahead of UTC, so at 17:00 UTC it is
						// already the next day's date.
						string today = System.DateTime.UtcNow.AddHours(8.0).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
						// The key pairs service and latest version, so a newer release is shown
						// again on the same day.
						string reminderKey = ServerEndpointGuard.ApiBaseUrl + "|" + currentPolicy.LatestVersion;
						string reminderPath = System.IO.Path.Combine(dataDirectory, "client-update-reminder.json");
						try
						{
							System.Collections.Generic.Dictionary<string, object> reminders = (System.IO.File.Exists(reminderPath) ? JsonHelper.DeserializeJson(System.IO.File.ReadAllText(reminderPath)) : new System.Collections.Generic.Dictionary<string, object>());
							if (JsonHelper.GetString(reminders, reminderKey) == today)
							{
								return false;
							}
							string cutoff = System.DateTime.UtcNow.AddHours(8.0).AddDays(-7.0).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
							System.Collections.Generic.List<string> staleKeys = new System.Collections.Generic.List<string>();
							foreach (System.Collections.Generic.KeyValuePair<string, object> entry in reminders)
							{
								// yyyy-MM-dd strings sort by date under ordinal comparison.
								// Entries from more than seven days ago, and values that are not
								// strings, are dropped before today's entry is added.
								if (!(entry.Value is string) || string.CompareOrdinal((string)entry.Value, cutoff) < 0)
								{
									staleKeys.Add(entry.Key);
								}
							}
							foreach (string key in staleKeys)
							{
								reminders.Remove(key);
							}
							reminders[reminderKey] = today;
							JsonHelper.WriteAllTextAtomic(reminderPath, JsonHelper.SerializeJson(reminders));
						}
						catch (System.Exception e)
						{
							// A reminder file that cannot be read or written is only recorded, and
							// the reminder is still shown.
							FeedbackHistory.RecordException(e, "update_reminder", null);
						}
					}
					result = true;
				}
			}
			return result;
		}

		internal static void OpenUpdateInstaller()
		{
			UpgradeInfo policy = Policy;
			if (policy == null)
			{
				throw new System.IO.IOException("暂时无法获取升级信息");
			}
			// Checked again here because the shell opens whatever the address names.
			UpgradeInfo.ValidateDownloadUrl(policy.DownloadUrl);
			System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(policy.DownloadUrl)
			{
				UseShellExecute = true
			};
			System.Diagnostics.Process.Start(startInfo);
		}
	}
}
