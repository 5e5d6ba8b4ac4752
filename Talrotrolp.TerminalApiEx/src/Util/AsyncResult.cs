/*
 * Implements the IAsyncResult pattern, with a ManualResetEvent as the completion signal. A
 * producer calls Complete or Fail, and Finish records the outcome and flags, sets the event, and
 * only then runs the callback. End blocks on the event, throws TimeoutException if the event stays
 * unset, and rethrows a stored failure with its original stack through ExceptionDispatchInfo. The
 * generic subclass stores a result before completing and returns it from End.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Talrotrolp.TerminalApiEx.Util
{
    /// <summary>
    /// An IAsyncResult completed once, by Complete or Fail. The callback runs after completion, so
    /// it may call End; End waits for completion and rethrows a failure.
    /// </summary>
    internal class AsyncResult : IAsyncResult
    {
        private readonly AsyncCallback _callback;
        private readonly ManualResetEvent _completed = new ManualResetEvent(false);
        /// <summary>
        /// Null means success. It is written before the event is set and read in End only after the
        /// wait has succeeded.
        /// </summary>
        private Exception _exception;

        public AsyncResult(AsyncCallback callback, object state)
        {
            _callback = callback;
            AsyncState = state;
        }

        public object AsyncState { get; }

        public WaitHandle AsyncWaitHandle => _completed;

        public bool CompletedSynchronously { get; private set; }

        public bool IsCompleted { get; private set; }

        public void Complete(bool completedSynchronously)
        {
            Finish(null, completedSynchronously);
        }

        public void Fail(Exception exception)
        {
            // Reports the failure as having completed asynchronously.
            Fail(exception, false);
        }

        public void Fail(Exception exception, bool completedSynchronously)
        {
            Finish(exception, completedSynchronously);
        }

        public void End()
        {
            End(Timeout.Infinite);
        }

        public void End(int timeoutMs)
        {
            // Timeout.Infinite (-1) waits without limit, while End(500) on an unfinished operation
            // throws after about 500 ms.
            if (!_completed.WaitOne(timeoutMs))
                throw new TimeoutException(string.Format("The operation did not complete within {0} ms.", timeoutMs));
            if (_exception != null)
                ExceptionDispatchInfo.Capture(_exception).Throw();
        }

        private void Finish(Exception exception, bool completedSynchronously)
        {
            _exception = exception;
            CompletedSynchronously = completedSynchronously;
            IsCompleted = true;
            // The event is set before the callback runs, so a callback that calls End returns at
            // once instead of blocking. The callback runs on the thread that called Finish.
            _completed.Set();
            if (_callback != null)
                _callback(this);
        }
    }

    internal class AsyncResult<T> : AsyncResult
    {
        private T _result;

        public AsyncResult(AsyncCallback callback, object state)
            : base(callback, state)
        {
        }

        public void Complete(T result)
        {
            // The result is stored before Complete sets the event, so End, which reads it only
            // after the wait, sees it.
            _result = result;
            Complete(false);
        }

        /// <summary>
        /// This hides the base End rather than overriding it, so a call through an
        /// AsyncResult-typed reference waits but returns no result.
        /// </summary>
        public new T End()
        {
            base.End();
            return _result;
        }

        public new T End(int timeoutMs)
        {
            base.End(timeoutMs);
            return _result;
        }
    }
}
