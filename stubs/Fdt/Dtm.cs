// Stand-in for the FDT 2.0 DTM contracts (Fdt.Dtm, Fdt.Dtm.DataAccess, Fdt.Dtm.Comparison, Fdt.Dtm.IO):
// messages between a DTM and its user interface, device status, data access, comparison and process data.
using System;
using System.Runtime.Serialization;
using Fdt.Datatypes;
using uFDI.Infrastructure.Datatypes;

namespace Fdt.Dtm
{
    [DataContract]
    public abstract class DtmRequestMessage { }

    [DataContract]
    public abstract class DtmResponseMessage { }

    [DataContract]
    public abstract class DtmEventMessage { }

    public enum StatusFlag { Success, Warning, Failure, OutOfSpecification }

    public class EnumEntry
    {
        public EnumEntry(int index, string label)
        {
            Index = index;
            Label = label;
        }

        public int Index { get; set; }

        public string Label { get; set; }
    }

    /// <summary>The operational state of the device.</summary>
    public class DeviceStatus
    {
        public StatusFlag StatusFlag { get; set; }

        public bool DeviceInitiatedCommunication { get; set; }

        public FdtList<EnumEntry> StatusInformation { get; set; }
    }
}

namespace Fdt.Dtm.DataAccess
{
    public class ReadRequest
    {
        public string DataId { get; set; }
    }

    public class WriteRequest
    {
        public string DataId { get; set; }

        public DataValue DataValue { get; set; }
    }

    public enum QualityIndicator { Good, Bad, BadConfigurationError, ReadCommitted }

    public class QualityInfo
    {
        public QualityInfo(QualityIndicator indicator) { Indicator = indicator; }

        public QualityIndicator Indicator { get; set; }
    }

    public enum DataAccessError { InvalidDataId, InvalidItemId, NoDataAvailable }

    public class DataAccessErrorInfo
    {
        public DataAccessErrorInfo(DataAccessError error) { Error = error; }

        public DataAccessError Error { get; set; }
    }

    public class ResponseInfo
    {
        public string DataId { get; set; }

        public DateTime TimeStamp { get; set; }

        public QualityInfo Quality { get; set; }

        public DataAccessErrorInfo ErrorInfo { get; set; }

        public DataValue DataValue { get; set; }
    }

    public class SemanticInfo
    {
        public string SemanticId { get; set; }

        public string ApplicationDomain { get; set; }
    }

    public abstract class DataItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Label { get; set; }
    }

    public class Data : DataItem
    {
        public FdtList<SemanticInfo> SemanticInfos { get; set; }

        public bool IsReadable { get; set; }

        public bool IsWritable { get; set; }

        public DatatypeInfo DatatypeInfo { get; set; }

        public string DisplayFormat { get; set; }
    }

    /// <summary>The data items of a data set.</summary>
    public class DataInfo
    {
        public FdtList<DataItem> DeviceDataItems { get; set; }
    }
}

namespace Fdt.Dtm.Comparison
{
    public class ComparisonDetails
    {
        public string Label { get; set; }

        public string ValueInInstanceDataSet { get; set; }

        public string ValueInReference { get; set; }

        public string Descriptor { get; set; }
    }

    public class ComparisonResult
    {
        public bool IsDifferent { get; set; }

        public FdtList<ComparisonDetails> Details { get; set; }
    }
}
