namespace MelnoTor.Bo.Jobs
{
    /// <summary>
    /// A parameter of the device or of the instance data set, as the DTM maps it to an FDT data item.
    /// </summary>
    public class ParameterInformation
    {
        /// <summary>
        /// The text of Id is what a write request's DataId must equal for this parameter to be
        /// written.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
        public uFDI.Infrastructure.Datatypes.DataType DataType { get; set; }
        public bool IsWritable { get; set; }
        public string DisplayFormat { get; set; }
    }
}
