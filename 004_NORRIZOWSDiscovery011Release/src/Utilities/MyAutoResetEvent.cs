/*
 * Wraps an AutoResetEvent so callers signal and wait without handling WaitHandle directly, and
 * WaitAny gathers the wrapped handles to wait on several at once.
 */
using System.Threading;

namespace NORRIZO.WSDiscovery.Utilities
{
	internal class MyAutoResetEvent
	{
		public const int WaitTimeout = WaitHandle.WaitTimeout;
		private AutoResetEvent _autoResetEvent;

		public MyAutoResetEvent(bool initialState)
		{
			_autoResetEvent = new AutoResetEvent(initialState);
		}
		public void Set()
		{
			_autoResetEvent.Set();
		}
		public bool WaitOne()
		{
			return _autoResetEvent.WaitOne();
		}
		public bool WaitOne(int timeoutInMiliseconds, bool exitContext)
		{
			return _autoResetEvent.WaitOne(timeoutInMiliseconds, exitContext);
		}
		public static int WaitAny(MyAutoResetEvent[] events, int timeoutInMSec)
		{
			WaitHandle[] waitHandles = new WaitHandle[events.Length];
			for (int i = 0; i < events.Length; i++)
				waitHandles[i] = events[i]._autoResetEvent;
			// Returns the index of a signalled event, or WaitTimeout if none is set in time.
			return WaitHandle.WaitAny(waitHandles, timeoutInMSec, true);
		}
	}
}
