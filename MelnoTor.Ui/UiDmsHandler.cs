/*
 * Connects a device-access interface to the DTM UI messaging channel. Each operation sends one
 * request message through DtmUiMessaging; the message carries the instance id and a new GUID
 * invoke id. The first response message becomes the operation's result. Most Begin methods run
 * this exchange in a delegate started with BeginInvoke, and each matching End method gets the
 * delegate back from the AsyncResult to call EndInvoke. BeginUnsubscribe and the UIP package
 * download hand out other kinds of handle. While a request is running, its invoke id is mapped to
 * the caller's handle so that Cancel can find it, and event messages from the channel are passed
 * on to the two public events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using uFDI.Infrastructure;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDeviceAccess = uFDI.Infrastructure.DeviceAccess;
using uFdiDtmData = uFdiDtm.DataContracts;
using Fdt.Dtm.CommonComponent.Contract.UserInterface;
using Fdt;
using Fdt.Dtm;
using uDTM.Common;
using uFdiDtm.Common.Utility;
using System.Windows;

using uFdiDtm2.Messages;

namespace MelnoTor.Ui

{
using uFdiDtm2 = uFdiDtm2.Messages;
    /// <summary>
    /// Holds the invoke-id map and one handler on the channel's event, both shared by every
    /// operation. Dispose detaches the handler and drops the map, so an instance serves requests
    /// only between construction and Dispose.
    /// </summary>
    public class UiDmsHandler : uFdiDtm.DeviceUI.IUiDmsHandler, IDisposable
    {
        /// <summary>
        /// Keys are the GUID invoke ids generated per request. Each value is the handle given to
        /// the caller: the delegate's AsyncResult, the ManualAsyncOperation, or the raw messaging
        /// handle for the UIP download. Dispose sets the map to null, and Unregister and
        /// GetInvokeId check for that.
        /// </summary>
        protected Dictionary<string, IAsyncResult> _InvokeIdMap = null;
        /// <summary>
        /// Guards the map and its null check across caller threads, delegate worker threads and
        /// Dispose. Every read and write of _InvokeIdMap happens inside this lock.
        /// </summary>
        private readonly object _InvokeIdMapLock = new object();

        /// <summary>
        /// Source of both the messaging channel and the frame UI. Dispose sets it to null only
        /// after removing the event handler attached in the constructor.
        /// </summary>
        IUserInterfaceFunctionComponent _GuiComponent = null;
        private ILogger _Log = null;

        /// <summary>
        /// Backing delegate for DataChangeCallback. It is null while no handler is attached, which
        /// OnDtmUiSpecificEventOccured checks before invoking it.
        /// </summary>
        private uFDI.Infrastructure.DeviceAccess.DataChangeCallback _OnDataChangeCallback;

        #region IUiDmsHandler Members

        /// <summary>
        /// The explicit accessors store handlers in a private field so the event-message handler
        /// can invoke them directly.
        /// </summary>
        public event uFDI.Infrastructure.DeviceAccess.DataChangeCallback DataChangeCallback
        {
            add { _OnDataChangeCallback += value; }
            remove { _OnDataChangeCallback -= value; }
        }

        /// <summary>
        /// Backing store for HandleActionRequest. It is raised once for each ActionRequestMessage,
        /// with that message's Sender and Arguments.
        /// </summary>
        private event uFdiDtmData.ActionManagement.HandleActionRequest _OnHandleActionRequest;
        public event uFdiDtmData.ActionManagement.HandleActionRequest HandleActionRequest
        {
            add { _OnHandleActionRequest += value; }
            remove { _OnHandleActionRequest -= value; }
        }

        #endregion                

        /// <summary>
        /// guiComponent is dereferenced at once to reach DtmUiMessaging, so it cannot be null. log
        /// is stored without a check and used by every operation.
        /// </summary>
        public UiDmsHandler(IUserInterfaceFunctionComponent guiComponent, ILogger log)
        {

            _GuiComponent = guiComponent;
            _Log = log;

            _InvokeIdMap = new Dictionary<string, IAsyncResult>();

            // Event messages can reach this instance as soon as the constructor returns. Dispose
            // removes this same handler.
            _GuiComponent.DtmUiMessaging.DtmSpecificEventOccured += OnDtmUiSpecificEventOccured;
        }
        #region functions
        /// <summary>
        /// Sends a CancelRequestMessage on the caller's thread for the invoke id registered against
        /// the given handle. It neither adds nor removes map entries. Failures of the send are
        /// logged rather than thrown back to the caller.
        /// </summary>
        public void Cancel(string instanceId,
                    IAsyncResult asyncResult)
        {
            _Log.Info("UiDmsHandler (+) Cancel");

            // The handle is compared by reference, so it must be the exact object a Begin method
            // returned. If it was never registered or was already unregistered, the lookup yields
            // an empty string and the cancel message carries that.
            string invokeId = GetInvokeId(asyncResult);
            uFdiDtm2.CancelRequestMessage requestMessage
                = new uFdiDtm2.CancelRequestMessage(
                    instanceId,
                    invokeId);

            // If BeginSendMessages throws, InvokeFunc logs the exception and returns null here.
            IAsyncResult asyncOperation = InvokeFunc<IAsyncResult>(() =>
            {
                return _GuiComponent.DtmUiMessaging.BeginSendMessages(new FdtList<DtmRequestMessage> { requestMessage });
            });

            // EndSendMessages is called only to complete the send, and its response list is
            // discarded.
            InvokeAction(() =>
            {
                _GuiComponent.DtmUiMessaging.EndSendMessages(asyncOperation);
            });

            _Log.Info("UiDmsHandler (-) Cancel");
        }

        /// <summary>
        /// Returns the delegate's handle at once. On a worker thread, the delegate sends a
        /// BrowseRequestMessage for the node, waits for the send, and returns the BrowseResults of
        /// the first response. It returns null when there is no response or when the first response
        /// is not a BrowseResponseMessage.
        /// </summary>
        public IAsyncResult BeginBrowse(string instanceId,
                                        uFdiDtmData.EditContextReference editContextReference,
                                        uFdiDeviceAccess.NodeSpecifier nodeToBrowse,
                                        AsyncCallback asyncCallback,
                                        object asyncState)
        {
            _Log.Info("UiDmsHandler (+) BeginBrowse");
            // Declared before the lambda so that the lambda captures the variable itself. The
            // variable is assigned under the lock below, and Register and Unregister later read it
            // on the worker thread.
            IAsyncResult asyncResult = null;
            Func<uDTMList<BrowseResult>> func = () =>
            {
                // A new GUID for each call keeps the map keys distinct, so Register's Add does not
                // collide between requests running at the same time.
                string strInvokeId = Guid.NewGuid().ToString();
                uFdiDtm2.BrowseRequestMessage requestMessage
                    = new uFdiDtm2.BrowseRequestMessage(
                        instanceId,
                        strInvokeId, editContextReference,
                        nodeToBrowse);



                IAsyncResult asyncOperation = InvokeFunc<IAsyncResult>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.BeginSendMessages(new FdtList<DtmRequestMessage> { requestMessage });
                });

                // The entry is added only after the send has begun. A Cancel made before this
                // point finds no entry and sends an empty invoke id.
                Register(strInvokeId, asyncResult);

                // Execute function synhrone. 
                asyncOperation.AsyncWaitHandle.WaitOne();

                // If EndSendMessages throws, InvokeFunc logs the exception and returns null, and
                // the check below turns that into a null result.
                FdtList<DtmResponseMessage> responseMessages = InvokeFunc<FdtList<DtmResponseMessage>>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.EndSendMessages(asyncOperation);
                });

                // Removes the entry whose value is this handle. After the response has arrived,
                // Cancel no longer finds an id for it.
                Unregister(asyncResult);

                // For example, an empty response list logs an error and the operation ends with
                // null instead of an exception.
                if (responseMessages == null || responseMessages.Count == 0)
                {
                    _Log.Error("UiDmsHandler::EndBrowse:UiMessage return null response");
                    return null;
                }

                // Only the first message is checked. For example, the list [ReadResponseMessage,
                // BrowseResponseMessage] is rejected because its first element is not a browse
                // response.
                if (!(responseMessages.First() is uFdiDtm2.BrowseResponseMessage))
                {
                    _Log.Error("UiDmsHandler::EndBrowse:Not a valid response received");
                    return null;
                }
                _Log.Info("UiDmsHandler (-) BeginBrowse");
                return (responseMessages.First() as uFdiDtm2.BrowseResponseMessage).BrowseResults;
            };
            // Without this lock, the worker could reach Register while asyncResult is still null
            // and store null as the map value. Cancel and Unregister, which search by the caller's
            // handle, would then miss that entry.
            lock (_InvokeIdMapLock)
            {
                asyncResult = func.BeginInvoke(asyncCallback, asyncState);
            }
            return asyncResult;
        }

        /// <summary>
        /// Recovers the Func from the AsyncResult's AsyncDelegate, so it works only with handles
        /// returned by BeginBrowse. Any other handle, including null, returns null without waiting.
        /// EndInvoke blocks until the delegate finishes and rethrows any exception the delegate
        /// raised.
        /// </summary>
        public uDTMList<BrowseResult> EndBrowse(IAsyncResult asyncResult)
        {
            _Log.Info("UiDmsHandler (+) EndBrowse");

            Func<uFDI.Infrastructure.Datatypes.uDTMList<BrowseResult>> func =
                (asyncResult as AsyncResult)?.AsyncDelegate as Func<uDTMList<BrowseResult>>;

            if (func == null)
            {
                return (null);
            }
            _Log.Info("UiDmsHandler (-) EndBrowse");
            return func.EndInvoke(asyncResult);
        }

        /// <summary>
        /// Follows the same delegate pattern as BeginBrowse. The request carries the requested
        /// update rate unchanged. The result is the SubscriptionData of the first response when
        /// that response is a CreateSubscriptionResponseMessage, and null otherwise.
        /// </summary>
        public IAsyncResult BeginCreateSubscription(string instanceId,
                                                uFdiDtmData.EditContextReference editContextReference,
                                                uint requestedUpdateRate,
                                                AsyncCallback asyncCallback,
                                                object asyncState)
        {
            _Log.Info("UiDmsHandler (+) BeginCreateSubscription");
            IAsyncResult asyncResult = null;
            Func<uFdiDtmData.SubscriptionData> func = () =>
            {
                string strInvokeId = Guid.NewGuid().ToString();

                uFdiDtm2.CreateSubscriptionRequestMessage requestMessage
                    = new uFdiDtm2.CreateSubscriptionRequestMessage(
                        instanceId,
                        strInvokeId,
                        editContextReference,
                        requestedUpdateRate);

                IAsyncResult asyncOperation = InvokeFunc<IAsyncResult>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.BeginSendMessages(new FdtList<DtmRequestMessage> { requestMessage });
                });

                // Registers the delegate's handle, which is available here because of the lock
                // held around BeginInvoke below.
                Register(strInvokeId, asyncResult);

                // Execute function synhrone. 
                asyncOperation.AsyncWaitHandle.WaitOne();

                FdtList<DtmResponseMessage> responseMessages = InvokeFunc<FdtList<DtmResponseMessage>>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.EndSendMessages(asyncOperation);
                });

                // The entry is removed before the response is checked, so no entry is left behind
                // on the null-result paths below.
                Unregister(asyncResult);

                if (responseMessages == null || responseMessages.Count == 0)
                {
                    _Log.Error("UiDmsHandler::EndCreateSubscription:UiMessage return null response");
                    return null;
                }

                // The list was just checked to be non-empty, so FirstOrDefault returns the same
                // element that First would.
                if (!(responseMessages.FirstOrDefault() is uFdiDtm2.CreateSubscriptionResponseMessage))
                {
                    _Log.Error("UiDmsHandler::EndCreateSubscription:Not a valid response received");
                    return null;
                }

                return (responseMessages.FirstOrDefault() as uFdiDtm2.CreateSubscriptionResponseMessage).SubscriptionData;
            };
            // This exit entry is logged before the delegate starts, not when the subscription
            // exists.
            _Log.Info("UiDmsHandler (-) BeginCreateSubscription");
            lock (_InvokeIdMapLock)
            {
                asyncResult = func.BeginInvoke(asyncCallback, asyncState);
            }
            return asyncResult;
        }

        /// <summary>
        /// Returns null for any handle that is not this operation's delegate result. Otherwise it
        /// waits for the delegate and returns its SubscriptionData, which may itself be null.
        /// </summary>
        public uFdiDtmData.SubscriptionData EndCreateSubscription(IAsyncResult asyncResult)
        {
            Func<uFdiDtmData.SubscriptionData> func =
                (asyncResult as AsyncResult)?.AsyncDelegate as Func<uFdiDtmData.SubscriptionData>;

            if (func == null)
            {
                return null;
            }

            return func.EndInvoke(asyncResult);
        }

        /// <summary>
        /// Runs as an Action, so the content of the response is never read. Completion of the
        /// delegate means only that the send has ended. Exceptions from EndSendMessages are logged
        /// by InvokeAction rather than passed to EndDeleteSubscription.
        /// </summary>
        public IAsyncResult BeginDeleteSubscription(string instanceId,
                                                    SubscriptionId subscriptionId,
                                                    AsyncCallback asyncCallback,
                                                    object asyncState)
        {
            _Log.Info("UiDmsHandler (+) BeginDeleteSubscription");

            IAsyncResult asyncResult = null;
            Action func = () =>
            {
                string strInvokeId = Guid.NewGuid().ToString();

                uFdiDtm2.DeleteSubscriptionRequestMessage requestMessage
                = new uFdiDtm2.DeleteSubscriptionRequestMessage(
                instanceId,
                strInvokeId,
                subscriptionId);



                IAsyncResult asyncOperation = InvokeFunc<IAsyncResult>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.BeginSendMessages(new FdtList<DtmRequestMessage> { requestMessage });
                });

                // The subscription id travels in the request, and the map holds only the generated
                // invoke id, so Cancel works per request and not per subscription.
                Register(strInvokeId, asyncResult);

                // Execute function synhrone. 
                asyncOperation.AsyncWaitHandle.WaitOne();

                // EndSendMessages is called only to finish the send; the list it returns is thrown
                // away.
                InvokeAction(() =>
                {
                    _GuiComponent.DtmUiMessaging.EndSendMessages(asyncOperation);
                });

                Unregister(asyncResult);

                _Log.Info("UiDmsHandler (-) BeginDeleteSubscription");
            };

            lock (_InvokeIdMapLock)
            {
                asyncResult = func.BeginInvoke(asyncCallback, asyncState);
            }
            return asyncResult;

        }

        /// <summary>
        /// Returns silently when the handle is not this operation's AsyncResult. Otherwise
        /// EndInvoke waits for the delete request to finish and rethrows any exception from the
        /// delegate.
        /// </summary>
        public void EndDeleteSubscription(IAsyncResult asyncResult)
        {
            _Log.Info("UiDmsHandler (+) EndDeleteSubscription");
            Action func = (asyncResult as AsyncResult)?.AsyncDelegate as Action;

            if (func == null)
            {
                return;
            }

            func.EndInvoke(asyncResult);
            _Log.Info("UiDmsHandler (-) EndDeleteSubscription");
        }

        /// <summary>
        /// Adds the given monitored items to an existing subscription through a
        /// SubscribeRequestMessage. The result is the SubscribeResults of the first response.
        /// Unlike most operations here, it checks for a missing send handle before registering.
        /// </summary>
        public IAsyncResult BeginSubscribe(string instanceId,
                                            SubscriptionId subscriptionId,
                                            uFDI.Infrastructure.Datatypes.uDTMList<MonitoredItemSpecifier> monitoredItemsToAdd,
                                            bool returnInnerErrorInfo,
                                            AsyncCallback callback,
                                            object asyncState)
        {

            _Log.Info("UiDmsHandler (+) BeginSubscribe");
            IAsyncResult asyncResult = null;
            Func<uFDI.Infrastructure.Datatypes.uDTMList<SubscribeResult>> func = () =>
                {
                    string strInvokeId = Guid.NewGuid().ToString();
                    uFdiDtm2.SubscribeRequestMessage requestMessage
                        = new uFdiDtm2.SubscribeRequestMessage(
                            instanceId,
                            strInvokeId,
                            subscriptionId,
                            monitoredItemsToAdd,
                            returnInnerErrorInfo);

                    IAsyncResult asyncOperation = InvokeFunc<IAsyncResult>(() =>
                    {
                        return _GuiComponent.DtmUiMessaging.BeginSendMessages(new FdtList<DtmRequestMessage> { requestMessage });
                    });

                    // InvokeFunc returns null when BeginSendMessages throws. Returning here ends
                    // the delegate with a null result before anything is registered, so the map
                    // needs no cleanup.
                    if (asyncOperation == null)
                        {
                            _Log.Info("UiDmsHandler::BeginSubscribe: Async operation is null ");
                            return null;
                        }          

                    Register(strInvokeId, asyncResult);

                    // Execute function synhrone. 
                    asyncOperation.AsyncWaitHandle.WaitOne();

                    FdtList<DtmResponseMessage> responseMessages = InvokeFunc<FdtList<DtmResponseMessage>>(() =>
                    {
                        return _GuiComponent.DtmUiMessaging.EndSendMessages(asyncOperation);
                    });

                    // Removes the entry before the response is checked, so each of the null-result
                    // paths below leaves the map unchanged from before the call.
                    Unregister(asyncResult);

                    if (responseMessages == null || responseMessages.Count == 0)
                    {
                        _Log.Error("UiDmsHandler::BeginSubscribe:Component return null response");
                        return null;
                    }

                    // For example, a single-element list holding a WriteResponseMessage fails this
                    // test, and EndSubscribe then returns null.
                    if (!(responseMessages.FirstOrDefault() is uFdiDtm2.SubscribeResponseMessage))
                    {
                        _Log.Error("UiDmsHandler::EndSubscribe:Not a valid response received");
                        return null;
                    }


                    _Log.Info("UiDmsHandler (-) BeginSubscribe");
                    return (responseMessages.FirstOrDefault() as uFdiDtm2.SubscribeResponseMessage).SubscribeResults;
                };
            lock (_InvokeIdMapLock)
            {
                asyncResult = func.BeginInvoke(callback, asyncState);
            }
            return asyncResult;
        }

        /// <summary>
        /// Gets the Func back from the AsyncResult. A null or foreign handle logs a message and
        /// returns null instead of throwing. Otherwise EndInvoke waits and returns the delegate's
        /// result or rethrows its exception.
        /// </summary>
        public uFDI.Infrastructure.Datatypes.uDTMList<SubscribeResult> EndSubscribe(IAsyncResult asyncResult)
        {

            _Log.Info("UiDmsHandler (+) EndSubscribe");
            Func<uFDI.Infrastructure.Datatypes.uDTMList<SubscribeResult>> func =
                (asyncResult as AsyncResult)?.AsyncDelegate as Func<uDTMList<SubscribeResult>>;
            if (func == null)
            {
                _Log.Info("UiDmsHandler::EndSubscribe: Async operation is null ");
                return null;
            }
            _Log.Info("UiDmsHandler (-) EndSubscribe");
            return func.EndInvoke(asyncResult);
        }

        /// <summary>
        /// Unsubscribes the monitored items from a subscription.
        /// </summary>
        /// <param name="instanceId">The instance identifier.</param>
        /// <param name="subscriptionId">The subscription identifier.</param>
        /// <param name="monitoredItemIds">The monitored item identifiers.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="asyncState">State of the asynchronous.</param>
        public IAsyncResult BeginUnsubscribe(string instanceId,
                                            SubscriptionId subscriptionId,
                                            uDTMList<MonitoredItemId> monitoredItemIds,
                                            AsyncCallback callback,
                                            object asyncState)
        {

            // Unlike the other operations, this one is driven by a ManualAsyncOperation, which the
            // lambda completes explicitly.
            _Log.Info("UiDmsHandler (+) BeginUnsubscribe");
            // Typed as ManualAsyncOperation rather than IAsyncResult because the lambda calls
            // SetComplete on it and EndUnsubscribe casts back to this exact type.
            ManualAsyncOperation<uDTMList<UnsubscribeResult>> asyncResult = null;
            // The lambda receives a result parameter and a cancellation token that its body does
            // not read. It reports the outcome only by calling asyncResult.SetComplete with the
            // UnsubscribeResults of the first response.
            asyncResult = new ManualAsyncOperation<uDTMList<UnsubscribeResult>>((result, cancelToken) =>
            {
                string strInvokeId = Guid.NewGuid().ToString();

                uFdiDtm2.UnsubscribeRequestMessage requestMessage
                = new uFdiDtm2.UnsubscribeRequestMessage(
                instanceId,
                strInvokeId,
                subscriptionId,
                monitoredItemIds);

                IAsyncResult asyncOperation = InvokeFunc<IAsyncResult>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.BeginSendMessages(new FdtList<DtmRequestMessage> { requestMessage });
                });

                // Registers the operation object itself, which is the same object returned to the
                // caller, so a Cancel made with that object finds this invoke id.
                Register(strInvokeId, asyncResult);

                // Execute function synhrone. 
                asyncOperation.AsyncWaitHandle.WaitOne();

                FdtList<DtmResponseMessage> responseMessages = InvokeFunc<FdtList<DtmResponseMessage>>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.EndSendMessages(asyncOperation);
                });

                Unregister(asyncResult);

                // On an empty list or a wrong response type, the lambda logs and returns without
                // calling SetComplete.
                if (responseMessages == null || responseMessages.Count == 0)
                {
                    _Log.Error("UiDmsHandler::EndUnsubscribe:UiMessage return null response");
                    return;
                }

                if (!(responseMessages.First() is uFdiDtm2.UnsubscribeResponseMessage))
                {
                    _Log.Error("UiDmsHandler::EndUnsubscribe:Not a valid response received");
                    return;
                }
                _Log.Info("UiDmsHandler (-) BeginUnsubscribe");
                // The results are stored in the operation object, and EndUnsubscribe reads them
                // back through Result.
                asyncResult.SetComplete((responseMessages.First() as uFdiDtm2.UnsubscribeResponseMessage).UnsubscribeResults);
                return;
            }, callback, asyncState, _Log);

            // Execute is called only after asyncResult has been assigned, so the variable the
            // lambda registers already holds the operation. That is why this method takes no lock
            // around the construction.
            asyncResult.Execute();
            return asyncResult;
        }

        /// <summary>
        /// Reads Result from the ManualAsyncOperation instead of calling EndInvoke. A handle of any
        /// other type, including a delegate AsyncResult from another Begin method, returns null.
        /// </summary>
        public uDTMList<UnsubscribeResult> EndUnsubscribe(IAsyncResult asyncResult)
        {
            _Log.Info("UiDmsHandler (+) EndUnsubscribe");
            ManualAsyncOperation<uDTMList<UnsubscribeResult>> operation = asyncResult as ManualAsyncOperation<uDTMList<UnsubscribeResult>>;
            if (operation == null)
            {
                return (null);
            }
            _Log.Info("UiDmsHandler (-) EndUnsubscribe");
            return operation.Result;
        }

        /// <summary>
        /// Reads the given attributes through a ReadRequestMessage, with returnInnerErrorInfo and
        /// maxAge passed through unchanged. The result is the ReadResults of the first response. It
        /// is null when the send handle is missing, when there is no response, or when the response
        /// has the wrong type.
        /// </summary>
        public IAsyncResult BeginRead(string instanceId,
                                        uFdiDtmData.EditContextReference editContextReference,
                                        uDTMList<ReadSpecifier> attributesToRead,
                                        bool returnInnerErrorInfo,
                                        uint maxAge,
                                        AsyncCallback callback,
                                        object asyncState)
        {
            _Log.Info("UiDmsHandler (+) BeginRead");
            IAsyncResult asyncResult = null;
            Func<uFDI.Infrastructure.Datatypes.uDTMList<ReadResult>> func = () =>
            {
                string strInvokeId = Guid.NewGuid().ToString();
                uFdiDtm2.ReadRequestMessage requestMessage
                = new uFdiDtm2.ReadRequestMessage(
                        instanceId,
                        strInvokeId,
                        editContextReference,
                        attributesToRead,
                        returnInnerErrorInfo,
                        maxAge);

                IAsyncResult asyncOperation = InvokeFunc<IAsyncResult>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.BeginSendMessages(new FdtList<DtmRequestMessage> { requestMessage });
                });
         
                // Same guard as in BeginSubscribe: a failed send returns null before any entry is
                // registered.
                if (asyncOperation == null)
                    {
                        _Log.Info("UiDmsHandler::BeginRead: Async operation is null ");
                        return null;
                    }

                Register(strInvokeId, asyncResult);

                // This delegate does not wait on AsyncWaitHandle before this call. It passes the
                // send handle straight to EndSendMessages.
                FdtList<DtmResponseMessage> responseMessages = InvokeFunc<FdtList<DtmResponseMessage>>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.EndSendMessages(asyncOperation);
                });

                Unregister(asyncResult);

                if (responseMessages == null || responseMessages.Count == 0)
                {
                    _Log.Error("UiDmsHandler::EndRead:UiMessage return null response");
                    return null;
                }

                if (!(responseMessages.First() is uFdiDtm2.ReadResponseMessage))
                {
                    _Log.Error("UiDmsHandler::EndRead:Not a valid response received");
                    return null;
                }
                _Log.Info("UiDmsHandler (-) BeginRead");
                return (responseMessages.First() as uFdiDtm2.ReadResponseMessage).ReadResults;
            };
            lock (_InvokeIdMapLock)
            {
                asyncResult = func.BeginInvoke(callback, asyncState);
            }
            return asyncResult;
        }

        /// <summary>
        /// Works only with handles from BeginRead, because it recovers the Func from AsyncDelegate.
        /// Anything else returns null without blocking.
        /// </summary>
        public uDTMList<ReadResult> EndRead(IAsyncResult asyncResult)
        {
            _Log.Info("UiDmsHandler (+) EndRead");
            Func<uDTMList<ReadResult>> func =
                (asyncResult as AsyncResult)?.AsyncDelegate as Func<uDTMList<ReadResult>>;

            if (func == null)
            {
                return null;
            }
            _Log.Info("UiDmsHandler (-) EndRead");
            return func.EndInvoke(asyncResult);
        }

        /// <summary>
        /// Writes the given variables through a WriteRequestMessage. The result list is the
        /// WriteResults of the first response, or null when that response is missing or of another
        /// type.
        /// </summary>
        public IAsyncResult BeginWrite(string instanceId,
                                        uFdiDtmData.EditContextReference editContextReference,
                                        uDTMList<WriteSpecifier> variablesToWrite,
                                        bool returnInnerErrorInfo,
                                        AsyncCallback callback,
                                        object asyncState)
        {
            _Log.Info("UiDmsHandler (+) BeginWrite");
            IAsyncResult asyncResult = null;
            Func<uFDI.Infrastructure.Datatypes.uDTMList<WriteResult>> func = () =>
            {
                string strInvokeId = Guid.NewGuid().ToString();
                uFdiDtm2.WriteRequestMessage requestMessage 
                    = new uFdiDtm2.WriteRequestMessage(
                        instanceId,
                        strInvokeId,
                        editContextReference,
                        variablesToWrite,
                        returnInnerErrorInfo);

                IAsyncResult asyncOperation = InvokeFunc<IAsyncResult>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.BeginSendMessages(new FdtList<DtmRequestMessage> { requestMessage });
                });

                // The map entry exists only between this call and Unregister below, which is the
                // only window in which Cancel can find it.
                Register(strInvokeId, asyncResult);

                // Execute function synhrone. 
                asyncOperation.AsyncWaitHandle.WaitOne();

                FdtList<DtmResponseMessage> responseMessages = InvokeFunc<FdtList<DtmResponseMessage>>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.EndSendMessages(asyncOperation);
                });

                Unregister(asyncResult);

                if (responseMessages == null || responseMessages.Count == 0)
                {
                    _Log.Error("UiDmsHandler::EndWrite:UiMessage return null response");
                    return null;
                }

                if (!(responseMessages.First() is uFdiDtm2.WriteResponseMessage))
                {
                    _Log.Error("UiDmsHandler::EndWrite:Not a valid response received");
                    return null;
                }

                _Log.Info("UiDmsHandler (-) BeginWrite");
                return (responseMessages.First() as uFdiDtm2.WriteResponseMessage).WriteResults;
            };
            lock (_InvokeIdMapLock)
            {
                asyncResult = func.BeginInvoke(callback, asyncState);
            }
            return asyncResult;
        }

        /// <summary>
        /// Returns null for foreign handles. Otherwise it blocks in EndInvoke until the write
        /// delegate has returned its results or its exception.
        /// </summary>
        public uDTMList<WriteResult> EndWrite(IAsyncResult asyncResult)
        {
            _Log.Info("UiDmsHandler (+) EndWrite");
            Func<uDTMList<WriteResult>> func =
                (asyncResult as AsyncResult)?.AsyncDelegate as Func<uDTMList<WriteResult>>;

            if (func == null)
            {
                return null;
            }
            _Log.Info("UiDmsHandler (-) EndWrite");
            return func.EndInvoke(asyncResult);
        }
        /// <summary>
        /// Sends an InitLockRequestMessage for the node with the given context string. Like the
        /// other Action-based operations, it returns no data, and EndInitLock only waits for it to
        /// finish.
        /// </summary>
        public IAsyncResult BeginInitLock(string instanceId,
                                            uFdiDeviceAccess.NodeSpecifier node,
                                            string context,
                                            AsyncCallback callback,
                                            object asyncState)
        {
            _Log.Info("UiDmsHandler (+) BeginInitLock");
            IAsyncResult asyncResult = null;
            Action func = () =>
            {
                string strInvokeId = Guid.NewGuid().ToString();
                uFdiDtm2.InitLockRequestMessage requestMessage 
                    = new uFdiDtm2.InitLockRequestMessage(
                        instanceId,
                        strInvokeId,
                        node,
                        context);

                IAsyncResult asyncOperation = InvokeFunc<IAsyncResult>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.BeginSendMessages(new FdtList<DtmRequestMessage> { requestMessage });
                });

                // Registered after the send has begun, so a Cancel must arrive after this line to
                // carry a real invoke id.
                Register(strInvokeId, asyncResult);

                // Execute function synhrone. 
                asyncOperation.AsyncWaitHandle.WaitOne();

                InvokeAction(() =>
                {
                    _GuiComponent.DtmUiMessaging.EndSendMessages(asyncOperation);
                });

                Unregister(asyncResult);

                _Log.Info("UiDmsHandler (-) BeginInitLock");
            };
            lock (_InvokeIdMapLock)
            {
                asyncResult = func.BeginInvoke(callback, asyncState);
            }
            return asyncResult;
        }
        /// <summary>
        /// Returns silently for handles it cannot map back to an Action. Otherwise it waits for the
        /// lock request to finish and rethrows any exception from the delegate.
        /// </summary>
        public void EndInitLock(IAsyncResult asyncResult)
        {
            _Log.Info("UiDmsHandler (+) EndInitLock");
            Action func =
                (asyncResult as AsyncResult)?.AsyncDelegate as Action;

            if (func == null)
            {
                return;
            }
            func.EndInvoke(asyncResult);
            _Log.Info("UiDmsHandler (-) EndInitLock");
        }

        /// <summary>
        /// Sends an ExitLockRequestMessage that carries only the node, with no context string. Its
        /// completion is observed through EndExitLock.
        /// </summary>
        public IAsyncResult BeginExitLock(string instanceId,
                                            uFdiDeviceAccess.NodeSpecifier node,
                                            AsyncCallback callback,
                                            object asyncState)
        {
            _Log.Info("UiDmsHandler (+) BeginExitLock");
            IAsyncResult asyncResult = null;
            Action func = () =>
            {
                string strInvokeId = Guid.NewGuid().ToString();
                uFdiDtm2.ExitLockRequestMessage requestMessage
                    = new uFdiDtm2.ExitLockRequestMessage(
                        instanceId,
                        strInvokeId,
                        node);

                IAsyncResult asyncOperation = InvokeFunc<IAsyncResult>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.BeginSendMessages(new FdtList<DtmRequestMessage> { requestMessage });
                });

                Register(strInvokeId, asyncResult);

                // Execute function synhrone. 
                asyncOperation.AsyncWaitHandle.WaitOne();

                InvokeAction(() =>
                {
                    _GuiComponent.DtmUiMessaging.EndSendMessages(asyncOperation);
                });

                Unregister(asyncResult);

                _Log.Info("UiDmsHandler (-) BeginExitLock");
            };
            lock (_InvokeIdMapLock)
            {
                asyncResult = func.BeginInvoke(callback, asyncState);
            }
            return asyncResult;
        }
        /// <summary>
        /// Same recovery as EndInitLock; it waits on the exit-lock delegate and returns nothing.
        /// </summary>
        public void EndExitLock(IAsyncResult asyncResult)
        {
            _Log.Info("UiDmsHandler (+) EndExitLock");
            Action func =
                (asyncResult as AsyncResult)?.AsyncDelegate as Action;

            if (func == null)
            {
                return;
            }
            func.EndInvoke(asyncResult);
            _Log.Info("UiDmsHandler (-) EndExitLock");
        }

        /// <summary>
        /// Sends an InitDirectAccessRequestMessage with the given context string on a worker
        /// thread. The response is not examined.
        /// </summary>
        public IAsyncResult BeginInitDirectAccess(string instanceId,
                                                    string context,
                                                    AsyncCallback callback,
                                                    object asyncState)
        {
            _Log.Info("UiDmsHandler (+) BeginInitDirectAccess");
            IAsyncResult asyncResult = null;
            Action func = () =>
            {
                string strInvokeId = Guid.NewGuid().ToString();
                uFdiDtm2.InitDirectAccessRequestMessage requestMessage
                    = new uFdiDtm2.InitDirectAccessRequestMessage(
                        instanceId,
                        strInvokeId,
                        context);

                IAsyncResult asyncOperation = InvokeFunc<IAsyncResult>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.BeginSendMessages(new FdtList<DtmRequestMessage> { requestMessage });
                });

                Register(strInvokeId, asyncResult);

                // Execute function synhrone. 
                asyncOperation.AsyncWaitHandle.WaitOne();

                InvokeAction(() =>
                {
                    _GuiComponent.DtmUiMessaging.EndSendMessages(asyncOperation);
                });

                Unregister(asyncResult);

                _Log.Info("UiDmsHandler (-) BeginInitDirectAccess");
            };
            lock (_InvokeIdMapLock)
            {
                asyncResult = func.BeginInvoke(callback, asyncState);
            }
            return asyncResult;
        }
        /// <summary>
        /// Waits for the direct-access request to finish, or returns at once when the handle is not
        /// its delegate's AsyncResult.
        /// </summary>
        public void EndInitDirectAccess(IAsyncResult asyncResult)
        {
            _Log.Info("UiDmsHandler (+) EndInitDirectAccess");
            Action func =
                (asyncResult as AsyncResult)?.AsyncDelegate as Action;

            if (func == null)
            {
                return;
            }
            func.EndInvoke(asyncResult);
            _Log.Info("UiDmsHandler (-) EndInitDirectAccess");
        }

        /// <summary>
        /// Sends sendData as a TransferRequestMessage and returns the string Result of the first
        /// response. The entry log is written on the worker thread inside the delegate rather than
        /// on the caller's thread.
        /// </summary>
        public IAsyncResult BeginTransfer(string instanceId,
                                            string sendData,
                                            AsyncCallback callback,
                                            object asyncState)
        {
            IAsyncResult asyncResult = null;
            Func<string> func = () =>
            {
                _Log.Info("UiDmsHandler (+) BeginTransfer");
                string strInvokeId = Guid.NewGuid().ToString();
                uFdiDtm2.TransferRequestMessage requestMessage
                    = new uFdiDtm2.TransferRequestMessage(
                        instanceId,
                        strInvokeId,
                        sendData);

                IAsyncResult asyncOperation = InvokeFunc<IAsyncResult>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.BeginSendMessages(new FdtList<DtmRequestMessage> { requestMessage });
                });

                Register(strInvokeId, asyncResult);

                // Execute function synhrone. 
                asyncOperation.AsyncWaitHandle.WaitOne();

                FdtList<DtmResponseMessage> responseMessages = InvokeFunc<FdtList<DtmResponseMessage>>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.EndSendMessages(asyncOperation);
                });

                Unregister(asyncResult);

                if (responseMessages == null || responseMessages.Count == 0)
                {
                    _Log.Error("UiDmsHandler::EndTransfer:UiMessage return null response");
                    return null;
                }

                // For example, an empty list or a first message of another type makes EndTransfer
                // return null, the same value as a transfer whose response Result is null.
                if (!(responseMessages.First() is uFdiDtm2.TransferResponseMessage))
                {
                    _Log.Error("UiDmsHandler::EndTransfer:Not a valid response received");
                    return null;
                }
                _Log.Info("UiDmsHandler (-) BeginTransfer");
                return (responseMessages.First() as uFdiDtm2.TransferResponseMessage).Result;
            };
            lock (_InvokeIdMapLock)
            {
                asyncResult = func.BeginInvoke(callback, asyncState);
            }
            return asyncResult;
        }

        /// <summary>
        /// Recovers the Func&lt;string&gt; from the handle. A foreign or null handle returns null.
        /// </summary>
        public string EndTransfer(IAsyncResult asyncResult)
        {
            _Log.Info("UiDmsHandler (+) EndTransfer");
            Func<string> func =
                (asyncResult as AsyncResult)?.AsyncDelegate as Func<string>;
            if (func == null)
            {
                return (null);
            }
            _Log.Info("UiDmsHandler (-) EndRead");
            return func.EndInvoke(asyncResult);
        }

        /// <summary>
        /// Sends an ExitDirectAccessRequestMessage with the invalidateCache flag passed through
        /// unchanged. No response data is read.
        /// </summary>
        public IAsyncResult BeginExitDirectAccess(string instanceId,
                                                    bool invalidateCache,
                                                    AsyncCallback callback,
                                                    object asyncState)
        {
            _Log.Info("UiDmsHandler (+) BeginExitDirectAccess");
            IAsyncResult asyncResult = null;
            Action func = () =>
            {
                string strInvokeId = Guid.NewGuid().ToString();
                uFdiDtm2.ExitDirectAccessRequestMessage requestMessage
                    = new uFdiDtm2.ExitDirectAccessRequestMessage(
                        instanceId,
                        strInvokeId,
                        invalidateCache);

                IAsyncResult asyncOperation = InvokeFunc<IAsyncResult>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.BeginSendMessages(new FdtList<DtmRequestMessage> { requestMessage });
                });

                Register(strInvokeId, asyncResult);

                // Execute function synhrone. 
                asyncOperation.AsyncWaitHandle.WaitOne();

                InvokeAction(() =>
                {
                    _GuiComponent.DtmUiMessaging.EndSendMessages(asyncOperation);
                });

                Unregister(asyncResult);

                _Log.Info("UiDmsHandler (-) BeginExitDirectAccess");
            };
            lock (_InvokeIdMapLock)
            {
                asyncResult = func.BeginInvoke(callback, asyncState);
            }
            return asyncResult;
        }
        /// <summary>
        /// Blocks in EndInvoke until the exit request has been sent and ended, and rethrows any
        /// exception from the delegate.
        /// </summary>
        public void EndExitDirectAccess(IAsyncResult asyncResult)
        {
            _Log.Info("UiDmsHandler (+) EndExitDirectAccess");
            Action func =
                (asyncResult as AsyncResult)?.AsyncDelegate as Action;

            if (func == null)
            {
                return;
            }
            func.EndInvoke(asyncResult);
            _Log.Info("UiDmsHandler (-) EndExitDirectAccess");
        }
        /// <summary>
        /// Sends the given edit context reference in a CreateEditContextRequestMessage. The result
        /// is the reference carried in the response, not the one passed in.
        /// </summary>
        public IAsyncResult BeginCreateEditContext(string instanceId,
                                                uFdiDtmData.EditContextReference editContextReference,
                                                AsyncCallback asyncCallback,
                                                object asyncState)
        {
            _Log.Info("UiDmsHandler (+) BeginCreateEditContext");
            IAsyncResult asyncResult = null;
            Func<uFdiDtmData.EditContextReference> func = () =>
            {
                string strInvokeId = Guid.NewGuid().ToString();
                uFdiDtm2.CreateEditContextRequestMessage requestMessage
                    = new uFdiDtm2.CreateEditContextRequestMessage(
                        instanceId,
                        strInvokeId,
                        editContextReference);

                IAsyncResult asyncOperation = InvokeFunc<IAsyncResult>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.BeginSendMessages(new FdtList<DtmRequestMessage> { requestMessage });
                });

                Register(strInvokeId, asyncResult);

                // Execute function synhrone. 
                asyncOperation.AsyncWaitHandle.WaitOne();

                FdtList<DtmResponseMessage> responseMessages = InvokeFunc<FdtList<DtmResponseMessage>>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.EndSendMessages(asyncOperation);
                });

                Unregister(asyncResult);

                if (responseMessages == null || responseMessages.Count == 0)
                {
                    _Log.Error("UiDmsHandler::BeginCreateEditContext:UiMessage return null response");
                    return null;
                }

                if (!(responseMessages.First() is uFdiDtm2.CreateEditContextResponseMessage))
                {
                    _Log.Error("UiDmsHandler::BeginCreateEditContext:Not a valid response received");
                    return null;
                }

                _Log.Info("UiDmsHandler (-) BeginCreateEditContext");
                return (responseMessages.First() as uFdiDtm2.CreateEditContextResponseMessage).EditContextReference;
            };
            lock (_InvokeIdMapLock)
            {
                asyncResult = func.BeginInvoke(asyncCallback, asyncState);
            }
            return asyncResult;
        }

        /// <summary>
        /// Returns null both for a foreign handle and for a failed exchange, so a null result does
        /// not tell the caller which of the two happened.
        /// </summary>
        public uFdiDtmData.EditContextReference EndCreateEditContext(IAsyncResult asyncResult)
        {
            _Log.Info("UiDmsHandler (+) EndCreateEditContext");
            Func<uFdiDtmData.EditContextReference> func =
                (asyncResult as AsyncResult)?.AsyncDelegate as Func<uFdiDtmData.EditContextReference>;

            if (func == null)
            {
                return null;
            }
            _Log.Info("UiDmsHandler (-) EndCreateEditContext");
            return func.EndInvoke(asyncResult);
        }

        /// <summary>
        /// Sends a CloseEditContextRequestMessage for the reference. As an Action, it reports no
        /// outcome beyond finishing or throwing in EndCloseEditContext.
        /// </summary>
        public IAsyncResult BeginCloseEditContext(string instanceId,
                                                   uFdiDtmData.EditContextReference editContextReference,
                                                   AsyncCallback asyncCallback,
                                                   object asyncState)
        {
            _Log.Info("UiDmsHandler (+) BeginCloseEditContext");
            IAsyncResult asyncResult = null;
            Action func = () =>
            {
                string strInvokeId = Guid.NewGuid().ToString();
                uFdiDtm2.CloseEditContextRequestMessage requestMessage
                    = new uFdiDtm2.CloseEditContextRequestMessage(
                        instanceId,
                        strInvokeId,
                        editContextReference);

                IAsyncResult asyncOperation = InvokeFunc<IAsyncResult>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.BeginSendMessages(new FdtList<DtmRequestMessage> { requestMessage });
                });

                Register(strInvokeId, asyncResult);

                // Execute function synhrone. 
                asyncOperation.AsyncWaitHandle.WaitOne();

                InvokeAction(() =>
                {
                    _GuiComponent.DtmUiMessaging.EndSendMessages(asyncOperation);
                });

                Unregister(asyncResult);

                _Log.Info("UiDmsHandler (-) BeginCloseEditContext");
            };
            lock (_InvokeIdMapLock)
            {
                asyncResult = func.BeginInvoke(asyncCallback, asyncState);
            }
            return asyncResult;
        }
        public void EndCloseEditContext(IAsyncResult asyncResult)
        {
            _Log.Info("UiDmsHandler (+) EndCloseEditContext");
            Action func =
                (asyncResult as AsyncResult)?.AsyncDelegate as Action;

            if (func == null)
            {
                return;
            }
            func.EndInvoke(asyncResult);
            _Log.Info("UiDmsHandler (-) EndCloseEditContext");
        }

        /// <summary>
        /// Sends a CommitEditContextRequestMessage with the applyChanges flag passed through
        /// unchanged. The result is the CommitResult of the first response, or null when that
        /// response is missing or of another type.
        /// </summary>
        public IAsyncResult BeginCommitEditContext(string instanceId,
                                                    uFdiDtmData.EditContextReference editContextReference,
                                                    bool applyChanges,
                                                    AsyncCallback asyncCallback,
                                                    object asyncState)
        {
            _Log.Info("UiDmsHandler (+) BeginCommitEditContext");
            IAsyncResult asyncResult = null;
            Func<uFdiDtmData.CommitResult> func = () =>
            {
                string strInvokeId = Guid.NewGuid().ToString();
                uFdiDtm2.CommitEditContextRequestMessage requestMessage 
                    = new uFdiDtm2.CommitEditContextRequestMessage(
                        instanceId,
                        strInvokeId,
                        editContextReference,
                        applyChanges);

                IAsyncResult asyncOperation = InvokeFunc<IAsyncResult>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.BeginSendMessages(new FdtList<DtmRequestMessage> { requestMessage });
                });

                Register(strInvokeId, asyncResult);

                // Execute function synhrone. 
                asyncOperation.AsyncWaitHandle.WaitOne();

                FdtList<DtmResponseMessage> responseMessages = InvokeFunc<FdtList<DtmResponseMessage>>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.EndSendMessages(asyncOperation);
                });

                Unregister(asyncResult);

                if (responseMessages == null || responseMessages.Count == 0)
                {
                    _Log.Error("UiDmsHandler::EndCommitEditContext:UiMessage return null response");
                    return null;
                }

                if (!(responseMessages.First() is uFdiDtm2.CommitEditContextResponseMessage))
                {
                    _Log.Error("UiDmsHandler::EndCommitEditContext:Not a valid response received");
                    return null;
                }

                _Log.Info("UiDmsHandler (-) BeginCommitEditContext");
                return (responseMessages.First() as uFdiDtm2.CommitEditContextResponseMessage).CommitResult;
            };
            lock (_InvokeIdMapLock)
            {
                asyncResult = func.BeginInvoke(asyncCallback, asyncState);
            }
            return asyncResult;
        }

        /// <summary>
        /// Waits for the commit delegate and returns its CommitResult. A handle not produced by
        /// BeginCommitEditContext returns null.
        /// </summary>
        public uFdiDtmData.CommitResult EndCommitEditContext(IAsyncResult asyncResult)
        {
            _Log.Info("UiDmsHandler (+) EndCommitEditContext");
            Func<uFdiDtmData.CommitResult> func =
                (asyncResult as AsyncResult)?.AsyncDelegate as Func<uFdiDtmData.CommitResult>;

            if (func == null)
            {
                return null;
            }
            _Log.Info("UiDmsHandler (-) EndCommitEditContext");
            return func.EndInvoke(asyncResult);
        }

        /// <summary>
        /// invokeActionId names the action and is sent as given. It is unrelated to the generated
        /// string invoke id used as the map key and for Cancel. The result is the DataValue of the
        /// first response.
        /// </summary>
        public IAsyncResult BeginInvokeAction(string instanceId,
                                                uFdiDtmData.EditContextReference editContextReference,
                                                Guid invokeActionId,
                                                uFdiDeviceAccess.NodeSpecifier node,
                                                AsyncCallback asyncCallback,
                                                object asyncState)
        {
            _Log.Info("UiDmsHandler (+) BeginInvokeAction");

            IAsyncResult asyncResult = null;
            Func<DataValue> func = () =>
            {
                string strInvokeId = Guid.NewGuid().ToString();
                uFdiDtm2.InvokeActionRequestMessage requestMessage
                    = new uFdiDtm2.InvokeActionRequestMessage(
                        instanceId,
                        strInvokeId,
                        editContextReference,
                        invokeActionId,
                        node);

                IAsyncResult asyncOperation = InvokeFunc<IAsyncResult>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.BeginSendMessages(new FdtList<DtmRequestMessage> { requestMessage });
                });

                Register(strInvokeId, asyncResult);

                // Execute function synhrone. 
                asyncOperation.AsyncWaitHandle.WaitOne();

                FdtList<DtmResponseMessage> responseMessages = InvokeFunc<FdtList<DtmResponseMessage>>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.EndSendMessages(asyncOperation);
                });

                Unregister(asyncResult);

                if (responseMessages == null || responseMessages.Count == 0)
                {
                    _Log.Error("UiDmsHandler::EndInvokeAction:UiMessage return null response");
                    return null;
                }

                if (!(responseMessages.First() is uFdiDtm2.InvokeActionResponseMessage))
                {
                    _Log.Error("UiDmsHandler::EndInvokeAction:Not a valid response received");
                    return null;
                }
                _Log.Info("UiDmsHandler (-) BeginInvokeAction");
                return (responseMessages.First() as uFdiDtm2.InvokeActionResponseMessage).DataValue;
            };

            lock (_InvokeIdMapLock)
            {
                asyncResult = func.BeginInvoke(asyncCallback, asyncState);
            }
            return asyncResult;
        }

        /// <summary>
        /// Recovers the Func&lt;DataValue&gt; and waits for it. A foreign or null handle returns
        /// null.
        /// </summary>
        public DataValue EndInvokeAction(IAsyncResult asyncResult)
        {
            _Log.Info("UiDmsHandler (+) EndInvokeAction");
            Func<DataValue> func =
                (asyncResult as AsyncResult)?.AsyncDelegate as Func<DataValue>;

            if (func == null)
            {
                return null;
            }
            _Log.Info("UiDmsHandler (-) EndInvokeAction");
            return func.EndInvoke(asyncResult);
        }
        /// <summary>
        /// Sends the given action response, tagged with transactionId, back over the channel. The
        /// response to this message is not read.
        /// </summary>
        public IAsyncResult BeginSendActionResponse(string instanceId,
                                                Guid transactionId, 
                                                uFdiDtmData.ActionManagement.ActionResponseInfo response,
                                                AsyncCallback asyncCallback,
                                                object asyncState)
        {
            _Log.Info("UiDmsHandler (+) BeginSendActionResponse");
            IAsyncResult asyncResult = null;
            Action func = () =>
            {

                string strInvokeId = Guid.NewGuid().ToString();

                uFdiDtm2.SendActionResponseRequestMessage requestMessage
                    = new uFdiDtm2.SendActionResponseRequestMessage(
                        instanceId,
                        strInvokeId,
                        transactionId,
                        response);

                IAsyncResult asyncOperation = InvokeFunc<IAsyncResult>(() =>
                {
                    return _GuiComponent.DtmUiMessaging.BeginSendMessages(new FdtList<DtmRequestMessage> { requestMessage });
                });

                Register(strInvokeId, asyncResult);

                // Execute function synhrone. 
                asyncOperation.AsyncWaitHandle.WaitOne();

                InvokeAction(() =>
                {
                    _GuiComponent.DtmUiMessaging.EndSendMessages(asyncOperation);
                });

                Unregister(asyncResult);

                _Log.Info("UiDmsHandler (-) BeginSendActionResponse");
            };

            lock (_InvokeIdMapLock)
            {
                asyncResult = func.BeginInvoke(asyncCallback, asyncState);
            }
            return asyncResult;
        }
        /// <summary>
        /// Waits for the action response to be sent, or returns at once for a handle that is not
        /// this operation's AsyncResult.
        /// </summary>
        public void EndSendActionResponse(IAsyncResult asyncResult)
        {
            _Log.Info("UiDmsHandler (+) EndSendActionResponse");
            Action func =
                (asyncResult as AsyncResult)?.AsyncDelegate as Action;

            if (func == null)
            {
                return;
            }
            func.EndInvoke(asyncResult);
            _Log.Info("UiDmsHandler (-) EndSendActionResponse");
        }

        /// <summary>
        /// Uses no delegate. The request is sent on the caller's thread, and the messaging handle
        /// itself is registered and returned, so the whole exchange is finished by
        /// EndGetUipPackageStream.
        /// </summary>
        public IAsyncResult BeginGetUipPackageStream(string instanceId,
                                            Guid uuid,
                                            string packageId,
                                            string packagePath,
                                            AsyncCallback asyncCallback,
                                            object asyncState)
        {
            _Log.Info("UiDmsHandler (+) BeginGetUipPackageStream");
            string strInvokeId = Guid.NewGuid().ToString();

            uFdiDtm2.GetUipPackageStreamRequestMessage requestMessage
                = new uFdiDtm2.GetUipPackageStreamRequestMessage(
                    instanceId,
                    strInvokeId,
                    uuid,
                    packageId,
                    packagePath);

            IAsyncResult asyncOperation = InvokeFunc<IAsyncResult>(() =>
            {
                return _GuiComponent.DtmUiMessaging.BeginSendMessages(new FdtList<DtmRequestMessage> { requestMessage });
            });

            // The messaging handle is both the map value and the return value, so Cancel and
            // Unregister match the object the caller holds.
            Register(strInvokeId, asyncOperation);
            _Log.Info("UiDmsHandler (-) BeginGetUipPackageStream");
            return asyncOperation;
        }
        /// <summary>
        /// Passes the handle straight to EndSendMessages on the caller's thread, then unregisters
        /// it. It returns the UipDownloadResult of the first response when that response is a
        /// GetUipStreamResponseMessage, and null otherwise.
        /// </summary>
        public uFdiDtmData.Catalog.UipDownloadResult EndGetUipPackageStream(IAsyncResult asyncResult)
        {
            _Log.Info("UiDmsHandler (+) EndGetUipPackageStream");
            FdtList<DtmResponseMessage> responseMessages = InvokeFunc<FdtList<DtmResponseMessage>>(() =>
            {
                return _GuiComponent.DtmUiMessaging.EndSendMessages(asyncResult);
            });

            Unregister(asyncResult);

            if (responseMessages == null || responseMessages.Count == 0)
            {
                _Log.Error("UiDmsHandler::EndGetUipPackageStream:UiMessage return null response");
                return null;
            }

            if (!(responseMessages.First() is uFdiDtm2.GetUipStreamResponseMessage))
            {
                _Log.Error("UiDmsHandler::EndGetUipPackageStream:Not a valid response received");
                return null;
            }
            _Log.Info("UiDmsHandler (-) EndGetUipPackageStream");
            return (responseMessages.First() as uFdiDtm2.GetUipStreamResponseMessage).UipDownloadResult;
        }




        #endregion

        /// <summary>
        /// Forwards to FrameUi.ShowMessageBox on the caller's thread, whose parameter order
        /// differs: the text comes before the title, and the buttons before the icon.
        /// </summary>
        public MessageBoxResult ShowUserDialog(string title, string messageBoxText, MessageBoxImage icon, MessageBoxButton buttons)
        {
            MessageBoxResult result = _GuiComponent.FrameUi.ShowMessageBox(messageBoxText, title, buttons, icon);
            return result;
        }

        #region Private Methods
        /// <summary>
        /// Handles the DtmSpecificEventOccured event of the _GuiComponent.DtmUiMessaging control.
        /// </summary>
        /// <param name="eventMessages">The event messages.</param>
        private void OnDtmUiSpecificEventOccured(FdtList<DtmEventMessage> eventMessages)
        {

            // Handles the messages of one batch in order, on the thread that raised the channel
            // event. Null entries and messages of other types are skipped.
            foreach (DtmEventMessage eventMessage in eventMessages)
            {
                if (eventMessage != null)
                {

                    // A data-change message raises only DataChangeCallback, and the else branch
                    // below is not checked for it.
                    if (eventMessage is uFdiDtm2.DataChangeCallbackMessage)
                    {
                        var dataChangeEvent = eventMessage as uFdiDtm2.DataChangeCallbackMessage;
                        if (_OnDataChangeCallback != null)
                        {
                            // Handlers run synchronously here, so a slow handler delays the
                            // remaining messages of the batch.
                            _OnDataChangeCallback(dataChangeEvent.SubscriptionId,
                                                    dataChangeEvent.ChangedData);
                        }
                    }
                    else
                    {
                        // Checked only for messages that are not data-change messages, so each
                        // message raises at most one of the two events.
                        if (eventMessage is uFdiDtm2.ActionRequestMessage)
                        {
                            var actionRequestEvent = eventMessage as uFdiDtm2.ActionRequestMessage;
                            if (_OnHandleActionRequest != null)
                            {
                                _OnHandleActionRequest(actionRequestEvent.Sender,
                                                        actionRequestEvent.Arguments);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the delegate and, on any exception, logs its full text and returns default(T). That
        /// is null for the reference types used here and false for bool, so callers see a failure
        /// only as that default value.
        /// </summary>
        private T InvokeFunc<T>(Func<T> method)
        {
            try
            {
                return method();
            }
            catch (Exception ex)
            {
                _Log.Exception(string.Format("UiDmsHandler::InvokeFunc:Exception occured {0}", ex.ToString()), ex);
            }
            return default(T);
        }
        /// <summary>
        /// Wraps the action in a bool function so it shares InvokeFunc's logging catch. The
        /// returned value is discarded.
        /// </summary>
        private void InvokeAction(Action method)
        {
            InvokeFunc<bool>(() =>
                {
                    method();
                    return true;
                });
        }
        /// <summary>
        /// Maps the invoke id to the handle its Begin method returns, which Cancel is given; a Begin method
        /// that runs a delegate holds the lock until the delegate's handle is assigned.
        /// </summary>
        private void Register(string invokeId, IAsyncResult asyncResult)
        {
            // Dictionary.Add throws on a duplicate key. Each request passes a new GUID, so each
            // call adds its own entry.
            lock (_InvokeIdMapLock)
            {
                _InvokeIdMap.Add(invokeId, asyncResult);
            }
        }
        /// <summary>
        /// Searches a copied list of the pairs for the first one whose value is the same handle
        /// reference, and removes that key. For example, with {k1→h1, k2→h2}, Unregister(h2)
        /// removes k2 and leaves k1. A map already set to null by Dispose is skipped.
        /// </summary>
        private void Unregister(IAsyncResult asyncResult)
        {
            lock (_InvokeIdMapLock)
            {
                if (_InvokeIdMap != null)
                {
                    _InvokeIdMap.Remove(_InvokeIdMap.ToList().Where((a) => a.Value == asyncResult).FirstOrDefault().Key);
                }
            }
        }
        /// <summary>
        /// Returns the key of the first entry that holds this handle, or an empty string when the
        /// map is gone or has no match. Cancel sends that string as the invoke id.
        /// </summary>
        private string GetInvokeId(IAsyncResult asyncResult)
        {
            lock (_InvokeIdMapLock)
            {
                if (_InvokeIdMap == null)
                    return string.Empty;
                // The existence test and the lookup below run under the same lock, so an entry
                // found here cannot be removed by Unregister before its key is read.
                if (_InvokeIdMap.ToList().Where((a) => a.Value == asyncResult).Count() == 0)
                    return string.Empty;
                return _InvokeIdMap.ToList().Where((a) => a.Value == asyncResult).FirstOrDefault().Key;
            }
        }
        #endregion

        /// <summary>
        /// Public entry point for cleanup. It passes true so that the component, map and logger are
        /// released.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Detaches the event handler before dropping the component, so no further event messages
        /// reach this instance. The map is cleared and set to null under its lock, so a worker
        /// inside Register, Unregister or GetInvokeId finishes first.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A second Dispose finds the component and the map already null, skips both blocks
                // and sets the logger to null again, so repeated calls are harmless.
                if (_GuiComponent != null)
                {
                    _GuiComponent.DtmUiMessaging.DtmSpecificEventOccured -= OnDtmUiSpecificEventOccured;
                    _GuiComponent = null;
                }
                // Taking the lock here keeps the map from being cleared while another thread is
                // inside Unregister or GetInvokeId.
                lock (_InvokeIdMapLock)
                {
                    if (_InvokeIdMap != null)
                    {
                        _InvokeIdMap.Clear();
                        _InvokeIdMap = null;
                    }
                }
                _Log = null;
            }
        }
    }
}
