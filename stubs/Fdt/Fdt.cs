// Stand-in for the FDT 2.0 contracts' common types (Fdt, Fdt.Datatypes): the FDT list, the FDT data
// types of data items and the FDT exceptions that the DTM throws.
using System;
using System.Collections.Generic;
using uFDI.Infrastructure.Datatypes;

namespace Fdt
{
    /// <summary>A list of FDT items.</summary>
    public class FdtList<T> : uDTM.DataTypes.FdtList<T>
    {
        public FdtList() { }

        public FdtList(IEnumerable<T> items) : base(items) { }
    }

    public class FdtInvalidValueException : Exception
    {
        public FdtInvalidValueException(string message) : base(message) { }
    }
}

namespace Fdt.Datatypes
{
    /// <summary>The FDT data type of a data item (two names of one type share a value).</summary>
    public enum Datatype
    {
        Unknown, BooleanType, ByteType, IntUInt8 = ByteType, SignedByteType, IntInt8 = SignedByteType, IntInt16, IntUInt16,
        IntType, IntInt32 = IntType, UIntType, UInteger = UIntType, LongType, ULongType, FloatType, FlFloat = FloatType,
        DoubleType, FlDouble = DoubleType, DateTimeType, DateType, TimeType, StringType, ByteArrayType, OctetString = ByteArrayType, Octett
    }

    public class DatatypeInfo
    {
        public DatatypeInfo(Datatype datatype) { Datatype = datatype; }

        public Datatype Datatype { get; set; }
    }

    public enum IECDatatype { IEC_BYTE, IEC_REAL }

    public class SignedByteValue : DataValue { public SignedByteValue(sbyte value) : base(DataType.SByte, value) { } }

    public class BinaryByteArrayValue : DataValue { public BinaryByteArrayValue(byte[] value) : base(DataType.Binary, value) { } }
}
