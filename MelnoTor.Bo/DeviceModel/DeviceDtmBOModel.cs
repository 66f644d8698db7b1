/*
 * Connects a device DTM to an FDI device service. The constructor builds a logger and gets the
 * service proxy by initializing a uFdiDtmService wrapper with the online communication. Public
 * operations come in Begin/End pairs, some with a Cancel. The job-based Begin methods pass the
 * service, the package instance id and the caller's callbacks to JobManager.CreateJob and start
 * the job. Their End methods fetch the job result by the AsyncOperation Id and cast it. Their
 * Cancel methods cancel by that Id. BeginInitialize must complete first: its job's event stores
 * the PackageInfo and builds the offline (instance) and online (device) parameter lists that later
 * jobs receive. Dispose unloads the package instance and releases the service.
 */
using Fdt.Dtm;
using Fdt.Dtm.CommonComponent.Contract;
using Fdt.Dtm.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using MelnoTor.Bo.Jobs;
using uDTM.Common;
using uDTM.Common.DtmCommunication;
using System.IO;
using uFdiDtm.DeviceBO;
using uFdiDtm.DataContracts;
using uFdiDtm.Common;
using System.Windows.Threading;
using System.Timers;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.DeviceBO.Interfaces;
using uDTM2.Base.DeviceDtm;
using uDTM2.Base.Datatypes;
using System.Windows;
using uDTM.Common.JobManager;
using uDTM2.HART.Datatypes;
using Fdt.Dtm.Comparison;
using uDTM.DataTypes;
using System.Xml.Serialization;
namespace MelnoTor.Bo.DeviceModel
{
    /// <summary>
    /// Implements the IUDeviceDtmBOModel interface 
    /// Maintains all the communication with uFdidtmService
    /// </summary>
    public partial class DeviceDtmBOModel : IUDeviceDtmBOModel2, IDisposable
    {
        /// <summary>
        /// Returns the proxy obtained in the constructor, read under _ServiceProxyLock. The methods
        /// below use the _FdiService field directly rather than this property. The value becomes
        /// null after Dispose.
        /// </summary>
        public uFdiDtm.DeviceBO.Interfaces.IFdiService FdiService
        {
            get
            {
                lock (this._ServiceProxyLock)
                {
                    return this._FdiService;
                }
            }
        }

        public bool IsActionInProgress { get; set; }

        /// <summary>
        /// Null until the initialization job raises OnDeviceInitialized, and null again after
        /// Dispose. Enabling and disabling communication, upload, download and status requests read
        /// the instance id through this property, so they need initialization to have finished
        /// first.
        /// </summary>
        public PackageInfo PackageInfo
        {
            get
            {
                return _PackageInfo;
            }
        }


        #region Private declaration
        /// <summary>
        /// Defines the _DTMPath
        /// </summary>
        protected string _DTMPath = string.Empty;

        /// <summary>
        /// Defines the _DeviceModel
        /// </summary>
        private DeviceDtmDeviceModel _DeviceModel;

        /// <summary>
        /// Defines the _JobManager
        /// </summary>
        private JobManager _JobManager;

        /// <summary>
        /// Defines the _OnlineCommunication
        /// </summary>
        private IOnlineCommunication _OnlineCommunication;

        /// <summary>
        /// Defines the _OfflineCommunication
        /// </summary>
        private IOfflineCommunication _OfflineCommunication;

        /// <summary>
        /// Defines the _ExportItemMap
        /// </summary>
        private Dictionary<string, string> _ExportItemMap;

        /// <summary>
        /// Defines the _FdiService
        /// </summary>
        private IFdiService _FdiService;

        /// <summary>
        /// Defines the _UFdiDtmService
        /// </summary>
        private uFdiDtmService _UFdiDtmService;

        /// <summary>
        /// Defines the _Log
        /// </summary>
        private uDTM.Common.ILogger _Log;

        /// <summary>
        /// Defines the _PackageInfo
        /// </summary>
        private PackageInfo _PackageInfo;

        /// <summary>
        /// Defines the _DeviceParameters
        /// </summary>
        List<ParameterInformation> _DeviceParameters;

        /// <summary>
        /// Defines the _InstanceParameters
        /// </summary>
        List<ParameterInformation> _InstanceParameters;

        /// <summary>
        /// Defines the _LanguageID
        /// </summary>
        private int _LanguageID = 1033;

        /// <summary>
        /// Supplies the vendor and name used to build the package folders, the caption for the
        /// trial message box and the frame UI that shows it. It may be null when constructed, but
        /// BeginInitialize, BeginReport and the timer handler dereference it.
        /// </summary>
        private IDtmComponent _DtmComponent;

        /// <summary>
        /// Defines the _LicenseExpiryNotificationTimer
        /// </summary>
        private Timer _LicenseExpiryNotificationTimer = new Timer(36000000);

        /// <summary>
        /// Defines the _ServiceProxyLock
        /// </summary>
        private object _ServiceProxyLock = new object();

        /// <summary>
        /// Defines the _ParamId
        /// </summary>
        private int _ParamId = 1;
        #endregion  

        #region public event declaration

        /// <summary>
        /// Defines the event OnDeviceModelInitialized
        /// </summary>
        internal event DeviceModelInitialized OnDeviceModelInitialized;
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceDtmBOModel"/> class.
        /// </summary>
        /// <param name="deviceDtmCommunication">The deviceDtmCommunication<see cref="IOnlineCommunication"/></param>
        /// <param name="offlineCommunication">The offlineCommunication<see cref="IOfflineCommunication"/></param>
        /// <param name="dtmComponent">The dtmComponent<see cref="IDtmComponent"/></param>
        /// <param name="deviceModel">The deviceModel<see cref="DeviceDtmDeviceModel"/></param>
        /// <param name="languageId">The languageId<see cref="int"/></param>
        public DeviceDtmBOModel(IOnlineCommunication deviceDtmCommunication, IOfflineCommunication offlineCommunication, IDtmComponent dtmComponent, DeviceDtmDeviceModel deviceModel, int languageId)
        {
            _OnlineCommunication = deviceDtmCommunication;
            _OfflineCommunication = offlineCommunication;
            // Falls back to an empty path when either the component or its runtime information is
            // null. InitializeLogger combines this path with Logging.Config, so with an empty root
            // the configuration path becomes the bare relative name Logging.Config.
            _DTMPath = dtmComponent == null ?
                            string.Empty :
                                dtmComponent.RuntimeInformation == null ?
                                    string.Empty : dtmComponent.RuntimeInformation.DtmRootPath;
            _DeviceModel = deviceModel;
            // Each model owns its own JobManager. Every job-based Begin, End and Cancel call below
            // goes through this instance, and it is also passed into CreateJob as one of the job
            // arguments.
            _JobManager = new JobManager();
            _DtmComponent = dtmComponent;
            // Must run after _DTMPath is set, because the logger's configuration path is built
            // from it. Must run before the uFdiDtmService is created, because that wrapper
            // receives _Log.
            InitializeLogger();
            // Overrides the field's default value. In this class the value is only handed to the
            // initialization job in BeginInitialize.
            _LanguageID = languageId;
            InitializeExportItemMap();
            _UFdiDtmService = new uFdiDtmService(_Log);
            // The service proxy comes from initializing the wrapper with the online communication.
            // Every later device call uses this object until Dispose uninitializes and disposes
            // the wrapper.
            _FdiService = _UFdiDtmService.Initialize(_OnlineCommunication);
        }

        #endregion        

        #region IUDeviceDtmBOModel Members  

        /// <summary>
        /// The Cancel
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        public void Cancel(IAsyncResult asyncResult)
        {
            // Cancels any job started through this model's job manager, identified by the Id
            // carried in the AsyncOperation. An argument that is not a uDTM.Common.AsyncOperation
            // makes the as cast yield null, so reading Id throws a NullReferenceException. The
            // other End and Cancel methods that make this cast without a type check behave the
            // same way.
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            _JobManager.CancelJob(id);
        }

        /// <summary>
        /// The BeginInitialize
        /// </summary>
        /// <param name="dtmName">The dtmName<see cref="string"/></param>
        /// <param name="errorCallback">The errorCallback<see cref="ErrorCallback"/></param>
        /// <param name="callback">The callback<see cref="AsyncCallback"/></param>
        /// <param name="asyncState">The asyncState<see cref="object"/></param>
        /// <returns>The <see cref="IAsyncResult"/></returns>
        public IAsyncResult BeginInitialize(string dtmName, ErrorCallback errorCallback, AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel::BeginInitialize: (+) BeginInitialize");
            IAsyncResult asyncResult = null;
            // Builds the folder handed to the initialization job from the common application data
            // folder plus the DTM vendor and name. For example, vendor V and name N give
            // <CommonApplicationData>\V\N\Package\ with a trailing separator. This dereferences
            // _DtmComponent.RuntimeInformation.DtmIdentity, so a model built with a null component
            // fails here.
            string PackageInfoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                String.Format("{0}\\{1}\\Package\\", _DtmComponent.RuntimeInformation.DtmIdentity.Vendor, _DtmComponent.RuntimeInformation.DtmIdentity.Name));
            // The arguments after the job type go to JobManager.CreateJob for the new job. If the
            // created object is not a DeviceInitializationJob, the as cast gives null, no job is
            // started and the method returns null.
            DeviceInitializationJob job = _JobManager.CreateJob(typeof(DeviceInitializationJob), dtmName, PackageInfoPath, _LanguageID, _FdiService, errorCallback, _JobManager, _Log) as DeviceInitializationJob;
            if (job != null)
            {
                // The handler is attached before BeginJob, so the job cannot report completion
                // before this model listens. The handler detaches itself once it has run.
                job.OnDeviceInitialized += OnDeviceInitialized;
                asyncResult = _JobManager.BeginJob(job.JobId, callback, asyncState);

            }
            _Log.Info(string.Format("DeviceDtmBOModel :: BeginInitialize: Returning asyncOperation {0} ", asyncResult));

            return asyncResult;
        }

        /// <summary>
        /// Runs when the initialization job reports the loaded package. It stores PackageInfo
        /// first, because the parameter readers below take the instance id from it. It then builds
        /// the offline list, then the online list, each by blocking on a nested dispatcher frame
        /// until the service callbacks finish. Either list can end up null when its reader fails
        /// before or while collecting. Later Begin methods hand these cached lists to their jobs.
        /// </summary>
        private void OnDeviceInitialized(object sender, PackageInfo packageInfo)
        {
            _PackageInfo = packageInfo;
            _InstanceParameters = GetInstanceParameters(uFdiDtm.DataContracts.EditContextReference.OfflineParameters);
            _DeviceParameters = GetParameterCollection(uFdiDtm.DataContracts.EditContextReference.OnlineParameters);
            if (this.OnDeviceModelInitialized != null)
            {
                // Raised through BeginInvoke, so subscribers run asynchronously rather than inside
                // this job callback. The returned handle is discarded.
                this.OnDeviceModelInitialized.BeginInvoke(null, null);
            }
            // Unsubscribes so that a later event from the same job instance does not rerun the
            // parameter loading.
            if (sender is DeviceInitializationJob)
            {
                (sender as DeviceInitializationJob).OnDeviceInitialized -= this.OnDeviceInitialized;
            }
        }

        /// <summary>
        /// The EndInitialize
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        /// <returns>The <see cref="bool"/></returns>
        public bool EndInitialize(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) EndInitialize");
            // Blocks in EndJobWithResult for the initialization job's result and unboxes it as
            // bool. The unboxing throws if that result is null or of another type.
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            _Log.Info("DeviceDtmBOModel :: EndInitialize: Returning bool");
            return (bool)_JobManager.EndJobWithResult(id);
        }

        /// <summary>
        /// The BeginValidateDevice
        /// </summary>
        /// <param name="invokeId">The invokeId<see cref="Guid"/></param>
        /// <param name="errorCallback">The errorCallback<see cref="ErrorCallback"/></param>
        /// <param name="callback">The callback<see cref="AsyncCallback"/></param>
        /// <param name="asyncState">The asyncState<see cref="object"/></param>
        /// <returns>The <see cref="IAsyncResult"/></returns>
        public IAsyncResult BeginValidateDevice(Guid invokeId, uDTM.Common.ErrorCallback errorCallback, AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel (+) BeginValidateDevice");
            IAsyncResult asyncResult = null;
            // Reads _PackageInfo.InstanceInfo.InstanceId directly, so calling this before
            // initialization has stored the package throws a NullReferenceException. The
            // validation job gets the instance id, the service and the error callback.
            JobDeviceValidation job = _JobManager.CreateJob(typeof(JobDeviceValidation), _JobManager, _PackageInfo.InstanceInfo.InstanceId, _FdiService, errorCallback, _Log) as JobDeviceValidation;
            if (job != null)
            {
                asyncResult = _JobManager.BeginJob(job.JobId, callback, asyncState);
            }
            _Log.Info("DeviceDtmBOModel :: BeginValidateDevice: Returning asyncResult IAsyncResult");

            return asyncResult;
        }

        /// <summary>
        /// The EndValidateDevice
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        /// <returns>The <see cref="bool"/></returns>
        public bool EndValidateDevice(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) EndValidateDevice");
            // Unlike the other End methods, an argument that is not an AsyncOperation is answered
            // with false instead of throwing. A matching argument is ended through the job manager
            // and its result unboxed as bool.
            if (asyncResult is AsyncOperation)
            {
                Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
                return (bool)_JobManager.EndJobWithResult(id);
            }
            else
            {
                _Log.Info("DeviceDtmBOModel :: EndValidateDevice: Returning bool");
                return false;
            }
        }

        /// <summary>
        /// The CancelValidateDevice
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        public void CancelValidateDevice(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) BeginCloseEditContext");
            // Cancels the validation job by its Id through the job manager, the same path as
            // Cancel.
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            _JobManager.CancelJob(id);
            _Log.Info("DeviceDtmBOModel (-) BeginCloseEditContext");
        }

        /// <summary>
        /// The BeginEnableCommunication
        /// </summary>
        /// <param name="callback">The callback<see cref="AsyncCallback"/></param>
        /// <param name="asyncState">The asyncState<see cref="object"/></param>
        /// <returns>The <see cref="IAsyncResult"/></returns>
        public IAsyncResult BeginEnableCommunication(AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel :: BeginEnableCommunication: Returning asyncOperation ");

            // Calls the FDI service directly instead of creating a job, so the returned
            // IAsyncResult belongs to the service. EndEnableCommunication passes it back to the
            // service to finish.
            return _FdiService.BeginEnableCommunication(PackageInfo.InstanceInfo.InstanceId, callback, asyncState);
        }

        /// <summary>
        /// The EndEnableCommunication
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        /// <returns>The <see cref="bool"/></returns>
        public bool EndEnableCommunication(IAsyncResult asyncResult)
        {
            try
            {
                // Any exception from the service end call, or from the license check that follows,
                // is logged and turned into false, so callers never see an exception from this
                // method.
                bool ret = _FdiService.EndEnbleCommunication(asyncResult);

                // Only a successful enable under a trial license starts the expiry timer. Its
                // interval of 36,000,000 ms is 36,000 s, or ten hours. After that the Elapsed
                // handler stops the timer and shows the session-ended message.
                if (ret && _PackageInfo.InstanceInfo.LicenseType == LicenseType.Trial)
                {
                    _Log.Info("You are using trial version of uFdiDtm!.DTM will work for ten hour and after that it stops the communication with device.");
                    _LicenseExpiryNotificationTimer.Elapsed += OnLicenseExpiryNotificationTimer_Elapsed;
                    _LicenseExpiryNotificationTimer.Enabled = true;
                }

                return ret;
            }
            catch (Exception ex)
            {
                _Log.Info(string.Format("DeviceDtmBOModel :: EndEnableCommunication: Exception occured {0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// The BeginDisableCommunication
        /// </summary>
        /// <param name="callback">The callback<see cref="AsyncCallback"/></param>
        /// <param name="asyncState">The asyncState<see cref="object"/></param>
        /// <returns>The <see cref="IAsyncResult"/></returns>
        public IAsyncResult BeginDisableCommunication(AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel :: BeginDisableCommunication: Returning  IAsyncResult");
            // Always reports DisableReason.ShuttingDown to the service. Like enabling, this goes
            // to the service directly, not through the job manager.
            return _FdiService.BeginDisableCommunication(PackageInfo.InstanceInfo.InstanceId, DisableReason.ShuttingDown, callback, asyncState);
        }

        /// <summary>
        /// The EndDisableCommunication
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        /// <returns>The <see cref="bool"/></returns>
        public bool EndDisableCommunication(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel :: EndDisableCommunication: Returning bool");
            // Returns the service's own result without a try block, so service exceptions reach
            // the caller, unlike EndEnableCommunication.
            return _FdiService.EndDisableCommunication(asyncResult);
        }

        /// <summary>
        /// The CancelDisconnect
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        public void CancelDisconnect(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) CancelDisconnect");
            // Checks the argument before cancelling: null raises ArgumentNullException, and any
            // type other than AsyncOperation<bool> raises InvalidCastException. The operation is
            // then cancelled on the AsyncOperation object itself, not through the job manager.
            if (asyncResult == null)
            {
                throw new ArgumentNullException("CancelDisConnect : Argument asyncResult  is null.");
            }

            if (!(asyncResult is AsyncOperation<bool>))
            {
                throw new InvalidCastException("CancelDisConnect : Argument asyncResult is not a AsyncOperation<bool> type.");
            }

            (asyncResult as AsyncOperation).Cancel();
            _Log.Info("DeviceDtmBOModel (-) CancelDisconnect");
        }

        /// <summary>
        /// The BeginRead
        /// </summary>
        /// <param name="context">The context<see cref="string"/></param>
        /// <param name="itemsToRead">The itemsToRead<see cref="string"/></param>
        /// <param name="callback">The callback<see cref="AsyncCallback"/></param>
        /// <param name="asyncState">The asyncState<see cref="object"/></param>
        /// <returns>The <see cref="IAsyncResult"/></returns>
        public IAsyncResult BeginRead(string context, string itemsToRead, AsyncCallback callback, object asyncState)
        {
            return null;
        }

        /// <summary>
        /// The EndRead
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        /// <returns>The <see cref="string"/></returns>
        public string EndRead(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) EndRead");
            // Expects a job-manager AsyncOperation. The job's result is cast to string, so a
            // result of any other non-null type throws InvalidCastException.
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            _Log.Info("DeviceDtmBOModel :: EndRead: Returning string");
            return (string)_JobManager.EndJobWithResult(id);
        }

        /// <summary>
        /// The CancelRead
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        public void CancelRead(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel::CancelRead: (+) CancelRead");
            // Cancels by job Id in the same way as Cancel.
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            _JobManager.CancelJob(id);
            _Log.Info("DeviceDtmBOModel::CancelRead: (-) CancelRead");
        }

        /// <summary>
        /// The BeginWrite
        /// </summary>
        /// <param name="context">The context<see cref="string"/></param>
        /// <param name="itemToWrite">The itemToWrite<see cref="string"/></param>
        /// <param name="callback">The callback<see cref="AsyncCallback"/></param>
        /// <param name="asyncState">The asyncState<see cref="object"/></param>
        /// <returns>The <see cref="IAsyncResult"/></returns>
        public IAsyncResult BeginWrite(string context, string itemToWrite, AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel (+) BeginWrite");

            _Log.Info("DeviceDtmBOModel :: BeginWrite: Returning IAsyncResult");
            return null;

        }

        /// <summary>
        /// The EndWrite
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        /// <returns>The <see cref="string"/></returns>
        public string EndWrite(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) EndWrite");
            // Same pattern as EndRead: the job result found by the Id is cast to string.
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            _Log.Info("DeviceDtmBOModel :: EndWrite: Returning asyncOperation string");
            return (string)_JobManager.EndJobWithResult(id);
        }

        /// <summary>
        /// The CancelWrite
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        public void CancelWrite(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) CancelWrite");
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            _JobManager.CancelJob(id);
            _Log.Info("DeviceDtmBOModel (-) CancelWrite");
        }

        /// <summary>
        /// The BeginUploadRequest
        /// </summary>
        /// <param name="invokeId">The invokeId<see cref="Guid"/></param>
        /// <param name="progressCallBack">The progressCallBack<see cref="ProgressCallback"/></param>
        /// <param name="abortCallBack">The abortCallBack<see cref="AbortCallback"/></param>
        /// <param name="errorCallback">The errorCallback<see cref="ErrorCallback"/></param>
        /// <param name="callback">The callback<see cref="AsyncCallback"/></param>
        /// <param name="asyncState">The asyncState<see cref="object"/></param>
        /// <returns>The <see cref="IAsyncResult"/></returns>
        public IAsyncResult BeginUploadRequest(Guid invokeId, uDTM.Common.ProgressCallback progressCallBack, uDTM.Common.AbortCallback abortCallBack, uDTM.Common.ErrorCallback errorCallback, AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel (+) BeginUploadRequest");
            IAsyncResult asyncResult = null;
            // Uses the PackageInfo property for the instance id, so initialization must have
            // completed. The progress, abort and error callbacks go to the upload job along with
            // the service. EndUploadRequest and CancelUploadDownloadOperation later look the job
            // up by its Id.
            JobUploadParameters job = _JobManager.CreateJob(typeof(JobUploadParameters), _JobManager, PackageInfo.InstanceInfo.InstanceId, _FdiService, progressCallBack, abortCallBack, errorCallback, _Log) as JobUploadParameters;
            if (job != null)
            {
                asyncResult = _JobManager.BeginJob(job.JobId, callback, asyncState);
            }
            _Log.Info("DeviceDtmBOModel :: BeginUploadRequest: Returning IAsyncResult");

            return asyncResult;
        }

        /// <summary>
        /// The EndUploadRequest
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        /// <returns>The <see cref="bool"/></returns>
        public bool EndUploadRequest(IAsyncResult asyncResult)
        {
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            // RefreshInstanceData is called before the upload job's result is collected. If it
            // throws, EndJobWithResult is not reached for this job.
            RefreshInstanceData();
            return (bool)_JobManager.EndJobWithResult(id);
        }

        /// <summary>
        /// The BeginDownloadRequest
        /// </summary>
        /// <param name="invokeId">The invokeId<see cref="Guid"/></param>
        /// <param name="progressCallBack">The progressCallBack<see cref="ProgressCallback"/></param>
        /// <param name="abortCallBack">The abortCallBack<see cref="AbortCallback"/></param>
        /// <param name="errorCallback">The errorCallback<see cref="ErrorCallback"/></param>
        /// <param name="callback">The callback<see cref="AsyncCallback"/></param>
        /// <param name="asyncState">The asyncState<see cref="object"/></param>
        /// <returns>The <see cref="IAsyncResult"/></returns>
        public IAsyncResult BeginDownloadRequest(Guid invokeId, uDTM.Common.ProgressCallback progressCallBack, uDTM.Common.AbortCallback abortCallBack, uDTM.Common.ErrorCallback errorCallback, AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel (+) BeginDownloadRequest");
            IAsyncResult asyncResult = null;
            // Mirrors BeginUploadRequest with a download job. Both operations are cancelled by job
            // Id, so they share CancelUploadDownloadOperation.
            JobDownloadParameters job = _JobManager.CreateJob(typeof(JobDownloadParameters), _JobManager, PackageInfo.InstanceInfo.InstanceId, _FdiService, progressCallBack, abortCallBack, errorCallback, _Log) as JobDownloadParameters;
            if (job != null)
            {
                asyncResult = _JobManager.BeginJob(job.JobId, callback, asyncState);
            }
            _Log.Info("DeviceDtmBOModel :: BeginDownloadRequest: Returning IAsyncResult");

            return asyncResult;
        }

        /// <summary>
        /// The EndDownloadRequest
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        /// <returns>The <see cref="bool"/></returns>
        public bool EndDownloadRequest(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) EndDownloadRequest");
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            // Unlike EndUploadRequest, no RefreshInstanceData call happens here. The job result is
            // simply unboxed as bool.
            bool result = (bool)_JobManager.EndJobWithResult(id);
            _Log.Info("DeviceDtmBOModel :: EndDownloadRequest: Returning bool");
            return result;
        }

        /// <summary>
        /// The CancelUploadDownloadOperation
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        public void CancelUploadDownloadOperation(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) CancelUploadDownloadOperation");
            // Works for both upload and download jobs, since both are looked up by the Id in the
            // AsyncOperation.
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            _JobManager.CancelJob(id);
            _Log.Info("DeviceDtmBOModel (-) CancelUploadDownloadOperation");
        }

        /// <summary>
        /// The BeginGetDeviceStatus
        /// </summary>
        /// <param name="callback">The callback<see cref="AsyncCallback"/></param>
        /// <param name="asyncState">The asyncState<see cref="object"/></param>
        /// <returns>The <see cref="IAsyncResult"/></returns>
        public IAsyncResult BeginGetDeviceStatus(AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel (+) BeginGetDeviceStatus");
            IAsyncResult asyncResult = null;
            // The status job gets only the job manager, the instance id, the service and the
            // logger. EndGetDeviceStatus casts the job's result to DeviceStatus.
            JobGetDeviceStatus job = _JobManager.CreateJob(typeof(JobGetDeviceStatus), _JobManager, PackageInfo.InstanceInfo.InstanceId, _FdiService, _Log) as JobGetDeviceStatus;
            if (job != null)
            {
                asyncResult = _JobManager.BeginJob(job.JobId, callback, asyncState);
            }
            _Log.Info("DeviceDtmBOModel :: BeginGetDeviceStatus: Returning asyncResult IAsyncResult");
            return asyncResult;
        }

        /// <summary>
        /// The EndGetDeviceStatus
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        /// <returns>The <see cref="DeviceStatus"/></returns>
        public DeviceStatus EndGetDeviceStatus(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) EndGetDeviceStatus");
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            _Log.Info("DeviceDtmBOModel :: EndGetDeviceStatus: Returning DeviceStatusConfiguration ");
            return (DeviceStatus)_JobManager.EndJobWithResult(id);
        }




        /// <summary>
        /// The BeginGetInstanceDataInfo
        /// </summary>
        /// <param name="progress">The progress<see cref="ProgressCallback"/></param>
        /// <param name="callback">The callback<see cref="AsyncCallback"/></param>
        /// <param name="asyncState">The asyncState<see cref="object"/></param>
        /// <returns>The <see cref="IAsyncResult"/></returns>
        public IAsyncResult BeginGetInstanceDataInfo(ProgressCallback progress, AsyncCallback callback, object asyncState)
        {
            IAsyncResult asyncResult = null;
            // Hands the job the instance (offline) parameter list built in OnDeviceInitialized.
            // That list is null if the offline reader failed, and Dispose later clears it and sets
            // the field to null.
            JobGetInstanceParameters job = _JobManager.CreateJob(typeof(JobGetInstanceParameters), _JobManager, progress, _PackageInfo.InstanceInfo.InstanceId, _FdiService, _InstanceParameters, _Log) as JobGetInstanceParameters;
            if (job != null)
            {
                asyncResult = _JobManager.BeginJob(job.JobId, callback, asyncState);
            }

            return asyncResult;
        }

        /// <summary>
        /// The EndGetInstanceDataInfo
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        /// <returns>The <see cref="DataInfo"/></returns>
        public DataInfo EndGetInstanceDataInfo(IAsyncResult asyncResult)
        {
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            return (DataInfo)_JobManager.EndJobWithResult(id);
        }

        /// <summary>
        /// The BeginSingleInstanceRead
        /// </summary>
        /// <param name="readRequests">The readRequests<see cref="FdtList{ReadRequest}"/></param>
        /// <param name="progress">The progress<see cref="ProgressCallback"/></param>
        /// <param name="callback">The callback<see cref="AsyncCallback"/></param>
        /// <param name="asyncState">The asyncState<see cref="object"/></param>
        /// <returns>The <see cref="IAsyncResult"/></returns>
        public IAsyncResult BeginSingleInstanceRead(FdtList<ReadRequest> readRequests, ProgressCallback progress, AsyncCallback callback, object asyncState)
        {
            IAsyncResult asyncResult = null;
            // The job receives both the caller's read requests and the cached instance parameter
            // list, so OnDeviceInitialized must have run. Results come back as a list of
            // ResponseInfo through EndSingleInstanceRead.
            JobReadInstanceParameters job = _JobManager.CreateJob(typeof(JobReadInstanceParameters), _JobManager, _InstanceParameters, readRequests, progress, _PackageInfo.InstanceInfo.InstanceId, _FdiService, _Log) as JobReadInstanceParameters;
            if (job != null)
            {
                asyncResult = _JobManager.BeginJob(job.JobId, callback, asyncState);
            }

            return asyncResult;
        }

        /// <summary>
        /// The EndSingleInstanceRead
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        /// <returns>The <see cref="FdtList{ResponseInfo}"/></returns>
        public FdtList<ResponseInfo> EndSingleInstanceRead(IAsyncResult asyncResult)
        {
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            return (FdtList<ResponseInfo>)_JobManager.EndJobWithResult(id);
        }

        /// <summary>
        /// The BeginSingleInstanceWrite
        /// </summary>
        /// <param name="writeRequests">The writeRequests<see cref="FdtList{WriteRequest}"/></param>
        /// <param name="progress">The progress<see cref="ProgressCallback"/></param>
        /// <param name="callback">The callback<see cref="AsyncCallback"/></param>
        /// <param name="asyncState">The asyncState<see cref="object"/></param>
        /// <returns>The <see cref="IAsyncResult"/></returns>
        public IAsyncResult BeginSingleInstanceWrite(FdtList<WriteRequest> writeRequests, ProgressCallback progress, AsyncCallback callback, object asyncState)
        {
            IAsyncResult asyncResult = null;
            // Same inputs as the instance read, with write requests in place of read requests. The
            // cached instance list again comes from OnDeviceInitialized.
            JobWriteInstanceParameters job = _JobManager.CreateJob(typeof(JobWriteInstanceParameters), _JobManager, _InstanceParameters, writeRequests, progress, _PackageInfo.InstanceInfo.InstanceId, _FdiService, _Log) as JobWriteInstanceParameters;
            if (job != null)
            {
                asyncResult = _JobManager.BeginJob(job.JobId, callback, asyncState);
            }

            return asyncResult;
        }

        /// <summary>
        /// The EndSingleInstanceWrite
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        /// <returns>The <see cref="FdtList{ResponseInfo}"/></returns>
        public FdtList<ResponseInfo> EndSingleInstanceWrite(IAsyncResult asyncResult)
        {
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            return (FdtList<ResponseInfo>)_JobManager.EndJobWithResult(id);
        }

        /// <summary>
        /// The BeginGetDeviceDataInfo
        /// </summary>
        /// <param name="progress">The progress<see cref="ProgressCallback"/></param>
        /// <param name="callback">The callback<see cref="AsyncCallback"/></param>
        /// <param name="asyncState">The asyncState<see cref="object"/></param>
        /// <returns>The <see cref="IAsyncResult"/></returns>
        public IAsyncResult BeginGetDeviceDataInfo(ProgressCallback progress, AsyncCallback callback, object asyncState)
        {
            IAsyncResult asyncResult = null;
            // Uses the online parameter list from GetParameterCollection. Its Ids step by two (0,
            // 2, 4 and so on), as traced in that method.
            JobGetDeviceParameters job = _JobManager.CreateJob(typeof(JobGetDeviceParameters), _JobManager, progress, _PackageInfo.InstanceInfo.InstanceId, _FdiService, _DeviceParameters, _Log) as JobGetDeviceParameters;
            if (job != null)
            {
                asyncResult = _JobManager.BeginJob(job.JobId, callback, asyncState);
            }

            return asyncResult;
        }

        /// <summary>
        /// The EndGetDeviceDataInfo
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        /// <returns>The <see cref="DataInfo"/></returns>
        public DataInfo EndGetDeviceDataInfo(IAsyncResult asyncResult)
        {
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            return (DataInfo)_JobManager.EndJobWithResult(id);
        }

        /// <summary>
        /// The BeginSingleDeviceRead
        /// </summary>
        /// <param name="readRequests">The readRequests<see cref="FdtList{ReadRequest}"/></param>
        /// <param name="progress">The progress<see cref="ProgressCallback"/></param>
        /// <param name="callback">The callback<see cref="AsyncCallback"/></param>
        /// <param name="asyncState">The asyncState<see cref="object"/></param>
        /// <returns>The <see cref="IAsyncResult"/></returns>
        public IAsyncResult BeginSingleDeviceRead(FdtList<ReadRequest> readRequests, ProgressCallback progress, AsyncCallback callback, object asyncState)
        {
            IAsyncResult asyncResult = null;
            // The arguments reach CreateJob in this order: job manager, parameter list, requests,
            // progress, service, instance id, logger. BeginSingleDeviceWrite passes the instance
            // id before the service instead.
            JobReadDeviceParameters job = _JobManager.CreateJob(typeof(JobReadDeviceParameters), _JobManager, _DeviceParameters, readRequests, progress, _FdiService, _PackageInfo.InstanceInfo.InstanceId, _Log) as JobReadDeviceParameters;
            if (job != null)
            {
                asyncResult = _JobManager.BeginJob(job.JobId, callback, asyncState);
            }

            return asyncResult;
        }

        /// <summary>
        /// The EndSingleDeviceRead
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        /// <returns>The <see cref="FdtList{ResponseInfo}"/></returns>
        public FdtList<ResponseInfo> EndSingleDeviceRead(IAsyncResult asyncResult)
        {
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            return (FdtList<ResponseInfo>)_JobManager.EndJobWithResult(id);
        }

        /// <summary>
        /// The BeginSingleDeviceWrite
        /// </summary>
        /// <param name="writeRequests">The writeRequests<see cref="FdtList{WriteRequest}"/></param>
        /// <param name="progress">The progress<see cref="ProgressCallback"/></param>
        /// <param name="callback">The callback<see cref="AsyncCallback"/></param>
        /// <param name="asyncState">The asyncState<see cref="object"/></param>
        /// <returns>The <see cref="IAsyncResult"/></returns>
        public IAsyncResult BeginSingleDeviceWrite(FdtList<WriteRequest> writeRequests, ProgressCallback progress, AsyncCallback callback, object asyncState)
        {
            IAsyncResult asyncResult = null;
            // Writes through a job that receives the cached device parameter list, the caller's
            // write requests and the progress callback.
            JobWriteDeviceParameters job = _JobManager.CreateJob(typeof(JobWriteDeviceParameters), _JobManager, _DeviceParameters, writeRequests, progress, _PackageInfo.InstanceInfo.InstanceId, _FdiService, _Log) as JobWriteDeviceParameters;
            if (job != null)
            {
                asyncResult = _JobManager.BeginJob(job.JobId, callback, asyncState);
            }

            return asyncResult;
        }

        /// <summary>
        /// The EndSingleDeviceWrite
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        /// <returns>The <see cref="FdtList{ResponseInfo}"/></returns>
        public FdtList<ResponseInfo> EndSingleDeviceWrite(IAsyncResult asyncResult)
        {
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            return (FdtList<ResponseInfo>)_JobManager.EndJobWithResult(id);
        }

        /// <summary>
        /// The BeginReport
        /// </summary>
        /// <param name="functionID">The functionID<see cref="int"/></param>
        /// <param name="dtmRootPath">The dtmRootPath<see cref="string"/></param>
        /// <param name="progress">The progress<see cref="ProgressCallback"/></param>
        /// <param name="callback">The callback<see cref="AsyncCallback"/></param>
        /// <param name="asyncState">The asyncState<see cref="object"/></param>
        /// <returns>The <see cref="IAsyncResult"/></returns>
        public IAsyncResult BeginReport(int functionID, string dtmRootPath, ProgressCallback progress, AsyncCallback callback, object asyncState)
        {
            IAsyncResult asyncResult = null;
            // Builds the folder of this specific package. For example, vendor V, name N and
            // package id P give <CommonApplicationData>\V\N\Package\P with no trailing separator.
            // This needs _PackageInfo.CatalogItem as well as InstanceInfo. The job also receives
            // the device model and the function id.
            string packageDevicePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                String.Format("{0}\\{1}\\Package\\{2}", _DtmComponent.RuntimeInformation.DtmIdentity.Vendor, _DtmComponent.RuntimeInformation.DtmIdentity.Name, _PackageInfo.CatalogItem.PackageId));
            JobPrintParameters job = _JobManager.CreateJob(typeof(JobPrintParameters), _JobManager, _PackageInfo.InstanceInfo.InstanceId, functionID, packageDevicePath,
                _FdiService, _DeviceModel, _Log, progress) as JobPrintParameters;
            if (job != null)
            {
                asyncResult = _JobManager.BeginJob(job.JobId, callback, asyncState);
            }

            return asyncResult;
        }

        /// <summary>
        /// The EndReport
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        /// <returns>The <see cref="ReportParameters"/></returns>
        public ReportParameters EndReport(IAsyncResult asyncResult)
        {
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            // The print job's result is cast to ReportParameters.
            return (ReportParameters)_JobManager.EndJobWithResult(id);
        }



        /// <summary>
        /// The BeginOnlineCompare
        /// </summary>
        /// <param name="invokeId">The invokeId<see cref="Guid"/></param>
        /// <param name="progressCallBack">The progressCallBack<see cref="ProgressCallback"/></param>
        /// <param name="callback">The callback<see cref="AsyncCallback"/></param>
        /// <param name="asyncState">The asyncState<see cref="object"/></param>
        /// <returns>The <see cref="IAsyncResult"/></returns>
        public IAsyncResult BeginOnlineCompare(Guid invokeId, ProgressCallback progressCallBack, AsyncCallback callback, object asyncState)
        {
            _Log.Info("DeviceDtmBOModel (+) BeginOnlineCompare");
            IAsyncResult asyncResult = null;
            // The compare job is bound to the service and the instance id. It is cancelled through
            // CancelOnlineCompare by job Id.
            JobOnlineCompare job = _JobManager.CreateJob(typeof(JobOnlineCompare), _JobManager, _FdiService, _PackageInfo.InstanceInfo.InstanceId, _Log, progressCallBack) as JobOnlineCompare;
            if (job != null)
            {
                asyncResult = _JobManager.BeginJob(job.JobId, callback, asyncState);
            }
            _Log.Info("DeviceDtmBOModel :: BeginOnlineCompare: Returning IAsyncResult");

            return asyncResult;

        }

        /// <summary>
        /// The EndOnlineCompare
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        /// <returns>The <see cref="ComparisonResult"/></returns>
        public ComparisonResult EndOnlineCompare(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) EndOnlineCompare");
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            _Log.Info("DeviceDtmBOModel Returning OnlineCompareResult ");

            // The comparison job's result is cast to ComparisonResult.
            return (ComparisonResult)_JobManager.EndJobWithResult(id);

        }

        /// <summary>
        /// The CancelOnlineCompare
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        public void CancelOnlineCompare(IAsyncResult asyncResult)
        {
            _Log.Info("DeviceDtmBOModel (+) CancelOnlineCompare");
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            _JobManager.CancelJob(id);
            _Log.Info("DeviceDtmBOModel (-) CancelOnlineCompare");
        }

        /// <summary>
        /// The BeginCompare
        /// </summary>
        /// <param name="invokeId">The invokeId<see cref="Guid"/></param>
        /// <param name="dataSet">The dataSet<see cref="FdtList{InstanceDataItem}"/></param>
        /// <param name="otherdataSet">The otherdataSet<see cref="FdtList{InstanceDataItem}"/></param>
        /// <param name="progressCallBack">The progressCallBack<see cref="ProgressCallback"/></param>
        /// <param name="callback">The callback<see cref="AsyncCallback"/></param>
        /// <param name="asyncState">The asyncState<see cref="object"/></param>
        /// <returns>The <see cref="IAsyncResult"/></returns>
        public IAsyncResult BeginCompare(Guid invokeId, List<InstanceDataItem> dataSet, List<InstanceDataItem> otherdataSet, ProgressCallback progressCallBack, AsyncCallback callback, object asyncState)
        {
            IAsyncResult asyncResult = null;
            // The only job in this class that takes neither the service nor anything from
            // _PackageInfo: it compares the two caller-supplied data sets, so it does not depend
            // on initialization.
            JobCompare job = _JobManager.CreateJob(typeof(JobCompare), _JobManager, _Log, progressCallBack, dataSet, otherdataSet) as JobCompare;
            if (job != null)
            {
                asyncResult = _JobManager.BeginJob(job.JobId, callback, asyncState);
            }
            return asyncResult;
        }

        /// <summary>
        /// The EndCompare
        /// </summary>
        /// <param name="asyncResult">The asyncResult<see cref="IAsyncResult"/></param>
        /// <returns>The <see cref="ComparisonResult"/></returns>
        public ComparisonResult EndCompare(IAsyncResult asyncResult)
        {
            Guid id = (asyncResult as uDTM.Common.AsyncOperation).Id;
            return (ComparisonResult)_JobManager.EndJobWithResult(id);
        }

        /// <summary>
        /// The OnLicenseExpiryNotificationTimer_Elapsed
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/></param>
        /// <param name="e">The e<see cref="ElapsedEventArgs"/></param>
        private void OnLicenseExpiryNotificationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Detaches itself and disables the timer before showing the message, so later ticks do
            // not repeat the notice. System.Timers.Timer raises Elapsed on a thread-pool thread,
            // so the message box is requested off the thread that enabled communication. It is
            // shown through the frame application's UI, with the DTM name as its caption.
            _LicenseExpiryNotificationTimer.Elapsed -= OnLicenseExpiryNotificationTimer_Elapsed;
            _LicenseExpiryNotificationTimer.Enabled = false;
            string message = "Your trial license session has ended! \n\nTo continue with trial license, please disconnect and connect the DTM.\n\nTo continue with valid license session, please contact Ixtalio for the license.";
            string caption = _DtmComponent.RuntimeInformation.DtmIdentity.Name;
            _DtmComponent.FrameApplication.FrameUi.ShowMessageBox(message, caption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
        #endregion        

        #region Private Methods and Functions
        /// <summary>
        /// The InitializeExportItemMap
        /// </summary>
        private void InitializeExportItemMap()
        {
            // The map starts empty; Dispose clears it and sets the field to null.
            _ExportItemMap = new Dictionary<string, string>();
        }

        /// <summary>
        /// The InitializeLogger
        /// </summary>
        private void InitializeLogger()
        {
            // Passes the logger name uDTM, the local application data folder and the
            // Logging.Config path inside the DTM root folder to the Logger.
            string appPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string loggingConfigPath = Path.Combine(_DTMPath, @"Logging.Config");
            _Log = new Logger("uDTM", appPath, loggingConfigPath);
        }

        /// <summary>
        /// The GetInstanceParameters
        /// </summary>
        /// <param name="editContextRef">The editContextRef<see cref="EditContextReference"/></param>
        /// <returns>The <see cref="FdtList{Parameter}"/></returns>
        private List<ParameterInformation> GetInstanceParameters(EditContextReference editContextRef)
        {
            // Builds the offline parameter list in two passes. First FilterOfflineParameters walks
            // the menu tree from the offline root menu and collects parameters. Then every
            // collected parameter's Value is read once so its DataType can be recorded. Returns
            // null when the service is missing or any step throws, and an empty list when the walk
            // finds nothing.
            _Log.Info("DeviceDtmBOModel::GetInstanceParameters:(+)");
            if (_FdiService == null)
            {
                _Log.Error("DeviceDtmBOModel::GetInstanceParameters:Failed to get Parameter Collection. FDA Configuration Object is null");
                return null;
            }

            List<ParameterInformation> instanceParameters = new List<ParameterInformation>();
            try
            {
                uDTMList<ReadSpecifier> readspecifiers = new uDTMList<ReadSpecifier>();
                // Picks the legacy root when any entry point's node path contains
                // /Legacy_offline_root_menu/UID; otherwise the standard /offline_root_menu/UID is
                // read. Either way, exactly one root specifier starts the walk.
                if (_PackageInfo != null && _PackageInfo.InstanceInfo != null && _PackageInfo.InstanceInfo.EntryPoints != null
                    && _PackageInfo.InstanceInfo.EntryPoints.Any(item => item.NodePath.Contains("/Legacy_offline_root_menu/UID")))
                {
                    readspecifiers.Add(new ReadSpecifier(new NodeSpecifier("/Legacy_offline_root_menu/UID", false), AttributeType.Value));
                }
                else
                {
                    readspecifiers.Add(new ReadSpecifier(new NodeSpecifier("/offline_root_menu/UID", false), AttributeType.Value));
                }
                // Fills instanceParameters in place. Ids continue from _ParamId, which is not
                // reset here, so a second call continues the numbering where the first stopped.
                FilterOfflineParameters(readspecifiers, ref instanceParameters);

                _Log.Info(string.Format("DeviceDtmBOModel::GetInstanceParameters:Number of Instance Parameters => {0}", instanceParameters.Count()));

                uDTMList<ReadSpecifier> readRequests = new uDTMList<ReadSpecifier>();
                // One Value read per collected parameter, in list order. Null entries are skipped,
                // but the requests keep the relative order of the parameters.
                foreach (ParameterInformation info in instanceParameters)
                {
                    if (info != null)
                    {
                        readRequests.Add(new ReadSpecifier(new NodeSpecifier(info.Name, false), AttributeType.Value));
                    }
                }

                if (readRequests != null && readRequests.Count > 0)
                {
                    // ReadItems blocks until the results arrive. Results are matched to requests
                    // by position, so result i belongs to readRequests[i], which the counter below
                    // relies on.
                    uDTMList<ReadResult> readResult = ReadItems(readRequests);
                    if (readResult != null && readResult.Count > 0)
                    {
                        int counter = 0;
                        foreach (ReadSpecifier readspecifier in readRequests)
                        {
                            if (readspecifier != null)
                            {
                                // Looks the parameter up by node path. Only a non-null result
                                // holding a value updates DataType. If fewer results than requests
                                // come back, for example 2 for 3 requests, indexing the third
                                // throws and the whole method returns null.
                                ParameterInformation info = instanceParameters.Find(p => p.Name == readspecifier.Node.NodePath);
                                if (info != null && readResult[counter] != null && readResult[counter].Value != null)
                                {
                                    info.DataType = readResult[counter].Value.DataType;
                                }
                                counter++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception discards the partly built list and returns null, so
                // OnDeviceInitialized stores null in _InstanceParameters.
                _Log.Info(string.Format("DeviceDtmBOModel::GetInstanceParameters:Failed to get Parameters, exception occured => {0}", ex));
                return null;
            }

            return instanceParameters;
        }
         

        /// <summary>
        /// The FilterOfflineParameters
        /// </summary>
        /// <param name="readspecifiers">The readspecifiers<see cref="uDTMList{ReadSpecifier}"/></param>
        /// <param name="parameters">The parameters<see cref="FdtList{Parameter}"/></param>
        private void FilterOfflineParameters(uDTMList<ReadSpecifier> readspecifiers, ref List<ParameterInformation> parameters)
        {
            // Walks the menu tree one level per call. It reads the UID value of every menu in
            // readspecifiers, adds each ParameterT item not yet listed, and queues each
            // MenuReferenceT as a child menu. It then recurses once with all queued children, and
            // stops when a level yields no menu references or the read returns null. For example,
            // a root holding parameters A and B and a reference to menu M adds A and B, then one
            // recursive call reads M.
            uDTMList<ReadSpecifier> childReadSpecifiers = new uDTMList<ReadSpecifier>();
            uDTMList<ReadResult> readResult = ReadItems(readspecifiers);
            if (readResult == null)
            {
                return;
            }

            foreach (ReadResult result in readResult)
            {
                // Skips results that failed, carry no value, hold a StringValue or have a null
                // inner value. The remaining value's ToString() text is passed to
                // Serializer<UidLayoutInformation>.Deserialize.
                if (result.StatusCode == StatusCode.OperationFailed ||
                    result.Value == null || result.Value is StringValue || (object)result.Value.Value == null)
                {
                    continue;
                }

                UidLayoutInformation uidLayoutInfo = Serializer<UidLayoutInformation>.Deserialize(result.Value.Value.ToString());
                // Only layouts whose top item is a MenuT are walked. Other layouts, and a
                // deserialization that returns null, are skipped without error.
                if (uidLayoutInfo == null || uidLayoutInfo.Item == null || !(uidLayoutInfo.Item is MenuT))
                {
                    continue;
                }

                MenuT menuTag = uidLayoutInfo.Item as MenuT;
                if (menuTag == null || menuTag.ItemList == null)
                {
                    continue;
                }

                foreach (object item in menuTag.ItemList)
                {
                    if (item != null && item is ParameterT)
                    {
                        // A node path already in the list is not added again, so a parameter
                        // reachable from several menus appears once, with the Id it got first.
                        if (parameters.Any(p => p.Name.Equals((item as ParameterT).NodePath)))
                        {
                            continue;
                        }

                        // IsWritable is true only when Handling equals the default value of its
                        // type. The Id comes from the shared _ParamId counter, which rises by one
                        // per added parameter.
                        parameters.Add(new ParameterInformation
                        {
                            Id = _ParamId,
                            Name = (item as ParameterT).NodePath,
                            Label = (item as ParameterT).Label,
                            IsWritable = (item as ParameterT).Handling == default(Visibility),
                            DisplayFormat = (item as ParameterT).DisplayFormat
                        });
                        _ParamId++;
                    }
                    else if (item != null && item is MenuReferenceT)
                    {
                        // Child menus are not read here. They are collected and read together, one
                        // batch per tree level, by the recursive call below.
                        childReadSpecifiers.Add(new ReadSpecifier(new NodeSpecifier((item as MenuReferenceT).NodePath, false), AttributeType.Value));
                    }
                }
            }

            if (childReadSpecifiers != null && childReadSpecifiers.Count > 0)
            {
                // parameters is passed on by ref but not reassigned in this method, so additions
                // from deeper levels end up in the caller's list.
                FilterOfflineParameters(childReadSpecifiers, ref parameters);
            }
        }

        /// <summary>
        /// The ReadItems
        /// </summary>
        /// <param name="readRequests">The readRequests<see cref="uDTMList{ReadSpecifier}"/></param>
        /// <returns>The <see cref="uDTMList{ReadResult}"/></returns>
        private uDTMList<ReadResult> ReadItems(uDTMList<ReadSpecifier> readRequests)
        {
            // Turns the service's asynchronous read into a blocking call. It pushes a nested
            // DispatcherFrame that keeps the current thread's dispatcher processing messages until
            // the completion callback clears Continue. The read always targets the offline
            // parameters edit context of the loaded instance, and needs _PackageInfo set. Failures
            // are logged and give null.
            uDTMList<ReadResult> readResult = null;
            DispatcherFrame dsframe = new DispatcherFrame();
            try
            {
                _FdiService.BeginRead(_PackageInfo.InstanceInfo.InstanceId, uFdiDtm.DataContracts.EditContextReference.OfflineParameters, readRequests, true, 1000,
                    result =>
                    {
                        try
                        {
                            // EndRead runs inside the callback. Its return value, or null after an
                            // exception, is what the outer method returns once the frame ends.
                            readResult = _FdiService.EndRead(result);
                        }
                        catch (Exception ex)
                        {
                            _Log.Error(string.Format("JobGetParameters::ReadItems:Failed to process the End Read, exception occured {0}", ex.ToString()));

                        }
                        finally
                        {
                            // Clearing Continue in finally makes the pushed frame exit even when
                            // EndRead throws; otherwise PushFrame below would keep running the
                            // frame.
                            dsframe.Continue = false;
                        }
                    }, null);
            }
            catch (Exception ex)
            {
                _Log.Error(string.Format("JobGetParameters::ReadItems:Failed to process the Begin Read, exception occured {0}", ex.ToString()));
                // If BeginRead throws, the callback never runs, so Continue is cleared here.
                // PushFrame then returns straight away instead of waiting.
                dsframe.Continue = false;
            }
            // Returns only after Continue is false. Messages are processed while waiting, so other
            // dispatcher work can run re-entrantly on this thread during the read.
            Dispatcher.PushFrame(dsframe);

            return readResult;
        }

        /// <summary>
        /// The GetParameterCollection
        /// </summary>
        /// <param name="editContextRef">The editContextRef<see cref="EditContextReference"/></param>
        /// <returns>The <see cref="FdtList{Parameter}"/></returns>
        private List<ParameterInformation> GetParameterCollection(EditContextReference editContextRef)
        {
            // Builds the parameter list in two nested asynchronous steps under one dispatcher
            // frame. It first asks the service for all parameters of the given edit context, then
            // reads a Label and a DataType attribute for each, turning each pair of results into
            // one ParameterInformation. Each completion and error path in the callbacks clears the
            // frame so PushFrame returns. Callback errors are logged and leave whatever was added
            // so far.
            if (_FdiService == null)
            {
                _Log.Error("DeviceDtmBOModel::GetParameterCollection:Failed to get Parameter Collection. FDA Configuration Object is null");
                return null;
            }

            List<ParameterInformation> parameters = new List<ParameterInformation>();
            DispatcherFrame dispatcherFrame = new DispatcherFrame();
            try
            {
                // The AllParameters filter requests every parameter the service reports for
                // editContextRef. The second step runs inside this callback.
                _FdiService.BeginGetParameters(_PackageInfo.InstanceInfo.InstanceId, editContextRef, uFdiDtm.DataContracts.ParameterFilter.AllParameters,
                    result =>
                    {
                        try
                        {
                            IEnumerable<FdiParameter> parametersCollection = _FdiService.EndGetParameters(result);
                            if (parametersCollection != null || parametersCollection.ToList().Count > 0)
                            {
                                try
                                {

                                    uDTMList<ReadSpecifier> readspecifiers = new uDTMList<ReadSpecifier>();
                                    foreach (uFdiDtm.DataContracts.FdiParameter parameter in parametersCollection)
                                    {
                                        if (parameter != null)
                                        {

                                            // Two specifiers per parameter, Label first and
                                            // DataType second. The result loop below depends on
                                            // this pairing: results i and i+1 describe one
                                            // parameter.
                                            readspecifiers.Add(new ReadSpecifier(new NodeSpecifier(parameter.NodePath, false), AttributeType.Label));
                                            readspecifiers.Add(new ReadSpecifier(new NodeSpecifier(parameter.NodePath, false), AttributeType.DataType));
                                        }
                                    }
                                    if (readspecifiers.Count > 0)
                                    {
                                        _FdiService.BeginRead(_PackageInfo.InstanceInfo.InstanceId, uFdiDtm.DataContracts.EditContextReference.OfflineParameters, readspecifiers, false, 1000,
                                            result1 =>
                                            {
                                                try
                                                {
                                                    uDTMList<ReadResult> readresult = _FdiService.EndRead(result1);
                                                    if (readresult != null || readresult.Count > 0)
                                                    {

                                                        // Each added parameter uses two positions. Id and
                                                        // Label use counter, DataType uses ++counter, and
                                                        // the trailing counter++ steps past the pair. With
                                                        // two parameters, the four specifiers give Id 0
                                                        // (results 0 and 1) and Id 2 (results 2 and 3). The
                                                        // last two loop passes find counter at 4, not below
                                                        // Count, and add nothing.
                                                        int counter = 0;
                                                        foreach (ReadSpecifier readspecifier in readspecifiers)
                                                        {
                                                            if (readspecifier != null)
                                                            {
                                                                if (readspecifiers.Count > counter)
                                                                {
                                                                    // A null Label result becomes an empty string, and a
                                                                    // null DataType result falls back to
                                                                    // DataType.String.
                                                                    parameters.Add(new ParameterInformation()
                                                                    {
                                                                        Id = counter,
                                                                        Name = readspecifiers[counter].Node.NodePath,
                                                                        Label = readresult[counter].Value != null ? readresult[counter].Value.Value.ToString() : string.Empty,
                                                                        DataType = readresult[++counter].Value != null ? readresult[counter].Value.DataType : DataType.String

                                                                    });
                                                                }
                                                                counter++;
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception ex1)
                                                {
                                                    _Log.Info(string.Format("DeviceDtmBOModel::GetParameterCollection:Failed to get Parameters, exception occured => {0}", ex1));
                                                }
                                                finally
                                                {
                                                    // Released in finally, so the outer PushFrame ends
                                                    // whether the attribute read succeeded or threw.
                                                    dispatcherFrame.Continue = false;
                                                }
                                            }, null);
                                    }
                                    else
                                    {
                                        // No parameters to read, so the frame is released here,
                                        // because no second callback will run.
                                        dispatcherFrame.Continue = false;
                                    }
                                }
                                catch (Exception ex1)
                                {
                                    _Log.Info(string.Format("DeviceDtmBOModel::GetParameterCollection:Failed to get Parameters, exception occured => {0}", ex1));
                                    // An exception while building or starting the attribute read
                                    // also releases the frame, leaving parameters possibly empty.
                                    dispatcherFrame.Continue = false;
                                }
                            }
                        }
                        catch (Exception ex2)
                        {
                            _Log.Info(string.Format("DeviceDtmBOModel::GetParameterCollection:Failed to get Parameters, exception occured => {0}", ex2));
                            // Errors from EndGetParameters or from checking its collection end up
                            // here and release the frame.
                            dispatcherFrame.Continue = false;
                        }
                    }, null);
            }
            catch (Exception ex)
            {
                _Log.Info(string.Format("DeviceDtmBOModel::GetParameterCollection:Failed to get Parameters, exception occured => {0}", ex));
                dispatcherFrame.Continue = false;
                // If BeginGetParameters itself throws, null is returned without pushing the frame.
                // Failures inside the callbacks instead return the list, which may be empty or
                // partial.
                return null;
            }
            Dispatcher.PushFrame(dispatcherFrame);
            // Reached after the frame ends. The list is filled inside the nested callback, so it
            // is complete only when the attribute read succeeded.
            return parameters;
        }

        /// <summary>
        /// The ToFdiWriteSpecifier
        /// </summary>
        /// <param name="name">The name<see cref="string"/></param>
        /// <param name="dataType">The dataType<see cref="DataType"/></param>
        /// <param name="instanceData">The instanceData<see cref="object"/></param>
        /// <returns>The <see cref="WriteSpecifier"/></returns>
        WriteSpecifier ToFdiWriteSpecifier(string name, DataType dataType, object instanceData)
        {
            // Converts an arbitrary value into a typed write specifier by parsing its ToString()
            // text with the TryParse of the matching .NET type, which uses the current culture.
            // For example, DataType.Int with "42" gives an IntValue of 42. DataType.Byte with
            // "300" fails, because a byte holds only 0 to 255, and the method returns null. Null
            // input also yields null for every type except String.
            DataValue value = null;
            switch (dataType)
            {
                case DataType.Float:
                    float fValue = 0;
                    if (instanceData != null && float.TryParse(instanceData.ToString(), out fValue))
                    {
                        value = new FloatValue(fValue);
                    }
                    break;
                case DataType.Double:
                    double dValue = 0;
                    if (instanceData != null && double.TryParse(instanceData.ToString(), out dValue))
                    {
                        value = new DoubleValue(dValue);
                    }
                    break;
                case DataType.Byte:
                    byte byteVal = 0;
                    if (instanceData != null && byte.TryParse(instanceData.ToString(), out byteVal))
                    {
                        value = new ByteValue(byteVal);
                    }
                    break;
                case DataType.SByte:
                    sbyte sByteVal = 0;
                    if (instanceData != null && sbyte.TryParse(instanceData.ToString(), out sByteVal))
                    {
                        value = new SByteValue(sByteVal);
                    }
                    break;
                case DataType.Int:
                    int iValue = 0;
                    if (instanceData != null && int.TryParse(instanceData.ToString(), out iValue))
                    {
                        value = new IntValue(iValue);
                    }
                    break;
                case DataType.Short:
                    short sValue = 0;
                    if (instanceData != null && short.TryParse(instanceData.ToString(), out sValue))
                    {
                        value = new ShortValue(sValue);
                    }
                    break;
                case DataType.Long:
                    long lValue = 0;
                    if (instanceData != null && long.TryParse(instanceData.ToString(), out lValue))
                    {
                        value = new LongValue(lValue);
                    }
                    break;
                case DataType.UShort:
                    ushort uValue = 0;
                    if (instanceData != null && ushort.TryParse(instanceData.ToString(), out uValue))
                    {
                        value = new UShortValue(uValue);
                    }
                    break;
                case DataType.UInt:
                    uint uiValue = 0;
                    if (instanceData != null && uint.TryParse(instanceData.ToString(), out uiValue))
                    {
                        value = new UIntValue(uiValue);
                    }
                    break;
                case DataType.ULong:
                    ulong ulValue = 0;
                    if (instanceData != null && ulong.TryParse(instanceData.ToString(), out ulValue))
                    {
                        value = new ULongValue(ulValue);
                    }
                    break;
                case DataType.DateTime:
                    DateTime dtValue;
                    if (instanceData != null && DateTime.TryParse(instanceData.ToString(), out dtValue))
                    {
                        value = new DateTimeValue(dtValue);
                    }
                    break;
                case DataType.Time:
                    TimeSpan tsValue;
                    if (instanceData != null && TimeSpan.TryParse(instanceData.ToString(), out tsValue))
                    {
                        value = new TimeSpanValue(tsValue);
                    }
                    break;
                case DataType.String:
                    // String is the only case that accepts null input: it wraps a null text
                    // instead of failing.
                    value = new StringValue(instanceData == null ? null : instanceData.ToString());
                    break;
                case DataType.Bool:
                    bool bValue;
                    if (instanceData != null && bool.TryParse(instanceData.ToString(), out bValue))
                    {
                        value = new BooleanValue(bValue);

                    }
                    break;
                // These types have no conversion here, so value stays null and the method returns
                // null.
                case DataType.BitString:
                case DataType.Binary:
                case DataType.Enum:
                case DataType.Array:
                case DataType.Blob:
                case DataType.Index:
                case DataType.Unknown:
                default:
                    break;
            }

            // Null means no usable value, so callers get no specifier at all rather than one
            // without a value.
            if (value == null)
            {
                return null;
            }

            return new WriteSpecifier(new NodeSpecifier(name, false), value);
        }

        /// <summary>
        /// The ExitLock
        /// </summary>
        /// <param name="node">The node<see cref="NodeSpecifier"/></param>
        private void ExitLock(NodeSpecifier node)
        {
            try
            {
                // Starts the exit and returns at once; the completion callback only ends the call.
                // Errors from both the start and the completion are only logged. Needs
                // _PackageInfo for the instance id.
                _FdiService.BeginExitLock(_PackageInfo.InstanceInfo.InstanceId, node, asyncResult =>
                {
                    try
                    {
                        _FdiService.EndExitLock(asyncResult);
                    }
                    catch (Exception ex)
                    {
                        _Log.Exception("DeviceDtmBOModel::ExitLock:Exception occured in EndExitLock", ex);
                    }
                }, null);
            }
            catch (Exception ex)
            {
                _Log.Exception("DeviceDtmBOModel::ExitLock:Exception occured in BeginExitLock", ex);
            }
        }
        #endregion		

        public void Dispose()
        {
            // Passes true so that the managed cleanup in Dispose(bool) runs.
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The package instance is unloaded only if initialization stored one. End is
                // called right after Begin, with no callback. Any exception is swallowed so that
                // the remaining cleanup still runs.
                if (_PackageInfo != null && _PackageInfo.InstanceInfo != null)
                {
                    try
                    {
                        IAsyncResult ar = _FdiService.BeginUnloadPackageInstance(_PackageInfo.InstanceInfo.InstanceId, null, null);
                        _FdiService.EndUnloadPackageInstance(ar);
                    }
                    catch (Exception) { }
                }

                if (_LicenseExpiryNotificationTimer != null)
                {
                    // Detaching the handler and disabling the timer keeps a pending trial notice
                    // from firing against a disposed model.
                    _LicenseExpiryNotificationTimer.Elapsed -= OnLicenseExpiryNotificationTimer_Elapsed;
                    _LicenseExpiryNotificationTimer.Enabled = false;
                }
                if (_UFdiDtmService != null)
                {
                    // Uninitialize is called before Dispose on the wrapper. The field is then set
                    // to null, so a second Dispose call skips this block, just as it skips the
                    // unload once _PackageInfo is null.
                    _UFdiDtmService.Uninitialize();
                    _UFdiDtmService.Dispose();
                    _UFdiDtmService = null;
                }

                if (_ExportItemMap != null)
                {
                    _ExportItemMap.Clear();
                    _ExportItemMap = null;
                }

                // Clears the cached online list before dropping the reference.
                if (_DeviceParameters != null)
                {
                    _DeviceParameters.Clear();
                    _DeviceParameters = null;
                }

                if (_InstanceParameters != null)
                {
                    _InstanceParameters.Clear();
                    _InstanceParameters = null;
                }

                // Drops every remaining reference. Later calls to methods that use these fields
                // throw a NullReferenceException, and the FdiService property returns null.
                _FdiService = null;
                _PackageInfo = null;
                _JobManager = null;
                _OnlineCommunication = null;
                _OfflineCommunication = null;
                _DeviceModel = null;
                _Log = null;
            }
        }
    }
}
