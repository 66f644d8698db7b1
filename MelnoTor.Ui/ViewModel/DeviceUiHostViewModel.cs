  /*
   * Builds the view model behind a device user interface host. The constructor sets navigation
   * defaults, loads a localized device name and description through a ResourceManager picked from
   * the current UI culture, and fills an identification header from the package catalog and
   * instance data. It then looks for icon files under a package folder in the common application
   * data directory, keyed by the catalog package id, and assigns only those that exist. The base
   * Initialize runs last, with the current UI culture's LCID. Each bindable setter raises a change
   * notification, and message boxes go through the DMS handler.
   */
  using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Fdt.Dtm.CommonComponent.Contract.UserInterface;
using uDTM.Common;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.PackageInstanceManagement;
using uFdiDtm.DeviceUI;
using uFdiDtm.DeviceUI.ViewModel;
using uFdiDtm.Common;

namespace MelnoTor.Ui.ViewModel
{
    public class DeviceUiHostViewModel : DeviceUiHostViewModelBase
    {
        private int _PopupZIndex;

        /// <summary>
        /// Pinned and unpinned are stored as two independent flags, and nothing here keeps them
        /// opposite, so code that changes one must set the other itself.
        /// </summary>
        private bool _IsNavigationPinned;

        private bool _IsNavigationUnpinned;

        private string _MenuName;

        private string _IdentificationDeviceName;

        private string _IdentificationDescription;

        private string _DtmDescription;

        /// <summary>
        /// Chosen once in the constructor from the culture current at that moment, so a later
        /// culture change does not reload these strings.
        /// </summary>
        private ResourceManager _Resources;

        private DeviceIdentificationHeaderViewModel _IdentificationHeader;

        private int _MethodZIndex;

        /// <summary>
        /// Gets or sets the identification header view model.
        /// </summary>
        /// <value>
        /// The identification header document view model.
        /// </value>
        public DeviceIdentificationHeaderViewModel IdentificationHeader
        {
            get
            {
                return _IdentificationHeader;
            }
            set
            {
                _IdentificationHeader = value;
                // The notification uses a string literal, which must match the property name
                // exactly for bindings to refresh, so renaming the property means updating this
                // text too.
                OnPropertyChanged("IdentificationHeader");
            }
        }

        public string IdentificationDeviceName
        {
            get
            {
                return _IdentificationDeviceName;
            }
            set
            {
                _IdentificationDeviceName = value;
                OnPropertyChanged("IdentificationDeviceName");
            }
        }

        public string IdentificationDescription
        {
            get
            {
                return _IdentificationDescription;
            }
            set
            {
                _IdentificationDescription = value;
                OnPropertyChanged("IdentificationDescription");
            }
        }

        public int PopupZIndex
        {
            get
            {
                return _PopupZIndex;
            }

            set
            {
                _PopupZIndex = value;
                OnPropertyChanged("PopupZIndex");
            }
        }

        public int MethodZIndex
        {
            get
            {
                return _MethodZIndex;
            }

            set
            {
                _MethodZIndex = value;
                OnPropertyChanged("MethodZIndex");
            }
        }

        public bool IsNavigationPinned
        {
            get
            {
                return _IsNavigationPinned;
            }

            set
            {
                _IsNavigationPinned = value;
                OnPropertyChanged("IsNavigationPinned");
            }
        }

        public bool IsNavigationUnpinned
        {
            get
            {
                return _IsNavigationUnpinned;
            }

            set
            {
                _IsNavigationUnpinned = value;
                OnPropertyChanged("IsNavigationUnpinned");
            }
        }

        public string MenuName
        {
            get
            {
                return _MenuName;
            }

            set
            {
                _MenuName = value;
                OnPropertyChanged("MenuName");
            }
        }

        /// <summary>
        /// The order matters: strings and the header are filled and the package path is set before
        /// Initialize runs at the end.
        /// </summary>
        public DeviceUiHostViewModel(IUiDmsHandler uiDmsHandler,
            PackageInfo packageInfo,
            Dispatcher dispatcher,
            List<EntryPoint> rootMenuList,
            IUserInterfaceFunctionComponent guiComponent,
            ILogger log)
            : base(uiDmsHandler, packageInfo, dispatcher, rootMenuList, log)
        {
            // Backing fields are written directly here, so these defaults raise no change
            // notifications.
            _IsNavigationPinned = true;
            _MenuName = "Navigation Menu";
            _DtmDescription = "Reading and setting parameters of the multi-channel stationary gas analyzer ZENTARIA Advant";

            // Init Resource Manager
            _Resources = GetResourceManager(Thread.CurrentThread.CurrentUICulture);
            // ResourceManager.GetString returns null for a key the chosen resource set lacks, so a
            // missing entry leaves the name null rather than failing.
            IdentificationDeviceName = _Resources.GetString("Res_Device_Name");

            IdentificationDescription = _Resources.GetString("Res_Description");

            // Device identification

            IdentificationHeader = new DeviceIdentificationHeaderViewModel()
            {
                DeviceName = "ZENTARIA Advant DTM",
                Description = _DtmDescription,
                Vendor = _PackageInfo == null ? string.Empty : _PackageInfo.CatalogItem == null ? string.Empty : _PackageInfo.CatalogItem.ManufacturerName,
                Version = _PackageInfo == null ? string.Empty : _PackageInfo.CatalogItem == null ? string.Empty : _PackageInfo.CatalogItem.Version,
                LicenseType = _PackageInfo == null ? LicenseType.None : _PackageInfo.InstanceInfo == null ? LicenseType.None : (LicenseType)_PackageInfo.InstanceInfo.LicenseType
            };

            // The path ends with a separator, so appending a package id "P" later gives
            // "...\Package\P\Resources\Device.ico".
            _PackagePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"ZENTARIA LLC\ZENTARIA Advant DTM\Package\");

            // The icon is assigned only when the file exists on disk; otherwise the header keeps
            // whatever default it had.
            if (packageInfo != null && packageInfo.CatalogItem != null && File.Exists(_PackagePath + packageInfo.CatalogItem.PackageId + @"\Resources\Device.ico"))
            {
                IdentificationHeader.DeviceIcon = _PackagePath + packageInfo.CatalogItem.PackageId + @"\Resources\Device.ico";
            }

            // A PNG manufacturer image wins over a JPG; the JPG is checked only when no PNG is
            // found.
            if (packageInfo != null && packageInfo.CatalogItem != null && File.Exists(_PackagePath + packageInfo.CatalogItem.PackageId + @"\Resources\Manufacturer.png"))
            {
                IdentificationHeader.ManufactureIcon = _PackagePath + packageInfo.CatalogItem.PackageId + @"\Resources\Manufacturer.png";
            }
            else if (packageInfo != null && packageInfo.CatalogItem != null && File.Exists(_PackagePath + packageInfo.CatalogItem.PackageId + @"\Resources\Manufacturer.jpg"))
            {
                IdentificationHeader.ManufactureIcon = _PackagePath + packageInfo.CatalogItem.PackageId + @"\Resources\Manufacturer.jpg";
            }

            // Passes the LCID of the current UI culture, the same culture used to pick the
            // resource set above.
            Initialize(Thread.CurrentThread.CurrentUICulture.LCID);
        }

        /// <summary>
        /// Matches the full culture name exactly, so only the eight listed region-specific names
        /// get their own set. For example, "en-GB" or a neutral "ru" matches none of them and falls
        /// through to the English resources.
        /// </summary>
        private ResourceManager GetResourceManager(CultureInfo culture)
        {
            if (culture.Name == "en-US")
            {
                return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-EN", typeof(DeviceUiHostViewModel).Assembly);
            }

            if (culture.Name == "ru-RU")
            {
                return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-RU", typeof(DeviceUiHostViewModel).Assembly);
            }

            if (culture.Name == "zh-CN")
            {
                return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-ZH", typeof(DeviceUiHostViewModel).Assembly);
            }

            if (culture.Name == "fr-FR")
            {
                return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-FR", typeof(DeviceUiHostViewModel).Assembly);
            }

            if (culture.Name == "de-DE")
            {
                return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-DE", typeof(DeviceUiHostViewModel).Assembly);
            }

            if (culture.Name == "ja-JP")
            {
                return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-JA", typeof(DeviceUiHostViewModel).Assembly);
            }

            if (culture.Name == "es-ES")
            {
                return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-ES", typeof(DeviceUiHostViewModel).Assembly);
            }

            if (culture.Name == "it-IT")
            {
                return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-IT", typeof(DeviceUiHostViewModel).Assembly);
            }

            // Any unlisted culture falls back to the English resource set.
            return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-EN", typeof(DeviceUiHostViewModel).Assembly);
        }

        /// <summary>
        /// Nothing is shown by this class itself: the title, text, icon and buttons go to the DMS
        /// handler, and its result is returned unchanged.
        /// </summary>
        public override MessageBoxResult ShowMessageBox(string title, string messageBoxText, MessageBoxImage icon, MessageBoxButton buttons)
        {
            return _UiDmsHandler.ShowUserDialog(title, messageBoxText, icon, buttons);
        }

        /// <summary>
        /// Adds no cleanup of its own and only forwards the disposing flag to the base class.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            base.OnDispose(disposing);
        }
    }
}
