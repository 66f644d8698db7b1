/*
 * Maps FDI infrastructure data types onto FDT data types through a single stateless extension
 * method, so the type of a data item can be described in FDT terms. Each call is a plain switch on
 * its argument.
 */
namespace MelnoTor.Bo
{
    using Fdt.Datatypes;
    using uFDI.Infrastructure.Datatypes;

    internal static class Extension
    {
        /// <summary>
        /// Maps an FDI data type to the FDT data type of a data item.
        /// </summary>
        /// <param name="fdiDataType">The FDI data type.</param>
        /// <returns>The FDT data type.</returns>
        internal static Datatype GetFdtDataType(this DataType fdiDataType)
        {
            // Each listed FDI type maps to exactly one FDT type. Any other value, including a
            // value cast from a number outside the enumeration, falls through to Unknown rather
            // than throwing.
            switch (fdiDataType)
            {
                case DataType.Float:
                    return Datatype.FlFloat;
                case DataType.Double:
                    return Datatype.FlDouble;
                case DataType.Byte:
                    return Datatype.IntUInt8;
                case DataType.SByte:
                    return Datatype.IntInt8;
                case DataType.Short:
                    return Datatype.IntInt16;
                case DataType.UShort:
                    return Datatype.IntUInt16;
                case DataType.Int:
                    return Datatype.IntInt32;
                case DataType.UInt:
                    return Datatype.UInteger;
                case DataType.Long:
                    return Datatype.LongType;
                case DataType.ULong:
                    return Datatype.ULongType;
                // DateTime and Time stay apart: each maps to its own FDT type.
                case DataType.DateTime:
                    return Datatype.DateTimeType;
                case DataType.Time:
                    return Datatype.TimeType;
                case DataType.String:
                    return Datatype.StringType;
                case DataType.Bool:
                    return Datatype.BooleanType;
                default:
                    return Datatype.Unknown;
            }
        }
    }
}
