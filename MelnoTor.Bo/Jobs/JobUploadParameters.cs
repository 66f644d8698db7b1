/*
 * Uploads device parameters into a new online edit context and reports the outcome as a boolean on
 * the job's async result. Execute subscribes to the service's dialog-request event, creates the
 * edit context, and starts the upload with a completion callback. That callback completes true
 * only when the service reports Good and no error dialog arrived. While the upload runs,
 * OnHandleUpDownloadDialogRequest answers each dialog, forwards progress and abort notices, and
 * gathers warning, error and log lines in _ErrorString, which goes to the error callback on
 * failure. The event subscription lasts until Dispose removes it.
 */
using System;
using System.Text;
using uDTM.Common;
using uDTM.Common.JobManager;
using uDTM.Common.DataContracts;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.DataContracts.UpDownload;
using uFdiDtm.DeviceBO.Interfaces;
using uFdiDtm.DataContracts;


namespace MelnoTor.Bo.Jobs
{
    /// <summary>
    /// Upload operation is Threaded so as not to block UI when uploading parameters over HART communication.
    /// </summary>

    public class JobUploadParameters : Job
    {
        private uDTM.Common.ILogger _Log;
        private ProgressCallback _ProgressCallBack;
        private AbortCallback _AbortCallBack;
        private ErrorCallback _ErrorCallback;
        private IFdiService _FdiServiceClient;
        private string _InstanceId;
        /// <summary>
        /// Kept so the dialog handler can cancel the running upload when cancellation is requested.
        /// </summary>
        private IAsyncResult _UploadOperation;
        /// <summary>
        /// Collects messages across dialogs. The dialog handler writes to it and the completion
        /// callback reads it.
        /// </summary>
        private StringBuilder _ErrorString;
        /// <summary>
        /// Set by the dialog handler on an error or retryable dialog and checked when the upload
        /// completes.
        /// </summary>
        private bool _IsUploadFailed;
        public JobUploadParameters(IJobManager jobManager,
            string instanceId,
             IFdiService fdiServiceClient,
            ProgressCallback progressCallback,
            AbortCallback abortCallback,
            ErrorCallback errorCallback,
            uDTM.Common.ILogger log)
            : base(jobManager)
        {
            this._Log = log;
            this._InstanceId = instanceId;
            this._ProgressCallBack = progressCallback;
            this._AbortCallBack = abortCallback;
            this._ErrorCallback = errorCallback;
            this._FdiServiceClient = fdiServiceClient;
            this._ErrorString = new StringBuilder();
        }

        protected override void Execute()
        {
            // Without a service the job completes false instead of throwing.
            if (_FdiServiceClient == null)
            {
                _Log.Error("JobUploadParameters:: Execute: _FdiServiceClient is null");
                (_AsyncResult as AsyncOperation<Object>).Complete(false);
                return;
            }

            // Subscribed before the upload starts so that early dialogs reach the handler. Dispose
            // removes the subscription.
            _FdiServiceClient.OnHandleUpDownloadDialogRequest += OnHandleUpDownloadDialogRequest;

            // The edit context is created outside the try, so a failure here leaves Execute
            // without completing the result.
            IAsyncResult operationOnlineParam = _FdiServiceClient.BeginCreateEditContext(_InstanceId, uFdiDtm.DataContracts.EditContextReference.OnlineParameters, null, null);
            EditContextReference editContext = _FdiServiceClient.EndCreateEditContext(operationOnlineParam);

            try
            {
                // BeginUpload returns before the upload is done, so Execute ends here and the job
                // completes later in this callback.
                _UploadOperation = _FdiServiceClient.BeginUpload(_InstanceId, editContext, result =>
                {
                    try
                    {
                        // Both checks must pass: a Good result after an error dialog still
                        // completes false.
                        if (_FdiServiceClient.EndUpload(result).ResultCode == StatusCode.Good && !_IsUploadFailed)
                        {
                            (_AsyncResult as AsyncOperation<Object>).Complete(true);
                        }
                        else
                        {
                            // The error callback runs only on failure and only when text was
                            // collected. Warnings from a successful upload are not reported.
                            if (_ErrorCallback != null && !string.IsNullOrEmpty(_ErrorString.ToString()))
                            {
                                _ErrorCallback.Invoke(_ErrorString.ToString());
                            }
                            (_AsyncResult as AsyncOperation<Object>).Complete(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception from EndUpload or the callback's own steps completes the
                        // job false.
                        _Log.Exception($"JobUploadParameters:: Execute: Failed to upload result {ex.Message}",ex);
                        (_AsyncResult as AsyncOperation<Object>).Complete(false);
                    }

                }, null);
            }
            catch (Exception ex)
            {
                _Log.Exception($"JobUploadParameters:: Execute: Failed to upload result {ex.Message}", ex);
                (_AsyncResult as AsyncOperation<Object>).Complete(false);
            }
        }

        /// <summary>
        /// Runs once per dialog the service raises during the upload. Each branch sends one reply,
        /// except Information2 without a log message.
        /// </summary>
        private void OnHandleUpDownloadDialogRequest(Guid transactionId, uFdiDtm.DataContracts.UpDownload.DialogRequest dialogRequest)
        {
            // Binds the reply to this dialog's transaction id.
            Action<DialogResponse> sendResponse = (DialogResponse dialogResponse) =>
            {
                _FdiServiceClient.SendUpDownloadDialogResponse(_InstanceId, transactionId, dialogResponse);
            };

            try
            {
                //Cancel the upload if cancellation was requested
                (_AsyncResult as AsyncOperation<Object>).ThrowIfCancellationRequested();

                //Update Progress
                var dlgType = dialogRequest.DialogType;
                switch (dlgType)
                {
                    case DialogRequestType.Information:
                        {
                            // Replies YES before reporting progress. The percentage is cast to
                            // int.
                            ProgressInfo progressInfo = new ProgressInfo((int)dialogRequest.ProgressInPercent, transactionId) { Message = dialogRequest.Message };
                            sendResponse(DialogResponse.YES);
                            _ProgressCallBack?.Invoke(progressInfo);
                        }
                        break;
                    case DialogRequestType.Abort:
                        {
                            // The abort notice goes to the callback first, then the dialog is
                            // answered ABORT.
                            _AbortCallBack?.Invoke(new AbortMessage(dialogRequest.Details));
                            sendResponse(DialogResponse.ABORT);
                        }
                        break;
                    case DialogRequestType.Warning:
                    case DialogRequestType.Skippable:
                        {
                            //created the warning string
                            string message = dialogRequest.IsLogMessage ? dialogRequest.Message : dialogRequest.Details;
                            // Warnings are recorded but do not mark the upload as failed.
                            string warningMessage = String.Format("Warning : {0}", message);
                            FailedParameterList(warningMessage);
                            sendResponse(DialogResponse.YES);
                        }
                        break;
                    case DialogRequestType.Error:
                    case DialogRequestType.Retryable:
                        {
                            //Create the error message
                            string message = dialogRequest.IsLogMessage ? dialogRequest.Message : dialogRequest.Details;
                            string errorMessage = String.Format("Error : {0}", message);

                            FailedParameterList(errorMessage);
                            sendResponse(DialogResponse.YES);
                            // Marks the upload as failed while replying YES, so the upload keeps
                            // going and the failure shows up at completion.
                            _IsUploadFailed = true;
                        }
                        break;
                    case DialogRequestType.Success:
                        {
                            // Success dialogs are answered NO.
                            sendResponse(DialogResponse.NO);
                        }
                        break;
                    case DialogRequestType.Information2:
                        {
                            // An Information2 dialog that is not a log message gets no reply at
                            // all.
                            if (dialogRequest.IsLogMessage)
                            {
                                string message = String.Format("Info : {0}", dialogRequest.Message);
                                FailedParameterList(message);
                                sendResponse(DialogResponse.YES);
                            }
                        }
                        break;
                    default:
                        // Any other dialog type is answered YES.
                        sendResponse(DialogResponse.YES);
                        break;
                }
            }
            catch (AsyncOperationCancelledException ex)
            {
                _Log.Exception($"JobUploadParameters:: Execute: Exception occured {ex.Message}", ex);
                FailedParameterList(ex.Message);
                // On a cancellation request the message is recorded, the running upload is
                // cancelled through _UploadOperation, and the dialog is answered ABORT.
                _FdiServiceClient.Cancel(_InstanceId, _UploadOperation);
                sendResponse(DialogResponse.ABORT);
            }
            catch (Exception ex)
            {
                _Log.Exception($"JobUploadParameters:: Execute: Exception occured {ex.Message}", ex);
                FailedParameterList(ex.Message);
                // Other exceptions, such as one from a callback, abort this dialog and record the
                // message without cancelling the upload.
                sendResponse(DialogResponse.ABORT);
            }
        }

        /// <summary>
        /// Appends one line per message, so several warnings and errors reach the error callback as
        /// one multi-line text.
        /// </summary>
        private void FailedParameterList(string errorDetails)
        {
            // Add it to the error string buidler
            _ErrorString.AppendLine(errorDetails);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_FdiServiceClient != null)
                {
                    // Unsubscribes so that the service no longer calls into this job once it is
                    // disposed.
                    _FdiServiceClient.OnHandleUpDownloadDialogRequest -= OnHandleUpDownloadDialogRequest;
                    _FdiServiceClient = null;
                }
                _Log = null;
                _ProgressCallBack = null;
                _AbortCallBack = null;
                _ErrorCallback = null;
                _FdiServiceClient = null;
                _ErrorString = null;

                // base.Dispose is called only when disposing is true.
                base.Dispose(disposing);
            }
        }
    }
}
