// Stand-in for the FDT 2.0 process data contracts (Fdt.Dtm.IO, Fdt.Dtm.IO.Profibus, Fdt.Datatypes.Profibus):
// the process data items (IO signals) that a DTM describes for a protocol.
using Fdt.Datatypes;
using Fdt.Datatypes.Profibus.DPV1;

namespace Fdt.Dtm.IO
{
    public abstract class ProcessDataItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Label { get; set; }

        public string Descriptor { get; set; }
    }

    public enum SignalType { Input, Output }

    /// <summary>An IO signal with its protocol specific information.</summary>
    public class IOSignalInfo<T> : ProcessDataItem
    {
        public T ProtocolSpecificInfo { get; set; }

        public SignalType SignalType { get; set; }

        public IECDatatype IECDatatype { get; set; }

        public bool IsLocked { get; set; }

        public bool IsSafety { get; set; }
    }

    public class ProcessDataInfo
    {
        public FdtList<ProcessDataItem> ProcessDataItems { get; set; }
    }
}

namespace Fdt.Dtm.IO.Profibus
{
    using Fdt.Datatypes.Profibus;

    /// <summary>Where a PROFIBUS DP-V1 signal stands in the device.</summary>
    public class Dpv1IOSignalInfo
    {
        public ProfibusDatatypeInfo DatatypeInfo { get; set; }

        public byte Api { get; set; }

        public int BitLength { get; set; }

        public int BitPosition { get; set; }

        public int Index { get; set; }

        public int Slot { get; set; }
    }
}

namespace Fdt.Datatypes.Profibus
{
    public class ProfibusDatatypeInfo
    {
        public ProfibusDatatypeInfo(ProfibusDatatype datatype, int byteLength)
        {
            Datatype = datatype;
            ByteLength = byteLength;
        }

        public ProfibusDatatype Datatype { get; set; }

        public int ByteLength { get; set; }
    }
}

namespace Fdt.Datatypes.Profibus.DPV1
{
    public enum ProfibusDatatype { ProfibusFloat }
}
