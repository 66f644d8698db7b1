// Stand-in for the FDT 2.0 common component contracts (Fdt.Dtm.CommonComponent.Contract,
// Fdt.Dtm.CommonComponent.Infrastructure.DtmOperations): what the frame gives a DTM component (runtime
// information, functions, logger, frame UI) and the manual operation through which a connector answers.
using System;
using System.Threading;
using System.Windows;

namespace Fdt.Dtm.CommonComponent.Contract
{
    /// <summary>The DTM component as the frame runs it.</summary>
    public interface IDtmComponent
    {
        IRuntimeInformation RuntimeInformation { get; }

        IDtmFunctions Functions { get; }

        IDtmLogger Logger { get; }

        IFrameApplication FrameApplication { get; }
    }

    public interface IRuntimeInformation
    {
        string DtmRootPath { get; }

        IdentityInfo DtmIdentity { get; }

        object DtmSystemTag { get; }
    }

    public interface IDtmFunctions
    {
        /// <summary>Sends an event message to the DTM's open user interface functions.</summary>
        void SendUiFunctionEvent(DtmEventMessage eventMessage);
    }

    public interface IDtmLogger
    {
        void LogError(object sender, string message);

        void LogError(object sender, Exception exception, string message);
    }

    public interface IFrameApplication
    {
        IFrameUi FrameUi { get; }
    }

    public interface IFrameUi
    {
        MessageBoxResult ShowMessageBox(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon);
    }
}

namespace Fdt.Dtm.CommonComponent.Infrastructure.DtmOperations
{
    public class DtmOperationCancellationToken
    {
        public bool IsCancellationRequested { get; set; }

        public void ThrowIfCancellationRequested()
        {
            if (IsCancellationRequested)
            {
                throw new OperationCanceledException();
            }
        }
    }

    /// <summary>An operation completed by hand with its result or exception; the first completion counts.</summary>
    public class ManualDtmOperation<T>
    {
        private readonly ManualResetEvent _Completed = new ManualResetEvent(false);
        private T _Result;
        private Exception _Exception;
        private int _IsCompleted;

        public DtmOperationCancellationToken CancellationToken { get; } = new DtmOperationCancellationToken();

        public void SetResult(T result)
        {
            if (Interlocked.Exchange(ref _IsCompleted, 1) == 0)
            {
                _Result = result;
                _Completed.Set();
            }
        }

        public void SetException(Exception exception)
        {
            if (Interlocked.Exchange(ref _IsCompleted, 1) == 0)
            {
                _Exception = exception;
                _Completed.Set();
            }
        }

        /// <summary>Waits for the operation and gives its result, or throws its exception.</summary>
        public T Wait()
        {
            _Completed.WaitOne();
            if (_Exception != null)
            {
                throw _Exception;
            }

            return _Result;
        }
    }
}
