// Stand-in for the FDI DTM runtime (uFdiDtm.DeviceBO.uFdiDtmService and the IFdiService it gives), doing
// the real work on the package and on the device behind the online communication: the instance data set
// (offline) and the device (online), attribute reads, checked writes, edit contexts, browsing, up/download,
// subscriptions, locks, direct access, actions and the UIP file. Every Begin... completes synchronously: it
// computes its result, calls the callback and returns a completed operation. No licence is ever granted:
// every package instance is a trial, and a test may make the runtime refuse instances (RefuseLicences).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using uDTM.Common;
using uDTM.Common.DtmCommunication;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFDI.Infrastructure.ErrorCodes;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.ActionManagement;
using uFdiDtm.DataContracts.Catalog;
using uFdiDtm.DataContracts.Exceptions;
using uFdiDtm.DataContracts.PackageInstanceManagement;
using uFdiDtm.DataContracts.UpDownload;
using uFdiDtm.DeviceBO.Interfaces;

namespace uFdiDtm.DeviceBO
{
    /// <summary>The FDI runtime that a DTM initializes with its online communication.</summary>
    public class uFdiDtmService : IDisposable
    {
        /// <summary>When set (by a test), loading a package instance fails with <see cref="InvalidLicenseException"/>.</summary>
        public static bool RefuseLicences { get; set; }

        /// <summary>
        /// In this stub the logger is ignored.
        /// </summary>
        public uFdiDtmService(ILogger log) { }

        /// <summary>
        /// In this stub only the device of the online communication is used, and each call gives a
        /// new service with no loaded package instances.
        /// </summary>
        public IFdiService Initialize(IOnlineCommunication onlineCommunication) => new FdiService(onlineCommunication.Device);

        /// <summary>
        /// In this stub this method and Dispose have empty bodies.
        /// </summary>
        public void Uninitialize() { }

        public void Dispose() { }
    }

    /// <summary>A node attribute's value: a node's data type (as text), its unit, or a menu's UID layout.</summary>
    public class NodeAttributeValue : DataValue
    {
        public NodeAttributeValue(DataType dataType, object value) : base(dataType, value) { }
    }

    internal class FdiService : IFdiService
    {
        private const string DownloadVariables = "/upload_from_device_root_menu/download_variables";

        private class EditContext
        {
            public bool IsOnline;
            public Dictionary<string, DataValue> Changes = new Dictionary<string, DataValue>();
        }

        private class Subscription
        {
            public bool IsOnline;
            public Dictionary<uint, string> Items = new Dictionary<uint, string>();
        }

        private class Instance
        {
            public Package Package;
            public Dictionary<string, DataValue> DataSet;
            public Dictionary<Guid, EditContext> EditContexts = new Dictionary<Guid, EditContext>();
            public Dictionary<uint, Subscription> Subscriptions = new Dictionary<uint, Subscription>();
            public HashSet<string> Locks = new HashSet<string>();
            public HashSet<Guid> ActionRequests = new HashSet<Guid>();
            public Dictionary<Guid, DialogResponse> DialogResponses = new Dictionary<Guid, DialogResponse>();
            public bool IsCommunicationEnabled;
            public bool IsDirectAccess;
        }

        private readonly object _Lock = new object();
        private readonly Device _Device;
        private readonly Dictionary<string, Instance> _Instances = new Dictionary<string, Instance>();
        private uint _LastId;

        public FdiService(Device device)
        {
            _Device = device;
            _Device.ValueChanged += (nodePath, value) =>
            {
                lock (_Lock)
                {
                    foreach (var instance in _Instances)
                    {
                        Notify(instance.Value, true, nodePath, value);
                    }
                }
            };
        }

        public event DataChangeCallback DataChanged;

        public event HandleActionRequest OnHandleActionRequest;

        public event HandleUpDownloadDialogRequest OnHandleUpDownloadDialogRequest;

        #region Operations

        private static IAsyncResult Run<T>(AsyncCallback callback, object asyncState, object sync, Func<T> work)
        {
            var operation = new AsyncOperation<T>(callback, asyncState) { CompletedSynchronously = true };
            T result;
            try
            {
                lock (sync)
                {
                    result = work();
                }
            }
            catch (Exception exception)
            {
                operation.HandleException(exception);
                return operation;
            }

            operation.Complete(result);
            return operation;
        }

        private IAsyncResult Run<T>(AsyncCallback callback, object asyncState, Func<T> work) => Run(callback, asyncState, _Lock, work);

        private static T End<T>(IAsyncResult asyncResult) => ((AsyncOperation<T>)asyncResult).Wait();

        private Instance Get(string instanceId)
        {
            if (instanceId == null || !_Instances.TryGetValue(instanceId, out Instance instance))
            {
                throw new ArgumentException($"No package instance {instanceId} is loaded.");
            }

            return instance;
        }

        private EditContext GetEditContext(Instance instance, EditContextReference reference)
        {
            if (!instance.EditContexts.TryGetValue(reference.Identifier, out EditContext context))
            {
                throw new ArgumentException("The edit context is not open.");
            }

            return context;
        }

        private static bool IsPredefined(EditContextReference reference) =>
            reference == EditContextReference.OnlineParameters || reference == EditContextReference.OfflineParameters;

        #endregion

        #region Package instances

        public IEnumerable<CatalogItem> GetCatalogs(string packagePath) => Package.FindAll(packagePath).Select(package => package.Catalog).ToList();

        public IAsyncResult BeginLoadPackageInstance(LoadPackageInfo loadPackageInfo, AsyncCallback callback, object asyncState) => Run(callback, asyncState, () =>
        {
            if (uFdiDtmService.RefuseLicences)
            {
                throw new InvalidLicenseException($"No licence is granted for the package {loadPackageInfo.PackageId}.");
            }

            Package package = Package.Find(loadPackageInfo.PackagePath, loadPackageInfo.PackageId);
            var instance = new Instance
            {
                Package = package,
                DataSet = package.Parameters.ToDictionary(parameter => parameter.Key, parameter => parameter.Value.DefaultValue)
            };
            if (_Device.Manufacturer == null)
            {
                CommunicationInterface identity = package.Catalog.DeviceTypes[0].ListOfCommunicationInterfaces[0];
                _Device.Manufacturer = identity.Manufacturer;
                _Device.DeviceModel = identity.DeviceModel;
                foreach (var parameter in package.Parameters)
                {
                    _Device.Values[parameter.Key] = parameter.Value.DefaultValue;
                }
            }

            string instanceId = Guid.NewGuid().ToString();
            _Instances[instanceId] = instance;
            return new InstanceInfo
            {
                InstanceId = instanceId,
                LicenseType = LicenseType.Trial,
                EntryPoints = package.Menus.Where(menu => menu.Value.IsEntryPoint)
                    .Select(menu => new EntryPoint { NodePath = menu.Key + "/UID", RootMenuPath = menu.Key }).ToList()
            };
        });

        public InstanceInfo EndLoadPackageInstance(IAsyncResult asyncResult) => End<InstanceInfo>(asyncResult);

        public IAsyncResult BeginUnloadPackageInstance(string instanceId, AsyncCallback callback, object asyncState) =>
            Run(callback, asyncState, () => _Instances.Remove(instanceId));

        public void EndUnloadPackageInstance(IAsyncResult asyncResult) => End<bool>(asyncResult);

        public IAsyncResult BeginValidateDeviceType(string instanceId, AsyncCallback callback, object asyncState) => Run(callback, asyncState, () =>
        {
            CommunicationInterface identity = Get(instanceId).Package.Catalog.DeviceTypes[0].ListOfCommunicationInterfaces[0];
            if (Convert.ToInt32(_Device.Manufacturer, 16) == Convert.ToInt32(identity.Manufacturer, 16)
                && Convert.ToInt32(_Device.DeviceModel, 16) == Convert.ToInt32(identity.DeviceModel, 16))
            {
                return string.Empty;
            }

            return $"The connected device (manufacturer {_Device.Manufacturer}, device type {_Device.DeviceModel}) is not the device type "
                + $"of the package (manufacturer {identity.Manufacturer}, device type {identity.DeviceModel}).";
        });

        public string EndValidateDeviceType(IAsyncResult asyncResult) => End<string>(asyncResult);

        public IAsyncResult BeginEnableCommunication(string instanceId, AsyncCallback callback, object asyncState) =>
            Run(callback, asyncState, () => Get(instanceId).IsCommunicationEnabled = true);

        public bool EndEnbleCommunication(IAsyncResult asyncResult) => End<bool>(asyncResult);

        public IAsyncResult BeginDisableCommunication(string instanceId, DisableReason reason, AsyncCallback callback, object asyncState) => Run(callback, asyncState, () =>
        {
            Instance instance = Get(instanceId);
            instance.IsCommunicationEnabled = false;
            instance.IsDirectAccess = false;
            return true;
        });

        public bool EndDisableCommunication(IAsyncResult asyncResult) => End<bool>(asyncResult);

        public IAsyncResult BeginGetUipPackageStream(Guid uuid, string packageId, string packagePath, AsyncCallback callback, object asyncState) => Run(callback, asyncState, () =>
        {
            Package package = Package.Find(packagePath, packageId);
            return new UipDownloadResult { Uuid = uuid, Data = File.ReadAllBytes(Path.Combine(package.Folder, package.Uip)) };
        });

        public UipDownloadResult EndGetUipPackageStream(IAsyncResult asyncResult) => End<UipDownloadResult>(asyncResult);

        /// <summary>
        /// In this stub every Begin... has already completed before it returns, so a cancellation
        /// requested here never changes the operation's result.
        /// </summary>
        public void Cancel(string instanceId, IAsyncResult asyncResult) => (asyncResult as AsyncOperation)?.Cancel();

        #endregion

        #region Reading and writing

        /// <summary>
        /// In this stub the edit context and the filter are ignored; every parameter of the package
        /// is listed.
        /// </summary>
        public IAsyncResult BeginGetParameters(string instanceId, EditContextReference editContext, ParameterFilter filter, AsyncCallback callback, object asyncState) =>
            Run(callback, asyncState, () => Get(instanceId).Package.Parameters.Keys.Select(path => new FdiParameter { NodePath = path }).ToList().AsEnumerable());

        public IEnumerable<FdiParameter> EndGetParameters(IAsyncResult asyncResult) => End<IEnumerable<FdiParameter>>(asyncResult);

        /// <summary>
        /// In this stub returnInnerErrorInfo and maxAge are ignored; every read uses the device
        /// values or the data set as they currently are.
        /// </summary>
        public IAsyncResult BeginRead(string instanceId, EditContextReference editContext, uDTMList<ReadSpecifier> attributesToRead, bool returnInnerErrorInfo, uint maxAge, AsyncCallback callback, object asyncState) =>
            Run(callback, asyncState, () =>
            {
                Instance instance = Get(instanceId);
                return new uDTMList<ReadResult>(attributesToRead.Select(specifier => Read(instance, editContext, specifier)));
            });

        public uDTMList<ReadResult> EndRead(IAsyncResult asyncResult) => End<uDTMList<ReadResult>>(asyncResult);

        private ReadResult Read(Instance instance, EditContextReference editContext, ReadSpecifier specifier)
        {
            string path = specifier.Node.NodePath;
            if (path.EndsWith("/UID") && instance.Package.Menus.TryGetValue(path.Substring(0, path.Length - 4), out MenuDescription menu))
            {
                return Good(new NodeAttributeValue(DataType.Blob, menu.UidLayout));
            }

            if (!instance.Package.Parameters.TryGetValue(path, out ParameterDescription parameter))
            {
                return new ReadResult { StatusCode = StatusCode.BadNodeIdUnknown };
            }

            switch (specifier.Attribute)
            {
                case AttributeType.Value:
                case AttributeType.ParameterImage:
                    bool isOnline = IsPredefined(editContext) ? editContext.IsOnline : GetEditContext(instance, editContext).IsOnline;
                    if (isOnline && !instance.IsCommunicationEnabled)
                    {
                        return new ReadResult { StatusCode = StatusCode.BadCommunicationLost };
                    }

                    if (!IsPredefined(editContext) && GetEditContext(instance, editContext).Changes.TryGetValue(path, out DataValue changed))
                    {
                        return Good(changed);
                    }

                    return Good(isOnline ? _Device.Values[path] : instance.DataSet[path]);
                case AttributeType.Label:
                    return Good(new StringValue(parameter.Label));
                case AttributeType.Help:
                    return Good(new StringValue(parameter.Help));
                case AttributeType.DataType:
                    return Good(new NodeAttributeValue(parameter.Type, parameter.Type.ToString()));
                case AttributeType.UnitSymbol when parameter.Unit != null:
                    return Good(new NodeAttributeValue(DataType.String, new EUInfo { DisplayName = new LocalizedText(parameter.Unit) }));
                case AttributeType.ValueRange when parameter.Low != null:
                    return Good(new ArrayValue<DataValue>(new[] { parameter.Low, parameter.High }));
                case AttributeType.EnumEntries when parameter.Entries.Count > 0:
                    return Good(new ArrayValue<DataValue>(parameter.Entries.Select(entry => (DataValue)new EnumValue(entry)).ToArray()));
                default:
                    return new ReadResult { StatusCode = StatusCode.Bad };
            }
        }

        private static ReadResult Good(DataValue value) => new ReadResult { Value = value, StatusCode = StatusCode.Good };

        /// <summary>
        /// In this stub returnInnerErrorInfo is ignored, and a write into an opened edit context
        /// always reports Good, because it is only checked later, on commit.
        /// </summary>
        public IAsyncResult BeginWrite(string instanceId, EditContextReference editContext, uDTMList<WriteSpecifier> variablesToWrite, bool returnInnerErrorInfo, AsyncCallback callback, object asyncState) =>
            Run(callback, asyncState, () =>
            {
                Instance instance = Get(instanceId);
                var results = new uDTMList<WriteResult>();
                foreach (WriteSpecifier specifier in variablesToWrite)
                {
                    StatusCode status = StatusCode.Good;
                    if (IsPredefined(editContext))
                    {
                        status = Write(instance, editContext.IsOnline, specifier.Node.NodePath, specifier.Value);
                    }
                    else
                    {
                        GetEditContext(instance, editContext).Changes[specifier.Node.NodePath] = specifier.Value;
                    }

                    results.Add(new WriteResult { ResultCode = (uint)status });
                }

                return results;
            });

        public uDTMList<WriteResult> EndWrite(IAsyncResult asyncResult) => End<uDTMList<WriteResult>>(asyncResult);

        /// <summary>Writes a value to the device or the instance data set, checked against the parameter's description.</summary>
        private StatusCode Write(Instance instance, bool isOnline, string path, DataValue value)
        {
            if (!instance.Package.Parameters.TryGetValue(path, out ParameterDescription parameter))
            {
                return StatusCode.BadNodeIdUnknown;
            }

            if (parameter.IsReadOnly)
            {
                return StatusCode.BadNotWritable;
            }

            if (value == null || value.DataType != parameter.Type)
            {
                return StatusCode.BadTypeMismatch;
            }

            if (!IsInRange(parameter, value))
            {
                return StatusCode.BadOutOfRange;
            }

            if (isOnline)
            {
                if (!instance.IsCommunicationEnabled)
                {
                    return StatusCode.BadCommunicationLost;
                }

                _Device.SetValue(path, value);
            }
            else
            {
                instance.DataSet[path] = value;
                Notify(instance, false, path, value);
            }

            return StatusCode.Good;
        }

        private static bool IsInRange(ParameterDescription parameter, DataValue value)
        {
            if (parameter.Entries.Count > 0)
            {
                return parameter.Entries.Any(entry => entry.Index == Convert.ToUInt32(value.Value));
            }

            if (parameter.Low == null)
            {
                return true;
            }

            double number = Convert.ToDouble(value.Value);
            return number >= Convert.ToDouble(parameter.Low.Value) && number <= Convert.ToDouble(parameter.High.Value);
        }

        /// <summary>
        /// In this stub the edit context is ignored.
        /// </summary>
        public IAsyncResult BeginBrowse(string instanceId, EditContextReference editContext, NodeSpecifier nodeToBrowse, AsyncCallback callback, object asyncState) =>
            Run(callback, asyncState, () =>
            {
                Package package = Get(instanceId).Package;
                string path = nodeToBrowse.NodePath;
                List<string> items = package.Collections.TryGetValue(path, out List<string> members) ? members
                    : package.Menus.TryGetValue(path, out MenuDescription menu) ? menu.Items
                    : throw new ArgumentException($"{path} is neither a collection nor a menu.");
                return new uDTMList<BrowseResult>(items.Select(item => new BrowseResult { NodePath = item }));
            });

        public uDTMList<BrowseResult> EndBrowse(IAsyncResult asyncResult) => End<uDTMList<BrowseResult>>(asyncResult);

        #endregion

        #region Edit contexts

        public IAsyncResult BeginCreateEditContext(string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState) =>
            Run(callback, asyncState, () =>
            {
                var reference = new EditContextReference(editContext.IsOnline);
                Get(instanceId).EditContexts[reference.Identifier] = new EditContext { IsOnline = editContext.IsOnline };
                return reference;
            });

        public EditContextReference EndCreateEditContext(IAsyncResult asyncResult) => End<EditContextReference>(asyncResult);

        public IAsyncResult BeginCommitEditContext(string instanceId, EditContextReference editContext, bool applyChanges, AsyncCallback callback, object asyncState) =>
            Run(callback, asyncState, () =>
            {
                Instance instance = Get(instanceId);
                EditContext context = GetEditContext(instance, editContext);
                var result = new CommitResult();
                foreach (var change in applyChanges ? context.Changes : new Dictionary<string, DataValue>())
                {
                    StatusCode status = Write(instance, context.IsOnline, change.Key, change.Value);
                    if (status != StatusCode.Good)
                    {
                        instance.Package.Parameters.TryGetValue(change.Key, out ParameterDescription parameter);
                        result.FailedParameters.Add(new FailedParameter
                        {
                            Name = change.Key,
                            Label = parameter?.Label,
                            StatusCode = (uint)status,
                            ErrorMessage = $"Failed to write parameter {change.Key}: {status}"
                        });
                    }
                }

                context.Changes.Clear();
                return result;
            });

        public CommitResult EndCommitEditContext(IAsyncResult asyncResult) => End<CommitResult>(asyncResult);

        public IAsyncResult BeginCloseEditContext(string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState) =>
            Run(callback, asyncState, () => Get(instanceId).EditContexts.Remove(editContext.Identifier));

        public void EndCloseEditContext(IAsyncResult asyncResult) => End<bool>(asyncResult);

        #endregion

        #region Subscriptions

        /// <summary>
        /// In this stub the requested update rate is echoed back and never used; notifications are
        /// raised right when a value changes.
        /// </summary>
        public IAsyncResult BeginCreateSubscription(string instanceId, EditContextReference editContext, uint requestedUpdateRate, AsyncCallback callback, object asyncState) =>
            Run(callback, asyncState, () =>
            {
                var id = new SubscriptionId { Id = ++_LastId };
                Get(instanceId).Subscriptions[id.Id] = new Subscription { IsOnline = editContext.IsOnline };
                return new SubscriptionData { SubscriptionId = id, UpdateRate = requestedUpdateRate };
            });

        public SubscriptionData EndCreateSubscription(IAsyncResult asyncResult) => End<SubscriptionData>(asyncResult);

        private Subscription GetSubscription(string instanceId, SubscriptionId subscriptionId)
        {
            if (!Get(instanceId).Subscriptions.TryGetValue(subscriptionId.Id, out Subscription subscription))
            {
                throw new ArgumentException($"No subscription {subscriptionId.Id} exists.");
            }

            return subscription;
        }

        public IAsyncResult BeginDeleteSubscription(string instanceId, SubscriptionId subscriptionId, AsyncCallback callback, object asyncState) =>
            Run(callback, asyncState, () => GetSubscription(instanceId, subscriptionId) != null && Get(instanceId).Subscriptions.Remove(subscriptionId.Id));

        public void EndDeleteSubscription(IAsyncResult asyncResult) => End<bool>(asyncResult);

        public IAsyncResult BeginSubscribe(string instanceId, SubscriptionId subscriptionId, uDTMList<MonitoredItemSpecifier> monitoredItemsToAdd, bool returnInnerErrorInfo, AsyncCallback callback, object asyncState) =>
            Run(callback, asyncState, () =>
            {
                Subscription subscription = GetSubscription(instanceId, subscriptionId);
                Package package = Get(instanceId).Package;
                var results = new uDTMList<SubscribeResult>();
                foreach (MonitoredItemSpecifier item in monitoredItemsToAdd)
                {
                    if (!package.Parameters.ContainsKey(item.Node.NodePath))
                    {
                        results.Add(new SubscribeResult { StatusCode = StatusCode.BadNodeIdUnknown });
                        continue;
                    }

                    var id = new MonitoredItemId { Id = ++_LastId };
                    subscription.Items[id.Id] = item.Node.NodePath;
                    results.Add(new SubscribeResult { MonitoredItemId = id, StatusCode = StatusCode.Good });
                }

                return results;
            });

        public uDTMList<SubscribeResult> EndSubscribe(IAsyncResult asyncResult) => End<uDTMList<SubscribeResult>>(asyncResult);

        public IAsyncResult BeginUnsubscribe(string instanceId, SubscriptionId subscriptionId, uDTMList<MonitoredItemId> monitoredItemIds, AsyncCallback callback, object asyncState) =>
            Run(callback, asyncState, () =>
            {
                Subscription subscription = GetSubscription(instanceId, subscriptionId);
                return new uDTMList<UnsubscribeResult>(monitoredItemIds.Select(id => new UnsubscribeResult
                {
                    MonitoredItemId = id,
                    StatusCode = subscription.Items.Remove(id.Id) ? StatusCode.Good : StatusCode.BadNodeIdUnknown
                }));
            });

        public uDTMList<UnsubscribeResult> EndUnsubscribe(IAsyncResult asyncResult) => End<uDTMList<UnsubscribeResult>>(asyncResult);

        /// <summary>Raises DataChanged for the monitored items of a changed node.</summary>
        private void Notify(Instance instance, bool isOnline, string path, DataValue value)
        {
            foreach (var subscription in instance.Subscriptions.Where(s => s.Value.IsOnline == isOnline).ToList())
            {
                var changes = new uDTMList<ChangeNotificationData>(subscription.Value.Items.Where(item => item.Value == path)
                    .Select(item => new ChangeNotificationData { MonitoredItemId = new MonitoredItemId { Id = item.Key }, Value = value }));
                if (changes.Count > 0)
                {
                    DataChanged?.Invoke(new SubscriptionId { Id = subscription.Key }, changes);
                }
            }
        }

        #endregion

        #region Locks, direct access and actions

        /// <summary>
        /// In this stub the context argument is ignored.
        /// </summary>
        public IAsyncResult BeginInitLock(string instanceId, NodeSpecifier node, string context, AsyncCallback callback, object asyncState) =>
            Run(callback, asyncState, () => Get(instanceId).Locks.Add(node.NodePath) ? true : throw new InvalidOperationException($"{node.NodePath} is locked."));

        public void EndInitLock(IAsyncResult asyncResult) => End<bool>(asyncResult);

        public IAsyncResult BeginExitLock(string instanceId, NodeSpecifier node, AsyncCallback callback, object asyncState) =>
            Run(callback, asyncState, () => Get(instanceId).Locks.Remove(node.NodePath));

        public void EndExitLock(IAsyncResult asyncResult) => End<bool>(asyncResult);

        public IAsyncResult BeginInitDirectAccess(string instanceId, string context, AsyncCallback callback, object asyncState) =>
            Run(callback, asyncState, () => Get(instanceId).IsDirectAccess = true);

        public void EndInitDirectAccess(IAsyncResult asyncResult) => End<bool>(asyncResult);

        public IAsyncResult BeginTransfer(string instanceId, string sendData, AsyncCallback callback, object asyncState) => Run(callback, asyncState, () =>
        {
            Instance instance = Get(instanceId);
            if (!instance.IsDirectAccess)
            {
                throw new InvalidOperationException("Transfer is only allowed between InitDirectAccess and ExitDirectAccess.");
            }

            if (!instance.IsCommunicationEnabled)
            {
                throw new InvalidOperationException(StatusCode.BadCommunicationLost.ToString());
            }

            return _Device.Transfer(sendData);
        });

        public string EndTransfer(IAsyncResult asyncResult) => End<string>(asyncResult);

        /// <summary>
        /// In this stub invalidateCache is ignored.
        /// </summary>
        public IAsyncResult BeginExitDirectAccess(string instanceId, bool invalidateCache, AsyncCallback callback, object asyncState) =>
            Run(callback, asyncState, () => Get(instanceId).IsDirectAccess = false);

        public void EndExitDirectAccess(IAsyncResult asyncResult) => End<bool>(asyncResult);

        public IAsyncResult BeginInvokeAction(string instanceId, EditContextReference editContext, Guid invokeActionId, NodeSpecifier node, AsyncCallback callback, object asyncState) =>
            Run(callback, asyncState, () =>
            {
                Instance instance = Get(instanceId);
                if (!instance.Package.Actions.TryGetValue(node.NodePath, out ActionDescription action))
                {
                    throw new ArgumentException($"{node.NodePath} is no action.");
                }

                if (action.Request != null)
                {
                    var args = new BuiltinArgs { TransactionId = Guid.NewGuid(), Message = action.Request };
                    instance.ActionRequests.Add(args.TransactionId);
                    OnHandleActionRequest?.Invoke(this, args);
                }

                ReadResult result = Read(instance, editContext, new ReadSpecifier(new NodeSpecifier(action.Result, true), AttributeType.Value));
                return result.StatusCode == StatusCode.Good ? result.Value : throw new InvalidOperationException(result.StatusCode.ToString());
            });

        public DataValue EndInvokeAction(IAsyncResult asyncResult) => End<DataValue>(asyncResult);

        /// <summary>
        /// In this stub the response itself is ignored; only the transaction id is checked and
        /// removed.
        /// </summary>
        public void SendActionResponse(string instanceId, Guid transactionId, ActionResponseInfo response)
        {
            lock (_Lock)
            {
                if (!Get(instanceId).ActionRequests.Remove(transactionId))
                {
                    throw new ArgumentException($"No action request {transactionId} is waiting for a response.");
                }
            }
        }

        #endregion

        #region Upload and download

        /// <summary>
        /// In this stub the edit context is ignored for both upload and download.
        /// </summary>
        public IAsyncResult BeginUpload(string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState) =>
            Run(callback, asyncState, () => Transfer(Get(instanceId), true));

        public UpDownloadResult EndUpload(IAsyncResult asyncResult) => End<UpDownloadResult>(asyncResult);

        public IAsyncResult BeginDownload(string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState) =>
            Run(callback, asyncState, () => Transfer(Get(instanceId), false));

        public UpDownloadResult EndDownload(IAsyncResult asyncResult) => End<UpDownloadResult>(asyncResult);

        public void SendUpDownloadDialogResponse(string instanceId, Guid transactionId, DialogResponse dialogResponse)
        {
            lock (_Lock)
            {
                Get(instanceId).DialogResponses[transactionId] = dialogResponse;
            }
        }

        /// <summary>Copies the download variables from the device to the instance data set (upload) or back (download).</summary>
        private UpDownloadResult Transfer(Instance instance, bool isUpload)
        {
            string name = isUpload ? "Upload" : "Download";
            Guid transactionId = Guid.NewGuid();
            Func<DialogRequestType, uint, string, string, bool> dialog = (type, percent, message, details) =>
            {
                instance.DialogResponses.Remove(transactionId);
                OnHandleUpDownloadDialogRequest?.Invoke(transactionId, new DialogRequest { DialogType = type, ProgressInPercent = percent, Message = message, Details = details });
                return !(instance.DialogResponses.TryGetValue(transactionId, out DialogResponse response) && response == DialogResponse.ABORT);
            };

            if (!instance.IsCommunicationEnabled)
            {
                dialog(DialogRequestType.Abort, 0, $"{name} aborted", "The communication with the device is lost.");
                return new UpDownloadResult { ResultCode = StatusCode.BadCommunicationLost };
            }

            List<string> variables = instance.Package.Collections[DownloadVariables];
            bool isFailed = false;
            for (int index = 0; index < variables.Count; index++)
            {
                ParameterDescription parameter = instance.Package.Parameters[variables[index]];
                if (!dialog(DialogRequestType.Information, (uint)(100 * index / variables.Count), $"{name} of {parameter.Label}", null))
                {
                    return new UpDownloadResult { ResultCode = StatusCode.Bad };
                }

                StatusCode status = isUpload ? Write(instance, false, variables[index], _Device.Values[variables[index]])
                    : Write(instance, true, variables[index], instance.DataSet[variables[index]]);
                if (status != StatusCode.Good)
                {
                    isFailed = true;
                    dialog(DialogRequestType.Error, (uint)(100 * index / variables.Count), $"{name} failed", $"{parameter.Label} ({variables[index]}): {status}");
                }
            }

            if (!isFailed)
            {
                dialog(DialogRequestType.Success, 100, $"{name} completed", null);
            }

            return new UpDownloadResult { ResultCode = isFailed ? StatusCode.Bad : StatusCode.Good };
        }

        #endregion
    }
}
