using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Fdt.Dtm.CommonComponent.Contract.UserInterface;
using uDTM.Common;
using uFdiDtm.Common;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.PackageInstanceManagement;
using uFdiDtm.DeviceUI;
using MelnoTor.Ui.ViewModel;

namespace MelnoTor.Ui.View
{
    /// <summary>
    /// The host of the device UI of the Parameter function: its DataContext is the DeviceUiHostViewModel of the
    /// package instance and the root menus it is given.
    /// </summary>
    public class DeviceUiHost : UserControl, IDeviceUIView
    {
        #region Fields

        /// <summary>
        /// The root menus of the host.
        /// </summary>
        private List<EntryPoint> _RootMenus;

        /// <summary>
        /// The view model of the host.
        /// </summary>
        private DeviceUiHostViewModel _ViewModel;

        /// <summary>
        /// Represents the logger.
        /// </summary>
        private ILogger _Log;

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public DeviceUiHost(UiDmsHandler uiDmsHandler, PackageInfo packageInfo, List<EntryPoint> rootMenus, IUserInterfaceFunctionComponent guiComponent, ILogger log)
        {
            // A null list becomes an empty one, so Initialize and OnLoaded can read Count without
            // a null check. The view model gets this same list instance.
            _RootMenus = rootMenus ?? new List<EntryPoint>();
            _Log = log;
            _ViewModel = new DeviceUiHostViewModel(uiDmsHandler, packageInfo, Dispatcher, _RootMenus, guiComponent, log);
            // The header binding path "IdentificationHeader.DeviceName" resolves against this view
            // model's IdentificationHeader property.
            DataContext = _ViewModel;
            Loaded += OnLoaded;
        }

        #region IDeviceUIView Members

        /// <summary>
        /// Raised when the view asks to be closed.
        /// </summary>
        public event Action Close;

        /// <summary>
        /// Shows the identification header and the root menus; false when there is no root menu.
        /// </summary>
        public bool Initialize()
        {
            var header = new TextBlock();
            header.SetBinding(TextBlock.TextProperty, "IdentificationHeader.DeviceName");
            var panel = new StackPanel();
            panel.Children.Add(header);
            panel.Children.Add(new ItemsControl { ItemsSource = _RootMenus, DisplayMemberPath = "RootMenuPath" });
            Content = panel;
            // The panel is shown even without root menus; only the result reports that case.
            return _RootMenus.Count > 0;
        }

        /// <summary>
        /// Online state changed: the edit contexts can be edited only while online.
        /// </summary>
        public void OnOnlineStateChanged(bool isOnline)
        {
            // The view model is null after Dispose, so a late online-state change is ignored.
            if (_ViewModel != null)
            {
                _ViewModel.EditContextManager.IsEnabled = isOnline;
            }
        }

        /// <summary>
        /// Releases the view model (closes its edit contexts); false while an action is running.
        /// </summary>
        public bool PrepareToRelease()
        {
            // Refusing keeps the view model alive, and nothing is disposed until a later call
            // finds no action running.
            if (_ViewModel != null && _ViewModel.IsActionInProgress)
            {
                return false;
            }

            Dispose();
            return true;
        }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            // Unhooking Loaded keeps a later Loaded event from reaching a released host.
            Loaded -= OnLoaded;
            if (_ViewModel != null)
            {
                _ViewModel.Dispose();
                _ViewModel = null;
            }
        }

        #endregion

        /// <summary>
        /// Once shown, opens the edit context of the root menus (on the instance data set for the offline root
        /// menus, else on the device) and makes it the active one.
        /// </summary>
        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Loaded can fire more than once in WPF. This check skips a released host, an already
            // active edit context and an empty menu list.
            if (_ViewModel == null || _ViewModel.EditContextManager.ActiveEditContext != null || _RootMenus.Count == 0)
            {
                return;
            }

            // Offline only when every root menu is one of the two offline paths. A single other
            // menu means the device's parameters.
            bool isOffline = _RootMenus.All(M => M.RootMenuPath == "/offline_root_menu" || M.RootMenuPath == "/Legacy_offline_root_menu");
            try
            {
                _ViewModel.EditContextManager.OpenEditContext(isOffline ? EditContextReference.OfflineParameters : EditContextReference.OnlineParameters);
            }
            catch (Exception ex)
            {
                // The failure is logged and not rethrown, so it never escapes the Loaded event and
                // the view still shows.
                _Log.Exception("DeviceUiHost::OnLoaded:Failed to open the edit context", ex);
            }
        }
    }
}
