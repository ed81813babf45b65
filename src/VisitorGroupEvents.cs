/*
 * Raises VisitorGroupTested on the caller's thread or on a thread-pool thread, as
 * RaiseEventsSynchronously decides. In both paths, handler exceptions are logged and not passed
 * on.
 */
using System;
using System.Threading;
using log4net;

namespace EPiServerVisitorGroupTracker
{
	public static class VisitorGroupEvents
	{
		private static ILog _log = LogManager.GetLogger(typeof(VisitorGroupEvents));

		public static bool RaiseEventsSynchronously { get; set; }

		public static event EventHandler<VisitorGroupTestedEventArgs> VisitorGroupTested;

		public static void RaiseVisitorGroupTested(object sender, VisitorGroupTestedEventArgs args)
		{
			// With no subscribers, nothing is queued.
			if (null == VisitorGroupTested)
				return;

			if (RaiseEventsSynchronously)
				RaiseVisitorGroupTestedInternal(sender, args);
			else
			{
				ThreadPool.QueueUserWorkItem(
					RaiseEventCallback,
					new CallbackState() { Sender = sender, Args = args, Method = RaiseVisitorGroupTestedInternal });
			}

		}

		static void RaiseEventCallback(object state)
		{
			CallbackState st = (CallbackState)state;
			st.Method(st.Sender, st.Args);
		}

		private static void RaiseVisitorGroupTestedInternal(object sender, VisitorGroupTestedEventArgs args)
		{
			// Checked again because every handler may have unsubscribed before the queued callback
			// runs.
			if(null == VisitorGroupTested)
				return;

			try
			{
				VisitorGroupTested(sender, args);
			}
			catch (Exception ex)
			{
				_log.Error("Event handler for VisitorGroupTested event threw an exception", ex);
			}
		}

	}
	/// <summary>
	/// The struct is boxed when passed as work-item state, and RaiseEventCallback unboxes it.
	/// </summary>
	struct CallbackState
	{
		internal object Sender;
		internal VisitorGroupTestedEventArgs Args;
		internal Action<object, VisitorGroupTestedEventArgs> Method;
	}
}
