/*
 * Describes a single device type to the FDT DTM framework and answers its queries for identity,
 * dataset formats, icons and bitmaps. InitializeDtm builds the device type list that the base
 * class holds in _DeviceTypeConfigurations, and UpdateDeviceIdentInfo attaches HART identification
 * to that entry by reference. GetFdtBitmaps and GetFdtIcons match an incoming Guid against the
 * same device type id constant. For a match, they return one image path built from the vendor, DTM
 * name and package id under the common application data folder. Any other Guid gets null.
 */
namespace MelnoTor.Configuration
{
    using Fdt;
    using Fdt.Dtm;
    using Fdt.Dtm.CommonComponent.Contract;
    using Fdt.Dtm.CommonComponent.Contract.Configuration;
    using Fdt.Dtm.Hart;
    using Fdt.Hart;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using uDTM2.Base.Common;
    using uFdiDtm.DataContracts.Catalog;

    /// <summary>
    /// Registers the class under a backslash-separated vendor and DTM name key, with an empty
    /// second array.
    /// </summary>
    [DtmConfiguration("ZENTARIA LLC\\ZENTARIA Advant DTM", new string[] { })]
    public class DeviceDtmConfiguration : DtmConfigurationBase
    {
        private const string DTM_ID = "{18015a51-c54b-4240-8121-eb380c8750f1}";
        private const string DTM_NAME = "ZENTARIA Advant DTM";
        private const string DTM_VENDOR = "ZENTARIA LLC";
        private const string DEVICE_TYPE_ID582870101 = "{db7bad03-3284-4ec0-a38c-2d3b65e30c22}";
        private const string DEVICE_TYPE_NAME582870101 = "ZENTARIA Advant DTM";
        private const string DEVICE_TYPE_DATASET_FORMAT_ID582870101 = "{bf39ad3f-c8a5-4f8b-9e41-d7c2f3c7433c}";
        private const string DEVICE_TYPE_DESCRIPTION582870101 = "Reading and setting parameters of the multi-channel stationary gas analyzer ZENTARIA Advant";
        private const string DEVICE_TYPE_VENDOR582870101 = "ZENTARIA LLC";
        // Unlike the constants above, this is an instance field; it is the folder segment that
        // locates the package's Resources directory in both image methods.
        private string _PackageId582870101 = "8b96645c-7405-4ea8-ac1e-9c0ea9a113ab";

        // A new list is built on every read, holding one format with the literal id "progId".
        public override System.Collections.Generic.IEnumerable<CompatibleDatasetFormat> CompatibleDatasetFormats
        {
            get
            {
                return new List<CompatibleDatasetFormat>
                {
                    new CompatibleDatasetFormat("progId")
                };
            }
        }

        public override IdentityInfo DtmIdentity
        {
            get
            {
                return new IdentityInfo(DTM_ID, DTM_NAME, DTM_VENDOR, "1.0");
            }
        }

        // The id is passed straight to the Bitmap file constructor, so a relative id resolves
        // against the process's current directory, not _DtmRootPath.
        public override System.Drawing.Bitmap GetBitmap(string bitmapId)
        {
            return new Bitmap(bitmapId);
        }

        public override IEnumerable<FdtBitmapInfo> GetFdtBitmaps(Guid deviceTypeId)
        {
            // Guid.ToString() gives lowercase hex with hyphens and no braces, so braces are added
            // to match the constant's text. The string switch compares ordinally, so the constant
            // must stay lowercase and braced to ever match.
            switch ("{" + deviceTypeId.ToString() + "}")
            {

                case DEVICE_TYPE_ID582870101:
                    // The path has the form CommonApplicationData\vendor\DTM name\Package\package
                    // id\Resources\Device.ico. It is tagged as a photo-realistic image, while
                    // GetFdtIcons tags the same file as conceptual.
                    return new List<FdtBitmapInfo>()
                    {
                        new FdtBitmapInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), string.Format("{0}\\{1}\\Package\\{2}\\Resources\\Device.ico", DTM_VENDOR, DTM_NAME, _PackageId582870101)) , PredefinedSemanticInfo.PhotoRealisticImage)
                    };
                default: return null;

            }

        }

        public override IEnumerable<FdtIconInfo> GetFdtIcons(Guid deviceTypeId)
        {
            // Uses the same brace-wrapping and ordinal comparison as GetFdtBitmaps, so both
            // methods accept exactly the same Guid.
            if (("{" + deviceTypeId.ToString() + "}").Equals(DEVICE_TYPE_ID582870101))
            {
                FdtIconInfo icon = new FdtIconInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), string.Format("{0}\\{1}\\Package\\{2}\\Resources\\Device.ico", DTM_VENDOR, DTM_NAME, _PackageId582870101)));
                icon.SemanticInfo = PredefinedSemanticInfo.ConceptualImage;
                return new List<FdtIconInfo>()
                {
                    icon
                };
            }
            return null;

        }

        public override System.Drawing.Icon GetIcon(string iconId)
        {
            // Path.Combine returns iconId unchanged when it is already rooted, so an absolute id
            // bypasses _DtmRootPath.
            return new Icon(Path.Combine(this._DtmRootPath, iconId));
        }

        protected override void InitializeDtm()
        {
            // Replacing the list rather than appending means that repeated initialization leaves
            // exactly one device type entry.
            this._DeviceTypeConfigurations = new System.Collections.Generic.List<Fdt.Dtm.CommonComponent.Contract.Configuration.TypeConfiguration>();
            IdentityInfo identity = new IdentityInfo(DEVICE_TYPE_ID582870101, DEVICE_TYPE_NAME582870101, DEVICE_TYPE_VENDOR582870101, "1.0");
            DatasetFormatId formatId = new DatasetFormatId(DEVICE_TYPE_DATASET_FORMAT_ID582870101);
            BusCategory parentBusCategoryId = HartBasicInfo.CreateBusCategory(BusCategory.CategoryType.Undefined);
            DeviceClassification classification = new DeviceClassification(DeviceClassification.ClassificationId.Undefined);
            DeviceTypeConfiguration typeConfiguration = new DeviceTypeConfiguration(DeviceTypeCategory.PhysicalDevice, identity, formatId, parentBusCategoryId, CommunicationCapability.Unknown, classification);
            // The date is stamped at initialization time from the local clock in yyyy-MM-dd form,
            // so it varies between runs.
            typeConfiguration.Date = System.DateTime.Now.ToString("yyyy-MM-dd");
            // The two numbers fill the manufacturer and device type slots of the HART
            // identification built below.
            this.UpdateDeviceIdentInfo(ref typeConfiguration, new DeviceIdentValue<int?>(24808), new DeviceIdentValue<int?>(58287));
            typeConfiguration.Descriptor = DEVICE_TYPE_DESCRIPTION582870101;
            this._DeviceTypeConfigurations.Add(typeConfiguration);
        }

        private void UpdateDeviceIdentInfo(ref DeviceTypeConfiguration deviceTypeConfiguration, DeviceIdentValue<int?> manufacID, DeviceIdentValue<int?> deviceTypeID)
        {
            // After the two supplied ids, all seven remaining identification values are fixed at
            // zero.
            HartDeviceIdentInfo hartDeviceIdentInfo = new HartDeviceIdentInfo(HartBasicInfo.ProtocolId, manufacID, deviceTypeID, new DeviceIdentValue<int?>(0), new DeviceIdentValue<int?>(0), new DeviceIdentValue<int?>(0), new DeviceIdentValue<int?>(0), new DeviceIdentValue<int?>(0), new DeviceIdentValue<int?>(0), new DeviceIdentValue<int?>(0));
            // ExplicitDeviceType marks this entry as matching the given device type specifically.
            DeviceIdentInfo<HartDeviceIdentInfo> deviceIdentInfo = new DeviceIdentInfo<HartDeviceIdentInfo>(DeviceSupportLevel.ExplicitDeviceType, hartDeviceIdentInfo);
            deviceTypeConfiguration.AddDeviceIdentInfo(HartBasicInfo.CreateBusCategory(BusCategory.CategoryType.Undefined), deviceIdentInfo);
        }
    }
}
