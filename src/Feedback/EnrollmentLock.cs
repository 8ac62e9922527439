/*
 * Runs an operation on the thread pool while holding a named mutex that is local to the logon
 * session and specific to sessionKey, so two callers with the same key never run it at once. The
 * wait lasts at most 5 seconds and also ends on cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Licensing;

namespace Feedback
{
    internal static class EnrollmentLock
    {
        internal static Task<T> RunExclusive<T>(string sessionKey, CancellationToken cancellation, Func<T> operation)
        {
            new LicenseBinding(sessionKey, sessionKey, sessionKey, 1L);
            // A null operation fails right away in the caller instead of inside the task.
            if (operation == null) throw new ArgumentException();
            string name = "Local\\Wangpan.Enrollment." + sessionKey;
            return Task.Run(() =>
            {
                cancellation.ThrowIfCancellationRequested();
                using (Mutex mutex = new Mutex(false, name))
                {
                    bool locked = false;
                    try
                    {
                        int wait;
                        // WaitAny returns 0 when the mutex is taken, 1 on cancellation and
                        // WaitTimeout after 5000 ms. An abandoned mutex still passes ownership to
                        // this thread, so it counts as taken.
                        try { wait = WaitHandle.WaitAny(new WaitHandle[] { mutex, cancellation.WaitHandle }, 5000); }
                        catch (AbandonedMutexException) { wait = 0; }
                        locked = wait == 0;
                        if (!locked)
                        {
                            // Cancellation surfaces as OperationCanceledException; only a real
                            // timeout reports that another client is enrolling.
                            cancellation.ThrowIfCancellationRequested();
                            throw new InvalidOperationException("另一客户端正在登记此设备，请稍后查询原授权");
                        }
                        cancellation.ThrowIfCancellationRequested();
                        // The operation runs synchronously on this thread, so the ReleaseMutex in
                        // finally runs on the owning thread, as Mutex requires.
                        return operation();
                    }
                    finally { if (locked) mutex.ReleaseMutex(); }
                }
            }, cancellation);
        }
    }
}
