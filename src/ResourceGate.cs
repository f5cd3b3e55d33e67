using System;
using System.Threading;

namespace TaldaZo
{

    /// <summary>
    /// Summary description for ResourceGate.
    /// </summary>
    public class ResourceGate : IDisposable
    {
		// Enforce semaphore between high priority and low priority processes.
		// For the low priority process:
		// Wait for the request resource event to be signaled.
		// Wait for the resource to be signaled.
		//
		// For the high priority process:
		// Set the request resource event.
		// Wait for the resource to be signaled.
		// Reset request resource event.
		//
		
		/// <summary>
		/// This object will be used to lock the resource.
		/// </summary>
        private Mutex   m_ResourceMutex; 

		// The client object will be used with a local instance of the Priority class
		// to determine which behaviour we should use for accesing the resource mutex.
		private bool	   m_LowPriorityClient;

		// The event will be used by the high priority client to signal the low priority
		// client that it needs the resource.
		private EventWaitHandle m_RequestResource;
	
		/// <summary>
		/// Default constuctor to prevent default constructor use.
		/// </summary>
		private ResourceGate()
		{
		}

		/// <summary>
		/// Constructor to create the resource gate mutex.
		/// </summary>
		/// <param name="ResourceName">The name of the resource with which we create the mutex and event.</param>
		public ResourceGate(string ResourceName, bool LowPriority)
		{
			bool bCreated = false;

			m_LowPriorityClient = LowPriority;
			// Both handles are named, so every ResourceGate built with the same ResourceName in
			// any process shares them: "Disk" gives "DiskMutex" and "DiskEvent". The event is
			// manual-reset, so it stays signalled until a high priority client resets it.
			m_ResourceMutex = new Mutex(false, ResourceName + "Mutex", out bCreated);
			m_RequestResource = new EventWaitHandle(false, EventResetMode.ManualReset, ResourceName + "Event");
		}

		/// <summary>
		/// Get the resource lock with an infinite timeout.
		/// </summary>
		/// <returns>True if lock was obtained, false if timeout occurrred.</returns>
		public bool GetResource()
		{
			// -1 equals Timeout.Infinite, so this call loops until the mutex is obtained.
			return GetResource(-1);
		}

		/// <summary>
		/// Get the resource lock with an specific timeout.
		/// </summary>
		/// <returns>True if lock was obtained, false if timeout occurrred.</returns>
		public bool GetResource(int millisecondsTimeout)
		{
            bool bGotMutex = false;
            bool bMutexAbandoned = false;

            do
			{
                bMutexAbandoned = false;
                try
				{
					if (m_LowPriorityClient)
					{
						// This is a low priority task. Immediately attempt to lock the resource.
						bGotMutex = m_ResourceMutex.WaitOne(millisecondsTimeout,false);
					}
					else
					{
						// This is a high priority task. Set our request event and wait for the L/O process
						// to release the resource.
						m_RequestResource.Set();
						// The request stays set for the whole wait, so a low priority holder can
						// see it. It is reset whether the wait succeeds or times out.
						bGotMutex = m_ResourceMutex.WaitOne(millisecondsTimeout,false);
						m_RequestResource.Reset();
					}
				}
				catch (AbandonedMutexException) // Catch the exception but still acquire the mutex
				{
                    // A holder that exited without releasing leaves the mutex abandoned. The wait
                    // still gives ownership to this thread, so it counts as acquired below.
                    m_RequestResource.Reset();
                    bMutexAbandoned = true;
                }
				catch
				{
					// Do not set the m_ResourceMutex = false here so we can release it from
					// another thread.
					m_RequestResource.Reset();
					bGotMutex = false;
				}
                if (bMutexAbandoned) bGotMutex = true;
            }
			// Only an infinite wait tries again; a timed wait returns false once its timeout has passed.
			while (!bGotMutex && millisecondsTimeout == Timeout.Infinite);
			return bGotMutex;
		}
   
		/// <summary>
		/// Release the resource and signal any waiting lock requests.
		/// </summary>
		/// <returns>true, or false when this thread did not hold the resource.</returns>
		public bool ReleaseResource()
		{		
			try
			{
				// A Mutex is owned by the thread that acquired it, so this must run on that
				// thread. Any other thread gets an exception, reported as false.
				m_ResourceMutex.ReleaseMutex();
			}
			catch 
			{	
				return false;
			}
			return true;
		}

		/// <summary>
		/// Provide access to the request resource event. The I/O process will wait on this object.
		/// </summary>
		public EventWaitHandle ResourceRequestEvent
		{
			get{return m_RequestResource;}
		}

		/// <summary>
		/// Implementation of the IDisposable as this class uses mutex's and events to maintain state.
		/// </summary>
		public void Dispose()
		{
			// Closing the handles does not release a mutex this client still holds, so call
			// ReleaseResource first.
			if (m_RequestResource != null)
				m_RequestResource.Close();
			if (m_ResourceMutex != null)
				m_ResourceMutex.Close();
		}

	}
}
