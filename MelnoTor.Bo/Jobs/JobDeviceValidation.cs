namespace MelnoTor.Bo.Jobs
{
    using System;
    using uDTM.Common;
    using uDTM.Common.JobManager;
    using uFdiDtm.DeviceBO.Interfaces;
    /// <summary>
    /// This Job class is used for Device Validation
    /// </summary>
    public class JobDeviceValidation : Job
    {
        /// <summary>
        /// Instance of ILogger interface
        /// </summary>
        ILogger _Logger;

        /// <summary>
        /// Instance of IFdiService interface
        /// </summary>
        IFdiService _FdiClientServiceProxy;

        /// <summary>
        /// Device instance id
        /// </summary>
        string _InstanceId;

        ErrorCallback _ErrorCallBack;
        /// <summary>
        /// Initializes a new instance of the <see cref="JobDeviceValidation" /> class.
        /// </summary>
        /// <param name="jobManager">The job manager.</param>
        /// <param name="instanceId">The instance id .</param>
        /// <param name="fdiClientService">The fdi client service.</param>
        /// <param name="errorCallBack">The error callback.</param>
        /// <param name="logger">The logger.</param>
        public JobDeviceValidation(IJobManager jobManager, string instanceId, IFdiService fdiClientService, ErrorCallback errorCallBack, ILogger logger) : base(jobManager)
        {
            _FdiClientServiceProxy = fdiClientService;
            _Logger = logger;
            _InstanceId = instanceId;
            _ErrorCallBack = errorCallBack;
        }

        /// <summary>
        /// Execute the Validation operation
        /// </summary>
        protected override void Execute()
        {
            // Execute returns once the request is started. The job completes later, inside the
            // callback.
            try
            {
                _FdiClientServiceProxy.BeginValidateDeviceType(_InstanceId, (result) =>
                {
                    string validationMessage;
                    try
                    {
                        // An exception from End is passed to HandleException, and the return
                        // ensures Complete is not called afterwards.
                        validationMessage = _FdiClientServiceProxy.EndValidateDeviceType(result);
                    }
                    catch (Exception exception)
                    {
                        _Logger.Exception($"JobDeviceValidation ::Execute : Exception  occured {exception.Message}", exception);
                        ((AsyncOperation<object>)this._AsyncResult).HandleException(exception);
                        return;
                    }

                    // Any non-empty validation message counts as failure. Null or empty means the
                    // device type is valid.
                    if (!string.IsNullOrEmpty(validationMessage))
                    {
                        _Logger.Error($"DeviceValidation::Invalid Device Type code is connected. Additional Info -{validationMessage}");
                        _ErrorCallBack($"Invalid Device Type code is connected. \nAdditional Info - {validationMessage}");
                    }
                    ((AsyncOperation<object>)this._AsyncResult).Complete(string.IsNullOrEmpty(validationMessage));
                }, null);
            }
            catch (Exception exception)
            {
                // This catches failures that occur while starting the validation, before the
                // callback is registered.
                _Logger.Exception($"JobDeviceValidation ::Execute : Exception  occured {exception.Message}", exception);
                ((AsyncOperation<object>)this._AsyncResult).HandleException(exception);
            }
        }
    }
}
