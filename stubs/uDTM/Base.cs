// Stand-in for the DTM toolkit's bases (uDTM2.Base, uDTM2.Base.Common, uDTM2.Base.Datatypes,
// uDTM2.Base.DeviceDtm, uDTM.Common.DtmCommunication): the device model with its data set manager, the
// connector that serves a user interface's requests, the process data and configuration bases, the
// business-object interface a frame calls, the toolkit's UI messages, report and data set items.
using System;
using System.Collections.Generic;
using System.Drawing;
using Fdt;
using Fdt.Dtm;
using Fdt.Dtm.CommonComponent.Contract;
using Fdt.Dtm.CommonComponent.Contract.Configuration;
using Fdt.Dtm.CommonComponent.Infrastructure.DtmOperations;
using Fdt.Dtm.Comparison;
using Fdt.Dtm.DataAccess;
using Fdt.Dtm.IO;
using uDTM.Common;
using uDTM2.Base.DeviceDtm;

namespace uDTM.Common.DtmCommunication
{
    /// <summary>The online communication a frame hands to the DTM: the device behind it.</summary>
    public interface IOnlineCommunication
    {
        Device Device { get; }
    }

    public interface IOfflineCommunication { }
}

namespace uDTM2.Base
{
    public enum CommunicationStatus { Offline, Online }
}

namespace uDTM2.Base.Common
{
    using uDTM2.Base;

    /// <summary>Locks the instance data set for one user at a time.</summary>
    public class DataSetManager
    {
        private bool _IsLocked;

        public bool LockDataset()
        {
            lock (this)
            {
                if (_IsLocked)
                {
                    return false;
                }

                return _IsLocked = true;
            }
        }

        public void UnlockDataset(bool saveChanges)
        {
            lock (this)
            {
                _IsLocked = false;
            }
        }
    }

    /// <summary>The model of one DTM instance: what the frame is given of it.</summary>
    public abstract class DeviceModelBase
    {
        public DataSetManager DataSetManager { get; } = new DataSetManager();

        public CommunicationStatus CommunicationStatus { get; set; }

        public IUDeviceDtmBOModel2 BusinessObjectModel { get; protected set; }

        public UserInterfaceConnectorBase UserInterfaceConnector { get; protected set; }

        public ProcessDataBase ProcessData { get; protected set; }
    }

    /// <summary>Serves the request messages of the DTM's user interface functions.</summary>
    public abstract class UserInterfaceConnectorBase : IDisposable
    {
        protected IDtmComponent _DtmComponent;
        protected DeviceModelBase _DeviceModel;

        protected UserInterfaceConnectorBase(IDtmComponent dtmComponent, DeviceModelBase deviceModel)
        {
            _DtmComponent = dtmComponent;
            _DeviceModel = deviceModel;
        }

        public abstract IEnumerable<Type> KnownMessageTypes { get; }

        /// <summary>Called by the frame when a user interface function opens.</summary>
        public void RegisterFunction(int functionId, Guid invokeId) => RegisterUIFunction(functionId, invokeId);

        /// <summary>Called by the frame with a user interface function's request messages.</summary>
        public ManualDtmOperation<IEnumerable<DtmResponseMessage>> SendMessages(IEnumerable<DtmRequestMessage> requestMessages)
        {
            var operation = new ManualDtmOperation<IEnumerable<DtmResponseMessage>>();
            ProcessMessages(operation, requestMessages, operation.CancellationToken);
            return operation;
        }

        protected abstract void ProcessMessages(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, IEnumerable<DtmRequestMessage> requestMessages, DtmOperationCancellationToken cancellationToken);

        protected virtual void RegisterUIFunction(int functionId, Guid invokeId) { }

        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing) { }
    }

    public abstract class ProcessDataBase
    {
        protected ProcessDataBase(DeviceModelBase deviceModel, IDtmComponent dtmComponent) { }

        public abstract IDictionary<Guid, ProcessDataInfo> InitializeProcessDataInfo(Guid protocolId);
    }

    /// <summary>The DTM's identity, device types and images, as the frame reads them.</summary>
    public abstract class DtmConfigurationBase
    {
        protected List<TypeConfiguration> _DeviceTypeConfigurations;
        protected string _DtmRootPath;

        public void Initialize(string dtmRootPath)
        {
            _DtmRootPath = dtmRootPath;
            InitializeDtm();
        }

        public IEnumerable<TypeConfiguration> DeviceTypeConfigurations => _DeviceTypeConfigurations;

        public abstract IEnumerable<CompatibleDatasetFormat> CompatibleDatasetFormats { get; }

        public abstract IdentityInfo DtmIdentity { get; }

        public abstract Bitmap GetBitmap(string bitmapId);

        public abstract IEnumerable<FdtBitmapInfo> GetFdtBitmaps(Guid deviceTypeId);

        public abstract IEnumerable<FdtIconInfo> GetFdtIcons(Guid deviceTypeId);

        public abstract Icon GetIcon(string iconId);

        protected abstract void InitializeDtm();
    }
}

namespace uDTM2.Base.Datatypes
{
    /// <summary>A parameter of a data set the frame hands in for comparison.</summary>
    public class InstanceDataItem
    {
        public string Name { get; set; }

        public object Value { get; set; }
    }

    public class ReportParameter
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string Value { get; set; }

        public string Unit { get; set; }

        public string LowerLimitValue { get; set; }

        public string UpperLimitValue { get; set; }

        public string State { get; set; }
    }

    public class ReportGroupInfo
    {
        public string GroupName { get; set; }

        public List<ReportParameter> Parameters { get; set; }
    }

    public class ReportParameters
    {
        public string ImagePath { get; set; }

        public List<ReportGroupInfo> ReportGroupInfo { get; set; }
    }
}

namespace uDTM2.Base.DeviceDtm
{
    using uDTM.DataTypes;
    using uDTM2.Base.Datatypes;
    using ProgressCallback = uDTM.Common.ProgressCallback;

    /// <summary>The business object of a device DTM, as the frame calls it.</summary>
    public interface IUDeviceDtmBOModel2
    {
        IAsyncResult BeginInitialize(string dtmName, ErrorCallback errorCallback, AsyncCallback callback, object asyncState);

        bool EndInitialize(IAsyncResult asyncResult);

        IAsyncResult BeginValidateDevice(Guid invokeId, ErrorCallback errorCallback, AsyncCallback callback, object asyncState);

        bool EndValidateDevice(IAsyncResult asyncResult);

        IAsyncResult BeginEnableCommunication(AsyncCallback callback, object asyncState);

        bool EndEnableCommunication(IAsyncResult asyncResult);

        IAsyncResult BeginDisableCommunication(AsyncCallback callback, object asyncState);

        bool EndDisableCommunication(IAsyncResult asyncResult);

        void CancelDisconnect(IAsyncResult asyncResult);

        IAsyncResult BeginUploadRequest(Guid invokeId, ProgressCallback progressCallBack, AbortCallback abortCallBack, ErrorCallback errorCallback, AsyncCallback callback, object asyncState);

        bool EndUploadRequest(IAsyncResult asyncResult);

        IAsyncResult BeginDownloadRequest(Guid invokeId, ProgressCallback progressCallBack, AbortCallback abortCallBack, ErrorCallback errorCallback, AsyncCallback callback, object asyncState);

        bool EndDownloadRequest(IAsyncResult asyncResult);

        void CancelUploadDownloadOperation(IAsyncResult asyncResult);

        IAsyncResult BeginGetDeviceStatus(AsyncCallback callback, object asyncState);

        DeviceStatus EndGetDeviceStatus(IAsyncResult asyncResult);

        IAsyncResult BeginGetInstanceDataInfo(ProgressCallback progress, AsyncCallback callback, object asyncState);

        DataInfo EndGetInstanceDataInfo(IAsyncResult asyncResult);

        IAsyncResult BeginSingleInstanceRead(FdtList<ReadRequest> readRequests, ProgressCallback progress, AsyncCallback callback, object asyncState);

        FdtList<ResponseInfo> EndSingleInstanceRead(IAsyncResult asyncResult);

        IAsyncResult BeginSingleInstanceWrite(FdtList<WriteRequest> writeRequests, ProgressCallback progress, AsyncCallback callback, object asyncState);

        FdtList<ResponseInfo> EndSingleInstanceWrite(IAsyncResult asyncResult);

        IAsyncResult BeginGetDeviceDataInfo(ProgressCallback progress, AsyncCallback callback, object asyncState);

        DataInfo EndGetDeviceDataInfo(IAsyncResult asyncResult);

        IAsyncResult BeginSingleDeviceRead(FdtList<ReadRequest> readRequests, ProgressCallback progress, AsyncCallback callback, object asyncState);

        FdtList<ResponseInfo> EndSingleDeviceRead(IAsyncResult asyncResult);

        IAsyncResult BeginSingleDeviceWrite(FdtList<WriteRequest> writeRequests, ProgressCallback progress, AsyncCallback callback, object asyncState);

        FdtList<ResponseInfo> EndSingleDeviceWrite(IAsyncResult asyncResult);

        IAsyncResult BeginReport(int functionID, string dtmRootPath, ProgressCallback progress, AsyncCallback callback, object asyncState);

        ReportParameters EndReport(IAsyncResult asyncResult);

        IAsyncResult BeginOnlineCompare(Guid invokeId, ProgressCallback progressCallBack, AsyncCallback callback, object asyncState);

        ComparisonResult EndOnlineCompare(IAsyncResult asyncResult);

        IAsyncResult BeginCompare(Guid invokeId, List<InstanceDataItem> dataSet, List<InstanceDataItem> otherdataSet, ProgressCallback progressCallBack, AsyncCallback callback, object asyncState);

        ComparisonResult EndCompare(IAsyncResult asyncResult);
    }

    /// <summary>The system tag of the DTM instance, sent to a user interface function.</summary>
    public class DtmSystemTagMessage : DtmEventMessage
    {
        public DtmSystemTagMessage(string systemTag) { SystemTag = systemTag; }

        public string SystemTag { get; }
    }

    /// <summary>Whether a user interface function may use online functions (the data set could be locked).</summary>
    public class UseOfOnlineFunctionAllowedMessage : DtmEventMessage
    {
        public UseOfOnlineFunctionAllowedMessage(bool isAllowed) { IsAllowed = isAllowed; }

        public bool IsAllowed { get; }
    }

    public class StateChangeMessage : DtmEventMessage
    {
        public StateChangeMessage(bool isStateChanged) { IsStateChanged = isStateChanged; }

        public bool IsStateChanged { get; }
    }

    public class UserDialogRequestMessage : DtmEventMessage { }

    public class UserDialogResponseMessage : DtmRequestMessage { }
}
