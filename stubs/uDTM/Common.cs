// Stand-in for the DTM toolkit's common types (uDTM.Common, uDTM.Common.DataContracts): the logger
// contract, the callbacks of long operations, and the asynchronous operation that jobs and services complete.
using System;
using System.Threading;
using uDTM.Common.DataContracts;

namespace uDTM.Common
{
    public interface ILogger
    {
        void Info(string message);

        void Debug(string message);

        void Error(string message);

        void Exception(string message, Exception exception);
    }

    public delegate void ProgressCallback(ProgressInfo progressInfo);

    public delegate void AbortCallback(AbortMessage abortMessage);

    public delegate void ErrorCallback(string message);

    public class AsyncOperationCancelledException : Exception
    {
        public AsyncOperationCancelledException() : base("The operation was cancelled.") { }
    }

    /// <summary>An asynchronous operation: completed once, waited for, and cancellable.</summary>
    public class AsyncOperation : IAsyncResult
    {
        private readonly ManualResetEvent _Completed = new ManualResetEvent(false);
        private readonly AsyncCallback _Callback;
        private volatile bool _IsCancellationRequested;

        public AsyncOperation(AsyncCallback callback, object asyncState)
        {
            Id = Guid.NewGuid();
            _Callback = callback;
            AsyncState = asyncState;
        }

        public Guid Id { get; set; }

        public object AsyncState { get; }

        public WaitHandle AsyncWaitHandle => _Completed;

        public bool CompletedSynchronously { get; set; }

        public bool IsCompleted { get; private set; }

        public void Cancel() => _IsCancellationRequested = true;

        public void ThrowIfCancellationRequested()
        {
            if (_IsCancellationRequested)
            {
                throw new AsyncOperationCancelledException();
            }
        }

        protected void SetCompleted()
        {
            lock (_Completed)
            {
                if (IsCompleted)
                {
                    return;
                }

                IsCompleted = true;
            }

            _Completed.Set();
            _Callback?.Invoke(this);
        }
    }

    /// <summary>An asynchronous operation with a result, or the exception that ended it.</summary>
    public class AsyncOperation<T> : AsyncOperation
    {
        private T _Result;
        private Exception _Exception;

        public AsyncOperation(AsyncCallback callback, object asyncState) : base(callback, asyncState) { }

        public void Complete(T result)
        {
            _Result = result;
            SetCompleted();
        }

        public void Complete() => Complete(default(T));

        public void HandleException(Exception exception)
        {
            _Exception = exception;
            SetCompleted();
        }

        /// <summary>Waits for the operation and gives its result, or throws the exception that ended it.</summary>
        public T Wait()
        {
            AsyncWaitHandle.WaitOne();
            if (_Exception != null)
            {
                throw _Exception;
            }

            return _Result;
        }
    }
}

namespace uDTM.Common.DataContracts
{
    public class ProgressInfo
    {
        public ProgressInfo(int percentage) { Percentage = percentage; }

        public ProgressInfo(int percentage, Guid transactionId) : this(percentage) { TransactionId = transactionId; }

        public int Percentage { get; }

        public Guid TransactionId { get; }

        public string Message { get; set; }
    }

    public class AbortMessage
    {
        public AbortMessage(string message) { Message = message; }

        public string Message { get; }
    }

    /// <summary>A parameter of a data set with the result of reading it.</summary>
    public class InstanceDataParameter
    {
        public string Name { get; set; }

        public object Value { get; set; }
    }
}
