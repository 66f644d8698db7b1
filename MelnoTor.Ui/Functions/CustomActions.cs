/*
 * Keeps a two-item list of host-visible actions, Apply and Revert, whose enabled flag follows
 * whether the active edit context has uncommitted changes, and carries out commit, revert or close
 * when the host invokes an action id. The constructor subscribes to the edit context manager's
 * active-context and state events, then seeds both items disabled. Switching contexts moves the
 * Changed subscription from the old context to the new one, so only the active context drives the
 * flags. Each refresh replaces the items instead of changing them and raises
 * ApplicationSpecificActionItemSetChanged with the same list instance. Commit and revert run
 * asynchronously, with a progress view shown until they finish.
 */
using System;
using Fdt;
using Fdt.Dtm.CommonComponent.Contract.UserInterface;
using Fdt.Dtm.Functions;
using Fdt.Dtm.Ui;
using System.Windows.Threading;
using System.Windows;
using Fdt.Dtm.Core;
using uFdiDtm.DeviceUI.Model;
using Fdt.Dtm;

namespace MelnoTor.Ui.Functions
{
    class CustomActions:IApplicationSpecificActions
    {
        /// <summary>
        /// Source of the logger, the DTM type info and the function used to send the close request.
        /// </summary>
        private IUserInterfaceFunctionComponent _GuiComponent;
        /// <summary>
        /// Holds at most one Apply item and one Revert item, keyed by ActionId; the property
        /// returns this same instance to callers.
        /// </summary>
        private FdtList<ApplicationSpecificActionItem> _CustomActionItemSet = null;
        EditContextManager _EditContextManager = null;
        /// <summary>
        /// The context whose Changed event is currently subscribed; commit, revert and the
        /// Apply/Revert flags all use it.
        /// </summary>
        EditContext _ActiveEditContext = null;

       /// <summary>
       /// To get the Application specific action item set.
       /// </summary>
        public FdtList<ApplicationSpecificActionItem> ApplicationSpecificActionItemSet
        {
            get
            { 
                return this._CustomActionItemSet;
            }            
        }

        /// <summary>
        /// Application action item set changed handler.
        /// </summary>
        public event ApplicationSpecificActionHandler ApplicationSpecificActionItemSetChanged;

        /// <summary>
        ///  constructor.
        /// </summary>
        public CustomActions(IUserInterfaceFunctionComponent guiComponent, EditContextManager editContextManager)
        {
            this._GuiComponent = guiComponent;
            this._EditContextManager = editContextManager;
            // Subscriptions are made before the list exists; both refresh paths check the list for
            // null, so an event raised before the next line changes nothing.
            this._EditContextManager.ActiveEditContextChanged += OnActiveEditContextChanged;           
            this._EditContextManager.StateChanged += OnStateChanged;
            this.InitializeActionItemSet();            
        }

        /// <summary>
        /// State changed handler
        /// </summary>
        /// <param name="state">state</param>
        void OnStateChanged(bool state)
        {
            // A false state rebuilds both items disabled whatever the context holds; a true state
            // defers to EditContextChanged, which enables them only if the active context reports
            // HasChanges. Example: state true with HasChanges false leaves both disabled.
            if (null != _CustomActionItemSet && !state)
            {
                ApplicationSpecificActionItem ApplyActionItem = this._CustomActionItemSet.Find(A => A.ActionId == (int)CustomActionType.ApplyChanges);
                if (null != ApplyActionItem)
                {
                    this._CustomActionItemSet.Remove(ApplyActionItem);
                    // Remove-then-add keeps the order: [Apply, Revert] becomes [Revert, Apply]
                    // after this line, then [Apply, Revert] again once Revert is re-added below.
                    this._CustomActionItemSet.Add(new ApplicationSpecificActionItem(state, (int)CustomActionType.ApplyChanges, "Apply", "Click to commit the changes in UserInterface"));
                }
                ApplicationSpecificActionItem RevertActionItem = this._CustomActionItemSet.Find(A => A.ActionId == (int)CustomActionType.RevertChanges);
                if (null != RevertActionItem)
                {
                    this._CustomActionItemSet.Remove(RevertActionItem);
                    this._CustomActionItemSet.Add(new ApplicationSpecificActionItem(state, (int)CustomActionType.RevertChanges, "Revert", "Click to revert the changes in UserInterface"));
                }
                // Subscribers receive the same list the property returns, so ParameterFunction can
                // republish it through either reference.
                ApplicationSpecificActionItemSetChanged(this._CustomActionItemSet);
            }
            else
                EditContextChanged();
        }

        /// <summary>
        /// To initialize the ApplicationSpecificActionItemSet with apply & revert button.
        /// </summary>
        private void InitializeActionItemSet()
        {            
            // Both items start disabled with ids taken from CustomActionType; the refresh methods
            // only replace items that already exist here.
            this._CustomActionItemSet = new FdtList<ApplicationSpecificActionItem>();
            this._CustomActionItemSet.Add(new ApplicationSpecificActionItem(false, (int)CustomActionType.ApplyChanges, "Apply", "Click to commit the changes in UserInterface"));
            this._CustomActionItemSet.Add(new ApplicationSpecificActionItem(false, (int)CustomActionType.RevertChanges, "Revert", "Click to revert the changes in UserInterface"));
        }

        /// <summary>
        /// To get event for active edit context changed.
        /// </summary>
        /// <param name="oldContext">oldContext</param>
        /// <param name="newContext">newContext</param>
        private void OnActiveEditContextChanged(uFdiDtm.DeviceUI.Model.EditContext oldContext, uFdiDtm.DeviceUI.Model.EditContext newContext)
        {
            // Unsubscribing from the old context first stops a context that is no longer active
            // from toggling the flags.
            if (null != oldContext)
            {
                oldContext.Changed -= EditContextChanged;
            }
            if (null != newContext)
            {
                newContext.Changed += EditContextChanged;
            }
            // Switching contexts does not refresh the flags; they update on the next Changed or
            // StateChanged event.
            this._ActiveEditContext = newContext;
        }

        /// <summary>
        /// To get event whenever editcontext changed.
        /// </summary>
        private void EditContextChanged()
        {
            // Defaults to disabled, so a missing active context disables both Apply and Revert.
            bool state = false;

            if (null != _ActiveEditContext && _ActiveEditContext.HasChanges)
            {
                state = true;
            }
            if (null != _CustomActionItemSet)
            {
                ApplicationSpecificActionItem ApplyActionItem = this._CustomActionItemSet.Find(A => A.ActionId == (int)CustomActionType.ApplyChanges);
                if (null != ApplyActionItem)
                {
                    this._CustomActionItemSet.Remove(ApplyActionItem);
                    this._CustomActionItemSet.Add(new ApplicationSpecificActionItem(state, (int)CustomActionType.ApplyChanges, "Apply", "Click to commit the changes in UserInterface"));
                }
                ApplicationSpecificActionItem RevertActionItem = this._CustomActionItemSet.Find(A => A.ActionId == (int)CustomActionType.RevertChanges);
                if (null != RevertActionItem)
                {
                    this._CustomActionItemSet.Remove(RevertActionItem);
                    this._CustomActionItemSet.Add(new ApplicationSpecificActionItem(state, (int)CustomActionType.RevertChanges, "Revert", "Click to revert the changes in UserInterface"));
                }
                ApplicationSpecificActionItemSetChanged(this._CustomActionItemSet);
            }
        }

        /// <summary>
        /// To invoke application specific action
        /// </summary>
        /// <param name="actionId">actionId</param>
        public void InvokeApplicationSpecificAction(int actionId)
        {
            // The callbacks capture this local instead of the field, so EndCommit, EndRevert and
            // the progress reset go to the context that started the operation even if the active
            // context changes before it completes.
            EditContext activeEditContext = this._ActiveEditContext;
            switch (actionId)
            {
                case (int)CustomActionType.ApplyChanges:
                    if (this._ActiveEditContext == null)
                    {
                        this._GuiComponent.Logger.LogError(this, "CustomAction::InvokeApplicationSpecificAction:not able to load editContext manager.EditContextManager is null");
                        return;
                    }
                    // Shown before the call; it is cleared in the callback's finally block, or in
                    // the catch below if BeginCommit throws synchronously.
                    this._ActiveEditContext.DeviceUiHostViewModel.IsShowProgressView = true;
                    try
                    {
                        this._ActiveEditContext.BeginCommit((AsyncCallback)delegate (IAsyncResult asyncResult)
                        {
                            try
                            {
                                // Exceptions from completing the commit are logged inside the
                                // callback and not rethrown.
                                activeEditContext.EndCommit(asyncResult);
                            }
                            catch (Exception ex)
                            {
                                this._GuiComponent.Logger.LogError(this, string.Format("CustomAction::InvokeApplicationSpecificAction:Exception occured during EndCommit {0}", ex.ToString()));
                            }
                            finally
                            {
                                activeEditContext.DeviceUiHostViewModel.IsShowProgressView = false;
                            }
                        }, null);
                    }
                    catch (Exception ex)
                    {
                        this._GuiComponent.Logger.LogError(this, string.Format("CustomAction::InvokeApplicationSpecificAction:Exception occured during BeginCommit {0}", ex.ToString()));
                        // Resets the progress flag set before the call.
                        this._ActiveEditContext.DeviceUiHostViewModel.IsShowProgressView = false;
                    }
                    break;

                case (int)CustomActionType.RevertChanges:
                    if (this._ActiveEditContext == null)
                    {
                        this._GuiComponent.Logger.LogError(this, "CustomAction::InvokeApplicationSpecificAction:not able to load editContext manager.EditContextManager is null");
                        return;
                    }
                    // Same pattern as Apply: progress shown first and cleared in the callback's
                    // finally block or in the catch if starting fails.
                    this._ActiveEditContext.DeviceUiHostViewModel.IsShowProgressView = true;
                    try
                    {
                        this._ActiveEditContext.BeginRevert((AsyncCallback)delegate (IAsyncResult asyncResult)
                        {
                            try
                            {
                                activeEditContext.EndRevert(asyncResult);
                            }
                            catch (Exception ex)
                            {
                                this._GuiComponent.Logger.LogError(this, string.Format("CustomAction::InvokeApplicationSpecificAction:Exception occured during EndCommit {0}", ex.ToString()));
                            }
                            finally
                            {
                                activeEditContext.DeviceUiHostViewModel.IsShowProgressView = false;
                            }
                        }, null);
                    }
                    catch (Exception ex)
                    {
                        this._GuiComponent.Logger.LogError(this, string.Format("CustomAction::InvokeApplicationSpecificAction:Exception occured during BeginCommit {0}", ex.ToString()));
                        this._ActiveEditContext.DeviceUiHostViewModel.IsShowProgressView = false;
                    }
                    break;

                // Close is refused while the host view model reports an action in progress; a
                // message box titled with the product name, or empty when no type info is
                // returned, tells the user to finish first.
                case (int)CustomActionType.Close:
                    if (this._ActiveEditContext != null && this._ActiveEditContext.DeviceUiHostViewModel.IsActionInProgress)
                    {
                        string DeviceName = string.Empty;
                        var typeInfo = this._GuiComponent.GetDtmTypeInfo();
                        if (typeInfo != null)
                        {
                            DeviceName = typeInfo.ProductName;
                        }
                        this._ActiveEditContext.DeviceUiHostViewModel.ShowMessageBox(DeviceName, "Please complete the action to Close!!!", MessageBoxImage.Asterisk, MessageBoxButton.OK);
                        return;
                    }
                    if (this._GuiComponent != null && this._GuiComponent.Function != null)
                    {
                        // Any action id not matched by a case falls through the switch and does
                        // nothing.
                        this._GuiComponent.Function.SendCloseRequest();
                    }
                    break;
            }
        }    
    }
}
