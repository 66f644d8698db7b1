/*
 * Checks that DeviceDtmConfiguration describes the DTM, its single HART device type, and the
 * images for that type. The test writes a 32-pixel icon and a 4 by 3 bitmap into a new temporary
 * folder and passes the folder to Initialize. It then asks for the identity, the dataset formats,
 * the device type, and the icons and bitmaps by device type id.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Fdt.Dtm.CommonComponent.Contract.Configuration;
using Fdt.Dtm.Hart;
using MelnoTor.Configuration;
using Xunit;

namespace MelnoTor.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// The id of the configured device type. Icons and bitmaps are found only for this id, and
        /// any other id gives null.
        /// </summary>
        private static readonly Guid DeviceTypeId = new Guid("db7bad03-3284-4ec0-a38c-2d3b65e30c22");

        [Fact]
        public void ConfigurationDescribesTheDtmAndItsDeviceType()
        {
            // A folder named by a new GUID keeps the test's image files apart from any other run.
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(root);
            using (var icon = new FileStream(Path.Combine(root, "Device.ico"), FileMode.Create))
            {
                SystemIcons.Application.Save(icon);
            }

            string bitmapPath = Path.Combine(root, "Device.bmp");
            new Bitmap(4, 3).Save(bitmapPath, ImageFormat.Bmp);

            var configuration = new DeviceDtmConfiguration();
            configuration.Initialize(root);
            Assert.Equal(("ZENTARIA LLC", "ZENTARIA Advant DTM", "1.0"), (configuration.DtmIdentity.Vendor, configuration.DtmIdentity.Name, configuration.DtmIdentity.Version));
            Assert.Equal("progId", configuration.CompatibleDatasetFormats.Single().ProgId);

            var deviceType = (DeviceTypeConfiguration)configuration.DeviceTypeConfigurations.Single();
            var hart = ((DeviceIdentInfo<HartDeviceIdentInfo>)deviceType.DeviceIdentInfos.Single()).Info;
            // The HART manufacturer and device type ids, in decimal.
            Assert.Equal((24808, 58287), (hart.ManufacturerId.Value.Value, hart.DeviceTypeId.Value.Value));
            Assert.Equal("{bf39ad3f-c8a5-4f8b-9e41-d7c2f3c7433c}", deviceType.DatasetFormatId.Id);
            Assert.StartsWith("Reading and setting parameters", deviceType.Descriptor);

            // The icon id points into a Resources folder under a fixed GUID, not into the
            // temporary folder.
            Assert.EndsWith(@"8b96645c-7405-4ea8-ac1e-9c0ea9a113ab\Resources\Device.ico", configuration.GetFdtIcons(DeviceTypeId).Single().IconId);
            Assert.Equal(PredefinedSemanticInfo.PhotoRealisticImage, configuration.GetFdtBitmaps(DeviceTypeId).Single().SemanticInfo);
            Assert.Null(configuration.GetFdtIcons(Guid.NewGuid()));
            Assert.Null(configuration.GetFdtBitmaps(Guid.NewGuid()));
            // GetIcon is given the bare file name, while GetBitmap below gets the full path; the
            // widths 32 and 4 show that both files were loaded.
            Assert.Equal(32, configuration.GetIcon("Device.ico").Width);
            Assert.Equal(4, configuration.GetBitmap(bitmapPath).Width);
        }
    }
}
