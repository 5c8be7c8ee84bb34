/*
 * Runs one web request asynchronously on the thread pool as a small state machine held in an int.
 * Start moves it from none to waiting, each End callback claims it by moving waiting to running,
 * and a result, an error or a timeout ends in complete. With request data, DoBeginWriteRequestData
 * writes the body and then queues DoBeginGetResponse; without it, the response phase is queued
 * directly. Each phase arms a one-shot timer that races the End callback for the waiting state, so
 * only one of them proceeds and the other backs off. Subclasses supply the System.Net request and
 * turn the response into the result.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Cobalt.Net
{
	public abstract class AbstractWebRequest
	{
		/// <summary>
		/// Aborting is a transient claim taken by whoever records an error or timeout, so no other
		/// path can complete the request while error is being set.
		/// </summary>
		private const int Status_None = 0, Status_Waiting = 1, Status_Running = 2, Status_Aborting = 3, Status_Complete = 4;

		private Exception error;
		private object result;
		private int status;
		private System.Net.WebRequest request;
		/// <summary>
		/// Timer guarding the current phase, or null; it is read and cleared with Interlocked so a
		/// callback and the timer tick can both try to release it.
		/// </summary>
		private Timer timeoutTimer;
		private EventHandler completeEvent;

		/// <summary>
		/// Passed as the timer state so the tick can find its request and know which Timer instance
		/// fired, even after timeoutTimer has been replaced.
		/// </summary>
		private sealed class TimeoutToken
		{
			public AbstractWebRequest Request;
			public Timer Timer;
		}

		/// <summary>
		/// One negative tick; any negative timeout makes QueueRequestAndTimeout skip the timer.
		/// </summary>
		public static readonly TimeSpan InfiniteTimeout = new TimeSpan(-1);
		public static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(100);

		/// <summary>
		/// Delegates are cached once so queuing work items and timers does not create a new
		/// delegate per call.
		/// </summary>
		private static readonly TimerCallback TimeoutTimerTickCb = TimeoutTimerTick;

		private static readonly WaitCallback DoBeginWriteRequestDataCb = DoBeginWriteRequestData;
		private static readonly AsyncCallback DoEndWriteRequestDataCb = DoEndWriteRequestData;
		private static readonly WaitCallback DoBeginGetResponseCb = DoBeginGetResponse;
		private static readonly AsyncCallback DoEndGetResponseCb = DoEndGetResponse;

		protected abstract System.Net.WebRequest CreateWebRequest();

		protected abstract object ParseResponse(WebResponse response);

		/// <summary>
		/// The underlying <see cref="System.Net.WebRequest"/> object.
		/// </summary>
		public System.Net.WebRequest UnderlyingWebRequest => request;

		/// <summary>
		/// Limits the wait for the request stream when there is request data, while ReceiveTimeout
		/// limits the wait for the response; both default to 100 seconds.
		/// </summary>
		public TimeSpan SendTimeout { get; set; }

		public TimeSpan ReceiveTimeout { get; set; }

		protected AbstractWebRequest()
		{
			SendTimeout = DefaultConnectTimeout;
			ReceiveTimeout = DefaultConnectTimeout;
		}

		protected virtual bool HasRequestData => false;

		protected virtual void WriteRequestData(Stream dest)
		{ }

		/// <summary>
		/// CompareExchange with equal values serves only as a fenced read of status and never
		/// changes it.
		/// </summary>
		public bool IsComplete => Interlocked.CompareExchange(ref status, Status_None, Status_None) == Status_Complete;

		public bool IsSuccessfullyComplete => IsComplete && error == null;

		public bool IsTimedOut => IsComplete && error is TimeoutException;

		public event EventHandler Complete
		{
			// Lock-free add: Combine is retried against the latest delegate until no other thread
			// changed completeEvent in between; remove works the same way.
			add
			{
				var prevHandler = completeEvent;
				for (;;)
				{
					var newHandler = (EventHandler)Delegate.Combine(prevHandler, value);
					var actualHandler = Interlocked.CompareExchange(ref completeEvent, newHandler, prevHandler);
					if ((object)actualHandler == (object)prevHandler)
						break;
					prevHandler = actualHandler;
				}
			}
			remove
			{
				var prevHandler = completeEvent;
				for (;;)
				{
					var newHandler = (EventHandler)Delegate.Remove(prevHandler, value);
					var actualHandler = Interlocked.CompareExchange(ref completeEvent, newHandler, prevHandler);
					if ((object)actualHandler == (object)prevHandler)
						break;
					prevHandler = actualHandler;
				}
			}
		}

		/// <summary>
		/// Called from SetStatusComplete on whichever thread finished the request: an I/O callback,
		/// the timeout timer, or the thread calling Start when CreateWebRequest throws.
		/// </summary>
		protected virtual void OnComplete(EventArgs e)
		{
			var handler = completeEvent;
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		/// A failure is rethrown wrapped, with the original error as InnerException; GetError
		/// returns it without throwing.
		/// </summary>
		public object GetResult()
		{
			if (!IsComplete)
				throw new InvalidOperationException();
			if (error != null)
				throw new Exception("The request did not succeed.", error);
			return result;
		}

		public Exception GetError()
		{
			if (!IsComplete)
				throw new InvalidOperationException();
			return error;
		}
		
		/// <summary>
		/// Only the first call succeeds; the CAS from none to waiting also keeps a second caller
		/// from creating another request.
		/// </summary>
		public void Start()
		{
			if (Interlocked.CompareExchange(ref status, Status_Waiting, Status_None) != Status_None)
				throw new InvalidOperationException("The request has already been started.");

			try
			{
				request = CreateWebRequest();
			}
			catch (Exception ex)
			{
				// Status is already waiting here, so SetError moves it to complete and raises
				// Complete synchronously on this thread.
				SetError(ex);
				return;
			}

			// Queue the task in the thread pool.
			if (HasRequestData)
				QueueRequestAndTimeout(DoBeginWriteRequestDataCb, SendTimeout);
			else
				QueueRequestAndTimeout(DoBeginGetResponseCb, ReceiveTimeout);
		}
		
		/// <summary>
		/// Arms a timeout for the next phase and queues its Begin step; the previous timer is
		/// cancelled first so only this phase's timer can fire, and a negative timeout queues the
		/// step with no timer.
		/// </summary>
		private void QueueRequestAndTimeout(WaitCallback request, TimeSpan timeout)
		{
			CancelTimeoutTimer();
			if (timeout >= TimeSpan.Zero)
			{
				var infinite = TimeSpan.FromMilliseconds(-1);
				var token = new TimeoutToken { Request = this };
				// Created disabled so the token holds its Timer before the callback can run; it is
				// armed only after being installed in timeoutTimer.
				var t = new Timer(TimeoutTimerTickCb, token, infinite, infinite);
				token.Timer = t;

				// If another timer got into the field first, this one is disposed rather than
				// leaving two timers for one request.
				if (Interlocked.CompareExchange(ref timeoutTimer, t, null) == null)
					t.Change(timeout, infinite);
				else
					t.Dispose();
			}
			ThreadPool.QueueUserWorkItem(request, this);
		}

		private void CancelTimeoutTimer()
		{
			var t = Interlocked.Exchange(ref timeoutTimer, null);
			if (t != null)
				t.Dispose();
		}

		/// <summary>
		/// Completes only if status still equals prevState, so a path that lost the race neither
		/// overwrites the outcome nor raises Complete twice.
		/// </summary>
		private bool SetStatusComplete(int prevState)
		{
			if (Interlocked.CompareExchange(ref status, Status_Complete, prevState) != prevState)
				return false;
			OnComplete(EventArgs.Empty);
			return true;
		}

		/// <summary>
		/// Acts only if the request is still waiting, meaning no End callback has claimed the phase
		/// yet; otherwise the tick just releases its timer.
		/// </summary>
		private static void TimeoutTimerTick(object arg)
		{
			var token = (TimeoutToken)arg;
			var this_ = token.Request;

			// Clear the timer field unless it has been replaced with a different one, then destroy the timer object.
			Interlocked.CompareExchange(ref this_.timeoutTimer, null, token.Timer);
			// The timer is one-shot, so it is disposed whether or not it was still installed.
			token.Timer.Dispose();

			// Make sure our state is valid.
			if (Interlocked.CompareExchange(ref this_.status, Status_Aborting, Status_Waiting) != Status_Waiting)
				return;

			// Abort the request.
			if (this_.request != null)
				this_.request.Abort();

			// Mark as failed.
			this_.error = new TimeoutException();
			// error is set before status becomes complete, so IsTimedOut sees the
			// TimeoutException.
			this_.SetStatusComplete(Status_Aborting);
		}

		/// <summary>
		/// Records ex only while the request is waiting or running; when it is not started,
		/// aborting or complete the call does nothing. The loop retries when status changes between
		/// the read and the CAS.
		/// </summary>
		private void SetError(Exception ex)
		{
			for (;;)
			{
				var prevState = Interlocked.CompareExchange(ref status, Status_None, Status_None);
				switch (prevState)
				{
					case Status_Waiting:
					case Status_Running:
						if (Interlocked.CompareExchange(ref status, Status_Aborting, prevState) != prevState)
							continue;
						break;
					default:
						return;
				}
				break;
			}
			error = ex;
			SetStatusComplete(Status_Aborting);
		}
		
		/// <summary>
		/// Starts the asynchronous request-stream call on a pool thread; a synchronous throw ends
		/// the request with that error.
		/// </summary>
		private static void DoBeginWriteRequestData(object arg)
		{
			var this_ = (AbstractWebRequest)arg;
			try
			{
				this_.request.BeginGetRequestStream(DoEndWriteRequestDataCb, this_);
			}
			catch (Exception ex)
			{
				this_.SetError(ex);
			}
		}

		private static void DoEndWriteRequestData(IAsyncResult arg)
		{
			var this_ = (AbstractWebRequest)arg.AsyncState;
			// ok is true only if this callback beat the timeout tick; if the tick already aborted,
			// the stream is just closed.
			bool ok = (Interlocked.CompareExchange(ref this_.status, Status_Running, Status_Waiting) == Status_Waiting);
			
			// SendTimeout stops here; writing the body itself is not timed by this class.
			this_.CancelTimeoutTimer();

			Stream reqStr;
			try
			{
				reqStr = this_.request.EndGetRequestStream(arg);
			}
			catch (Exception ex)
			{
				// Only the winner reports; a failure after the tick aborted the request is already
				// covered by the TimeoutException.
				if (ok)
				{
					this_.request.Abort();
					this_.SetError(ex);
				}
				return;
			}
			if (!ok)
			{
				try
				{
					reqStr.Close();
				}
				catch
				{ }
				return;
			}

			// WriteRequestData runs while status is running, so a timeout tick cannot abort it
			// midway; the stream is closed in every case.
			try
			{
				this_.WriteRequestData(reqStr);
			}
			catch (Exception ex)
			{
				this_.request.Abort();
				this_.SetError(ex);
				return;
			}
			finally
			{
				reqStr.Close();
			}

			// Back to waiting so the response phase's timer and End callback can race again; if an
			// error path claimed the status meanwhile, the request stops here.
			if (Interlocked.CompareExchange(ref this_.status, Status_Waiting, Status_Running) != Status_Running)
				return;
			this_.QueueRequestAndTimeout(DoBeginGetResponseCb, this_.ReceiveTimeout);
		}

		/// <summary>
		/// Begins the response call; its callback is DoEndGetResponse.
		/// </summary>
		private static void DoBeginGetResponse(object arg)
		{
			var this_ = (AbstractWebRequest)arg;
			this_.request.BeginGetResponse(DoEndGetResponseCb, this_);
		}

		private static void DoEndGetResponse(IAsyncResult arg)
		{
			var this_ = (AbstractWebRequest)arg.AsyncState;
			// Same claim as in DoEndWriteRequestData: ok means the timeout tick did not win.
			bool ok = (Interlocked.CompareExchange(ref this_.status, Status_Running, Status_Waiting) == Status_Waiting);

			this_.CancelTimeoutTimer();

			WebResponse resp;
			try
			{
				resp = this_.request.EndGetResponse(arg);
			}
			catch (Exception ex)
			{
				if (ok)
					this_.SetError(ex);
				return;
			}
			if (!ok)
			{
				try
				{
					resp.Close();
				}
				catch
				{ }
				return;
			}

			object result;
			try
			{
				// ParseResponse runs while status is running and the response is closed right
				// after, so the parsed result must not depend on the open response.
				result = this_.ParseResponse(resp);
			}
			catch (Exception ex)
			{
				this_.SetError(ex);
				return;
			}
			finally
			{
				resp.Close();
			}

			// result is stored before the status CAS, which acts as a full fence, so a caller that
			// sees IsComplete also sees the result.
			this_.result = result;
			this_.SetStatusComplete(Status_Running);
		}
	}
}
