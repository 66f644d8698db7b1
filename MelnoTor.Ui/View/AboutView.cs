using System;
using System.Windows;
using System.Windows.Controls;
using Fdt.Dtm.CommonComponent.Contract.UserInterface;
using uDTM.Common;
using uFdiDtm.Common;
using uFdiDtm.DeviceUI;

namespace MelnoTor.Ui.View
{
    /// <summary>
    /// The About page: the device name, description, vendor, version and licence type of the DTM's package.
    /// </summary>
    public class AboutView : UserControl, IDeviceUIView
    {
        #region Fields

        /// <summary>
        /// Description of the DTM.
        /// </summary>
        private const string DTM_DESCRIPTION = "Reading and setting parameters of the multi-channel stationary gas analyzer ZENTARIA Advant";

        /// <summary>
        /// Package information.
        /// </summary>
        private PackageInfo _PackageInfo;

        /// <summary>
        /// Represents the GUI component.
        /// </summary>
        private IUserInterfaceFunctionComponent _GuiComponent;

        /// <summary>
        /// Represents the logger.
        /// </summary>
        private ILogger _Log;

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public AboutView(PackageInfo packageInfo, IUserInterfaceFunctionComponent guiComponent, ILogger log)
        {
            _PackageInfo = packageInfo;
            _GuiComponent = guiComponent;
            _Log = log;
        }

        #region IDeviceUIView Members

        /// <summary>
        /// Raised when the view asks to be closed.
        /// </summary>
        public event Action Close;

        /// <summary>
        /// Shows the package's information; false when there is none.
        /// </summary>
        public bool Initialize()
        {
            // Each value falls back to empty text when the package info or its part is null, so
            // the page is still built and shown without package information.
            var catalogItem = _PackageInfo == null ? null : _PackageInfo.CatalogItem;
            var instanceInfo = _PackageInfo == null ? null : _PackageInfo.InstanceInfo;

            var panel = new StackPanel { Margin = new Thickness(10) };
            foreach (string line in new[]
            {
                "Device name: " + (catalogItem == null ? string.Empty : catalogItem.GetDeviceName()),
                "Description: " + DTM_DESCRIPTION,
                "Vendor: " + (catalogItem == null ? string.Empty : catalogItem.ManufacturerName),
                "Version: " + (catalogItem == null ? string.Empty : catalogItem.Version),
                "Licence: " + (instanceInfo == null ? string.Empty : instanceInfo.LicenseType.ToString())
            })
            {
                panel.Children.Add(new TextBlock { Text = line });
            }

            // Content is set before the check below, so even a failed Initialize leaves the labels
            // visible with empty values.
            Content = panel;

            // Only a missing catalog item makes Initialize fail; a missing instance info just
            // leaves the licence empty.
            if (catalogItem == null)
            {
                _Log.Error("AboutView::Initialize:No package information to show.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The About page does not depend on the online state.
        /// </summary>
        public void OnOnlineStateChanged(bool isOnline)
        {
        }

        /// <summary>
        /// The About page holds nothing to release.
        /// </summary>
        public bool PrepareToRelease()
        {
            return true;
        }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            // Only the package info and GUI component references are dropped; the logger and the
            // shown Content stay.
            _PackageInfo = null;
            _GuiComponent = null;
        }

        #endregion
    }
}
