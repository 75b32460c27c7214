/*
 * Downloads a URI on a background thread and reports its outcome on the dispatcher thread that
 * owns the request. `Start` creates a `RunState`, which queues the web request on the thread pool
 * and arms a timeout timer on the dispatcher. The response is passed to `onComplete` on the
 * background thread and then closed, and `Completed` is raised on the dispatcher. Failures raise
 * `Failing`, whose handlers may cancel the run or set a retry delay. A retry replaces the
 * `RunState` with a fresh one that keeps the same timeout. An integer flag, changed with
 * `Interlocked`, decides whether the abort path or the response path finishes a run, so that only
 * one of them does.
 */
using System;
using System.Windows.Threading;
using System.Net;

namespace QuateRo
{
	public class FetchRequest : DispatcherObject
	{
		/// <summary>
		/// Receives the open response on a thread-pool thread, not the dispatcher thread.
		/// </summary>
		FetchRequestResponseHandler onComplete;
		/// <summary>
		/// Non-null exactly while a run is in progress. `IsRunning` reports this, and `Start`
		/// checks it.
		/// </summary>
		RunState runState;

		public FetchRequest(Uri uri, FetchRequestResponseHandler onComplete)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");
			if (onComplete == null)
				throw new ArgumentNullException("onComplete");

			Uri = uri;
			this.onComplete = onComplete;
		}

		public Uri Uri { get; private set; }

		FetchRequestCompletedEventHandler completed;
		public event FetchRequestCompletedEventHandler Completed
		{
			add
			{
				VerifyAccess();
				completed += value;
			}
			remove
			{
				VerifyAccess();
				completed -= value;
			}
		}
		/// <summary>
		/// The event is raised only on the owning thread, and handler exceptions are swallowed, so
		/// a faulty handler cannot stop completion.
		/// </summary>
		protected virtual void OnCompleted(FetchRequestCompletedEventArgs e)
		{
			VerifyAccess();
			var handler = this.completed;
			if (handler != null)
			{
				try { handler(this, e); }
				catch { } // ignore handler exception
			}
		}

		FetchRequestFailingEventHandler failing;
		public event FetchRequestFailingEventHandler Failing
		{
			add
			{
				VerifyAccess();
				failing += value;
			}
			remove
			{
				VerifyAccess();
				failing -= value;
			}
		}
		/// <summary>
		/// Raised once per failed attempt, before the run either retries or completes.
		/// </summary>
		protected virtual void OnFailing(FetchRequestFailingEventArgs e)
		{
			VerifyAccess();
			var handler = this.failing;
			if (handler != null)
			{
				try { handler(this, e); }
				catch { } // ignore handler exception
			}
		}

		public void Start(TimeSpan timeout)
		{
			if (timeout < TimeSpan.Zero)
				throw new ArgumentOutOfRangeException("timeout");

			VerifyAccess();
			// A second `Start` during a run does nothing. The original timeout stays in force.
			if (runState != null)
				return;
			runState = new RunState(this) { Timeout = timeout };
			runState.Start();
		}

		/// <summary>
		/// Uses the shared `NetHelpers.RequestTimeout`, with negative values raised to zero.
		/// </summary>
		public void Start()
		{
			var timeout = NetHelpers.RequestTimeout;
			if (timeout < TimeSpan.Zero)
				timeout = TimeSpan.Zero;
			Start(timeout);
		}

		/// <summary>
		/// Returns true when nothing is running, or when the run was stopped and `Completed` was
		/// raised with `FetchRequestAbortedException`. Returns false once a response has already
		/// been claimed; that run then completes by itself.
		/// </summary>
		public bool Abort()
		{
			VerifyAccess();
			var runState = this.runState;
			if (runState == null)
				return true;
			if (runState.Abandon())
			{
				HandleRunCompleted(new FetchRequestAbortedException());
				return true;
			}
			return false;
		}

		/// <summary>
		/// Abandons the current attempt so that its late callbacks are ignored, then starts the
		/// next attempt after the delay.
		/// </summary>
		private void ScheduleRetry(TimeSpan restartDelay)
		{
			var timeout = runState.Timeout;
			runState.Abandon();
			runState = new RunState(this) { Timeout = timeout };
			runState.StartForRetry(restartDelay);
		}

		public bool IsRunning
		{
			get
			{
				VerifyAccess();
				return runState != null;
			}
		}

		private void HandleRunCompleted(Exception error)
		{
			// Cleared before the handler runs, so a Completed handler may Start the request again.
			runState = null;
			OnCompleted(new FetchRequestCompletedEventArgs(this, error));
		}

		/// <summary>
		/// Holds one attempt. Background callbacks refer to this object, so a replaced or abandoned
		/// `RunState` cannot affect a newer one.
		/// </summary>
		private sealed class RunState
		{
			/// <summary>
			/// `abortFlag` moves once from `Running`: to `Aborted` through `Abandon`, or to
			/// `CantAbort` when a response arrives. Whichever compare-exchange runs first wins.
			/// </summary>
			const int AbortFlag_Running = 0; // value set by default
			const int AbortFlag_Aborted = 1;
			const int AbortFlag_CantAbort = 2;

			/// <summary>
			/// The callbacks are static and take the `RunState` from their state argument or the
			/// timer's `Tag`, so there is no per-call delegate allocation.
			/// </summary>
			static readonly Action<FetchRequest, Exception> ownerHandleRunCompletedCb = delegate(FetchRequest owner, Exception error) { owner.HandleRunCompleted(error); };
			static readonly System.Threading.WaitCallback startBgCb = delegate(object s) { ((RunState)s).StartBg(); };
			static readonly AsyncCallback gotResponseBgCb = delegate(IAsyncResult s) { ((RunState)s.AsyncState).GotResponseBg(s); };
			static readonly EventHandler handleTimeoutCb = delegate(object s, EventArgs e) { ((RunState)((DispatcherTimer)s).Tag).HandleTimeout(); };
			static readonly EventHandler handleRetryCb = delegate(object s, EventArgs e) { ((RunState)((DispatcherTimer)s).Tag).HandleRetry(); };

			FetchRequest owner;
			DispatcherTimer timer;
			WebRequest request;
			int abortFlag;
			/// <summary>
			/// Set when `Abandon` failed because a response had already been claimed. `HandleError`
			/// then completes instead of offering a retry.
			/// </summary>
			bool hasTriedAbandoning;
			public TimeSpan Timeout { get; set; }

			public RunState(FetchRequest owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// The timeout timer starts at the same moment as the background work, so the timeout
			/// covers both creating the request and waiting for the response.
			/// </summary>
			public void Start()
			{
				System.Threading.ThreadPool.QueueUserWorkItem(startBgCb, this);
				SetTimer(Timeout, handleTimeoutCb);
			}

			/// <summary>
			/// Arms only the retry timer. The request is queued from `HandleRetry` when that timer
			/// fires.
			/// </summary>
			public void StartForRetry(TimeSpan restartDelay)
			{
				SetTimer(restartDelay, handleRetryCb);
			}

			/// <summary>Forces the request to abort (or not abort) without notifying the consumer code.</summary>
			/// <returns>Whether the request was aborted.</returns>
			public bool Abandon()
			{
				// Only `Running` becomes `Aborted`. A second call finds `Aborted`, which is not
				// `CantAbort`, and returns true again.
				CancelTimer();
				if (System.Threading.Interlocked.CompareExchange(ref abortFlag, AbortFlag_Aborted, AbortFlag_Running) == AbortFlag_CantAbort)
				{
					hasTriedAbandoning = true;
					return false;
				}
				// even if GotResponseBg has already ran (callback is delayed to main thread) we want to try to
				// abort it in case the response stream was not closed.
				if (request != null)
				{
					try { request.Abort(); }
					catch (WebException) { }
				}
				return true;
			}

			/// <summary>
			/// The flag is checked before and after creating the request, so an attempt abandoned
			/// in between never sends anything.
			/// </summary>
			private void StartBg()
			{
				if (abortFlag != AbortFlag_Running)
					return;
				request = WebRequest.Create(owner.Uri);
				if (abortFlag != AbortFlag_Running)
					return;
				try
				{
					request.BeginGetResponse(gotResponseBgCb, this);
				}
				catch(WebException) { }
			}

			/// <summary>
			/// Runs on a thread-pool thread.
			/// </summary>
			private void GotResponseBg(IAsyncResult ar)
			{
				WebResponse result;
				Exception error;
				try
				{
					result = request.EndGetResponse(ar);
					error = null;
				}
				catch (Exception ex) // we could be aborting the request
				{
					error = ex;
					result = null;
				}
				// `Invoke` is synchronous, so the timer is stopped on its own thread before the
				// flag decides who owns the outcome.
				owner.Dispatcher.Invoke((Action)CancelTimer);

				// If the attempt was already abandoned, the response is closed and dropped, and
				// `Abort` or the timeout has already reported the result.
				if (System.Threading.Interlocked.CompareExchange(ref abortFlag, AbortFlag_CantAbort, AbortFlag_Running) == AbortFlag_Aborted)
				{
					if (result != null)
						result.Close();
					return; // exit if we called Abort() before this
				}
				if (error != null)
				{
					owner.Dispatcher.Invoke((Action<Exception>)HandleError, error);
					return;
				}
				// The response is closed whether `onComplete` succeeds or throws. Its exception is
				// then treated like a network failure and can lead to a retry.
				try
				{
					try
					{
						if (owner.onComplete != null)
							owner.onComplete(owner, result);
					}
					catch (Exception ex)
					{
						owner.Dispatcher.Invoke((Action<Exception>)HandleError, ex);
						return;
					}
				}
				finally { result.Close(); }
				owner.Dispatcher.Invoke(ownerHandleRunCompletedCb, owner, null);
			}

			/// <summary>
			/// Runs on the dispatcher thread, both from the response path and from a timeout.
			/// </summary>
			private void HandleError(Exception error)
			{
				if (hasTriedAbandoning)
				{
					owner.HandleRunCompleted(error);
					return;
				}
				var eventArgs = new FetchRequestFailingEventArgs(owner, error);
				var webError = error as WebException;
				if (webError != null)
				{
					// These HTTP statuses are set to cancel by default, so they complete without a
					// retry unless a handler clears `Cancel`.
					var httpResp = webError.Response as HttpWebResponse;
					if (httpResp != null)
					{
						switch(httpResp.StatusCode)
						{
							// cancel immediately (not an application-level item that we could be dealing with)
							case HttpStatusCode.Unauthorized: // 401
							case HttpStatusCode.Forbidden: // 403 Forbidden
							case HttpStatusCode.NotFound: // 404
							case HttpStatusCode.MethodNotAllowed: // 405
							case HttpStatusCode.Gone: // 410
								eventArgs.Cancel = true;
								break;
						}
					}
				}
				// A timeout defaults to retrying at once, even if the default retry delay is
				// larger. Handlers can still change this.
				if (error is FetchRequestTimedOutException)
				{
					eventArgs.RetryDelay = TimeSpan.Zero;
					eventArgs.Cancel = false;
				}
				owner.OnFailing(eventArgs);
				// The error response is closed once the handlers have seen it, which gives its
				// connection back.
				using (webError != null ? webError.Response : null)
				{
					if (eventArgs.Cancel)
					{
						owner.HandleRunCompleted(error);
						return;
					}
					// Handlers that leave `Cancel` false get a new attempt after `RetryDelay`.
					owner.ScheduleRetry(eventArgs.RetryDelay);
				}
			}

			/* Request.Timeout seems really spurious (bugs in HTTP stack), so we are doing it ourselves */

			private void SetTimer(TimeSpan time, EventHandler callback)
			{
				// `Tag` lets the static tick callbacks find this `RunState`.
				timer = new DispatcherTimer(time, DispatcherPriority.Normal, callback, owner.Dispatcher) { Tag = this };
				timer.Start();
			}

			private void CancelTimer()
			{
				var timer = this.timer;
				if (timer == null)
					return;
				timer.Stop();
				this.timer = null;
			}

			/// <summary>
			/// A timeout that loses the race to a claimed response is ignored, because that
			/// response will report the run.
			/// </summary>
			private void HandleTimeout()
			{
				CancelTimer();
				if (Abandon())
					HandleError(new FetchRequestTimedOutException());
			}

			/// <summary>
			/// Starts a new attempt, which also arms its own timeout.
			/// </summary>
			private void HandleRetry()
			{
				CancelTimer();
				Start();
			}
		}
	}
}
