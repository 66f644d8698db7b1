/*
 * Checks the DTM's business object against the simulated device of the sample package. Most tests
 * build a fresh Dtm and drive dtm.Bo through Begin/End pairs, passing each Begin's IAsyncResult
 * straight to its End. They then compare the answers with dtm.Device, whose values a test can read
 * and set directly. dtm.Connect has to come before any call that should reach the device: before
 * it, reads carry no value, upload aborts and the status is Failure. Data items are addressed by
 * the ids that Dtm.IdOf finds for a node path in a DataInfo list, so a test first fetches the
 * instance or device list. Two tests also change state outside the Dtm's own calls: the static
 * licence switch, and a lock taken directly through the FDI service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fdt.Datatypes;
using Fdt.Dtm;
using Fdt.Dtm.DataAccess;
using Fdt.Dtm.IO;
using MelnoTor.Bo.DeviceModel;
using MelnoTor.Bo.Jobs;
using uDTM.Common.DataContracts;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.DeviceBO;
using Xunit;

namespace MelnoTor.Tests
{
    public class BusinessObjectTests
    {
        /// <summary>
        /// Node paths of the tag and damping parameters. They serve as item names in the DataInfo
        /// lists and as keys into dtm.Device.Values.
        /// </summary>
        private const string Tag = "/ParameterSet/tag";
        private const string Damping = "/ParameterSet/damping";

        [Fact]
        public void InitializeBuildsTheInstanceAndDeviceParameterLists()
        {
            var dtm = new Dtm();
            DataInfo instanceData = dtm.Bo.EndGetInstanceDataInfo(dtm.Bo.BeginGetInstanceDataInfo(p => { }, null, null));
            // The instance list holds exactly these five paths in this order, so index 1 below is
            // gas_type. gas_concentration is not among them and is found only in the device list.
            Assert.Equal(new[] { Tag, "/ParameterSet/gas_type", "/ParameterSet/alarm_threshold_low", "/ParameterSet/alarm_threshold_high", Damping },
                instanceData.DeviceDataItems.Select(item => item.Name));
            var gas = (Data)instanceData.DeviceDataItems[1];
            // gas_type is described as a writable unsigned 8-bit integer labelled "Gas".
            Assert.Equal(("Gas", Datatype.IntUInt8, true), (gas.Label, gas.DatatypeInfo.Datatype, gas.IsWritable));

            DataInfo deviceData = dtm.Bo.EndGetDeviceDataInfo(dtm.Bo.BeginGetDeviceDataInfo(p => { }, null, null));
            var concentration = (Data)deviceData.DeviceDataItems.Single(item => item.Name == "/ParameterSet/gas_concentration");
            // The measured concentration is a float shown with the format "F3", so three decimals.
            Assert.Equal(("Gas concentration", Datatype.FlFloat, "F3"), (concentration.Label, concentration.DatatypeInfo.Datatype, concentration.DisplayFormat));
            Assert.NotNull(dtm.Connector);
        }

        [Fact]
        public void InitializeFailsForAnUnknownNameOrARefusedLicence()
        {
            // The Dtm is built with false, and the test calls Initialize itself. A name other than
            // the DTM's identity name makes Initialize return false.
            Assert.False(new Dtm(false).Initialize("Another DTM"));
            // The switch is static, so the finally block must reset it, or every later test would
            // fail to initialize.
            uFdiDtmService.RefuseLicences = true;
            try
            {
                var dtm = new Dtm(false);
                Assert.False(dtm.Initialize(Dtm.Identity.Name));
                Assert.Equal("Invalid license!! Unable to initialize the DTM.", dtm.Error);
            }
            finally
            {
                uFdiDtmService.RefuseLicences = false;
            }
        }

        [Fact]
        public void ValidateAcceptsTheDeviceTypeAndRefusesAnother()
        {
            var dtm = new Dtm();
            // The callback stores the validation message in dtm.Error. The device model the Dtm
            // starts with passes validation.
            Assert.True(dtm.Bo.EndValidateDevice(dtm.Bo.BeginValidateDevice(Guid.NewGuid(), m => dtm.Error = m, null, null)));
            dtm.Device.DeviceModel = "0x1234";
            Assert.False(dtm.Bo.EndValidateDevice(dtm.Bo.BeginValidateDevice(Guid.NewGuid(), m => dtm.Error = m, null, null)));
            // A model that does not match gives false, and the message names the refused model.
            Assert.StartsWith("Invalid Device Type code is connected.", dtm.Error);
            Assert.Contains("0x1234", dtm.Error);

            dtm.Device.DeviceModel = "none";
            // "none" cannot be read as a model code. Begin does not throw; the test waits up to
            // ten seconds for the operation to finish, and End then raises the FormatException.
            IAsyncResult unreadable = dtm.Bo.BeginValidateDevice(Guid.NewGuid(), m => dtm.Error = m, null, null);
            Assert.True(unreadable.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(10)));
            Assert.Throws<FormatException>(() => dtm.Bo.EndValidateDevice(unreadable));
        }

        [Fact]
        public void ConnectReadsTheDeviceAndDisconnectStopsIt()
        {
            var dtm = new Dtm();
            DataInfo deviceData = dtm.Bo.EndGetDeviceDataInfo(dtm.Bo.BeginGetDeviceDataInfo(p => { }, null, null));
            string concentration = Dtm.IdOf(deviceData, "/ParameterSet/gas_concentration");
            // Reads the single gas_concentration item of the device data set, so a call can be
            // repeated before and after the connection changes.
            Func<ResponseInfo> read = () => dtm.Bo.EndSingleDeviceRead(dtm.Bo.BeginSingleDeviceRead(Dtm.Reads(concentration), p => { }, null, null)).Single();

            // Before Connect the read answers without a value. Afterwards the simulated device
            // gives 12.5.
            Assert.Null(read().DataValue);
            dtm.Connect();
            Assert.Equal(12.5f, read().DataValue.Value);

            IAsyncResult disconnect = dtm.Bo.BeginDisableCommunication(null, null);
            Assert.True(dtm.Bo.EndDisableCommunication(disconnect));
            // Cancelling a disconnect that has already ended does not throw. The result of another
            // operation makes CancelDisconnect throw InvalidCastException.
            dtm.Bo.CancelDisconnect(disconnect);
            Assert.Throws<InvalidCastException>(() => dtm.Bo.CancelDisconnect(dtm.Bo.BeginGetDeviceStatus(null, null)));
            ResponseInfo disconnected = read();
            // Once communication is disabled, reads answer with no value and NoDataAvailable, as
            // they do before Connect.
            Assert.Equal((null, DataAccessError.NoDataAvailable), (disconnected.DataValue, disconnected.ErrorInfo.Error));
        }

        [Fact]
        public void SingleDeviceReadAnswersEachRequestWithItsOwnValue()
        {
            var dtm = new Dtm();
            dtm.Connect();
            DataInfo deviceData = dtm.Bo.EndGetDeviceDataInfo(dtm.Bo.BeginGetDeviceDataInfo(p => { }, null, null));
            string[] ids = { Dtm.IdOf(deviceData, "/ParameterSet/gas_concentration"), Dtm.IdOf(deviceData, Damping), Dtm.IdOf(deviceData, Tag) };
            // Storing a binary value on the tag leaves the device with a value the read cannot
            // return.
            dtm.Device.SetValue(Tag, new BinaryValue(new byte[] { 1 }));
            List<ResponseInfo> read = dtm.Bo.EndSingleDeviceRead(dtm.Bo.BeginSingleDeviceRead(Dtm.Reads(ids), p => { }, null, null));
            Assert.Equal(ids, read.Select(response => response.DataId));
            // Responses keep the order of the requested ids: concentration 12.5, damping 2, and no
            // value for the tag. The tag's response is Bad with NoDataAvailable, while the other
            // two succeed.
            Assert.Equal(new object[] { 12.5f, 2f, null }, read.Select(response => response.DataValue?.Value));
            Assert.Equal((QualityIndicator.Bad, DataAccessError.NoDataAvailable), (read[2].Quality.Indicator, read[2].ErrorInfo.Error));
        }

        [Fact]
        public void SingleDeviceWriteChangesTheDeviceAndAnswersWhenItCannotLock()
        {
            var dtm = new Dtm();
            dtm.Connect();
            DataInfo deviceData = dtm.Bo.EndGetDeviceDataInfo(dtm.Bo.BeginGetDeviceDataInfo(p => { }, null, null));
            // Writes one float to damping in the device data set and returns that write's single
            // response.
            Func<float, ResponseInfo> write = value => dtm.Bo.EndSingleDeviceWrite(dtm.Bo.BeginSingleDeviceWrite(Dtm.Write(Dtm.IdOf(deviceData, Damping), new FloatValue(value)), p => { }, null, null)).Single();
            Assert.Equal(QualityIndicator.Good, write(7).Quality.Indicator);
            Assert.Equal(7f, dtm.Device.Values[Damping].Value);

            LockElsewhere(dtm, "DeviceParameters");
            // While another client holds the lock on DeviceParameters, the write answers Bad and
            // the device keeps the earlier 7.
            Assert.Equal(QualityIndicator.Bad, write(8).Quality.Indicator);
            Assert.Equal(7f, dtm.Device.Values[Damping].Value);
        }

        /// <summary>Another client of the FDI runtime holds the lock on a node.</summary>
        private static void LockElsewhere(Dtm dtm, string nodePath)
        {
            // The cast reaches the FDI service and the instance id behind the business object. The
            // lock is therefore taken under a different owner than the DTM's own requests.
            var bo = (DeviceDtmBOModel)dtm.Bo;
            bo.FdiService.EndInitLock(bo.FdiService.BeginInitLock(bo.PackageInfo.InstanceInfo.InstanceId, new NodeSpecifier(nodePath, false), "test", null, null));
        }

        [Fact]
        public void SingleInstanceWriteIsReadBackAndAValueOutOfRangeIsRefused()
        {
            var dtm = new Dtm();
            DataInfo instanceData = dtm.Bo.EndGetInstanceDataInfo(dtm.Bo.BeginGetInstanceDataInfo(p => { }, null, null));
            string damping = Dtm.IdOf(instanceData, Damping);
            Func<DataValue, ResponseInfo> write = value => dtm.Bo.EndSingleInstanceWrite(dtm.Bo.BeginSingleInstanceWrite(Dtm.Write(damping, value), p => { }, null, null)).Single();

            // 9 lies within damping's range and is accepted. 600 is refused with Bad and is not
            // stored, so the read below still gives 9.
            Assert.Equal(QualityIndicator.Good, write(new FloatValue(9)).Quality.Indicator);
            Assert.Equal(QualityIndicator.Bad, write(new FloatValue(600)).Quality.Indicator);
            List<ResponseInfo> read = dtm.Bo.EndSingleInstanceRead(dtm.Bo.BeginSingleInstanceRead(Dtm.Reads(damping, "999"), p => { }, null, null));
            Assert.Equal(9f, read[0].DataValue.Value);
            // "999" matches no data item, so the second response carries InvalidDataId while the
            // first is still answered.
            Assert.Equal(DataAccessError.InvalidDataId, read[1].ErrorInfo.Error);
            // Instance writes change only the instance data set; the device keeps its 2.
            Assert.Equal(2f, dtm.Device.Values[Damping].Value);

            LockElsewhere(dtm, "InstanceParameters");
            ResponseInfo locked = write(new FloatValue(8));
            // A lock held elsewhere on InstanceParameters makes the instance write answer Bad with
            // InvalidItemId.
            Assert.Equal((QualityIndicator.Bad, DataAccessError.InvalidItemId), (locked.Quality.Indicator, locked.ErrorInfo.Error));
        }

        [Fact]
        public void HexStringsBecomeTheirBytes()
        {
            // Each pair of hex digits becomes one byte: "0A1B" gives 0x0A, 0x1B, and the ten
            // digits below give five bytes.
            Assert.Equal(new byte[] { 0x0A, 0x1B }, JobReadInstanceParameters.ToFdtDataValue(Datatype.ByteArrayType, "0A1B").Value);
            Assert.Equal(new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89 }, JobWriteDeviceParameters.ToFdiDataValue(DataType.Binary, "0123456789").Value);
        }

        [Fact]
        public void UploadCopiesTheDeviceToTheInstanceDataSet()
        {
            var dtm = new Dtm();
            // The tag is changed on the device before connecting, so the upload must carry
            // "GA-202" into the instance data set.
            dtm.Device.SetValue(Tag, new StringValue("GA-202"));
            dtm.Connect();
            var progress = new List<ProgressInfo>();
            Assert.True(dtm.Bo.EndUploadRequest(dtm.Bo.BeginUploadRequest(Guid.Empty, progress.Add, a => { }, e => dtm.Error = e, null, null)));
            // The upload reports progress five times.
            Assert.Equal(5, progress.Count);
            DataInfo instanceData = dtm.Bo.EndGetInstanceDataInfo(dtm.Bo.BeginGetInstanceDataInfo(p => { }, null, null));
            ResponseInfo tag = dtm.Bo.EndSingleInstanceRead(dtm.Bo.BeginSingleInstanceRead(Dtm.Reads(Dtm.IdOf(instanceData, Tag)), p => { }, null, null)).Single();
            Assert.Equal("GA-202", tag.DataValue.Value);
        }

        [Fact]
        public void UploadReportsAnAbortAndAnError()
        {
            var dtm = new Dtm();
            var aborts = new List<AbortMessage>();
            // Without Connect the upload returns false and reports a single abort whose message
            // says the communication is lost.
            Assert.False(dtm.Bo.EndUploadRequest(dtm.Bo.BeginUploadRequest(Guid.Empty, p => { }, aborts.Add, e => dtm.Error = e, null, null)));
            Assert.Equal("The communication with the device is lost.", aborts.Single().Message);

            dtm.Connect();
            // 99 is outside damping's range, so the upload fails. The error names the parameter's
            // label and path and the status BadOutOfRange.
            dtm.Device.SetValue(Damping, new FloatValue(99));
            Assert.False(dtm.Bo.EndUploadRequest(dtm.Bo.BeginUploadRequest(Guid.Empty, p => { }, aborts.Add, e => dtm.Error = e, null, null)));
            Assert.StartsWith("Error : Damping (/ParameterSet/damping): BadOutOfRange", dtm.Error);
        }

        [Fact]
        public void DownloadCopiesTheInstanceDataSetToTheDevice()
        {
            var dtm = new Dtm();
            DataInfo instanceData = dtm.Bo.EndGetInstanceDataInfo(dtm.Bo.BeginGetInstanceDataInfo(p => { }, null, null));
            // 5 is written to the instance data set before connecting. The download after Connect
            // must then put 5 on the device.
            dtm.Bo.EndSingleInstanceWrite(dtm.Bo.BeginSingleInstanceWrite(Dtm.Write(Dtm.IdOf(instanceData, Damping), new FloatValue(5)), p => { }, null, null));
            dtm.Connect();
            var progress = new List<ProgressInfo>();
            Assert.True(dtm.Bo.EndDownloadRequest(dtm.Bo.BeginDownloadRequest(Guid.Empty, progress.Add, a => { }, e => dtm.Error = e, null, null)));
            Assert.Equal(5f, dtm.Device.Values[Damping].Value);
            Assert.Equal(5, progress.Count);
        }

        [Fact]
        public void DeviceStatusIsTheDevicesHealthStatus()
        {
            var dtm = new Dtm();
            // The status is Failure until Connect and Success afterwards. A health_status of 2 on
            // the device turns it into Warning.
            Assert.Equal(StatusFlag.Failure, dtm.Bo.EndGetDeviceStatus(dtm.Bo.BeginGetDeviceStatus(null, null)).StatusFlag);
            dtm.Connect();
            Assert.Equal(StatusFlag.Success, dtm.Bo.EndGetDeviceStatus(dtm.Bo.BeginGetDeviceStatus(null, null)).StatusFlag);
            dtm.Device.SetValue("/ParameterSet/health_status", new ByteValue(2));
            Assert.Equal(StatusFlag.Warning, dtm.Bo.EndGetDeviceStatus(dtm.Bo.BeginGetDeviceStatus(null, null)).StatusFlag);
        }

        [Fact]
        public void OnlineCompareShowsAValueChangedOnTheDevice()
        {
            var dtm = new Dtm();
            dtm.Connect();
            // Straight after Connect the instance data and the device agree, so the compare finds
            // no difference.
            Assert.False(dtm.Bo.EndOnlineCompare(dtm.Bo.BeginOnlineCompare(Guid.Empty, p => { }, null, null)).IsDifferent);
            dtm.Device.SetValue(Damping, new FloatValue(4));
            var result = dtm.Bo.EndOnlineCompare(dtm.Bo.BeginOnlineCompare(Guid.Empty, p => { }, null, null));
            Assert.True(result.IsDifferent);
            // The single difference is labelled with the node path and gives both values as text:
            // "2" from the instance data set and "4" from the device.
            Assert.Equal((Damping, "2", "4"), (result.Details.Single().Label, result.Details.Single().ValueInInstanceDataSet, result.Details.Single().ValueInReference));
        }

        [Fact]
        public void ProcessDataDescribesTheSetpointOutput()
        {
            var dtm = new Dtm(false);
            Guid protocol = Guid.NewGuid();
            // The returned dictionary is keyed by the protocol id passed in. That protocol
            // describes exactly one process data item.
            ProcessDataItem item = dtm.Model.ProcessData.InitializeProcessDataInfo(protocol)[protocol].ProcessDataItems.Single();
            // The item is a PROFIBUS DP-V1 signal, which gives access to its direction and IEC
            // type.
            var signal = (IOSignalInfo<Fdt.Dtm.IO.Profibus.Dpv1IOSignalInfo>)item;
            Assert.Equal(("ao_sp_value", SignalType.Output, IECDatatype.IEC_REAL), (item.Id, signal.SignalType, signal.IECDatatype));
        }
    }
}
