/*
 * Lets UI-thread code wait on a condition without blocking the WPF dispatcher, and delays actions
 * on a dispatcher. The modal loops push a nested dispatcher frame. A queued idle-priority callback
 * re-tests the condition and re-queues itself until it ends the frame. `DeferredInvoke` either
 * posts the action at once or runs it once from a timer.
 */
using System;
using System.Windows.Threading;

namespace QuateRo
{
	public static class DispatcherHelpers
	{
		public static void RunModalLoopUntil(Func<bool> condition)
		{
			if (condition == null)
				throw new ArgumentNullException("condition");

			var frame = new ModalFrame(condition, true);
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)frame.CheckStopStatus);
			// Blocks here while the dispatcher keeps handling messages, and returns once
			// `CheckStopStatus` clears `Continue`.
			Dispatcher.PushFrame(frame);
		}

		/// <summary>
		/// Unlike `RunModalLoopUntil`, this loop stops when the condition becomes false.
		/// </summary>
		public static void RunModalLoopWhile(Func<bool> condition)
		{
			if (condition == null)
				throw new ArgumentNullException("condition");

			var frame = new ModalFrame(condition, false);
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)frame.CheckStopStatus);
			Dispatcher.PushFrame(frame);
		}

		/// <summary>
		/// `stopValue` is the condition result that ends the frame: true for "until" and false for
		/// "while".
		/// </summary>
		private sealed class ModalFrame : DispatcherFrame
		{
			Func<bool> condition;
			bool stopValue;

			public ModalFrame(Func<bool> condition, bool stopValue)
			{
				this.condition = condition;
				this.stopValue = stopValue;
			}

			public void CheckStopStatus()
			{
				// The condition is evaluated only when the dispatcher is idle, so it is re-tested
				// once per idle pass rather than in a busy loop.
				if (condition() == stopValue)
					Continue = false;
				else
					Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)CheckStopStatus);
			}
		}

		public static void DeferredInvoke(this Dispatcher dispatcher, TimeSpan delay, Action action)
		{
			// Zero or negative delays skip the timer and just queue the action at normal priority.
			if (delay <= TimeSpan.Zero)
			{
				dispatcher.BeginInvoke(action, DispatcherPriority.Normal);
				return;
			}

			var timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = delay };
			timer.Tick += delegate(object s, EventArgs e)
			{
				// Stopped before the action runs, so an action that throws isn't run again.
				((DispatcherTimer)s).Stop();
				action();
			};
			timer.Start();
		}

		/// <summary>
		/// Same as the zero-delay case: the action is queued on the dispatcher without waiting.
		/// </summary>
		public static void DeferredInvoke(this Dispatcher dispatcher, Action action)
		{
			dispatcher.BeginInvoke(action, DispatcherPriority.Normal);
		}
	}
}
