/*
 * Builds the device pages a DTM host shows for a requested menu name. LoadDeviceUI either creates
 * an About view or sorts the package's entry points into online and offline root-menu lists and
 * passes the chosen list to a new DeviceUiHost. The constructor picks a resource manager from the
 * thread's UI culture, and LoadDeviceUI compares the menu name with its localized "Res_About"
 * string. The last host built is kept in a field, so DataSetLocked and DisableUserInterface only
 * affect a page after LoadDeviceUI has created one. Write access on that page is switched through
 * IsNotObserverMode, from the user's level and the data set's lock state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows.Threading;
using Fdt.Dtm.CommonComponent.Contract.UserInterface;
using uDTM.Common;
using uDTM2.Base.DeviceDtm;
using uFdiDtm.Common;
using uFdiDtm.DataContracts.PackageInstanceManagement;
using uFdiDtm.DeviceUI;
using uFdiDtm.DeviceUI.ViewModel;
using MelnoTor.Ui.View;

namespace MelnoTor.Ui
{
    /// <summary>
    /// Model class that manages the UI.
    /// </summary>
    public class UiDeviceModel : IUDeviceDtmUIModel2, IDisposable
    {
        /// <summary>
        /// Represents the GUI component.
        /// </summary>
        private IUserInterfaceFunctionComponent _GuiComponent;

        /// <summary>
        /// Represent logger .
        /// </summary>
        private ILogger _Log;
        

        /// <summary>
        /// Entry point list for online root menus.
        /// </summary>
        private List<EntryPoint> _OnlineRootMenus;


        /// <summary>
        /// Entry point list for offline root menus.
        /// </summary>
        private List<EntryPoint> _OfflineRootMenus;

        /// <summary>
        /// Created on the first non-About load and reused by every host built after that.
        /// </summary>
        private UiDmsHandler _UiDmsHandler;

        /// <summary>
        /// Package information.
        /// </summary>
        private PackageInfo _PackageInfo;

        /// <summary>
        /// DeviceUiHost object used for loading pages.
        /// </summary>
        private DeviceUiHost _DeviceUiHost;

        /// <summary>
        /// Chosen once in the constructor, so a later change of the thread's UI culture does not
        /// change the strings used here.
        /// </summary>
        private ResourceManager _Resources;

        /// <summary>
        /// Represents the menu type (Online/Offline) for which the page is to be loaded
        /// </summary>
        internal string MenuType = string.Empty;

        /// <summary>
        /// Constructor
        /// </summary>        
        public UiDeviceModel(IUserInterfaceFunctionComponent guiComponent, PackageInfo packageInfo, string systemTag)
        {
            _PackageInfo = packageInfo;
            _GuiComponent = guiComponent;

            // Empty lists keep both fields non-null before the first load, though
            // AddDeviceRootMenuList replaces them on each host load.
            _OfflineRootMenus = new List<EntryPoint>();
            _OnlineRootMenus = new List<EntryPoint>();

            // Must run before any other step that logs, because every later method writes through
            // _Log.
            InitializeLogger();
            _Resources = GetResourceManager(Thread.CurrentThread.CurrentUICulture);
        }



        /// <summary>
        /// Returns the page associated with the menu name supplied.
        /// </summary>
        /// <param name="menu">Name of the value whose page is requested.</param>
        /// <returns>The Page associated with the menu name.</returns>
        public object LoadDeviceUI(string menu)
        {
            IDeviceUIView deviceView = null;
            // Records the last requested menu name, including requests for the About page.
            MenuType = menu;
            // The comparison uses the localized resource value, so under de-DE the German
            // "Res_About" text selects the About view and any other text takes the host path.
            if (menu == _Resources.GetString("Res_About"))
            {
                // Load the About page

                deviceView = new AboutView(_PackageInfo, _GuiComponent, _Log);
                // A failed Initialize is only logged; the view is still returned to the caller.
                if (!deviceView.Initialize())
                {
                    _Log.Error("UIDeviceModel::BeginLoadDeviceUI:Failed to initialize the Device UiHost, returning false.");
                }
                
            }
            else
            {
                if (_UiDmsHandler == null)
                {
                    _UiDmsHandler = new UiDmsHandler(_GuiComponent, _Log);
                }
                // The conditional chain passes null when PackageInfo or InstanceInfo is missing,
                // which leaves both root-menu lists empty.
                AddDeviceRootMenuList(_PackageInfo == null ? null : _PackageInfo.InstanceInfo == null ? null : _PackageInfo.InstanceInfo.EntryPoints, menu);
                // Only a menu equal to the name of MenuGroup.Offline gets the offline list; every
                // other name, including "Maintenance", gets the online list. Each call builds a
                // new host and replaces the one held before.
                _DeviceUiHost = new DeviceUiHost(_UiDmsHandler, _PackageInfo, menu == MenuGroup.Offline.ToString() ? _OfflineRootMenus : _OnlineRootMenus, _GuiComponent, _Log);

                //HARTIIT-697: for disabling the HART commumication buttons
                Fdt.UserInfo UserInfo = _GuiComponent.GetUserInfo();
                // "Observer" is matched case-sensitively while "operator" is matched in any case;
                // either level turns write controls off, and a null UserInfo leaves them on.
                if (UserInfo != null && (UserInfo.Level.ToString().Equals("Observer") || UserInfo.Level.ToString().ToLower().Equals("operator")))
                {
                    if ((_DeviceUiHost != null))
                    {
                        (_DeviceUiHost.DataContext as DeviceUiHostViewModelBase).IsNotObserverMode = false;
                    }
                }
                else if (_DeviceUiHost != null)
                {
                    (_DeviceUiHost.DataContext as DeviceUiHostViewModelBase).IsNotObserverMode = true;
                }
                // As for the About view, a failed Initialize is logged and the host is still
                // returned.
                if (!_DeviceUiHost.Initialize())
                {
                    _Log.Error("UIDeviceModel::BeginLoadDeviceUI:Failed to initialize the Device UiHost, returning false.");
                }
                // Show the device Host UI
                deviceView = _DeviceUiHost;
            }
            return deviceView;
        }

        /// <summary>
        /// Reports success without releasing anything, so _DeviceUiHost stays set and later lock
        /// changes still reach it.
        /// </summary>
        public bool UnloadDeviceUI()
        {
            return true;
        }

        /// <summary>
        /// Handles the DataSetLocked event
        /// </summary>
        /// <param name="isLocked">true when data set is locked else false</param>
        public void DataSetLocked(bool isLocked)
        {
            // Calls before any host exists are ignored. Loading the About view does not replace
            // _DeviceUiHost, so a host built earlier still receives the change.
            if ((_DeviceUiHost != null) && (_DeviceUiHost.DataContext != null) &&  (_DeviceUiHost.DataContext is uFdiDtm.DeviceUI.ViewModel.DeviceUiHostViewModelBase))
            {
                // Locking forces read-only whatever the user level; unlocking reapplies the same
                // level rule LoadDeviceUI uses.
                if (isLocked)
                {
                    (_DeviceUiHost.DataContext as uFdiDtm.DeviceUI.ViewModel.DeviceUiHostViewModelBase).IsNotObserverMode = false;
                }
                else
                {
                    //Unlocked: write controls as the user's level allows them
                    Fdt.UserInfo UserInfo = _GuiComponent.GetUserInfo();
                    (_DeviceUiHost.DataContext as uFdiDtm.DeviceUI.ViewModel.DeviceUiHostViewModelBase).IsNotObserverMode = !(UserInfo != null && (UserInfo.Level.ToString().Equals("Observer") || UserInfo.Level.ToString().ToLower().Equals("operator")));
                }
            }
        }

        /// <summary>
        /// This function adds entry point list for both online & offline menus.
        /// </summary>
        /// <param name="rootMenulist">Entry List - Root Menu List</param>
        private void AddDeviceRootMenuList(IEnumerable<EntryPoint> rootMenulist, string menu)
        {
            _Log.Info("UIDeviceModel (+) AddDeviceRootMenuList");
            // Both lists are rebuilt on every call so entries from an earlier load do not pile up.
            _OnlineRootMenus = new List<EntryPoint>();
            _OfflineRootMenus = new List<EntryPoint>();
            try
            {
                // With no entry points, both lists stay empty and the host gets an empty menu
                // list.
                if (rootMenulist == null)
                {
                    _Log.Error("AddDeviceRootMenuList - return");
                    return;
                }

                // Iterates a snapshot, while the filtering queries below enumerate the original
                // sequence again.
                foreach (EntryPoint ePoint in rootMenulist.ToList())
                {
                    if (ePoint == null)
                    {
                        continue;
                    }

                    // This literal is not localized, unlike the About check. For it, only
                    // /maintenance_root_menu entries are kept, all in the online list, and the
                    // offline list stays empty.
                    if (menu == "Maintenance")
                    {
                        if (ePoint.RootMenuPath.Equals("/maintenance_root_menu"))
                        {
                            _OnlineRootMenus.Add(ePoint);
                        }
                    }else if (!ePoint.RootMenuPath.Equals("/maintenance_root_menu"))
                    {
                        //Filter Legacy DTM's entry points for variables and commands
                        if (ePoint.RootMenuPath.Equals("/Legacy_root_menu") ||
                            ePoint.RootMenuPath.Equals("/root_menu"))
                        {
                            // A legacy or plain root menu is dropped when any modern online root
                            // menu exists; for example, with /root_menu and /device_root_menu both
                            // present, only /device_root_menu is kept.
                            IEnumerable<EntryPoint> result = from ep in rootMenulist where (ep.RootMenuPath.Equals("/process_variables_root_menu") || ep.RootMenuPath.Equals("/diagnostic_root_menu") || ep.RootMenuPath.Equals("/device_root_menu")) select ep;
                            if (result != null && result.Count() > 0)
                            {
                                continue;
                            }
                        }

                        //Filter Legacy Offline DTM's entry points for variables and commands
                        if (ePoint.RootMenuPath.Equals("/Legacy_offline_root_menu"))
                        {
                            // The legacy offline root menu is likewise dropped when
                            // /offline_root_menu is also present.
                            IEnumerable<EntryPoint> result = from ep in rootMenulist where (ep.RootMenuPath.Equals("/offline_root_menu")) select ep;
                            if (result != null && result.Count() > 0)
                            {
                                continue;
                            }
                        }

                        // Entries that survive the filters are split by IsOnline, so anything not
                        // explicitly offline lands in the online list.
                        if (IsOnline(ePoint))
                        {
                            _OnlineRootMenus.Add(ePoint);
                        }
                        else
                        {
                            _OfflineRootMenus.Add(ePoint);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the sorting; the lists keep whatever entries were added
                // before it.
                _Log.Exception($"UIDeviceModel :: AddDeviceRootMenuList: Exception Occured {ex.Message}", ex);
                _Log.Error(ex.Message);
            }

            _Log.Info("UIDeviceModel (-) AddDeviceRootMenuList");
        }

        /// <summary>
        /// Matches exact culture names only, so "de-AT" or "en-GB" fall through to the English
        /// resources. Each call creates a new ResourceManager over resources embedded in this
        /// assembly.
        /// </summary>
        private ResourceManager GetResourceManager(CultureInfo culture)
        {
            if (culture.Name == "en-US")
            {
                return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-EN", typeof(UiDeviceModel).Assembly);
            }
            else if (culture.Name == "ru-RU")
            {
                return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-RU", typeof(UiDeviceModel).Assembly);
            }
            else if (culture.Name == "zh-CN")
            {
                return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-ZH", typeof(UiDeviceModel).Assembly);
            }
            else if (culture.Name == "fr-FR")
            {
                return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-FR", typeof(UiDeviceModel).Assembly);
            }
            else if (culture.Name == "de-DE")
            {
                return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-DE", typeof(UiDeviceModel).Assembly);
            }
            else if (culture.Name == "ja-JP")
            {
                return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-JA", typeof(UiDeviceModel).Assembly);
            }
            else if (culture.Name == "es-ES")
            {
                return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-ES", typeof(UiDeviceModel).Assembly);
            }
            else if (culture.Name == "it-IT")
            {
                return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-IT", typeof(UiDeviceModel).Assembly);
            }            
            else
            {
                return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-EN", typeof(UiDeviceModel).Assembly);
            }
        }

        /// <summary>
        /// The value is assigned to IsEnabled directly, so true enables the page and false disables
        /// it.
        /// </summary>
        public Boolean DisableUserInterface(Boolean value)
        {
            Boolean outStatus = false;
            try
            {
                // The change is queued on the host's dispatcher, so the method returns before it
                // is applied. With no host loaded, reading Dispatcher throws, which is logged and
                // gives false.
                _DeviceUiHost.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    _DeviceUiHost.IsEnabled = value;
                }));
                // True means only that the update was queued, not that it has run.
                outStatus = true;


            }
            catch (Exception ex)
            {
                _Log.Error(string.Format("UIDeviceModel::DisableUserInterface : Failed to disable User Interface Exception is {0}",
                                                                                    ex.Message));
            }
            return (outStatus);
        }

        /// <summary>
        /// This function checks whether the Menu is Online or not
        /// </summary>
        /// <param name="ePoint">Entry point of the menu</param>
        /// <returns>True if menu is online</returns>
        private bool IsOnline(EntryPoint ePoint)
        {
            if (ePoint == null)
            {
                return false;
            }

            // Only these two paths count as offline; maintenance, legacy online and unknown root
            // menus are all treated as online.
            if (ePoint.RootMenuPath.Equals("/offline_root_menu")
                || ePoint.RootMenuPath.Equals("/Legacy_offline_root_menu"))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// This method initializes the logger
        /// </summary>
        /// <returns>instance ILogger</returns>
        public ILogger InitializeLogger()
        {
            string exeFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The logging configuration is read from the folder holding this assembly, not from
            // the process's working directory.
            string logFileLocation = Path.Combine(exeFolder, "Logging.Config");
            // Calling this public method again replaces _Log with a new logger.
            _Log = new Logger("uDTM", exeFolder, logFileLocation);

            return _Log;

        }

        /// <summary>
        /// This function initialize device.
        /// </summary>
        /// <returns>Initialization of device</returns>
        private bool InitializeDevice()
        {
            bool isInitialized = false;
            Fdt.Dtm.TypeInfo info = _GuiComponent == null ? null : _GuiComponent.GetDtmTypeInfo();
            if (info == null || string.IsNullOrEmpty(info.ProductName))
            {
                return false;
            }
            return isInitialized;
        }
        #region Dispose Pattern
        public void Dispose()
        {
            Dispose(true);
        }
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the reference to the GUI component is dropped; the host, handler and logger
                // are left as they are.
                _GuiComponent = null;

            }
        }

        #endregion

    }
}
