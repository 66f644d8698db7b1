/*
 * Runs an online parameter download for one device instance through IFdiService and answers the
 * dialog requests the service raises meanwhile. Execute subscribes to
 * OnHandleUpDownloadDialogRequest, creates an online-parameters edit context and starts the
 * download; its completion callback completes the job's async result. The dialog handler forwards
 * progress and abort messages to the caller's callbacks and collects warning and error texts in
 * _ErrorString. It also sets _IsDownloadFailed on errors, which the completion callback reads to
 * choose between true and false. Dispose removes the event subscription.
 */
using System;
using System.Text;

using uDTM.Common;
using uDTM.Common.JobManager;
using uFdiDtm.DataContracts.UpDownload;
using uFdiDtm.DataContracts;
using uFdiDtm.DeviceBO.Interfaces;
using uFDI.Infrastructure.DeviceAccess;

using DialogRequestType = uFdiDtm.DataContracts.UpDownload.DialogRequestType;
using DialogResponse = uFdiDtm.DataContracts.UpDownload.DialogResponse;
using uDTM.Common.DataContracts;

namespace MelnoTor.Bo.Jobs
{
    /// <summary>
    /// The downloadParameterJob to perform download operation
    /// </summary>
    internal class JobDownloadParameters : Job
    {
        /// <summary>
        /// Object of the ILogger Interface.
        /// </summary>
        ILogger _Log;

        /// <summary>
        /// Member variable of type ProgressCallBack delegate for handling progress information
        /// </summary>
        ProgressCallback _ProgressCallBack;

        /// <summary>
        /// Member variable of type AbortCallBack delegate
        /// </summary>
        AbortCallback _AbortCallBack;

        /// <summary>
        /// Member variable of type ErrorCallback 
        /// </summary>
        ErrorCallback _ErrorCallback;

        /// <summary>
        /// Object of type IFdiService
        /// </summary>
        IFdiService _FdiServiceClient;

        /// <summary>
        /// Member variable of type StringBuilder
        /// </summary>
        StringBuilder _ErrorString;

        /// <summary>
        /// Member variable of type InstanceId
        /// </summary>
        private string _InstanceId;

        /// <summary>
        /// Member variable of type IAsyncResult (DownloadOperation)
        /// </summary>
        IAsyncResult _DownloadOperation;

        /// <summary>
        /// Member variable to DownloadFailed
        /// </summary>
        bool _IsDownloadFailed;

        /// <summary>
        /// Initializes a new instance of the <see cref="JobDownloadParameters" /> class.
        /// </summary>
        /// <param name="jobManager">The job manager.</param>
        /// <param name="instanceId">The current instance ID for the device</param>
        /// <param name="fdiServiceClient">The Fdi Service Client.</param>
        /// <param name="progressCallback">callback to report progress</param>
        /// <param name="abortCallback">the abort callback</param>
        /// <param name="errorCallback">The delegate for reporting errors.</param>
        /// <param name="log">The log.</param>
        public JobDownloadParameters(IJobManager jobManager, string instanceId, IFdiService fdiServiceClient, ProgressCallback progressCallback, AbortCallback abortCallback, ErrorCallback errorCallback, ILogger log) : base(jobManager)
        {
            _Log = log;
            _InstanceId = instanceId;
            _ProgressCallBack = progressCallback;
            _AbortCallBack = abortCallback;
            _ErrorCallback = errorCallback;
            _FdiServiceClient = fdiServiceClient;
            // _ErrorString is created here so dialog handlers can append to it from the first
            // request.
            _ErrorString = new StringBuilder();
        }

        /// <summary>
        /// Method to Start DownLoad Job
        /// </summary>
        protected override void Execute()
        {
            // A missing service fails the job at once, before any event subscription is made.
            if (_FdiServiceClient == null)
            {
                _Log.Error("JobDownloadParameters:: Execute: _FdiServiceClient is null");
                ((AsyncOperation<object>)this._AsyncResult).Complete(false);
                return;
            }

            // Subscribing before BeginDownload lets dialog requests raised during the download
            // reach this job; the handler stays attached until Dispose removes it.
            _FdiServiceClient.OnHandleUpDownloadDialogRequest += OnHandleUpDownloadDialogRequest;

            // The edit context is obtained synchronously, as End waits for the Begin call to
            // finish, and is then passed to BeginDownload.
            IAsyncResult createEditContextResult = _FdiServiceClient.BeginCreateEditContext(_InstanceId, EditContextReference.OnlineParameters, null, null);
            EditContextReference editContextReference = _FdiServiceClient.EndCreateEditContext(createEditContextResult);

            // The async handle is kept so the cancellation path in the dialog handler can pass it
            // to Cancel.
            _DownloadOperation = _FdiServiceClient.BeginDownload(_InstanceId, editContextReference, result =>
            {
                try
                {
                    // Success needs both an OK_No_Errors result code and no Error or ErrorAbort
                    // dialog seen; an OK result after an Error dialog still completes with false.
                    if (_FdiServiceClient.EndDownload(result).ResultCode == StatusCode.OK_No_Errors && !_IsDownloadFailed)
                    {
                        ((AsyncOperation<object>)this._AsyncResult).Complete(true);
                    }
                    else
                    {
                        // The collected text, which may include warnings as well as errors, goes
                        // to the error callback only when there is some and a callback was given.
                        if (!string.IsNullOrEmpty(_ErrorString.ToString()) && _ErrorCallback != null)
                        {
                            _ErrorCallback(_ErrorString.ToString());
                        }
                        ((AsyncOperation<object>)this._AsyncResult).Complete(false);
                    }
                }
                catch (Exception e)
                {
                    // An exception from EndDownload or from the callbacks is logged and ends the
                    // job as failed.
                    _Log.Exception($"JobDownloadParameters:: Execute: Download Operation Failed {e.Message}", e);
                    ((AsyncOperation<object>)this._AsyncResult).Complete(false);
                }
            }, null);
        }

        /// <summary>
        /// Function to handle the Updownload Informations and progress values
        /// </summary>
        /// <param name="transactionId">the transactionId</param>
        /// <param name="dialogRequest">the dialog request information</param>
        private void OnHandleUpDownloadDialogRequest(Guid transactionId, DialogRequest dialogRequest)
        {
            _Log.Info("JobDownloadParameters:: OnHandleUpDownloadDialogRequest (+) OnHandleUpDownloadDialogRequest");

            // Every reply is sent for this instance and tagged with the request's transactionId.
            Action<DialogResponse> responseAction = (dialogResponse) =>
            {
                _FdiServiceClient.SendUpDownloadDialogResponse(_InstanceId, transactionId, dialogResponse);
            };

            // Cancellation is checked on every dialog request; when the job was cancelled, the
            // first catch below cancels the running download and answers Abort.
            try
            {
                ((AsyncOperation<object>)this._AsyncResult).ThrowIfCancellationRequested();
                DialogRequestType dialogRequestType = dialogRequest.DialogType;
                switch (dialogRequestType)
                {
                    case DialogRequestType.Progress:
                        // The OkContinue reply is sent before the progress callback runs.
                        ProgressInfo progressInfo = new ProgressInfo((int)dialogRequest.ProgressInPercent, transactionId) { Message = dialogRequest.Message };
                        responseAction(DialogResponse.OkContinue);
                        _ProgressCallBack?.Invoke(progressInfo);
                        break;

                    case DialogRequestType.InformationAbort:
                        // The caller is told first, then the service is answered Abort.
                        _AbortCallBack?.Invoke(new AbortMessage(dialogRequest.Details));
                        responseAction(DialogResponse.Abort);
                        break;
                    case DialogRequestType.InformationOkContinue:
                    case DialogRequestType.Warning:
                        // Log-message requests carry their text in Message, others in Details;
                        // warnings are recorded and the download continues.
                        string warningMessage = dialogRequest.IsLogMessage ? dialogRequest.Message : dialogRequest.Details;
                        string failedDownloadParameters = $"Warning : {warningMessage}";
                        FailedParameterList(failedDownloadParameters);
                        responseAction(DialogResponse.OkContinue);
                        break;

                    case DialogRequestType.Error:
                    case DialogRequestType.ErrorAbort:
                        string errorMessage = dialogRequest.IsLogMessage ? dialogRequest.Message : dialogRequest.Details;
                        string failedParameters = $"Error : {errorMessage}";
                        FailedParameterList(failedParameters);
                        responseAction(DialogResponse.OkContinue);
                        // Errors are answered OkContinue so the download goes on, but the flag
                        // makes the final result false.
                        _IsDownloadFailed = true;
                        break;

                    case DialogRequestType.QuestionAbort:
                        // QuestionAbort is always answered No.
                        responseAction(DialogResponse.No);
                        break;

                    case DialogRequestType.Question:
                        // Only log-message questions are answered here, recorded as errors without
                        // setting the failure flag; any other question leaves this handler without
                        // a reply.
                        if (dialogRequest.IsLogMessage)
                        {
                            string message = $"Error : {dialogRequest.Message}";
                            FailedParameterList(message);
                            responseAction(DialogResponse.OkContinue);
                            return;
                        }
                        break;
                    default:
                        // Any other dialog type is acknowledged with OkContinue.
                        responseAction(DialogResponse.OkContinue);
                        break;
                }
            }
            catch (AsyncOperationCancelledException exception)
            {
                _Log.Exception($"JobDownloadParameters:: OnHandleUpDownloadDialogRequest: Failed to DialogType Identification of dialogRequest. {exception.Message}", exception);
                FailedParameterList(exception.Message);
                // Only the cancellation case also cancels the download; other exceptions below
                // just record the message and answer Abort.
                _FdiServiceClient.Cancel(_InstanceId, _DownloadOperation);
                responseAction(DialogResponse.Abort);
            }
            catch (Exception exception)
            {
                _Log.Exception($"JobDownloadParameters:: Failed to DialogType Identification of dialogRequest. {exception.Message}", exception);
                FailedParameterList(exception.Message);
                responseAction(DialogResponse.Abort);
            }
            _Log.Info("JobDownloadParameters:: OnHandleUpDownloadDialogRequest (-) OnHandleUpDownloadDialogRequest");
        }

        /// <summary>
        /// Method to store the failed download parmeter details
        /// </summary>
        /// <param name="errorDetails"></param>
        private void FailedParameterList(string errorDetails)
        {
            // Each entry goes on its own line, so the error callback receives one line per warning
            // or error.
            _ErrorString.AppendLine(errorDetails);
        }

        /// <summary>
        /// Method to Dispose all elements created/stored during online download Job.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Unsubscribing stops the service from calling this handler after disposal;
            // base.Dispose is only reached when disposing is true.
            if (disposing)
            {
                if (_FdiServiceClient != null)
                {
                    _FdiServiceClient.OnHandleUpDownloadDialogRequest -= OnHandleUpDownloadDialogRequest;
                    _FdiServiceClient = null;
                }
                _Log = null;
                _ProgressCallBack = null;
                _AbortCallBack = null;
                _ErrorCallback = null;
                _FdiServiceClient = null;
                _ErrorString = null;

                base.Dispose(disposing);
            }
        }
    }
}
