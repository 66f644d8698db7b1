/*
 * Describes the process data of a Profibus DPV1 device as a fixed set: one output signal,
 * "ao_sp_value", a 4-byte float at slot 1, index 9, API 0. InitializeProcessDataInfo builds this
 * description on each call and returns it in a new dictionary keyed by the given protocol id. The
 * device model and DTM component passed to the constructor go only to the base class and do not
 * affect the result.
 */
namespace MelnoTor.Bo
{
    using Fdt;
    using Fdt.Datatypes;
    using Fdt.Datatypes.Profibus;
    using Fdt.Datatypes.Profibus.DPV1;
    using Fdt.Dtm.CommonComponent.Contract;
    using Fdt.Dtm.IO;
    using Fdt.Dtm.IO.Profibus;
    using System;
    using System.Collections.Generic;
    using uDTM2.Base.Common;

    /// <summary>
    /// Profibus Process data creation.
    /// </summary>
    public class ProfibusProcessData : ProcessDataBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProfibusProcessData" /> class.
        /// </summary>
        /// <param name="deviceModel">the device model.</param>
        /// <param name="dtmComponent">the dtm component.</param>
        public ProfibusProcessData(DeviceModelBase deviceModel, IDtmComponent dtmComponent) : base(deviceModel, dtmComponent)
        {
        }

        /// <summary>
        /// Initialize and fetch ProcessDataInfo
        /// </summary>
        /// <param name="protocolId">Represents GUID</param>
        /// <returns>Task represent ProcessDataInfo</returns>
        public override IDictionary<Guid, ProcessDataInfo> InitializeProcessDataInfo(Guid protocolId)
        {
            IDictionary<Guid, ProcessDataInfo> processDataList = new Dictionary<Guid, ProcessDataInfo>();
            ProcessDataInfo processDataInfo = new ProcessDataInfo
            {
                ProcessDataItems = new FdtList<ProcessDataItem>()
            };
            // BitLength 32 at bit position 0 covers all four bytes of the ProfibusFloat declared
            // above.
            Dpv1IOSignalInfo profibusDpv1IoSignalInfo = new Dpv1IOSignalInfo
            {
                DatatypeInfo = new ProfibusDatatypeInfo(ProfibusDatatype.ProfibusFloat, 4),
                Api = 0,
                BitLength = 32,
                BitPosition = 0,
                Index = 9,
                Slot = 1
            };
            // The IEC REAL type matches the 32-bit float layout, and the signal is marked as an
            // output; Id and Name carry the same string.
            IOSignalInfo<Dpv1IOSignalInfo> ioSignalInfo = new IOSignalInfo<Dpv1IOSignalInfo>
            {
                ProtocolSpecificInfo = profibusDpv1IoSignalInfo,
                Id = "ao_sp_value",
                Name = "ao_sp_value",
                Label = "AO SP Value",
                Descriptor = "Description",
                SignalType = SignalType.Output,
                IECDatatype = Fdt.Datatypes.IECDatatype.IEC_REAL,
                IsLocked = false,
                IsSafety = false
            };

            processDataInfo.ProcessDataItems.Add(ioSignalInfo);
            // The dictionary is new on each call, so Add cannot hit an existing key; its single
            // entry is keyed by the caller's protocolId.
            processDataList.Add(protocolId, processDataInfo);
            return processDataList;
        }
    }
}
