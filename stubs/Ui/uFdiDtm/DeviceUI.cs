// Stand-in for the FDI UI renderer (uFdiDtm.DeviceUI, uFdiDtm.DeviceUI.Model, uFdiDtm.DeviceUI.ViewModel):
// the view contract of a device UI, the DMS handler through which the renderer reaches the FDI runtime (here:
// the DTM), the device UI host's view model with its identification header, and the edit contexts in which
// the UI's changes wait until they are committed (Apply) or reverted (Revert) through the DMS handler.
// Plain: no pages are rendered; an edit context's changes are what the renderer marks in HasChanges.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using uDTM.Common;
using uFdiDtm.Common;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.PackageInstanceManagement;
using uFdiDtm.DeviceUI.Model;

namespace uFdiDtm.DeviceUI
{
    /// <summary>A device UI view that a user interface function shows.</summary>
    public interface IDeviceUIView : IDisposable
    {
        /// <summary>Raised when the view asks to be closed.</summary>
        event Action Close;

        bool Initialize();

        void OnOnlineStateChanged(bool isOnline);

        /// <summary>Releases what the view holds before it is closed; false keeps it open.</summary>
        bool PrepareToRelease();
    }

    /// <summary>The renderer's access to the FDI runtime of a package instance (the DMS).</summary>
    public interface IUiDmsHandler
    {
        IAsyncResult BeginCreateEditContext(string instanceId, EditContextReference editContextReference, AsyncCallback asyncCallback, object asyncState);

        EditContextReference EndCreateEditContext(IAsyncResult asyncResult);

        IAsyncResult BeginCloseEditContext(string instanceId, EditContextReference editContextReference, AsyncCallback asyncCallback, object asyncState);

        void EndCloseEditContext(IAsyncResult asyncResult);

        IAsyncResult BeginCommitEditContext(string instanceId, EditContextReference editContextReference, bool applyChanges, AsyncCallback asyncCallback, object asyncState);

        CommitResult EndCommitEditContext(IAsyncResult asyncResult);

        MessageBoxResult ShowUserDialog(string title, string messageBoxText, MessageBoxImage icon, MessageBoxButton buttons);
    }
}

namespace uFdiDtm.DeviceUI.Model
{
    using uFdiDtm.DeviceUI.ViewModel;

    /// <summary>
    /// An edit context of the package instance: the UI's changes wait in it until they are committed or reverted
    /// through the DMS handler.
    /// </summary>
    public class EditContext
    {
        #region Fields

        private readonly IUiDmsHandler _UiDmsHandler;

        private readonly string _InstanceId;

        private bool _HasChanges;

        #endregion

        public EditContext(IUiDmsHandler uiDmsHandler, string instanceId, EditContextReference editContextReference, DeviceUiHostViewModelBase deviceUiHostViewModel)
        {
            _UiDmsHandler = uiDmsHandler;
            _InstanceId = instanceId;
            EditContextReference = editContextReference;
            DeviceUiHostViewModel = deviceUiHostViewModel;
        }

        /// <summary>Raised when <see cref="HasChanges"/> changes.</summary>
        public event Action Changed;

        public EditContextReference EditContextReference { get; }

        /// <summary>The host view model whose pages write in this edit context.</summary>
        public DeviceUiHostViewModelBase DeviceUiHostViewModel { get; }

        /// <summary>Whether changes wait in the edit context; set by the renderer when a page writes in it.</summary>
        public bool HasChanges
        {
            get
            {
                return _HasChanges;
            }
            set
            {
                if (_HasChanges != value)
                {
                    _HasChanges = value;
                    Changed?.Invoke();
                }
            }
        }

        #region Commit and revert

        /// <summary>Applies the changes: commits the edit context through the DMS handler with applyChanges true.</summary>
        public IAsyncResult BeginCommit(AsyncCallback asyncCallback, object asyncState) =>
            _UiDmsHandler.BeginCommitEditContext(_InstanceId, EditContextReference, true, asyncCallback, asyncState);

        public CommitResult EndCommit(IAsyncResult asyncResult) => EndCommitEditContext(asyncResult);

        /// <summary>Drops the changes: commits the edit context through the DMS handler with applyChanges false.</summary>
        public IAsyncResult BeginRevert(AsyncCallback asyncCallback, object asyncState) =>
            _UiDmsHandler.BeginCommitEditContext(_InstanceId, EditContextReference, false, asyncCallback, asyncState);

        public CommitResult EndRevert(IAsyncResult asyncResult) => EndCommitEditContext(asyncResult);

        private CommitResult EndCommitEditContext(IAsyncResult asyncResult)
        {
            CommitResult result = _UiDmsHandler.EndCommitEditContext(asyncResult);
            HasChanges = false;
            return result;
        }

        #endregion
    }

    /// <summary>The edit contexts of a device UI host: the active one and whether editing is possible.</summary>
    public class EditContextManager : IDisposable
    {
        #region Fields

        private readonly IUiDmsHandler _UiDmsHandler;

        private readonly string _InstanceId;

        private readonly DeviceUiHostViewModelBase _DeviceUiHostViewModel;

        private EditContext _ActiveEditContext;

        private bool _IsEnabled = true;

        #endregion

        public EditContextManager(IUiDmsHandler uiDmsHandler, string instanceId, DeviceUiHostViewModelBase deviceUiHostViewModel)
        {
            _UiDmsHandler = uiDmsHandler;
            _InstanceId = instanceId;
            _DeviceUiHostViewModel = deviceUiHostViewModel;
        }

        /// <summary>Raised with the old and the new active edit context.</summary>
        public event Action<EditContext, EditContext> ActiveEditContextChanged;

        /// <summary>Raised with <see cref="IsEnabled"/> when it changes.</summary>
        public event Action<bool> StateChanged;

        public EditContext ActiveEditContext
        {
            get
            {
                return _ActiveEditContext;
            }
            set
            {
                EditContext oldContext = _ActiveEditContext;
                if (oldContext != value)
                {
                    _ActiveEditContext = value;
                    ActiveEditContextChanged?.Invoke(oldContext, value);
                }
            }
        }

        /// <summary>Whether the edit contexts can be edited (for example, the device is online).</summary>
        public bool IsEnabled
        {
            get
            {
                return _IsEnabled;
            }
            set
            {
                if (_IsEnabled != value)
                {
                    _IsEnabled = value;
                    StateChanged?.Invoke(value);
                }
            }
        }

        /// <summary>
        /// Creates an edit context on the given one (OnlineParameters or OfflineParameters) through the DMS handler
        /// and makes it the active one; null when the handler gives none.
        /// </summary>
        public EditContext OpenEditContext(EditContextReference parent)
        {
            EditContextReference reference = _UiDmsHandler.EndCreateEditContext(_UiDmsHandler.BeginCreateEditContext(_InstanceId, parent, null, null));
            if (reference == null)
            {
                return null;
            }

            ActiveEditContext = new EditContext(_UiDmsHandler, _InstanceId, reference, _DeviceUiHostViewModel);
            return ActiveEditContext;
        }

        /// <summary>Closes the active edit context through the DMS handler (its uncommitted changes are dropped).</summary>
        public void Dispose()
        {
            EditContext activeEditContext = _ActiveEditContext;
            if (activeEditContext != null)
            {
                ActiveEditContext = null;
                _UiDmsHandler.EndCloseEditContext(_UiDmsHandler.BeginCloseEditContext(_InstanceId, activeEditContext.EditContextReference, null, null));
            }
        }
    }
}

namespace uFdiDtm.DeviceUI.ViewModel
{
    /// <summary>The identification header of a device UI: device, description, vendor, version, licence and icons.</summary>
    public class DeviceIdentificationHeaderViewModel
    {
        public string DeviceName { get; set; }

        public string Description { get; set; }

        public string Vendor { get; set; }

        public string Version { get; set; }

        public LicenseType LicenseType { get; set; }

        /// <summary>The path of the device's icon file.</summary>
        public string DeviceIcon { get; set; }

        /// <summary>The path of the manufacturer's icon file.</summary>
        public string ManufactureIcon { get; set; }
    }

    /// <summary>The view model of a device UI host: the package instance, its root menus and its edit contexts.</summary>
    public abstract class DeviceUiHostViewModelBase : INotifyPropertyChanged, IDisposable
    {
        #region Fields

        protected IUiDmsHandler _UiDmsHandler;

        protected PackageInfo _PackageInfo;

        /// <summary>The folder of the installed FDI packages.</summary>
        protected string _PackagePath;

        protected Dispatcher _Dispatcher;

        protected List<EntryPoint> _RootMenuList;

        protected ILogger _Log;

        /// <summary>The language of the renderer's texts.</summary>
        protected int _LanguageId;

        private bool _IsNotObserverMode = true;

        private bool _IsShowProgressView;

        private bool _IsActionInProgress;

        #endregion

        protected DeviceUiHostViewModelBase(IUiDmsHandler uiDmsHandler, PackageInfo packageInfo, Dispatcher dispatcher, List<EntryPoint> rootMenuList, ILogger log)
        {
            _UiDmsHandler = uiDmsHandler;
            _PackageInfo = packageInfo;
            _Dispatcher = dispatcher;
            _RootMenuList = rootMenuList;
            _Log = log;
            EditContextManager = new EditContextManager(uiDmsHandler, packageInfo?.InstanceInfo?.InstanceId, this);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public EditContextManager EditContextManager { get; }

        #region Properties

        /// <summary>False in observer mode (or when the data set is locked): the UI only shows values.</summary>
        public bool IsNotObserverMode
        {
            get
            {
                return _IsNotObserverMode;
            }
            set
            {
                _IsNotObserverMode = value;
                OnPropertyChanged("IsNotObserverMode");
            }
        }

        /// <summary>Whether the progress view covers the UI.</summary>
        public bool IsShowProgressView
        {
            get
            {
                return _IsShowProgressView;
            }
            set
            {
                _IsShowProgressView = value;
                OnPropertyChanged("IsShowProgressView");
            }
        }

        /// <summary>Whether an action (method) of the package is running.</summary>
        public bool IsActionInProgress
        {
            get
            {
                return _IsActionInProgress;
            }
            set
            {
                _IsActionInProgress = value;
                OnPropertyChanged("IsActionInProgress");
            }
        }

        #endregion

        /// <summary>Sets the language of the renderer's texts.</summary>
        protected void Initialize(int languageId)
        {
            _LanguageId = languageId;
        }

        /// <summary>Shows a message box to the user through the DMS handler.</summary>
        public virtual MessageBoxResult ShowMessageBox(string title, string messageBoxText, MessageBoxImage icon, MessageBoxButton buttons) =>
            _UiDmsHandler.ShowUserDialog(title, messageBoxText, icon, buttons);

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Dispose

        public void Dispose()
        {
            OnDispose(true);
        }

        /// <summary>Closes the edit contexts.</summary>
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                EditContextManager.Dispose();
            }
        }

        #endregion
    }
}
