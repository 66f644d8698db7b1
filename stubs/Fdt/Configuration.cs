// Stand-in for the FDT 2.0 configuration contracts (Fdt.Dtm.CommonComponent.Contract.Configuration,
// Fdt.Dtm, Fdt.Hart, Fdt.Dtm.Hart): how a DTM describes itself and the device types it supports to the frame.
using System;
using System.Collections.Generic;

namespace Fdt
{
    /// <summary>The bus category of a protocol.</summary>
    public class BusCategory
    {
        public enum CategoryType { Undefined }

        /// <summary>
        /// This stub drops the protocol id and the category, which the FDT class keeps.
        /// </summary>
        public BusCategory(Guid protocolId, CategoryType category) { }
    }
}

namespace Fdt.Hart
{
    public static class HartBasicInfo
    {
        public static readonly Guid ProtocolId = new Guid("036d1498-387b-11d4-86e1-00e0987270b9");

        public static BusCategory CreateBusCategory(BusCategory.CategoryType category) => new BusCategory(ProtocolId, category);
    }
}

namespace Fdt.Dtm
{
    public class IdentityInfo
    {
        public IdentityInfo(string id, string name, string vendor, string version)
        {
            Id = id;
            Name = name;
            Vendor = vendor;
            Version = version;
        }

        public string Id { get; }

        public string Name { get; }

        public string Vendor { get; }

        public string Version { get; }
    }

    public class DeviceClassification
    {
        public enum ClassificationId
        {
            Undefined, ActuatorElectricDriver, ActuatorOther, ActuatorValve, Analyzer, BlockChainSoftware, Camera, CloudApp, ControllerOther,
            GatewayIOLink, Infrared, IntegratorAPI, MiniLevelMeasurement, MiniRotationMonitor, Network, PIDController, SafetyController, WirelessImager
        }

        public DeviceClassification(ClassificationId id) { Id = id; }

        public ClassificationId Id { get; }
    }
}

namespace Fdt.Dtm.Hart
{
    using Fdt.Dtm.CommonComponent.Contract.Configuration;

    /// <summary>The HART identification of a device type.</summary>
    public class HartDeviceIdentInfo
    {
        /// <summary>
        /// This stub keeps only the manufacturer id and the device type id. The FDT class also
        /// keeps the protocol id, the revisions and the other values it is given.
        /// </summary>
        public HartDeviceIdentInfo(Guid protocolId, DeviceIdentValue<int?> manufacturerId, DeviceIdentValue<int?> deviceTypeId,
            DeviceIdentValue<int?> deviceRevision, DeviceIdentValue<int?> softwareRevision, DeviceIdentValue<int?> hardwareRevision,
            DeviceIdentValue<int?> universalRevision, DeviceIdentValue<int?> privateLabelDistributor, DeviceIdentValue<int?> deviceProfile,
            DeviceIdentValue<int?> extendedDeviceType)
        {
            ManufacturerId = manufacturerId;
            DeviceTypeId = deviceTypeId;
        }

        public DeviceIdentValue<int?> ManufacturerId { get; }

        public DeviceIdentValue<int?> DeviceTypeId { get; }
    }
}

namespace Fdt.Dtm.CommonComponent.Contract.Configuration
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DtmConfigurationAttribute : Attribute
    {
        public DtmConfigurationAttribute(string name, string[] dependencies) { }
    }

    public class CompatibleDatasetFormat
    {
        public CompatibleDatasetFormat(string progId) { ProgId = progId; }

        public string ProgId { get; }
    }

    public class DatasetFormatId
    {
        public DatasetFormatId(string id) { Id = id; }

        public string Id { get; }
    }

    public enum PredefinedSemanticInfo { ConceptualImage, PhotoRealisticImage }

    public class FdtIconInfo
    {
        public FdtIconInfo(string iconId) { IconId = iconId; }

        public string IconId { get; }

        public PredefinedSemanticInfo SemanticInfo { get; set; }
    }

    public class FdtBitmapInfo
    {
        public FdtBitmapInfo(string bitmapId, PredefinedSemanticInfo semanticInfo)
        {
            BitmapId = bitmapId;
            SemanticInfo = semanticInfo;
        }

        public string BitmapId { get; }

        public PredefinedSemanticInfo SemanticInfo { get; }
    }

    public class DeviceIdentValue<T>
    {
        public DeviceIdentValue(T value) { Value = value; }

        public T Value { get; }
    }

    public enum DeviceSupportLevel { ExplicitDeviceType }

    public class DeviceIdentInfo<T>
    {
        /// <summary>
        /// This stub drops the support level, which the FDT class keeps beside the info.
        /// </summary>
        public DeviceIdentInfo(DeviceSupportLevel supportLevel, T info) { Info = info; }

        public T Info { get; }
    }

    public abstract class TypeConfiguration
    {
        protected TypeConfiguration(IdentityInfo identity) { Identity = identity; }

        public IdentityInfo Identity { get; }
    }

    public enum DeviceTypeCategory { PhysicalDevice }

    public enum CommunicationCapability { Unknown }

    /// <summary>A device type that the DTM supports, with its identification per bus category.</summary>
    public class DeviceTypeConfiguration : TypeConfiguration
    {
        /// <summary>
        /// This stub keeps only the identity and the dataset format id. It drops the category, the
        /// parent bus category, the capability and the classification, which the FDT class keeps.
        /// </summary>
        public DeviceTypeConfiguration(DeviceTypeCategory category, IdentityInfo identity, DatasetFormatId datasetFormatId, BusCategory parentBusCategory,
            CommunicationCapability capability, DeviceClassification classification) : base(identity)
        {
            DatasetFormatId = datasetFormatId;
        }

        public DatasetFormatId DatasetFormatId { get; }

        public string Date { get; set; }

        public string Descriptor { get; set; }

        public List<object> DeviceIdentInfos { get; } = new List<object>();

        public void AddDeviceIdentInfo<T>(BusCategory busCategory, DeviceIdentInfo<T> deviceIdentInfo) => DeviceIdentInfos.Add(deviceIdentInfo);
    }
}
