// Stand-in for the FDI DTM runtime's common utilities (uFdiDtm.Common.Utility): the asynchronous operation
// that its code completes by hand. Plain: Execute runs the operation on a worker thread; the first SetComplete
// completes it (and calls the callback), and an operation that ends without completing completes with default.
using System;
using System.Threading;
using uDTM.Common;

namespace uFdiDtm.Common.Utility
{
    /// <summary>An asynchronous operation that the operation it runs completes by hand with <see cref="SetComplete"/>.</summary>
    public class ManualAsyncOperation<T> : IAsyncResult
    {
        #region Fields

        private readonly Action<ManualAsyncOperation<T>, CancellationToken> _Operation;

        private readonly AsyncCallback _Callback;

        private readonly ILogger _Log;

        private readonly ManualResetEvent _Completed = new ManualResetEvent(false);

        private T _Result;

        private int _IsCompleted;

        #endregion

        public ManualAsyncOperation(Action<ManualAsyncOperation<T>, CancellationToken> operation, AsyncCallback callback, object asyncState, ILogger log)
        {
            _Operation = operation;
            _Callback = callback;
            AsyncState = asyncState;
            _Log = log;
        }

        #region IAsyncResult

        public object AsyncState { get; }

        public WaitHandle AsyncWaitHandle => _Completed;

        public bool CompletedSynchronously => false;

        public bool IsCompleted => _IsCompleted == 1;

        #endregion

        /// <summary>The result the operation completed with; waits for the completion.</summary>
        public T Result
        {
            get
            {
                _Completed.WaitOne();
                return _Result;
            }
        }

        /// <summary>Runs the operation on a worker thread.</summary>
        public void Execute()
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    _Operation(this, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _Log?.Exception("ManualAsyncOperation::Execute:Exception occured", ex);
                }

                SetComplete(default(T));
            });
        }

        /// <summary>Completes the operation with its result; only the first completion counts.</summary>
        public void SetComplete(T result)
        {
            if (Interlocked.Exchange(ref _IsCompleted, 1) == 0)
            {
                _Result = result;
                _Completed.Set();
                _Callback?.Invoke(this);
            }
        }
    }
}
