/*
 * Bridges a device DTM's user interface and its FDI service. Request messages from the UI are
 * dispatched by type to handlers that call the service's Begin/End asynchronous pairs and complete
 * a shared ManualDtmOperation with response messages or an exception. While Browse, Read, Write
 * and InvokeAction requests are pending, they are kept in a lock-guarded map from invoke id to
 * IAsyncResult; that map is what lets a later CancelRequestMessage reach the service's Cancel. In
 * the other direction, data-change and action-request events raised by the service are forwarded
 * to the UI as function events, and registering a UI function tells the UI the DTM system tag and
 * whether the dataset lock can be taken. The constructor subscribes to the service events and
 * starts an asynchronous browse of loop warning variables; Dispose unsubscribes, clears the
 * pending map and drops its references.
 */
using Fdt.Dtm;
using Fdt.Dtm.CommonComponent.Contract;
using Fdt.Dtm.CommonComponent.Infrastructure.DtmOperations;
using Fdt.Dtm.CommonComponent.Infrastructure.Services;
using Fdt.Exceptions;
using uDTM2.Base.Common;
using uDTM2.Base.DeviceDtm;
using MelnoTor.Bo.DeviceModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using uFdiDtm2.Messages;
using uDTM.Common;
using uFdiDtm.DataContracts;
using uFdiDtm.Common;
using uFdiDtm.Common.Serialization;
using uFdiDtm.DataContracts.File;
using uFdiDtm.DeviceBO.Interfaces;
using uDTM2.HART.Modem.Message;
using System.Windows;
using System.Xml.Linq;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFDI.Infrastructure.ErrorCodes;
using System.Resources;
using System.Threading;
using System.Globalization;
using System.Reflection;
using uFdiDtm.DataContracts.ActionManagement;
using uFdiDtm.DataContracts.Catalog;

namespace MelnoTor.Bo 
{
    internal partial class UserMessageConnector : UserInterfaceConnectorBase
    {
        #region Members

        /// <summary>
        /// ToFailedParameterString compares this value with a failed parameter's status code cast
        /// to int. Parameters carrying it are gathered into a separate list instead of the commit
        /// text.
        /// </summary>
        private const int RangeCheckFailedStatusCode = 14483456;

        /// <summary>
        /// Guards reads of _FdiService made through the FdiService property.
        /// </summary>
        private object _ServiceProxyLock = new object();
        /// <summary>
        /// Guards every access to _InvokeIdMap. The map is touched both by the dispatching thread
        /// (AddInvokeId, Cancel) and by service callbacks (RemoveInvokeId), which may run on other
        /// threads.
        /// </summary>
        private object _InvokeIdMapLock = new object();
        /// <summary>
        /// Pending operations keyed by invoke id. AddInvokeId fills it after Browse, Read, Write
        /// and InvokeAction start, RemoveInvokeId empties it in their callbacks, and Cancel reads
        /// it. Handlers that never register cannot be cancelled through it. Dispose sets it to
        /// null.
        /// </summary>
        private Dictionary<string, IAsyncResult> _InvokeIdMap;
        /// <summary>
        /// Source of the FDI service at construction and of PackageInfo, which GetPackageInfo and
        /// the loop warning browse read.
        /// </summary>
        private DeviceDtmBOModel _DeviceBoModel;
        /// <summary>
        /// Taken once from the BO model in the constructor and cleared in Dispose after its two
        /// events are unhooked.
        /// </summary>
        private IFdiService _FdiService;
        /// <summary>
        /// Starts empty and is replaced wholesale by the result of the browse that
        /// GetLoopWarningVariables starts, once that callback runs.
        /// </summary>
        private uDTMList<BrowseResult> _LoopWarningVariables;
        /// <summary>
        /// Write appends the first attribute of a request when no entry here has the same node
        /// path, so Write adds each path at most once.
        /// </summary>
        private uDTMList<WriteSpecifier> _ModifiedVariables;
        /// <summary>
        /// Edit context of the most recent InvokeAction request; Write compares incoming edit
        /// contexts with it.
        /// </summary>
        private EditContextReference _ActionEditContext;
        /// <summary>
        /// True when the latest newly recorded write used the same edit context identifier as the
        /// last invoked action. It keeps its previous value when either reference is null or the
        /// written path was already recorded.
        /// </summary>
        private bool _IsActionEditContext;

        #region ResourceManager

        /// <summary>
        /// Chosen once from the UI culture at construction, so later culture changes do not affect
        /// it. It supplies the header text used by ToFailedParameterString.
        /// </summary>
        private ResourceManager _Resources;

        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// Lists the request, response and event types this connector exchanges, covering both FDI
        /// service traffic and connector-level notifications. A new list is built on every get, so
        /// one caller's changes to a returned list do not show up in later reads.
        /// </summary>
        public override IEnumerable<Type> KnownMessageTypes
        {
            get 
            {
                //FdiService messages
                var knownMessageTypes = new List<Type>()
                { 
                    typeof(BrowseRequestMessage),
                    typeof(BrowseResponseMessage),
                    typeof(CreateSubscriptionRequestMessage),
                    typeof(CreateSubscriptionResponseMessage),
                    typeof(DeleteSubscriptionRequestMessage),
                    typeof(SubscribeRequestMessage),
                    typeof(SubscribeResponseMessage),
                    typeof(UnsubscribeRequestMessage),
                    typeof(UnsubscribeResponseMessage),
                    typeof(ReadRequestMessage),
                    typeof(ReadResponseMessage),
                    typeof(WriteRequestMessage),
                    typeof(WriteResponseMessage),
                    typeof(InitLockRequestMessage),
                    typeof(ExitLockRequestMessage),
                    typeof(InitDirectAccessRequestMessage),
                    typeof(TransferRequestMessage),
                    typeof(TransferResponseMessage),
                    typeof(ExitDirectAccessRequestMessage),
                    typeof(CreateEditContextRequestMessage),
                    typeof(CreateEditContextResponseMessage),
                    typeof(CommitEditContextRequestMessage),
                    typeof(CommitEditContextResponseMessage),
                    typeof(CloseEditContextRequestMessage),
                    typeof(InvokeActionRequestMessage),
                    typeof(InvokeActionResponseMessage),
                    typeof(SendActionResponseRequestMessage),
                    typeof(GetUipPackageStreamRequestMessage),
                    typeof(GetUipStreamResponseMessage),
                    //connector messages
                    typeof(VoidResponseMessage),
                    typeof(DtmSystemTagMessage),
                    typeof(GetPackageInfoRequestMessage),
                    typeof(GetPackageInfoMessage),
                    typeof(DataChangeCallbackMessage),
                    typeof(ActionRequestMessage),
                    typeof(StateChangeMessage),
                    typeof(CancelRequestMessage),
                    typeof(UseOfOnlineFunctionAllowedMessage),
                    typeof(UserDialogRequestMessage),
                    typeof(UserDialogResponseMessage),
                    typeof(DtmSystemTagMessage)
                };

                return knownMessageTypes;
            }
        }
        /// <summary>
        /// Returns the service under _ServiceProxyLock; after Dispose it returns null.
        /// </summary>
        public IFdiService FdiService
        {
            get
            {
                lock (_ServiceProxyLock)
                {
                    return _FdiService;
                }
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="T:UserMessageConnector" /> class.
        /// </summary>
        /// <param name="dtmComponent">The DTM Instance.</param>
        /// <param name="deviceModel">The device model.</param>
        /// <param name="deviceDtmBoModel">DeviceDtmModel.</param>
        public UserMessageConnector(IDtmComponent dtmComponent, DeviceModelBase deviceModel, DeviceDtmBOModel deviceDtmBoModel)
            : base(dtmComponent, deviceModel)
        {
            _DeviceBoModel = deviceDtmBoModel;
            // The BO model must already hold its FdiService, because the reference is dereferenced
            // just below to subscribe to events.
            _FdiService = deviceDtmBoModel.FdiService;

            // Created before any handler can run, so AddInvokeId and Cancel find a map until
            // Dispose replaces it with null.
            _InvokeIdMap = new Dictionary<string, IAsyncResult>();
           
            // OnDataChanged and OnHandleActionRequest forward service events to the UI. Dispose
            // removes both handlers, so the service stops calling into this connector.
            _FdiService.DataChanged += OnDataChanged;
            _FdiService.OnHandleActionRequest += OnHandleActionRequest;
            // Placeholder until the browse started by GetLoopWarningVariables completes and
            // replaces it.
            _LoopWarningVariables = new uDTMList<BrowseResult>();            
            _ModifiedVariables = new uDTMList<WriteSpecifier>();

            // Resources follow the current thread's UI culture at construction time;
            // GetResourceManager falls back to English for cultures it does not list.
            _Resources = GetResourceManager(Thread.CurrentThread.CurrentUICulture);

            // Runs last because it needs _FdiService and _DeviceBoModel, and its callback
            // overwrites _LoopWarningVariables. If that field were assigned after this call, a
            // fast callback's result would be overwritten by the empty list.
            GetLoopWarningVariables();
        }

        #endregion

        #region Process Messages

        /// <summary>
        /// Walks the request messages in order and hands each to the handler for its concrete type.
        /// Every handler completes the same operation. GetPackageInfo, Cancel and
        /// SendActionResponse do so directly; the others do so later from a service callback, so
        /// this method usually returns before their results arrive. A message whose type is not
        /// tested here is skipped without a response.
        /// </summary>
        protected override void ProcessMessages(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, IEnumerable<DtmRequestMessage> requestMessages, Fdt.Dtm.CommonComponent.Infrastructure.DtmOperations.DtmOperationCancellationToken cancellationToken)
        {
            foreach (var message in requestMessages)
            {
                // An exception from any dispatch is recorded on the operation, and the loop
                // continues with the next message.
                try
                {
                    // Once cancellation is requested, the throw below is caught by this
                    // iteration's catch and recorded on the operation. The loop then proceeds, and
                    // each remaining message hits the same check, so none of them is dispatched.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _DtmComponent.Logger.LogError(this, "UserInterfaceConnector :: ProcessMessages() : Cancellation of Processing messages is requested.");
                        cancellationToken.ThrowIfCancellationRequested();
                        return; 
                    }

                    // Each matching branch continues with the next message, so a message reaches
                    // at most one handler.
                    if (message is CancelRequestMessage)
                    {
                        Cancel(operation, message, cancellationToken);
                        continue;
                    }

                    if (message is BrowseRequestMessage)
                    {
                        Browse(operation, message, cancellationToken);
                        continue;
                    }

                    if (message is CreateSubscriptionRequestMessage)
                    {
                        CreateSubscription(operation, message, cancellationToken);
                        continue;
                    }

                    if (message is DeleteSubscriptionRequestMessage)
                    {
                        DeleteSubscription(operation, message, cancellationToken);
                        continue;
                    }

                    if (message is SubscribeRequestMessage)
                    {
                        Subscribe(operation, message, cancellationToken);
                        continue;
                    }

                    if (message is UnsubscribeRequestMessage)
                    {
                        Unsubscribe(operation, message, cancellationToken);
                        continue;
                    }

                    if (message is ReadRequestMessage)
                    {
                        Read(operation, message, cancellationToken);
                        continue;
                    }

                    if (message is WriteRequestMessage)
                    {
                        Write(operation, message, cancellationToken);
                        continue;
                    }

                    if (message is InitLockRequestMessage)
                    {
                        InitLock(operation, message, cancellationToken);
                        continue;
                    }

                    if (message is ExitLockRequestMessage)
                    {
                        ExitLock(operation, message, cancellationToken);
                        continue;
                    }

                    if (message is InitDirectAccessRequestMessage)
                    {
                        InitDirectAccess(operation, message, cancellationToken);
                        continue;
                    }

                    if (message is ExitDirectAccessRequestMessage)
                    {
                        ExitDirectAccess(operation, message, cancellationToken);
                        continue;
                    }

                    if (message is TransferRequestMessage)
                    {
                        Transfer(operation, message, cancellationToken);
                        continue;
                    }

                    if (message is CreateEditContextRequestMessage)
                    {
                        CreateEditContext(operation, message, cancellationToken);
                        continue;
                    }

                    if (message is CommitEditContextRequestMessage)
                    {
                        CommitEditContext(operation, message, cancellationToken);
                        continue;
                    }

                    if (message is CloseEditContextRequestMessage)
                    {
                        CloseEditContext(operation, message, cancellationToken);
                        continue;
                    }

                    if (message is InvokeActionRequestMessage)
                    {
                        InvokeAction(operation, message, cancellationToken);
                        continue;
                    }

                    if (message is SendActionResponseRequestMessage)
                    {
                        SendActionResponse(operation, message, cancellationToken);
                        continue;
                    }

                    if (message is GetPackageInfoRequestMessage)
                    {
                        GetPackageInfo(operation, message, cancellationToken);
                        continue;
                    }

                    if (message is GetUipPackageStreamRequestMessage)
                    {
                        GetUipPackageStream(operation, message, cancellationToken);
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    operation.SetException(ex);
                }
            }
        }

        #endregion

        #region FunctionId to ResponseMessage mapping

        /// <summary>
        /// Registers the UI function.
        /// </summary>
        /// <param name="functionId">The function id.</param>
        /// <param name="invokeId">The invoke id.</param>
        protected override void RegisterUIFunction(int functionId, Guid invokeId)
        {
            // Send DtmSystemTag message as UI function event for the Virtual DTM creation using the factory pattern
            if (_DtmComponent != null && _DtmComponent.Functions != null && _DtmComponent.RuntimeInformation != null)
            {
                // Sends the DTM system tag to the UI before the base registration runs.
                _DtmComponent.Functions.SendUiFunctionEvent(new DtmSystemTagMessage(_DtmComponent.RuntimeInformation.DtmSystemTag.ToString()));

                // Probes the dataset lock. If it can be taken it is released at once, so the probe
                // leaves the lock as it found it and only the outcome is reported.
                var isLocked = _DeviceModel.DataSetManager.LockDataset();

                if (isLocked)
                {
                    // Unlocked immediately because the lock was taken only to test whether it is
                    // available.
                    _DeviceModel.DataSetManager.UnlockDataset(false);
                }

                // The UI learns whether online functions may be used: true only when the lock
                // could be acquired just now.
                _DtmComponent.Functions.SendUiFunctionEvent(new UseOfOnlineFunctionAllowedMessage(isLocked));
            }

            // Runs whether or not the events above were sent, for example when _DtmComponent is
            // already null after Dispose.
            base.RegisterUIFunction(functionId, invokeId);
        }

        #endregion

        #region Handle

        /// <summary>
        /// Forwards an action request raised by the FDI service to the UI as a function event
        /// carrying the original sender and arguments. When the component or its Functions is gone,
        /// as after Dispose clears _DtmComponent, the request is dropped and at most logged. The UI
        /// answers it later through SendActionResponse.
        /// </summary>
        private void OnHandleActionRequest(object sender, BuiltinArgs args)
        {
            if (_DtmComponent == null || _DtmComponent.Functions == null)
            {
                // The null-conditional call logs only when the component exists but its Functions
                // does not; with no component nothing is logged.
                _DtmComponent?.Logger.LogError(this, "UserMessageConnector::OnHandleActionRequest:Failed, _DtmComponent or Function is null");
                return;
            }

            _DtmComponent.Functions.SendUiFunctionEvent(new ActionRequestMessage(sender, args));
        }
        /// <summary>
        /// Pushes subscription change notifications to the UI, tagged with the subscription id
        /// returned earlier by CreateSubscription so the UI can match them. They are dropped under
        /// the same conditions as action requests.
        /// </summary>
        private void OnDataChanged(SubscriptionId subscriptionId, uDTMList<ChangeNotificationData> values)
        {
            if (_DtmComponent == null || _DtmComponent.Functions == null)
            {
                _DtmComponent?.Logger.LogError(this, "UserMessageConnector::OnDataChanged:Failed, _DtmComponent or Function is null");
                return;
            }

            _DtmComponent.Functions.SendUiFunctionEvent(new DataChangeCallbackMessage(subscriptionId, values));
        }

        #endregion

        #region GetPackageInfo Service Handler

        /// <summary>
        /// Answers synchronously from the BO model's PackageInfo; unlike the service handlers, the
        /// response carries no invoke id.
        /// </summary>
        private void GetPackageInfo(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, DtmRequestMessage message, DtmOperationCancellationToken cancellationToken)
        {
            var getPackageInfoRequestMessage = message as GetPackageInfoRequestMessage;

            // ProcessMessages only passes a matching type, so this branch guards direct calls. The
            // failure is set on the operation rather than thrown.
            if (getPackageInfoRequestMessage == null)
            {
                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector :: GetPackageInfo:Failed to process the request message, requested message is not a CancelRequestMessage");
                operation.SetException(new ArgumentNullException(message.ToString()));
                return;
            }

            try
            {
                var responseMessages = new List<DtmResponseMessage>()
                     {
                        new GetPackageInfoMessage(_DeviceBoModel.PackageInfo)
                     };

                operation.SetResult(responseMessages);
            }
            catch (Exception ex)
            {
                // Any failure building the response, such as a missing BO model, is logged and set
                // on the operation.
                _DtmComponent.Logger.LogError(this, ex, "UserInterfaceConnector::Cancel:Exception occured");
                operation.SetException(ex);
            }
        }

        #endregion

        #region Cancel Service Handler

        /// <summary>
        /// Looks up the pending IAsyncResult for the request's invoke id, asks the service to
        /// cancel it for the given instance, then answers with a void response carrying the invoke
        /// id. Only operations registered by AddInvokeId (Browse, Read, Write, InvokeAction) can be
        /// found.
        /// </summary>
        private void Cancel(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, DtmRequestMessage message, DtmOperationCancellationToken cancellationToken)
        {
            var cancelRequestMessage = message as CancelRequestMessage;

            if (cancelRequestMessage == null)
            {
                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector :: Cancel:Failed to process the request message, requested message is not a CancelRequestMessage");
                operation.SetException(new ArgumentNullException(message.ToString()));
                return;
            }

            lock (_InvokeIdMapLock)
            {
                // An unknown invoke id fails the operation with ArgumentNullException. That
                // includes an id whose operation already finished and was removed by its callback,
                // and any id after Dispose set the map to null.
                if (_InvokeIdMap == null || !_InvokeIdMap.ContainsKey(cancelRequestMessage.InvokeId))
                {
                    _DtmComponent.Logger.LogError(this, "UserInterfaceConnector :: Cancel:Failed to process the request, No AsyncOperation is associate with request invokeId");
                    operation.SetException(new ArgumentNullException(message.ToString()));
                    return;
                }
            }
            
            try
            {
                IAsyncResult asyncResult;
                // The lookup repeats under a fresh lock. If a completing callback removed the
                // entry since the check above, the indexer throws KeyNotFoundException, which the
                // catch below records on the operation.
                lock (_InvokeIdMapLock)
                {
                    asyncResult = _InvokeIdMap[cancelRequestMessage.InvokeId];
                }

                // Completion of the cancelled request is left to its own callback; this handler
                // reports only that the cancel call returned.
                _FdiService.Cancel(cancelRequestMessage.InstanceId, asyncResult);

                var responseMessages = new List<DtmResponseMessage>() 
                {
                    new VoidResponseMessage(cancelRequestMessage.InvokeId)
                };
                
                // The void response echoes the cancel request's invoke id, not the id of the
                // cancelled operation's own response.
                operation.SetResult(responseMessages);

            }
            catch (Exception ex)
            {
                _DtmComponent.Logger.LogError(this, ex, "UserInterfaceConnector::Cancel:Exception occured");
                operation.SetException(ex);
            }
        }

        #endregion

        #region Browse Service Handler

        /// <summary>
        /// Starts an asynchronous browse of the node under the given edit context. The callback
        /// ends it, wraps the results in a BrowseResponseMessage with the request's invoke id, and
        /// removes the invoke id registration whatever the outcome.
        /// </summary>
        private void Browse(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, DtmRequestMessage message, DtmOperationCancellationToken cancellationToken)
        {
            var browseRequest = (message as BrowseRequestMessage);

            if (browseRequest == null)
            {
                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector :: Browse:Failed to process the request message, requested message is not a BrowseRequestMessage");
                operation.SetException(new ArgumentNullException(message.ToString()));
                return;
            }

            // The IAsyncResult is captured so it can be registered for cancellation once Begin
            // returns.
            var asyncResult = _FdiService.BeginBrowse(browseRequest.InstanceId, browseRequest.EditContextReference,
                                                    browseRequest.NodeSpecifier, (result) =>
            {
                var responseMessages = new List<DtmResponseMessage>();

                try
                {
                    // Cancellation is observed only when the callback runs, before EndBrowse. The
                    // thrown exception lands in the catch and fails the operation, and EndBrowse
                    // is then not called.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    var browseResults = _FdiService.EndBrowse(result);

                    // A null result is treated as a failure rather than as an empty response.
                    if (browseResults == null)
                    {
                        _DtmComponent.Logger.LogError(this, "UserInterfaceConnector :: Browse :Browse Result return as  null");
                        operation.SetException(new ArgumentNullException(nameof(browseResults)));
                        return;
                    }

                    responseMessages.Add(new BrowseResponseMessage(browseRequest.InvokeId, browseResults));

                    operation.SetResult(responseMessages);

                }
                catch (Exception ex)
                {
                    // Null-conditional logging because the callback can run after Dispose has
                    // cleared _DtmComponent.
                    _DtmComponent?.Logger.LogError(this, ex, "UserInterfaceConnector::Browse:Exception occured");
                    operation.SetException(ex);
                }
                finally
                {
                    // The finally block drops the map entry on success, failure, cancellation and
                    // the null-result early return alike.
                    RemoveInvokeId(browseRequest.InvokeId);
                }
            }, null);

            // Registered after Begin returns, so the callback may already have run. AddInvokeId
            // skips completed operations so it does not leave an entry that no callback will
            // remove.
            AddInvokeId(browseRequest.InvokeId, asyncResult);
        }

        #endregion

        #region CreateSubscription Service Handler

        /// <summary>
        /// Asks the service for a subscription on the edit context at the requested update rate and
        /// returns the subscription data. The request is not registered for cancellation, and the
        /// token is not checked. Change notifications for the subscription later arrive through
        /// OnDataChanged.
        /// </summary>
        private void CreateSubscription(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, DtmRequestMessage message, DtmOperationCancellationToken cancellationToken)
        {
            var createSubRequestMessage = (message as CreateSubscriptionRequestMessage);

            if (createSubRequestMessage == null)
            {
                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector :: CreateSubscription:Failed to process the request message, requested message is not a CreateSubscriptionRequestMessage");
                operation.SetException(new ArgumentNullException(message.ToString()));
                return;
            }

            _FdiService.BeginCreateSubscription(createSubRequestMessage.InstanceId, createSubRequestMessage.EditContextReference, createSubRequestMessage.RequestedUpdateRate,
                                                    (asyncResult) =>
                                                    {
                                                        var responseMessages = new List<DtmResponseMessage>();

                                                        try
                                                        {
                                                            // End is called inside the try, so a failure
                                                            // reported by the service is caught and set on the
                                                            // operation.
                                                            var subscriptionData = _FdiService.EndCreateSubscription(asyncResult);

                                                            if (subscriptionData == null)
                                                            {
                                                                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector :: CreateSubscription :CreateSubscription Result return as  null");
                                                                operation.SetException(new ArgumentNullException(nameof(subscriptionData)));
                                                                return;
                                                            }

                                                            responseMessages.Add(new CreateSubscriptionResponseMessage(createSubRequestMessage.InvokeId, subscriptionData));

                                                            operation.SetResult(responseMessages);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            _DtmComponent?.Logger.LogError(this, ex, "UserInterfaceConnector::CreateSubscription:Exception occured");
                                                            operation.SetException(ex);
                                                        }
                                                    }, null);
        }

        #endregion

        #region DeleteSubscription Service Handler

        /// <summary>
        /// Deletes the subscription by id. End returns nothing, so success is signalled by a void
        /// response carrying the invoke id.
        /// </summary>
        private void DeleteSubscription(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, DtmRequestMessage message, DtmOperationCancellationToken cancellationToken)
        {
            var deleteSubRequestMessage = (message as DeleteSubscriptionRequestMessage);

            if (deleteSubRequestMessage == null)
            {
                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector :: DeleteSubscription:Failed to process the request message, requested message is not a DeleteSubscriptionRequestMessage");
                operation.SetException(new ArgumentNullException(message.ToString()));
                return;
            }

            _FdiService.BeginDeleteSubscription(deleteSubRequestMessage.InstanceId, deleteSubRequestMessage.SubscriptionId,
                                                    (asyncResult) =>
                                                    {
                                                        var responseMessages = new List<DtmResponseMessage>();

                                                        try
                                                        {
                                                            // Any failure of the deletion surfaces here as an
                                                            // exception and fails the operation instead of
                                                            // producing the void response.
                                                            _FdiService.EndDeleteSubscription(asyncResult);

                                                            responseMessages.Add(new VoidResponseMessage(deleteSubRequestMessage.InvokeId));

                                                            operation.SetResult(responseMessages);

                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            _DtmComponent?.Logger.LogError(this, ex, "UserInterfaceConnector::DeleteSubscription:Exception occured");
                                                            operation.SetException(ex);
                                                        }
                                                    }, null);
        }

        #endregion

        #region Subscribe Service Handler

        /// <summary>
        /// Adds monitored items to an existing subscription and returns the service's result. The
        /// request's ReturnInnerErrorInfo flag is passed straight through to the service.
        /// </summary>
        private void Subscribe(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, DtmRequestMessage message, DtmOperationCancellationToken cancellationToken)
        {
            var subscribeRequestMessage = (message as SubscribeRequestMessage);

            if (subscribeRequestMessage == null)
            {
                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::Subscribe:Failed to process the request message, requested message is not a SubscribeRequestMessage");
                operation.SetException(new ArgumentNullException(message.ToString()));
                return;
            }

            _FdiService.BeginSubscribe(subscribeRequestMessage.InstanceId, subscribeRequestMessage.SubscriptionId,
                                                subscribeRequestMessage.MonitoredItemsToAdd, subscribeRequestMessage.ReturnInnerErrorInfo, 
                                                (asyncResult) =>
                                                {
                                                    var responseMessages = new List<DtmResponseMessage>();

                                                    try
                                                    {
                                                        var subscribeResult = _FdiService.EndSubscribe(asyncResult);

                                                        // A null result fails the operation; otherwise the
                                                        // result is wrapped with the request's invoke id.
                                                        if (subscribeResult == null)
                                                        {
                                                            _DtmComponent.Logger.LogError(this, "UserInterfaceConnector :: Subscribe :Subscribe Result return as  null");
                                                            operation.SetException(new ArgumentNullException(nameof(subscribeResult)));
                                                            return;
                                                        }

                                                        responseMessages.Add(new SubscribeResponseMessage(subscribeRequestMessage.InvokeId, subscribeResult));

                                                        operation.SetResult(responseMessages);

                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        _DtmComponent?.Logger.LogError(this, ex, "UserInterfaceConnector::Subscribe:Exception occured");
                                                        operation.SetException(ex);
                                                    }
                                                }, null);
        }
        #endregion

        #region Unsubscribe Service Handler

        /// <summary>
        /// Removes monitored items by id from a subscription and returns the service's result in an
        /// UnsubscribeResponseMessage.
        /// </summary>
        private void Unsubscribe(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, DtmRequestMessage message, DtmOperationCancellationToken cancellationToken)
        {
            var unSubscribeRequestMessage = (message as UnsubscribeRequestMessage);

            if (unSubscribeRequestMessage == null)
            {
                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::Unsubscribe:Failed to process the request message, requested message is not a UnsubscribeRequestMessage");
                operation.SetException(new ArgumentNullException(message.ToString()));
                return;
            }

            _FdiService.BeginUnsubscribe(unSubscribeRequestMessage.InstanceId, unSubscribeRequestMessage.SubscriptionId,
                                                unSubscribeRequestMessage.MonitoredItemIds, 
                                                (asyncResult) =>
                                                {
                                                    var responseMessages = new List<DtmResponseMessage>();

                                                    try
                                                    {
                                                        var unSubscribeResult = _FdiService.EndUnsubscribe(asyncResult);

                                                        if (unSubscribeResult == null)
                                                        {
                                                            _DtmComponent.Logger.LogError(this, "UserInterfaceConnector :: Unsubscribe :Unsubscribe Result return as  null");
                                                            operation.SetException(new ArgumentNullException(nameof(unSubscribeResult)));
                                                            return;
                                                        }

                                                        responseMessages.Add(new UnsubscribeResponseMessage(unSubscribeRequestMessage.InvokeId, unSubscribeResult));

                                                        operation.SetResult(responseMessages);

                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        _DtmComponent?.Logger.LogError(this, ex, "UserInterfaceConnector :: Unsubscribe:Exception occured");
                                                        operation.SetException(ex);
                                                    }
                                                }, null);
        }

        #endregion

        #region Read Service Handler

        /// <summary>
        /// Reads the requested attributes under the edit context, passing ReturnInnerErrorInfo and
        /// MaxAge through unchanged. It follows the same pattern as Browse for the response, for
        /// late cancellation and for invoke id registration.
        /// </summary>
        private void Read(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, DtmRequestMessage message, DtmOperationCancellationToken cancellationToken)
        {
            var readRequestMessage = (message as ReadRequestMessage);

            if (readRequestMessage == null)
            {
                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::Read:Failed to process the request message, requested message is not a ReadRequestMessage");
                operation.SetException(new ArgumentNullException(message.ToString()));
                return;
            }

            var asyncResult = _FdiService.BeginRead(readRequestMessage.InstanceId, readRequestMessage.EditContextReference,
                                                    readRequestMessage.AttributesToRead, readRequestMessage.ReturnInnerErrorInfo, readRequestMessage.MaxAge,
                                                    (result) =>
                                                    {
                                                        var responseMessages = new List<DtmResponseMessage>();

                                                        try
                                                        {
                                                            // The same late cancellation check as in Browse: it
                                                            // is observed only once the read has finished, and
                                                            // then EndRead is skipped.
                                                            if (cancellationToken.IsCancellationRequested)
                                                            {
                                                                cancellationToken.ThrowIfCancellationRequested();
                                                            }

                                                            var readResults = _FdiService.EndRead(result);

                                                            if (readResults == null)
                                                            {
                                                                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector :: Read :Read Result return as  null");
                                                                operation.SetException(new ArgumentNullException(nameof(readResults)));
                                                                return;
                                                            }
                                                            
                                                            responseMessages.Add(new ReadResponseMessage(readRequestMessage.InvokeId, readResults));

                                                            operation.SetResult(responseMessages);
                                                            
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            _DtmComponent?.Logger.LogError(this, ex, "UserInterfaceConnector::Read:Exception occured");
                                                            operation.SetException(ex);
                                                        }
                                                        finally
                                                        {
                                                            // The entry is removed even when the operation
                                                            // failed, so a later Cancel for this id reports it
                                                            // as unknown.
                                                            RemoveInvokeId(readRequestMessage.InvokeId);
                                                        }
                                                    }, null);

            // Same ordering as in Browse: registration follows Begin and is skipped when the read
            // has already completed.
            AddInvokeId(readRequestMessage.InvokeId, asyncResult);
        }

        #endregion

        #region Write Service Handler

        /// <summary>
        /// Records the first written attribute for loop-warning handling, then starts the write of
        /// all attributes. For the response, cancellation and invoke id bookkeeping it follows the
        /// Browse pattern.
        /// </summary>
        private void Write(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, DtmRequestMessage message, DtmOperationCancellationToken cancellationToken)
        {
            var writeRequestMessage = (message as WriteRequestMessage);

            if (writeRequestMessage == null)
            {
                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::Write:Failed to process the request message, requested message is not a WriteRequestMessage");
                operation.SetException(new ArgumentNullException(message.ToString()));
                return;
            }

            //LoopAlarm Variable Handling
            if (!_ModifiedVariables.Any(item => item.Node.NodePath == writeRequestMessage.AttributeToWrite.FirstOrDefault().Node.NodePath))
            {
                // Only the first attribute of the request is checked and recorded. A request
                // writing a path already recorded skips both this add and the edit context
                // comparison. Example: writing path A, then A again, adds A once; writing B and
                // then A afterwards adds only B.
                _ModifiedVariables.Add(writeRequestMessage.AttributeToWrite.FirstOrDefault());
                if (_ActionEditContext != null && writeRequestMessage.EditContextReference != null)
                {
                    // Marks whether this write belongs to the edit context of the last invoked
                    // action, comparing Identifier values rather than references.
                    _IsActionEditContext = writeRequestMessage.EditContextReference.Identifier == _ActionEditContext.Identifier;
                }                
              }
            
                // The write goes ahead for every attribute in the request, whatever the
                // bookkeeping above decided.
                var asyncResult = _FdiService.BeginWrite(writeRequestMessage.InstanceId, writeRequestMessage.EditContextReference,
                                                        writeRequestMessage.AttributeToWrite, writeRequestMessage.ReturnInnerErrorInfo,
                                                        (result) =>
                                                        {
                                                            var responseMessages = new List<DtmResponseMessage>();

                                                            try
                                                            {
                                                                if (cancellationToken.IsCancellationRequested)
                                                                {
                                                                    // Observed only in the callback, after the device
                                                                    // write has already been carried out by the service.
                                                                    cancellationToken.ThrowIfCancellationRequested();
                                                                }

                                                                var writeResults = _FdiService.EndWrite(result);

                                                                // A null result fails the operation; a non-null
                                                                // result is passed to the UI unchanged with the
                                                                // request's invoke id.
                                                                if (writeResults == null)
                                                                {
                                                                    _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::Write:Write Result return as  null");
                                                                    operation.SetException(new ArgumentNullException(nameof(writeResults)));
                                                                    return;
                                                                }

                                                                responseMessages.Add(new WriteResponseMessage(writeRequestMessage.InvokeId, writeResults));

                                                                operation.SetResult(responseMessages);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                _DtmComponent?.Logger.LogError(this, ex, "UserInterfaceConnector::Write:Exception occured");
                                                                operation.SetException(ex);
                                                            }
                                                            finally
                                                            {
                                                                RemoveInvokeId(writeRequestMessage.InvokeId);
                                                            }
                                                        }, null);

                // Same registration rule as in Browse and Read, so a Cancel arriving while the
                // write is pending can find it.
                AddInvokeId(writeRequestMessage.InvokeId, asyncResult);
        }

        #endregion

        #region InitLock Service Handler

        /// <summary>
        /// Asks the service to lock the specified node with the request's context. Completion
        /// without an exception is reported as a void response. The request is not registered for
        /// cancellation.
        /// </summary>
        private void InitLock(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, DtmRequestMessage message, DtmOperationCancellationToken cancellationToken)
        {
            var requestMessage = (message as InitLockRequestMessage);

            if (requestMessage == null)
            {
                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::InitLock:Failed to process the request message, requested message is not a InitLockRequestMessage");
                operation.SetException(new ArgumentNullException(message.ToString()));
                return;
            }

            _FdiService.BeginInitLock(requestMessage.InstanceId, requestMessage.NodeSpecifier, requestMessage.Context,
                                                        (asyncResult) =>
                                                        {
                                                            var responseMessages = new List<DtmResponseMessage>();

                                                            try
                                                            {
                                                                _FdiService.EndInitLock(asyncResult);

                                                                responseMessages.Add(new VoidResponseMessage(requestMessage.InvokeId));
                                                                operation.SetResult(responseMessages);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                _DtmComponent?.Logger.LogError(this, ex, "UserInterfaceConnector::InitLock:Exception occured");
                                                                operation.SetException(ex);
                                                            }
                                                        }, null);
        }

        #endregion

        #region ExitLock Service Handler

        /// <summary>
        /// Releases the lock on the node for the same instance. As with InitLock, success yields
        /// only a void response.
        /// </summary>
        private void ExitLock(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, DtmRequestMessage message, DtmOperationCancellationToken cancellationToken)
        {
            var requestMessage = (message as ExitLockRequestMessage);

            if (requestMessage == null)
            {
                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::ExitLock:Failed to process the request message, requested message is not a InitLockRequestMessage");
                operation.SetException(new ArgumentNullException(message.ToString()));
                return;
            }

            _FdiService.BeginExitLock(requestMessage.InstanceId, requestMessage.NodeSpecifier,
                                                        (asyncResult) =>
                                                        {
                                                            var responseMessages = new List<DtmResponseMessage>();

                                                            try
                                                            {
                                                                _FdiService.EndExitLock(asyncResult);

                                                                responseMessages.Add(new VoidResponseMessage(requestMessage.InvokeId));
                                                                operation.SetResult(responseMessages);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                _DtmComponent?.Logger.LogError(this, ex, "UserInterfaceConnector::ExitLock:Exception occured");
                                                                operation.SetException(ex);
                                                            }
                                                        }, null);
        }

        #endregion

        #region InitDirectAccess Service Handler

        /// <summary>
        /// Opens direct access for the instance with the request's context; success yields a void
        /// response carrying the invoke id.
        /// </summary>
        private void InitDirectAccess(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, DtmRequestMessage message, DtmOperationCancellationToken cancellationToken)
        {
            var requestMessage = (message as InitDirectAccessRequestMessage);

            if (requestMessage == null)
            {
                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::InitDirectAccess:Failed to process the request message, requested message is not a InitDirectAccessRequestMessage");
                operation.SetException(new ArgumentNullException(message.ToString()));
                return;
            }

            _FdiService.BeginInitDirectAccess(requestMessage.InstanceId, requestMessage.Context,
                                                        (asyncResult) =>
                                                        {
                                                            var responseMessages = new List<DtmResponseMessage>();

                                                            try
                                                            {
                                                                _FdiService.EndInitDirectAccess(asyncResult);

                                                                responseMessages.Add(new VoidResponseMessage(requestMessage.InvokeId));
                                                                operation.SetResult(responseMessages);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                _DtmComponent?.Logger.LogError(this, ex, "UserInterfaceConnector::InitDirectAccess:Exception occured");
                                                                operation.SetException(ex);
                                                            }
                                                        }, null);
        }

        #endregion

        #region ExitDirectAccess Service Handler

        /// <summary>
        /// Ends direct access, passing the request's InvalidateCache flag unchanged to the service.
        /// </summary>
        private void ExitDirectAccess(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, DtmRequestMessage message, DtmOperationCancellationToken cancellationToken)
        {
            var requestMessage = (message as ExitDirectAccessRequestMessage);

            if (requestMessage == null)
            {
                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::ExitDirectAccess:Failed to process the request message, requested message is not a ExitDirectAccessRequestMessage");
                operation.SetException(new ArgumentNullException(message.ToString()));
                return;
            }

            _FdiService.BeginExitDirectAccess(requestMessage.InstanceId, requestMessage.InvalidateCache,
                                                        (asyncResult) =>
                                                        {
                                                            var responseMessages = new List<DtmResponseMessage>();

                                                            try
                                                            {
                                                                _FdiService.EndExitDirectAccess(asyncResult);

                                                                responseMessages.Add(new VoidResponseMessage(requestMessage.InvokeId));
                                                                operation.SetResult(responseMessages);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                _DtmComponent?.Logger.LogError(this, ex, "UserInterfaceConnector::ExitDirectAccess:Exception occured");
                                                                operation.SetException(ex);
                                                            }
                                                        }, null);
        }

        #endregion

        #region Transfer Service Handler

        /// <summary>
        /// Sends the request's data through the service and returns the service's result in a
        /// TransferResponseMessage. A null result fails the operation. The request is not
        /// registered for cancellation.
        /// </summary>
        private void Transfer(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, DtmRequestMessage message, DtmOperationCancellationToken cancellationToken)
        {
            var requestMessage = (message as TransferRequestMessage);

            if (requestMessage == null)
            {
                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::Transfer:Failed to process the request message, requested message is not a WriteRequestMessage");
                operation.SetException(new ArgumentNullException(message.ToString()));
                return;
            }

            _FdiService.BeginTransfer(requestMessage.InstanceId, requestMessage.SendData,
                                                        (asyncResult) =>
                                                        {
                                                            var responseMessages = new List<DtmResponseMessage>();

                                                            try
                                                            {
                                                                var transferResult = _FdiService.EndTransfer(asyncResult);

                                                                if (transferResult == null)
                                                                {
                                                                    _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::Transfer Result return as  null");
                                                                    operation.SetException(new ArgumentNullException(transferResult));
                                                                    return;
                                                                }

                                                                responseMessages.Add(new TransferResponseMessage(requestMessage.InvokeId, transferResult));
                                                                operation.SetResult(responseMessages);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                _DtmComponent?.Logger.LogError(this, ex, "UserInterfaceConnector::Transfer:Exception occured");
                                                                operation.SetException(ex);
                                                            }
                                                        }, null);
        }

        #endregion

        #region CreateEditContext Service Handler

        /// <summary>
        /// Blocks the calling thread for 500 ms, then asks the service for an edit context based on
        /// the supplied reference and returns the reference the service gives back. Because the
        /// wait happens inside the ProcessMessages loop, later messages in the same batch are
        /// delayed by it too.
        /// </summary>
        private void CreateEditContext(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, DtmRequestMessage message, DtmOperationCancellationToken cancellationToken)
        {
            Thread.Sleep(500);
            var requestMessage = (message as CreateEditContextRequestMessage);

            if (requestMessage == null)
            {
                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::CreateEditContext:Failed to process the request message, requested message is not a CreateEditContextRequestMessage");
                operation.SetException(new ArgumentNullException(message.ToString()));
                return;
            }

            _FdiService.BeginCreateEditContext(requestMessage.InstanceId, requestMessage.EditContextReference,
                                                            (asyncResult) =>
                                                            {
                                                                var responseMessages = new List<DtmResponseMessage>();

                                                                try
                                                                {
                                                                    var editContextReference = _FdiService.EndCreateEditContext(asyncResult);

                                                                    // A null reference fails the operation; otherwise
                                                                    // the new reference is returned with the request's
                                                                    // invoke id for use in later Browse, Read and Write
                                                                    // requests.
                                                                    if (editContextReference == null)
                                                                    {
                                                                        _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::CreateEditContext Result return as  null");
                                                                        operation.SetException(new ArgumentNullException(nameof(editContextReference)));
                                                                        return;
                                                                    }

                                                                    responseMessages.Add(new CreateEditContextResponseMessage(requestMessage.InvokeId, editContextReference));
                                                                    operation.SetResult(responseMessages);
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    _DtmComponent?.Logger.LogError(this, ex, "UserInterfaceConnector::CreateEditContext:Exception occured");
                                                                    operation.SetException(ex);
                                                                }
                                                            }, null);
        }

        #endregion

        #region CloseEditContext Service Handler

        /// <summary>
        /// Closes the given edit context; success yields a void response carrying the invoke id.
        /// </summary>
        private void CloseEditContext(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, DtmRequestMessage message, DtmOperationCancellationToken cancellationToken)
        {
            var requestMessage = (message as CloseEditContextRequestMessage);

            if (requestMessage == null)
            {
                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::CloseEditContext:Failed to process the request message, requested message is not a EditContextRequestMessage");
                operation.SetException(new ArgumentNullException(message.ToString()));
                return;
            }

            _FdiService.BeginCloseEditContext(requestMessage.InstanceId, requestMessage.EditContextReference,
                                                            (asyncResult) =>
                                                            {
                                                                var responseMessages = new List<DtmResponseMessage>();

                                                                try
                                                                {
                                                                    _FdiService.EndCloseEditContext(asyncResult);

                                                                    responseMessages.Add(new VoidResponseMessage(requestMessage.InvokeId));
                                                                    operation.SetResult(responseMessages);
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    _DtmComponent?.Logger.LogError(this, ex, "UserInterfaceConnector::CloseEditContext:Exception occured");
                                                                    operation.SetException(ex);
                                                                }
                                                            }, null);
        }

        #endregion

        #region InvokeAction Service Handler

        /// <summary>
        /// Remembers the action's edit context for Write, then starts the action on the node and
        /// returns the service's result. For cancellation and invoke id bookkeeping it follows the
        /// Browse pattern.
        /// </summary>
        private void InvokeAction(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, DtmRequestMessage message, DtmOperationCancellationToken cancellationToken)
        {
            var requestMessage = (message as InvokeActionRequestMessage);

            if (requestMessage == null)
            {
                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::InvokeAction:Failed to process the request message, requested message is not a InvokeActionRequestMessage");
                operation.SetException(new ArgumentNullException(message.ToString()));
                return;
            }

            // Stored before Begin so that writes issued while the action runs already compare
            // against it. Each new action overwrites it, even if the request's reference is null.
            _ActionEditContext = requestMessage.EditContextReference;
            var asyncResult = _FdiService.BeginInvokeAction(requestMessage.InstanceId, requestMessage.EditContextReference,
                                                           requestMessage.InvokeActionId, requestMessage.Node,
                                                            (result) =>
                                                            {
                                                                var responseMessages = new List<DtmResponseMessage>();

                                                                try
                                                                {
                                                                    // The late cancellation check: it fails the
                                                                    // operation only after the action has finished on
                                                                    // the service side.
                                                                    if (cancellationToken.IsCancellationRequested)
                                                                    {
                                                                        cancellationToken.ThrowIfCancellationRequested();
                                                                    }
                                                                    var invokeActionResult = _FdiService.EndInvokeAction(result);

                                                                    if (invokeActionResult == null)
                                                                    {
                                                                        _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::InvokeAction Result return as  null");
                                                                        operation.SetException(new ArgumentNullException(nameof(invokeActionResult)));
                                                                        return;
                                                                    }

                                                                    responseMessages.Add(new InvokeActionResponseMessage(requestMessage.InvokeId, invokeActionResult));
                                                                    operation.SetResult(responseMessages);
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    _DtmComponent?.Logger.LogError(this, ex, "UserInterfaceConnector::InvokeAction:Exception occured");
                                                                    operation.SetException(ex);
                                                                }
                                                                finally
                                                                {
                                                                    RemoveInvokeId(requestMessage.InvokeId);
                                                                }
                                                            }, null);
            // Registered after Begin, subject to the same completion check as the other
            // cancellable requests.
            AddInvokeId(requestMessage.InvokeId, asyncResult);
        }

        #endregion

        #region SendActionResponse Service Handler

        /// <summary>
        /// Synchronously passes the UI's answer for a pending action request, identified by
        /// TransactionId, back to the service, then acknowledges with a void response. Action
        /// requests reach the UI through OnHandleActionRequest.
        /// </summary>
        private void SendActionResponse(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, DtmRequestMessage message, DtmOperationCancellationToken cancellationToken)
        {
            var requestMessage = (message as SendActionResponseRequestMessage);

            if (requestMessage == null)
            {
                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::InvokeAction:Failed to process the request message, requested message is not a InvokeActionRequestMessage");
                operation.SetException(new ArgumentNullException(message.ToString()));
                return;
            }

            try
            {
                // Any exception from the service is caught below and set on the operation, and no
                // void response is sent.
                _FdiService.SendActionResponse(requestMessage.InstanceId, requestMessage.TransactionId, requestMessage.Response);
                var responseMessages = new List<DtmResponseMessage>() { new VoidResponseMessage(requestMessage.InvokeId) };

                operation.SetResult(responseMessages);
            }
            catch (Exception ex)
            {
                _DtmComponent.Logger.LogError(this, ex, "UserInterfaceConnector::InvokeAction:Exception occured");
                operation.SetException(ex);
            }

        }


        #endregion

        #region GetUipPackageStream Service Handler

        /// <summary>
        /// Fetches a UIP package stream by Uuid, package id and path and returns it in a
        /// GetUipStreamResponseMessage. The returned IAsyncResult is not registered, so Cancel
        /// cannot target this request.
        /// </summary>
        private void GetUipPackageStream(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, DtmRequestMessage message, DtmOperationCancellationToken cancellationToken)
        {
            var requestMessage = (message as GetUipPackageStreamRequestMessage);

            if (requestMessage == null)
            {
                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::GetUipPackageStream:Failed to process the request message, requested message is not a GetUipPackageStreamRequestMessage");
                operation.SetException(new ArgumentNullException(message.ToString()));
                return;
            }

            var asyncResult = _FdiService.BeginGetUipPackageStream(requestMessage.Uuid, requestMessage.PackageId,
                                                    requestMessage.PackagePath, (result) =>
                                                    {
                                                        var responseMessages = new List<DtmResponseMessage>();

                                                        try
                                                        {
                                                            var uipDownloadResult = _FdiService.EndGetUipPackageStream(result);

                                                            // A null result fails the operation instead of
                                                            // producing an empty stream response.
                                                            if (uipDownloadResult == null)
                                                            {
                                                                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::GetUipPackageStream Result return as  null");
                                                                operation.SetException(new ArgumentNullException(nameof(uipDownloadResult)));
                                                                return;
                                                            }

                                                            responseMessages.Add(new GetUipStreamResponseMessage(requestMessage.InvokeId, uipDownloadResult));
                                                            operation.SetResult(responseMessages);

                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            _DtmComponent?.Logger.LogError(this, ex, "UserInterfaceConnector::GetUipPackageStream:Exception occured");
                                                            operation.SetException(ex);
                                                        }
                                                    }, null);
        }


        #endregion

        #region Private Methods

        /// <summary>
        /// Converts the failed parameter string to stringformat
        /// </summary>
        /// <param name="failedParameters">The failed parameters.</param>
        /// <returns>string containing the error message</returns>
        private String ToFailedParameterString(IEnumerable<FailedParameter> failedParameters)
        {
            // Range-check failures collect here, one "Label (Name)" line each, and are appended
            // after the commit text.
            string rangeCheckFailedParameters = string.Empty;
            string commitMessage = string.Empty;
            
            // The commit text starts with the localized header, with a newline passed for each of
            // the first two format arguments.
            commitMessage += string.Format(_Resources.GetString("Res_FailedparameterMessage"), "\n", "\n");
            
            foreach (FailedParameter failedParameter in failedParameters)
            {
                // Status codes are matched by value after casting to int.
                if ((int)failedParameter.StatusCode == RangeCheckFailedStatusCode)
                {
                    rangeCheckFailedParameters += $"{failedParameter.Label} ({failedParameter.Name})\n";
                }
                else
                {
                    // A parameter with status code zero produces no text.
                    if (failedParameter.StatusCode == 0)
                        continue;

                    // Resets the commit text, header included, to just this message. A later
                    // parameter taking either reset branch replaces it again, so only the last of
                    // those survives, while HART lines appended after it are kept.
                    if (failedParameter.ErrorMessage.Contains("Failed to write parameter"))
                    {
                        commitMessage = string.Empty;
                        commitMessage += $"{failedParameter.ErrorMessage}\n";
                    }
                    else if (failedParameter.ErrorMessage.Contains("HART command"))
                    {
                        // Keeps the text after the last colon. Example: "HART command 48: busy"
                        // splits into "HART command 48" and " busy", giving "Label :  busy" with
                        // the leading space kept. A message without a colon is kept whole.
                        var errorMessages = failedParameter.ErrorMessage.Split(':');
                        if (errorMessages != null && errorMessages.Any())
                        {
                            var errorMessage = errorMessages[errorMessages.Length - 1];
                            commitMessage += $"{failedParameter.Label} : {errorMessage}\n";
                        }
                    }
                    else
                    {
                        // Also a reset: the commit text becomes one line with label, name, numeric
                        // status code and error message, preceded by a blank line.
                        commitMessage = string.Empty;
                        commitMessage += $"\n{failedParameter.Label} ({failedParameter.Name}) {failedParameter.StatusCode.ToString()}: {failedParameter.ErrorMessage}\n";
                    }
                }
                

            }
            // The result puts the commit text first, then the range-check heading and list.
            // Example: one range failure "Span (span)" and no other failures gives the header,
            // then the heading, then "Span (span)\n".
            string msg = string.Empty;
            if (commitMessage != string.Empty)
            {
                msg += commitMessage;
            }
            if (rangeCheckFailedParameters != string.Empty)
            {
                msg += "\nWrite for some parameters are failed or aborted:\n\n";
                msg += rangeCheckFailedParameters;
            }
            return msg;
        }

        /// <summary>
        /// Keeps an operation by its invoke id while it is pending, so that it can be cancelled
        /// </summary>
        /// <param name="invokeId">The invoke id.</param>
        /// <param name="asyncResult">The operation.</param>
        private void AddInvokeId(string invokeId, IAsyncResult asyncResult)
        {
            lock (_InvokeIdMapLock)
            {
                // Skips operations that have finished, because their callback has called, or is
                // about to call, RemoveInvokeId; adding them here could re-add an entry after that
                // removal. Dictionary.Add throws ArgumentException if the same invoke id is still
                // registered; that exception reaches ProcessMessages' catch and fails the
                // operation even though the service call was already started.
                if (!asyncResult.IsCompleted)
                {
                    _InvokeIdMap.Add(invokeId, asyncResult);
                }
            }
        }

        /// <summary>
        /// Forgets the operation of an invoke id once it is completed
        /// </summary>
        /// <param name="invokeId">The invoke id.</param>
        private void RemoveInvokeId(string invokeId)
        {
            lock (_InvokeIdMapLock)
            {
                // Null-conditional because callbacks can finish after Dispose has set the map to
                // null. Removing an id that is not present does nothing.
                _InvokeIdMap?.Remove(invokeId);
            }
        }

        /// <summary>
        /// Browses the loop_warning_variables node of the parameter set for this device instance
        /// and replaces _LoopWarningVariables with the result when the callback runs. Failures,
        /// whether in starting the browse or in ending it, are logged only, and the list keeps its
        /// earlier contents.
        /// </summary>
        private void GetLoopWarningVariables()
        {
            // The browse always uses the online parameter context, not an edit context from the
            // UI.
            EditContextReference editContextReference = EditContextReference.OnlineParameters;
            try
            {
                _FdiService.BeginBrowse(_DeviceBoModel.PackageInfo.InstanceInfo.InstanceId, editContextReference, new NodeSpecifier("/ParameterSet/loop_warning_variables", true), (asyncCallback) =>
                {
                    try
                    {
                        // Assigned from the callback thread without a lock, once End returns.
                        _LoopWarningVariables = _FdiService.EndBrowse(asyncCallback);                        
                    }
                    catch (Exception ex)
                    {
                        // Errors in the callback, which runs outside the constructor, are logged
                        // and swallowed.
                        _DtmComponent?.Logger.LogError(this, ex, "UserInterfaceConnector::GetLoopWarningVariables:Exception occured");
                    }
                    
                }, null);                
            }
            catch (Exception ex)
            {
                // Catches failures while starting the browse, such as a missing PackageInfo, so
                // the constructor still completes.
                _DtmComponent.Logger.LogError(this, ex, "UserInterfaceConnector::GetLoopWarningVariables:Exception occured");
            }
        }

        /// <summary>
        /// Gets the Resource Manager
        /// </summary>
        /// <param name="culture">The culture.</param>
        private ResourceManager GetResourceManager(CultureInfo culture)
        {
            // Matches the full culture name exactly, so only these eight cultures get their own
            // resource set. Any other culture, e.g. "de-AT" or the neutral "de", falls through to
            // the English set at the end. The base names are resolved in this assembly, and a
            // missing resource surfaces only when GetString is called.
            if (culture.Name == "en-US")
            {
                return new ResourceManager("MelnoTor.Bo.AppData.Resources.Strings.Resources-EN", typeof(UserMessageConnector).Assembly);
            }
            if (culture.Name == "ru-RU")
            {
                return new ResourceManager("MelnoTor.Bo.AppData.Resources.Strings.Resources-RU", typeof(UserMessageConnector).Assembly);
            }
            if (culture.Name == "zh-CN")
            {
                return new ResourceManager("MelnoTor.Bo.AppData.Resources.Strings.Resources-ZH", typeof(UserMessageConnector).Assembly);
            }
            if (culture.Name == "fr-FR")
            {
                return new ResourceManager("MelnoTor.Bo.AppData.Resources.Strings.Resources-FR", typeof(UserMessageConnector).Assembly);
            }
            if (culture.Name == "de-DE")
            {
                return new ResourceManager("MelnoTor.Bo.AppData.Resources.Strings.Resources-DE", typeof(UserMessageConnector).Assembly);
            }
            if (culture.Name == "es-ES")
            {
                return new ResourceManager("MelnoTor.Bo.AppData.Resources.Strings.Resources-ES", typeof(UserMessageConnector).Assembly);
            }
            if (culture.Name == "it-IT")
            {
                return new ResourceManager("MelnoTor.Bo.AppData.Resources.Strings.Resources-IT", typeof(UserMessageConnector).Assembly);
            }
            if (culture.Name == "ja-JP")
            {
                return new ResourceManager("MelnoTor.Bo.AppData.Resources.Strings.Resources-JA", typeof(UserMessageConnector).Assembly);
            }
            return new ResourceManager("MelnoTor.Bo.AppData.Resources.Strings.Resources-EN", typeof(UserMessageConnector).Assembly);

        }

        #endregion

        #region IDisposable Methods

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // Managed cleanup runs only when disposing; base.Dispose runs in both cases.
            if (disposing)
            {
                #region Disposable managed resources

                if (_FdiService != null)
                {
                    // Unhooking both events before dropping the reference stops the service from
                    // calling back into this connector.
                    _FdiService.DataChanged -= OnDataChanged;
                    _FdiService.OnHandleActionRequest -= OnHandleActionRequest;
                    _FdiService = null;
                }

                // Cleared under the same lock the callbacks use, so a RemoveInvokeId in flight
                // sees either the map or null, never a partly cleared one.
                lock (_InvokeIdMapLock)
                {
                    if (_InvokeIdMap != null)
                    {
                        _InvokeIdMap.Clear();
                        _InvokeIdMap = null;
                    }
                }

                #endregion

                #region Non - Disposable Managed Resources

                #endregion
                // With these cleared, the event forwarding methods return early, and pending
                // callbacks rely on null-conditional logging.
                _DeviceModel = null;
                _DtmComponent = null;
            }

            // The base class is disposed after this class's references are released, whether or
            // not disposing is true.
            base.Dispose(disposing);
        }

        #endregion

    }

  }
