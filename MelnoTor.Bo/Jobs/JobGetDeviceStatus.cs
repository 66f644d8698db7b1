using System;
using Fdt;
using Fdt.Dtm;
using Fdt.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uDTM.Common.JobManager;
using uDTM.Common;
using uFDI.Infrastructure.Datatypes;
using uFdiDtm.DeviceBO.Interfaces;
using uFdiDtm.DataContracts;

namespace MelnoTor.Bo.Jobs
{
    /// <summary>
    /// Class to get the device status,which returns the status of a device. 
    /// This includes the operational state of the device as well as status information about the DTM itself.
    /// </summary>
    public class JobGetDeviceStatus : Job
    {
        private IFdiService _FdiService;
        private ILogger _Log;
        private string _InstanceId;
        private const string EXCEPTIONMESSAGE = "Failed to get the device status";

        /// <summary>
        /// A constructor which initilizes the data members are assigned with the parameters 
        /// </summary>
        /// <param name="jobManager">IJobManager object to register the asynchronous call</param>
        /// <param name="instanceId">string object to identify the data associated to a device instance uniquely</param>
        /// <param name="fdiService">IFdiservice interface object to get the device parameter value from FDT</param>
        /// <param name="logger">ILogger interface object to log the messages to traces</param>
        public JobGetDeviceStatus(IJobManager jobManager, string instanceId, IFdiService fdiService, ILogger logger)
            : base(jobManager)
        {
            _InstanceId = instanceId;
            _FdiService = fdiService;
            _Log = logger;
        }

        /// <summary>
        /// Execution of the Job  
        /// </summary>
        protected override void Execute()
        {
            // Starts as Failure, so every path that ends early or throws completes with Failure
            // unless the action result says otherwise.
            DeviceStatus deviceStatus = new DeviceStatus() { StatusFlag = StatusFlag.Failure };
            // The GetHealthStatus action node is locked, invoked and then unlocked, and the same
            // specifier is used for all three steps.
            NodeSpecifier nodeSpecifier = new NodeSpecifier("/ActionSet/GetHealthStatus", true); 
         
            _FdiService.BeginInitLock(_InstanceId, nodeSpecifier, "GetHealthStatus", (initLockResult) =>
            {
                try
                {
                    // A failed lock is only logged; the action is still invoked afterwards.
                    _FdiService.EndInitLock(initLockResult);
                }
                catch (Exception ex)
                {
                    _Log.Exception("uFDIDTM::UpdateDeviceStatus:Exception occured in EndInitLock", ex);
                }
                try
                {

                    // Each run completes exactly once. Either the finally in the callback
                    // completes it, or the catch for a synchronous BeginInvokeAction failure does,
                    // never both.
                    _FdiService.BeginInvokeAction(_InstanceId, EditContextReference.OnlineParameters, Guid.Empty, nodeSpecifier, (invokeActionResult) =>
                    {
                        DataValue result = null;
                        try
                        {
                            result = _FdiService.EndInvokeAction(invokeActionResult);
                                             
                            // A null, missing or ValueUnknown result counts as failure, with a
                            // single status entry describing it.
                            if (result == null || result.Value == null || result.DataType == uFDI.Infrastructure.Datatypes.DataType.ValueUnknown)
                            {
                                _Log.Error("JobGetDeviceStatus::Execute::" + EXCEPTIONMESSAGE + ", return value as null");
                                deviceStatus.StatusFlag = StatusFlag.Failure;
                                deviceStatus.DeviceInitiatedCommunication = true;
                                deviceStatus.StatusInformation = new FdtList<EnumEntry>() 
                                { 
                                    new EnumEntry(0, "unable to get the device status, value is null")
                                };
                                // This return still runs the finally, so the lock is released and
                                // the job is completed.
                                return;
                            }
                            // Convert.ToInt32 throws for a non-numeric value. That lands in the
                            // catch, where the status stays Failure and
                            // DeviceInitiatedCommunication stays unset.
                            deviceStatus.StatusFlag = GetDeviceStatusFlag(Convert.ToInt32(result.Value));
                            deviceStatus.DeviceInitiatedCommunication = true;
                        }
                        catch (Exception ex)
                        {
                            _Log.Exception("uFDIDTM::UpdateDeviceStatus:Exception occured in EndInvokeAction", ex);
                        }
                        finally
                        {
                            // Lock release is started, not awaited, so the job can complete before
                            // the device lock is actually released.
                            DeviceStatusExitLock(nodeSpecifier);
                            _AsyncResult.Complete(deviceStatus);
                        }
                    }
                    , null);
                }
                catch (Exception ex)
                {
                    _Log.Exception("uFDIDTM::UpdateDeviceStatus:Exception occured in BeginInvokeAction", ex);
                    DeviceStatusExitLock(nodeSpecifier);
                    _AsyncResult.Complete(deviceStatus);
                }

            }, null);

        }

        /// <summary>
        /// This function exits the lock 
        /// </summary>
        /// <param name="nodeSpecifier">NodeSpecifier object</param>
        private void DeviceStatusExitLock(NodeSpecifier nodeSpecifier)
        {
            // Lock release errors, whether synchronous or in the callback, are logged and never
            // rethrown, so they cannot block completion.
            try
            {
                _FdiService.BeginExitLock(_InstanceId, nodeSpecifier, (exitLockResult) =>
                {
                    try
                    {
                        _FdiService.EndExitLock(exitLockResult);
                    }
                    catch (Exception ex)
                    {
                        _Log.Exception("uFDIDTM::UpdateDeviceStatus:Exception occured in EndExitLock", ex);
                    }
                }, null);
            }
            catch (Exception ex)
            {
                _Log.Exception("uFDIDTM::UpdateDeviceStatus:Exception occured in BeginExitLock", ex);
            }
        }

        /// <summary>
        /// Based on the output of the Get_Health_Status variable this function returns the DeviceStatus object
        /// </summary>
        /// <param name="result">Status value as integer</param>
        /// <returns>Returns the status flag for the device</returns>
        private StatusFlag GetDeviceStatusFlag(int result)
        {
            // Health codes 0 to 3 map to Success, Failure, Warning and OutOfSpecification. Any
            // other value, negatives included, is treated as Failure.
            switch (result)
            {
                case 0:
                    return StatusFlag.Success;
                case 1:
                    return StatusFlag.Failure;
                case 2:
                    return StatusFlag.Warning;
                case 3:
                    return StatusFlag.OutOfSpecification;
                default:
                    return StatusFlag.Failure;
            }
        }

        /// <summary>
        /// This function releases the resources held by this object
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only the logger reference is dropped; the FDI service is not disposed here.
            if (disposing)
            {
                if (null != _Log)
                {
                    this._Log = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
