// Stand-in for the FDI runtime's infrastructure data types (uFDI.Infrastructure.Datatypes): the typed
// values the FDI service reads and writes, their data type, lists, localized texts and engineering units.
// The FDT data access of the project hands on the same value objects, so they are one hierarchy.
using System;
using System.Collections.Generic;

namespace uFDI.Infrastructure.Datatypes
{
    /// <summary>A list of FDI items.</summary>
    public class uDTMList<T> : List<T>
    {
        public uDTMList() { }

        public uDTMList(IEnumerable<T> items) : base(items) { }
    }

    /// <summary>The FDI data type of a value (two names of one type share a value).</summary>
    public enum DataType
    {
        Unknown, ValueUnknown = Unknown, Bool, Boolean = Bool, Byte, SByte, Short, UShort, Int, UInt, Long, ULong,
        Float, Double, DateTime, Time, TimeSpan = Time, String, BitString, Binary, Enum, Array, Blob, Index
    }

    /// <summary>A typed value.</summary>
    public abstract class DataValue
    {
        protected DataValue(DataType dataType, object value)
        {
            DataType = dataType;
            Value = value;
        }

        public DataType DataType { get; }

        public object Value { get; }

        public override string ToString() => Value == null ? string.Empty : Value.ToString();
    }

    public class BooleanValue : DataValue { public BooleanValue(bool value) : base(DataType.Bool, value) { } }

    public class ByteValue : DataValue { public ByteValue(byte value) : base(DataType.Byte, value) { } }

    public class SByteValue : DataValue { public SByteValue(sbyte value) : base(DataType.SByte, value) { } }

    public class ShortValue : DataValue { public ShortValue(short value) : base(DataType.Short, value) { } }

    public class UShortValue : DataValue { public UShortValue(ushort value) : base(DataType.UShort, value) { } }

    public class IntValue : DataValue { public IntValue(int value) : base(DataType.Int, value) { } }

    public class UIntValue : DataValue { public UIntValue(uint value) : base(DataType.UInt, value) { } }

    public class LongValue : DataValue { public LongValue(long value) : base(DataType.Long, value) { } }

    public class ULongValue : DataValue { public ULongValue(ulong value) : base(DataType.ULong, value) { } }

    public class FloatValue : DataValue { public FloatValue(float value) : base(DataType.Float, value) { } }

    public class DoubleValue : DataValue { public DoubleValue(double value) : base(DataType.Double, value) { } }

    public class DateTimeValue : DataValue { public DateTimeValue(DateTime value) : base(DataType.DateTime, value) { } }

    public class TimeSpanValue : DataValue { public TimeSpanValue(TimeSpan value) : base(DataType.Time, value) { } }

    public class StringValue : DataValue { public StringValue(string value) : base(DataType.String, value) { } }

    public class BinaryValue : DataValue { public BinaryValue(byte[] value) : base(DataType.Binary, value) { } }

    /// <summary>One entry of an enumeration: its index and label.</summary>
    public class EnumValue : DataValue
    {
        public EnumValue(EnumEntryItem value) : base(DataType.Enum, value) { }

        public new EnumEntryItem Value => (EnumEntryItem)base.Value;
    }

    public class EnumEntryItem
    {
        public uint Index { get; set; }

        public LocalizedText Label { get; set; }
    }

    /// <summary>An array of values, such as a value range (low, high) or the entries of an enumeration.</summary>
    public class ArrayValue<T> : DataValue
    {
        public ArrayValue(T[] value) : base(DataType.Array, value) { }

        public new T[] Value => (T[])base.Value;
    }

    public class LocalizedText
    {
        public LocalizedText(string text) { Text = text; }

        public string Text { get; set; }
    }

    /// <summary>Engineering unit information.</summary>
    public class EUInfo
    {
        public LocalizedText DisplayName { get; set; }
    }
}
