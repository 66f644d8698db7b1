/*
 * Hosts a device user interface as an FDT user interface function registered for operation,
 * configuration and maintenance. Initialize fetches package info from the host by a blocking
 * request, and SendEventMessages records the system tag and online-use permission from queued
 * event messages. CreateControl passes these to a UiDeviceModel created on its first call, loads
 * the menu matching the function id, wires the view's close event, publishes a Close standard
 * action and, when the view is a DeviceUiHost backed by a DeviceUiHostViewModel, builds
 * CustomActions. Custom action ids from the host go to CustomActions, whose item-set changes go
 * back to the host through SetCustomActions. Close lets the view refuse release; Dispose detaches
 * handlers and drops references.
 */
using Fdt;
using Fdt.Deployment;
using Fdt.Dtm.CommonComponent.Contract.Configuration;
using Fdt.Dtm.CommonComponent.Contract.Logger;
using Fdt.Logger.Service;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using uDTM2.Base.Common;
using uDTM2.Base.DeviceDtm;
using uFdiDtm.DeviceUI;
using Fdt.Dtm.Ui;
using Fdt.Dtm;
using Fdt.Dtm.Functions;
using uFdiDtm.Common;
using System.Diagnostics.CodeAnalysis;
using uFdiDtm2.Messages;



namespace MelnoTor.Ui.Functions
{
    /// <summary>
    /// Generic integration of Parameter function for EDD used DTM's
    /// </summary>
    [DtmUserInterfaceFunction((int)UserInterfaceFunctionTypes.DeviceOperation)]
    [DtmUserInterfaceFunction((int)UserInterfaceFunctionTypes.DeviceConfiguration)]
    [DtmUserInterfaceFunction((int)UserInterfaceFunctionTypes.DeviceMaintenance)]
    [DtmUserInterfaceFunctionControl(UiControlType.UserControl, IsModal = false)]
    [SuppressMessage("StyleCop.CSharp.SpacingRules", "SA1005:SingleLineCommentsMustBeginWithSingleSpace"), SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1602:EnumerationItemsMustBeDocumented", Justification = "Reviewed"), SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1649:FileNameMustMatchTypeName", Justification = "Reviewed")]
    public class ParameterFunction : UserInterfaceFunctionBase
    {
        /// <summary>
        /// View for Parameter function
        /// </summary>
        protected IDeviceUIView _View;
        /// <summary>
        /// Model which have device descriptor
        /// </summary>
        protected UiDeviceModel _UIDeviceModel = null;
        /// <summary>
        /// Ui online menu
        /// </summary>
        private const string ONLINEMENU = "OnlineMenuGroup";
        /// <summary>
        /// Ui offline menu
        /// </summary>
        private const string OFFLINEMENU = "OfflineMenuGroup";
        /// <summary>
        /// System tag
        /// </summary>
        protected string _SystemTag;
        /// <summary>
        /// Allow changes of online to locked state
        /// </summary>
        protected bool _LockedStatus;
        /// <summary>
        /// Package information
        /// </summary>
        PackageInfo _PackageInfo = null;

        /// <summary>
        /// CustomActions
        /// </summary>
        CustomActions _CustomActions = null;

        /// <summary>
        /// Initializes a new instance of the ParameterFunction class.
        /// </summary>
        public ParameterFunction()
        {
        }

        /// <summary>
        /// Overridden Initialize method
        /// </summary>
        /// <param name="progress">Callback</param>
        protected override void Initialize(Fdt.ProgressCallback progress)
        {
            // Package info is requested only here, so the model created in CreateControl sees
            // whatever this call stored, or null.
            GetPackageInfo();
        }

        /// <summary>
        /// Overridden CreateControl method
        /// </summary>
        /// <returns>Object of a type that inherit Control or the Control type itself</returns>

        public override object CreateControl()
        {
            // The exception's parameter name is "_GuiComponent" when the component is missing,
            // otherwise the component's ToString text when only its Function is missing.
            if (_GuiComponent == null || _GuiComponent.Function == null)
            {
                throw new ArgumentNullException(_GuiComponent == null ? "_GuiComponent" : _GuiComponent.ToString());
            }

            int functionId = this._GuiComponent.Function.FunctionId;
            // Menu chosen by function id: DeviceOperation gives OnlineMenuGroup, DeviceMaintenance
            // is changed to "Maintenance" further down, and everything else, such as
            // DeviceConfiguration, gives OfflineMenuGroup.
            string menu = functionId == (int)UserInterfaceFunctionTypes.DeviceOperation
                               ? ONLINEMENU
                               : OFFLINEMENU;
            if (_UIDeviceModel == null)
            {
                // Created once and reused by later calls; it gets _PackageInfo and _SystemTag as
                // they are at this moment.
                _UIDeviceModel = new UiDeviceModel(_GuiComponent, _PackageInfo, _SystemTag);
            }

            try
            {
                if (functionId == (int)UserInterfaceFunctionTypes.DeviceMaintenance)
                {
                    menu = "Maintenance";
                }
                object parameterUC = _UIDeviceModel.LoadDeviceUI(menu);
                if (parameterUC == null)
                {
                    // A null control is returned at once, skipping the close wiring, the standard
                    // actions and the custom actions.
                    return parameterUC;
                }
                if (parameterUC is System.Windows.Controls.UserControl)
                {
                    // Dispatcher of the loaded control; other kinds of control leave the field
                    // unchanged.
                    this._Dispatcher = (parameterUC as System.Windows.Controls.UserControl).Dispatcher;
                }
                this._View = parameterUC as IDeviceUIView;
                this._View.Close += this.OnClose;
                FdtList<StandardActionItem> standardActions = new FdtList<StandardActionItem>();
                // Close is the only standard action offered, and it is enabled.
                standardActions.Add(new StandardActionItem(true, StandardActionId.Close));
                if (this._GuiComponent != null && this._GuiComponent.Function != null)
                {
                    this._GuiComponent.Function.SetStandardActions(standardActions);
                }
                // Custom actions are created only when the view is a DeviceUiHost whose
                // DataContext is a DeviceUiHostViewModel; otherwise _CustomActions stays null and
                // InvokeCustomAction ignores every id.
                if((_View is MelnoTor.Ui.View.DeviceUiHost) && (_View as MelnoTor.Ui.View.DeviceUiHost).DataContext != null && (_View as MelnoTor.Ui.View.DeviceUiHost).DataContext is MelnoTor.Ui.ViewModel.DeviceUiHostViewModel)
                {
                    
                    _CustomActions = new CustomActions(_GuiComponent, (((_View as MelnoTor.Ui.View.DeviceUiHost).DataContext) as MelnoTor.Ui.ViewModel.DeviceUiHostViewModel).EditContextManager);
                    // Subscribed before the first publish, so later changes of the Apply/Revert
                    // flags are pushed to the host.
                    _CustomActions.ApplicationSpecificActionItemSetChanged += OnApplicationSpecificActionItemSetChanged;
                    //IMPORTANT: The DTM has to provide new available actions all times when an action has been executed.
                    if (this._GuiComponent != null && this._GuiComponent.Function != null)
                    {
                        // The first set sent holds Apply and Revert both disabled.
                        this._GuiComponent.Function.SetCustomActions(_CustomActions.ApplicationSpecificActionItemSet);
                    }                   
                }
                // Passes the negation of _LockedStatus, which SendEventMessages takes from
                // UseOfOnlineFunctionAllowedMessage.IsAllowed. Example: IsAllowed true gives
                // DataSetLocked(false); if no such message has arrived, the default false gives
                // DataSetLocked(true).
                this._UIDeviceModel.DataSetLocked(!this._LockedStatus);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown; the method then returns whatever _View
                // holds at this point.
                this._GuiComponent.Logger.LogError(this, string.Format("ParameterFunction::CreateControl:Failed to Create the UserControl, Exception occured {0}", ex.ToString()));
            }
            return this._View;
        }

        /// <summary>
        /// Ignores its argument and reads the property, which is the same list instance
        /// CustomActions raises the event with.
        /// </summary>
        void OnApplicationSpecificActionItemSetChanged(FdtList<ApplicationSpecificActionItem> newActionItemSet)
        {
            if (this._GuiComponent != null && this._GuiComponent.Function != null)
            {
                this._GuiComponent.Function.SetCustomActions(_CustomActions.ApplicationSpecificActionItemSet);
            }
        }
        /// <summary>
        /// Overridden SendEventMessages Method.
        /// </summary>
        protected override void SendEventMessages()
        {
            if (this._EventMessages == null)
            {
                this._GuiComponent.Logger.LogError(this, "ParameterFunction::SendEventMessages:Failed to send the event messages, Event message is null");
                return;
            }

            // Only the first message of each type is used; any others of the same type are lost
            // when the queue is cleared at the end.
            var systemTag = this._EventMessages.Where(E => E is DtmSystemTagMessage).FirstOrDefault();
            if (systemTag != null && systemTag is uDTM2.Base.DeviceDtm.DtmSystemTagMessage)
            {
                this._SystemTag = (systemTag as DtmSystemTagMessage).SystemTag;
            }
            var state = this._EventMessages.Where(E => E is UseOfOnlineFunctionAllowedMessage).FirstOrDefault();
            if (state != null && state is uDTM2.Base.DeviceDtm.UseOfOnlineFunctionAllowedMessage)
            {
                this._LockedStatus = (state as UseOfOnlineFunctionAllowedMessage)
                                                  .IsAllowed;
            }
            var stateChange = this._EventMessages.Where(E => E is StateChangeMessage).FirstOrDefault();
            // Online state changes reach the view only after CreateControl has built it and the
            // model, and never when the model was loaded with the offline menu.
            if (stateChange != null && this._View != null && this._UIDeviceModel != null && !this._UIDeviceModel.MenuType.Equals(OFFLINEMENU))
            {
                this._View.OnOnlineStateChanged((stateChange as StateChangeMessage).IsStateChanged);
            }
            // Clears the whole queue, including message types this method does not handle.
            this._EventMessages.Clear();
        }

        /// <summary>
        /// Event handler for the view close event
        /// </summary>
        private void OnClose()
        {
            if (this._GuiComponent != null && this._GuiComponent.Function != null)
            {
                this._GuiComponent.Function.SendCloseRequest();
            }
        }

        /// <summary>
        /// Disposes this instance
        /// </summary>
        protected override bool Close(Fdt.ProgressCallback progress)
        {
            // Set before the release attempt and reset if the view refuses, so the flag stays true
            // only when closing goes ahead.
            this._IsCloseRequestFired = true;
            if (this._View != null)
            {
                var IsReleaseSuccess = this._View.PrepareToRelease();
                //Close action will be failed, IF PrepareToRelease() is false.
                if (!IsReleaseSuccess)
                {
                    this._GuiComponent.Logger.LogError(this, "ParameterFunction::PrepareToRelease:View is failed to release the DTM.");
                    this._IsCloseRequestFired = false;
                    // Returns false with the view still assigned and its Close handler still
                    // attached, so a later Close call can try again.
                    return IsReleaseSuccess;
                }
                this._View.Close -= this.OnClose;
                this._View = null;
            }
            // The result of unloading the model becomes the result of Close.
            return this._UIDeviceModel.UnloadDeviceUI();
        }

        /// <summary>
        /// Called when a standard action should be exceuted
        /// </summary>
        /// <param name="action">Action type</param>
        public override void InvokeStandardAction(StandardActionId action)
        {
            // Every standard action other than Close is ignored.
            if (action == StandardActionId.Close)
            {
                if (this._GuiComponent != null && this._GuiComponent.Function != null)
                {
                    this._GuiComponent.Function.SendCloseRequest();
                }
            }
        }

        /// <summary>
        /// Called when a custom action has been triggered by change the status of a custom action to true
        /// </summary>
        /// <param name="actionId">The id of the custom action that should be executed</param>
        public override void InvokeCustomAction(int actionId)
        {
            if(null != _CustomActions)
                _CustomActions.InvokeApplicationSpecificAction(actionId);    
        }

        /// <summary>
        /// Gets the operation mode for this function (active, containment or inactive)
        /// </summary>
        /// <returns>Mode as UiOperationMode object</returns>
        protected override UiOperationMode GetOperationMode()
        {
            // Returns Active whatever the function id or state.
            return UiOperationMode.Active;
        }

        /// <summary>
        /// To get PackageInfo(Master.csv)
        /// </summary>
        /// <returns>PackageInfo</returns>
        void GetPackageInfo()
        {
            // A fresh GUID string is passed to the request message's constructor.
            var getPackageInfoRequestMessage = new GetPackageInfoRequestMessage(System.Guid.NewGuid().ToString());
            try
            {
                var messaging = this._GuiComponent.DtmUiMessaging;
                var messageList = new FdtList<DtmRequestMessage> { getPackageInfoRequestMessage };
                var sendMessagesResult = messaging.BeginSendMessages(messageList, null, delegate { }, null);
                // Blocks the calling thread until the host has answered; the completion delegate
                // given above is empty.
                sendMessagesResult.AsyncWaitHandle.WaitOne();
                        
                //Request to send message to Host is complete.
                var responseMessages = this._GuiComponent.DtmUiMessaging.EndSendMessages(sendMessagesResult);
                // With no response, _PackageInfo keeps its current value, which is null on the
                // first call.
                if (responseMessages == null || responseMessages.Count == 0)
                {
                    return;
                }
                // Only the first response is looked at; if it is not a GetPackageInfoMessage or
                // carries no package info, the field is left unchanged.
                var packageInfo = responseMessages.First() as uFdiDtm2.Messages.GetPackageInfoMessage;
                if (packageInfo == null || packageInfo.PackageInfo == null)
                {
                    return;
                }
                this._PackageInfo = packageInfo.PackageInfo;
            }
            catch (Exception ex)
            {
                // Messaging failures are logged and swallowed, so Initialize goes on without
                // package info.
                this._GuiComponent.Logger.LogError(this, string.Format("AboutFunction::Exception occured {0}", ex.ToString()));
            }
           
        }

        /// <summary>
        /// Disposes this instance
        /// </summary>
        /// <param name="disposing">set to true if diposing</param>
        protected override void Dispose(bool disposing)
        {
            // When called with false, only the base class runs; managed references are released
            // only with true.
            if (disposing)
            {
                if (this._View != null)
                {
                    this._View.Dispose();
                    this._View = null;
                }
                if (_CustomActions != null)
                {
                    // Detaches this class's handler so CustomActions can no longer push action
                    // sets to the host through this instance.
                    _CustomActions.ApplicationSpecificActionItemSetChanged -= OnApplicationSpecificActionItemSetChanged;
                    _CustomActions = null;
                }
                this._UIDeviceModel = null;
                this._Dispatcher = null;
                this._PackageInfo = null;
            }

            // call base class to release native resources
            base.Dispose(disposing);
        }
    }
}
