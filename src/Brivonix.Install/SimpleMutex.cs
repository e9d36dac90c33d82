using System;
using System.Threading;

namespace Brivonix.Install
{
	/// <summary>
	/// Implements an IDisposable class that acquires a mutex in the ctor
	/// and releases in the dispose.  This thing uses the "GalteTixInstall"
	/// prefix for the mutex so that there won't be any conflicts.
	/// </summary>
	public class SimpleMutex : IDisposable
	{
		private readonly Mutex mutex_;
		private static string name_ = "GalteTixInstall";

		/// <summary>
		/// Creates a new Mutex with the specified name.
		/// Acquires mutex in ctor, releases in dispose.
		/// </summary>
		public static SimpleMutex Acquire(string gameShortName, Version version)
		{
			SimpleMutex m = new SimpleMutex(name_ + gameShortName + version);

			// An AbandonedMutexException from WaitOne still grants ownership, so falling through
			// returns a held mutex.
			try
			{
				// Returns null after 500 ms if another installer holds it, so callers must check
				// for null.
				if (false == m.mutex_.WaitOne(500))
				{
					m.mutex_.Dispose();
					return null;
				}
			}
			catch (AbandonedMutexException)
			{
				// recover, intentional fall through
			}

			return m;
		}

		private SimpleMutex(string mutexName)
		{
			mutex_ = new Mutex(false, mutexName);
		}

		/// <summary>
		/// Releases the mutex
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases the mutex
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing && null != mutex_)
			{
				// Must run on the thread that acquired the mutex, or ReleaseMutex throws.
				mutex_.ReleaseMutex();
				mutex_.Dispose();
			}
		}
	}
}
