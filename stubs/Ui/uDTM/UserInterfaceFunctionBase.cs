// Stand-in for the DTM toolkit's user-interface side (uDTM2.Base.Common, uDTM2.Base.DeviceDtm,
// uDTM.Common.Logger): the base of a DTM's user interface function (the frame opens it with its component,
// initializes it, asks for its control, hands it event messages and standard or custom actions, closes it),
// the UI model interface of a device DTM, and the toolkit's progress callback of a UI function.
// Plain: the members the user interface functions override or use, no behaviour.
using System;
using System.Windows.Threading;
using Fdt;
using Fdt.Dtm;
using Fdt.Dtm.CommonComponent.Contract.UserInterface;
using Fdt.Dtm.Functions;
using Fdt.Dtm.Ui;
using uDTM.Common.DataContracts;

namespace uDTM.Common.Logger
{
    /// <summary>Reports the progress of a user interface function's initialization or closing.</summary>
    public delegate void ProgressCallback(ProgressInfo progressInfo);
}

namespace uDTM2.Base.Common
{
    /// <summary>The base of a DTM's user interface function.</summary>
    public abstract class UserInterfaceFunctionBase
    {
        #region Fields

        /// <summary>What the frame gives the function: its frame function, logger, UI messaging and frame UI.</summary>
        protected IUserInterfaceFunctionComponent _GuiComponent;

        /// <summary>The dispatcher of the function's control.</summary>
        protected Dispatcher _Dispatcher;

        /// <summary>Whether the function is being closed.</summary>
        protected bool _IsCloseRequestFired;

        /// <summary>The DTM's event messages for the function, handled in <see cref="SendEventMessages"/>.</summary>
        protected FdtList<DtmEventMessage> _EventMessages;

        #endregion

        #region Opening and closing

        /// <summary>Initializes the function (the FDT progress callback).</summary>
        protected virtual void Initialize(global::Fdt.ProgressCallback progress) { }

        /// <summary>Initializes the function (the toolkit's progress callback).</summary>
        protected virtual void Initialize(global::uDTM.Common.Logger.ProgressCallback progress) { }

        /// <summary>Gives the function's control to the frame.</summary>
        public abstract object CreateControl();

        /// <summary>Closes the function (the FDT progress callback); false keeps it open.</summary>
        protected virtual bool Close(global::Fdt.ProgressCallback progress) => true;

        /// <summary>Closes the function (the toolkit's progress callback); false keeps it open.</summary>
        protected virtual bool Close(global::uDTM.Common.Logger.ProgressCallback progress) => true;

        protected virtual void Dispose(bool disposing) { }

        #endregion

        #region Actions and events

        public abstract void InvokeStandardAction(StandardActionId action);

        public abstract void InvokeCustomAction(int actionId);

        public virtual void OnDtmSystemGuiLabelChanged() { }

        /// <summary>Handles the event messages in <see cref="_EventMessages"/>.</summary>
        protected abstract void SendEventMessages();

        protected abstract UiOperationMode GetOperationMode();

        #endregion
    }
}

namespace uDTM2.Base.DeviceDtm
{
    /// <summary>The user interface model of a device DTM, as the toolkit calls it.</summary>
    public interface IUDeviceDtmUIModel2
    {
        /// <summary>Gives the view of the given menu.</summary>
        object LoadDeviceUI(string menu);

        bool UnloadDeviceUI();

        void DataSetLocked(bool isLocked);

        bool DisableUserInterface(bool value);
    }
}
