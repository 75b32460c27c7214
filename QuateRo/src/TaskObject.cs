/*
 * Runs one unit of work at a time and reports its lifecycle through the read-only IsRunning and
 * Status dependency properties and through events. BeginRunningTask translates the parameter,
 * calls BeforeBeginTask and sets IsRunning. It then runs DoTask either inline or through a
 * thread-pool delegate, and completion is marshalled back through the Dispatcher.
 * HandleTaskSuccess or HandleTaskFailure then calls the subclass hook, clears IsRunning even if
 * that hook throws, and raises TaskFinished. Status is null while running, then holds the result
 * on success or the exception on failure.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace QuateRo
{
	public class TaskObject : DependencyObject
	{
		/// <summary>
		/// The change callback forwards each change of IsRunning to OnIsRunningChanged, so
		/// IsRunningChanged fires both when a task starts and when it ends.
		/// </summary>
		private static readonly DependencyPropertyKey IsRunningPropertyKey
			= DependencyProperty.RegisterReadOnly("IsRunning", typeof(bool), typeof(TaskObject), new PropertyMetadata(false,
				delegate (DependencyObject s, DependencyPropertyChangedEventArgs e)
				{
					(s as TaskObject).OnIsRunningChanged(EventArgs.Empty);
				}));

		public static readonly DependencyProperty IsRunningProperty = IsRunningPropertyKey.DependencyProperty;

		protected bool IsSelfThreaded { get; set; }


		public bool IsRunning
		{
			get { return (bool)GetValue(IsRunningProperty); }
			private set { SetValue(IsRunningPropertyKey, value); }
		}

		public event EventHandler IsRunningChanged;

		protected virtual void OnIsRunningChanged(EventArgs e)
		{
			if (IsRunningChanged != null)
				IsRunningChanged(this, e);
		}


		private static readonly DependencyPropertyKey StatusPropertyKey
			= DependencyProperty.RegisterReadOnly("Status", typeof(object), typeof(TaskObject), new UIPropertyMetadata(null));

		public static readonly DependencyProperty StatusProperty = StatusPropertyKey.DependencyProperty;

		public object Status
		{
			get { return GetValue(StatusProperty); }
			private set { SetValue(StatusPropertyKey, value); }
		}

		/// <summary>
		/// PostStatus queues the update and returns at once, while SetStatus below blocks until the
		/// dispatcher thread has applied it. Both let DoTask report progress from a worker thread,
		/// because the dependency property can only be set on the owning thread.
		/// </summary>
		protected void PostStatus(object statusValue)
		{
			Dispatcher.BeginInvoke(new Action<object>(status => Status = status), statusValue);
		}

		protected void SetStatus(object statusValue)
		{
			Dispatcher.Invoke(new Action<object>(status => Status = status), statusValue);
		}

		protected virtual bool CanTryRunningTask(object taskParameter)
		{
			return true;
		}

		protected void BeginRunningTask(object taskParameter)
		{
			// A call made while a task is running is dropped, not queued.
			if (IsRunning)
				return;
			
			taskParameter = TranslateTaskParameter(taskParameter);
			BeforeBeginTask(taskParameter);

			// Note: Must set IsRunning on UI thread
			IsRunning = true;

			Func<object, object> func = DoTask;

			// Inline mode runs DoTask on the calling thread and calls the handlers directly, with
			// no Dispatcher hop. Otherwise the delegate runs on the thread pool and calls
			// HandleTaskComplete when it finishes.
			if (IsSelfThreaded)
			{
				object result;

				try
				{
					result = func(taskParameter);
				}
				catch (Exception ex)
				{
					HandleTaskFailure(ex);

					return;
				}

				HandleTaskSuccess(result);
			}
			else
				func.BeginInvoke(taskParameter, HandleTaskComplete, func);
		}

		private void HandleTaskComplete(IAsyncResult result)
		{
			// The delegate travels as AsyncState so EndInvoke can be called on the same instance.
			// EndInvoke rethrows any exception from DoTask here on the worker thread.
			Func<object, object> func = result.AsyncState as Func<object, object>;
			object taskResult;

			try
			{
				taskResult = func.EndInvoke(result);
			}
			catch (Exception ex)
			{
				// Switch back to UI thread
				Dispatcher.BeginInvoke(new Action<Exception>(HandleTaskFailure), ex);

				return;
			}

			// Switch back to UI thread
			Dispatcher.BeginInvoke(new Action<object>(HandleTaskSuccess), taskResult);
		}

		private void HandleTaskSuccess(object taskResult)
		{
			try
			{
				OnTaskSuccess(taskResult);
			}
			finally
			{
				// IsRunning is cleared even when a TaskSucceeded handler throws, but AfterEndTask
				// and TaskFinished are then skipped.
				IsRunning = false;
			}

			AfterEndTask();
		}

		private void HandleTaskFailure(Exception ex)
		{
			try
			{
				OnTaskFailure(ex);
			}
			finally
			{
				IsRunning = false;
			}

			AfterEndTask();
		}

		protected virtual object TranslateTaskParameter(object taskParameter)
		{
			return taskParameter;
		}

		protected virtual object DoTask(object taskParameter)
		{
			return null;
		}

		protected virtual void BeforeBeginTask(object taskParameter)
		{
			Status = null;
		}

		protected virtual void OnTaskSuccess(object taskResult)
		{
			Status = taskResult;

			if (TaskSucceeded != null)
				TaskSucceeded(this, new StatusEventArgs(taskResult));
		}

		public event StatusEventHandler TaskSucceeded;

		protected virtual void OnTaskFailure(Exception ex)
		{
			Status = ex;

			if (TaskFailed != null)
				TaskFailed(this, new StatusEventArgs(ex));
		}

		public event StatusEventHandler TaskFailed;

		protected virtual void AfterEndTask()
		{
			if (TaskFinished != null)
				TaskFinished(this, EventArgs.Empty);
		}

		public event EventHandler TaskFinished;

		/// <summary>
		/// Must run on the owning thread and throws InvalidOperationException while a task is
		/// running. It only clears Status and leaves event subscribers untouched.
		/// </summary>
		public void ResetTask()
		{
			VerifyAccess();

			if (IsRunning)
				throw new InvalidOperationException();

			Status = null;
		}
	}
}
