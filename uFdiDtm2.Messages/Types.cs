/*
 * Defines the serializable message types passed to and from a DTM instance. Requests derive from
 * DtmRequestMessage, replies from DtmResponseMessage, and unsolicited notifications from
 * DtmEventMessage. Each type is a plain data holder whose constructor copies its arguments into
 * properties without checks, so null or empty values pass through unchanged. Requests, apart from
 * GetPackageInfoRequestMessage, name the target instance by InstanceId, and every request carries
 * an InvokeId. Every response except GetPackageInfoMessage carries only an InvokeId plus its
 * payload, so the InvokeId is what ties a reply to its request. Only DataMember properties are
 * serialized, and each property name is its wire name.
 */
using System;
using System.Runtime.Serialization;
using Fdt.Dtm;
using uFdiDtm.Common;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.ActionManagement;
using uFdiDtm.DataContracts.Catalog;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;

namespace uFdiDtm2.Messages
{
    /// <summary>
    ///   Represents a browse request with its associated invoke id.
    /// </summary>
    [DataContractAttribute]
    public sealed class BrowseRequestMessage : DtmRequestMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BrowseRequestMessage"/> class.
        /// </summary>
        /// <param name="instanceId">The instance id identifies the device instance, the request is directed to.</param>
        /// <param name="invokeId">
        /// The invoke id is defined by the FDI Client Application.
        /// The response must be sent back to the FDI Client Application with the same invoke Id.
        /// </param>
        /// <param name="nodeSpecifier">The node, for which the browsing should be triggered.</param>
        public BrowseRequestMessage(string instanceId, string invokeId, EditContextReference editContextReference, NodeSpecifier nodeSpecifier)
        {
            // Arguments are stored as given and no null check is made here. The data contract
            // serializer builds instances without running this constructor, so a deserialized
            // message gets its values only from the serialized members.
            this.InstanceId = instanceId;
            this.InvokeId = invokeId;
            this.EditContextReference = editContextReference;
            this.NodeSpecifier = nodeSpecifier;
        }

        /// <summary>
        /// Because the class carries DataContractAttribute, only these four DataMember properties
        /// are serialized. Each one is written under its property name, so renaming a property
        /// changes the wire contract for both sides.
        /// </summary>
        [DataMember]
        public string InstanceId { get; set; }
        [DataMember]
        public string InvokeId { get; set; }
        /// <summary>
        /// EditContextReference is also taken by the read, write, subscription, edit-context and
        /// invoke-action requests below. It is passed through here without interpretation.
        /// </summary>
        [DataMember]
        public EditContextReference EditContextReference { get; set; }
        [DataMember]
        public NodeSpecifier NodeSpecifier { get; set; }
    }
    /// <summary>
    /// contains a list of browse results
    /// </summary>
    [DataContractAttribute]
    public sealed class BrowseResponseMessage : DtmResponseMessage
    {
        /// <summary>
        /// Unlike the request, the response has no InstanceId, so InvokeId is the only field that
        /// links it back to the browse request.
        /// </summary>
        public BrowseResponseMessage(String invokeid, uDTMList<BrowseResult> browseResults)
        {
            this.InvokeId = invokeid;
            this.BrowseResults = browseResults;
        }

        /// <summary>
        /// Gets or sets the invoke id, which has been set when the  corresponding request was sent
        /// </summary>
        [DataMember]
        public String InvokeId { get; set; }

        /// <summary>
        /// Gets or sets the browse results.
        /// </summary>
        /// <value>
        /// The browse results.
        /// </value>
        [DataMember]
        public uDTMList<BrowseResult> BrowseResults { get; set; }
    }

    /// <summary>
    /// Asks for a new subscription on a device instance within an edit context. The rate actually
    /// used is reported separately, in the SubscriptionData of CreateSubscriptionResponseMessage.
    /// </summary>
    [DataContractAttribute]
    public sealed class CreateSubscriptionRequestMessage : DtmRequestMessage
    {
        /// <summary>
        /// requestedUpdateRate is unsigned, so a negative rate cannot be expressed. Zero is
        /// accepted without any check.
        /// </summary>
        public CreateSubscriptionRequestMessage(string instanceId, string invokeId, EditContextReference editContextReference, uint requestedUpdateRate)
        {
            this.InstanceId = instanceId;
            this.InvokeId = invokeId;
            this.EditContextReference = editContextReference;
            this.RequestedUpdateRate = requestedUpdateRate;
        }

        [DataMember]
        public string InstanceId { get; set; }
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public EditContextReference EditContextReference { get; set; }
        /// <summary>
        /// Gets or sets the requested publishing rate in ms, 
        /// the value indicates how often the subscription requests new data from the device. 
        ///  </summary>
        [DataMember]
        public uint RequestedUpdateRate { get; set; }
    }

    /// <summary>
    /// Reply to a subscription request. The subscribe, unsubscribe and delete requests in this file
    /// take a SubscriptionId of the same type as the one held in SubscriptionData.
    /// </summary>
    [DataContractAttribute]
    public sealed class CreateSubscriptionResponseMessage : DtmResponseMessage
    {
        public CreateSubscriptionResponseMessage(String invokeId, SubscriptionData subscriptionData)
        {
            this.InvokeId = invokeId;
            this.SubscriptionData = subscriptionData;
        }

        [DataMember]
        public String InvokeId { get; set; }
        /// <summary>
        /// The SubscriptionData contains the assigned SubscriptionId and the UpdateRate, which 
        /// will be used by the FDI Packages.
        /// </summary>
        [DataMember]
        public SubscriptionData SubscriptionData { get; set; }

    }

    /// <summary>
    /// Removes a whole subscription by its id. Unlike UnsubscribeRequestMessage it lists no
    /// monitored items, and like the other subscription-id requests it takes no
    /// EditContextReference.
    /// </summary>
    [DataContractAttribute]
    public sealed class DeleteSubscriptionRequestMessage : DtmRequestMessage
    {
        public DeleteSubscriptionRequestMessage(string instanceId, String invokeId, SubscriptionId subscriptionId)
        {
            this.InstanceId = instanceId;
            this.InvokeId = invokeId;
            this.SubscriptionId = subscriptionId;
        }

        [DataMember]
        public string InstanceId { get; set; }
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public SubscriptionId SubscriptionId { get; set; }
    }

    /// <summary>
    /// Adds monitored items, each described by a MonitoredItemSpecifier, to the existing
    /// subscription named by SubscriptionId.
    /// </summary>
    [DataContractAttribute]
    public sealed class SubscribeRequestMessage : DtmRequestMessage
    {
        /// <summary>
        /// The monitoredItems argument is stored in MonitoredItemsToAdd, and that property name is
        /// what appears on the wire, not the parameter name.
        /// </summary>
        public SubscribeRequestMessage(string instanceId, String invokeId, SubscriptionId subscriptionId,
            uDTMList<MonitoredItemSpecifier> monitoredItems, Boolean returnInnerErrorInfo)
        {
            this.InstanceId = instanceId;
            this.InvokeId = invokeId;
            this.SubscriptionId = subscriptionId;
            this.MonitoredItemsToAdd = monitoredItems;
            this.ReturnInnerErrorInfo = returnInnerErrorInfo;
        }

        [DataMember]
        public string InstanceId { get; set; }
        [DataMember]
        public string InvokeId { get; set; }
        [DataMember]
        public SubscriptionId SubscriptionId { get; set; }
        [DataMember]
        public uDTMList<MonitoredItemSpecifier> MonitoredItemsToAdd { get; set; }
        /// <summary>
        /// The read and write requests carry the same ReturnInnerErrorInfo flag; this class only
        /// stores it.
        /// </summary>
        [DataMember]
        public Boolean ReturnInnerErrorInfo { get; set; }
    }

    [DataContractAttribute]
    public sealed class SubscribeResponseMessage : DtmResponseMessage
    {
        /// <summary>
        /// The parameter is spelled invokeid but is stored in InvokeId, like the invoke id of every
        /// other response that has one.
        /// </summary>
        public SubscribeResponseMessage(string invokeid, uDTMList<SubscribeResult> subscribeResults)
        {
            this.InvokeId = invokeid;
            this.SubscribeResults = subscribeResults;
        }

        /// <summary>
        /// Gets or sets the invoke id, which has been set when the  corresponding request was sent
        /// </summary>
        [DataMember]
        public String InvokeId { get; set; }

        /// <summary>
        /// Gets or sets the Subscribe results.
        /// </summary>
        /// <value>
        /// The Subscribe results.
        /// </value>
        [DataMember]
        public uDTMList<SubscribeResult> SubscribeResults { get; set; }
    }

    /// <summary>
    /// Removes single monitored items from a subscription. The items are named by MonitoredItemId
    /// values, not by the MonitoredItemSpecifier entries used when they were added.
    /// </summary>
    [DataContractAttribute]
    public sealed class UnsubscribeRequestMessage : DtmRequestMessage
    {
        public UnsubscribeRequestMessage(string instanceId, String invokeId, SubscriptionId subscriptionId, uDTMList<MonitoredItemId> monitoredItemIds)
        {
            this.InstanceId = instanceId;
            this.InvokeId = invokeId;
            this.SubscriptionId = subscriptionId;
            this.MonitoredItemIds = monitoredItemIds;
        }

        [DataMember]
        public string InstanceId { get; set; }
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public SubscriptionId SubscriptionId { get; set; }
        [DataMember]
        public uDTMList<MonitoredItemId> MonitoredItemIds { get; set; }
    }

    [DataContractAttribute]
    public sealed class UnsubscribeResponseMessage : DtmResponseMessage
    {
        /// <summary>
        /// Holds one uDTMList of UnsubscribeResult values next to the InvokeId of the unsubscribe
        /// request.
        /// </summary>
        public UnsubscribeResponseMessage(string invokeid, uDTMList<UnsubscribeResult> unsubscribeResults)
        {
            this.InvokeId = invokeid;
            this.UnsubscribeResults = unsubscribeResults;
        }

        /// <summary>
        /// Gets or sets the invoke id, which has been set when the  corresponding request was sent
        /// </summary>
        [DataMember]
        public String InvokeId { get; set; }

        /// <summary>
        /// Gets or sets the Unsubscribe results.
        /// </summary>
        /// <value>
        /// The Unsubscribe results.
        /// </value>
        [DataMember]
        public uDTMList<UnsubscribeResult> UnsubscribeResults { get; set; }
    }

    /// <summary>
    /// Reads the attributes listed in AttributesToRead within the given edit context. MaxAge is an
    /// unsigned 32-bit value stored unchanged; no unit is stated in this type.
    /// </summary>
    [DataContractAttribute]
    public sealed class ReadRequestMessage : DtmRequestMessage
    {
        /// <summary>
        /// The parameter order differs from the property order, with returnInnerErrorInfo before
        /// maxAge. No DataMember sets Order, so the data contract serializer writes members
        /// alphabetically rather than in declaration or parameter order.
        /// </summary>
        public ReadRequestMessage(string instanceId, String invokeId, EditContextReference editContextReference,
            uDTMList<ReadSpecifier> attributesToRead, Boolean returnInnerErrorInfo,uint maxAge)
        {
            this.InstanceId = instanceId;
            this.InvokeId = invokeId;
            this.EditContextReference = editContextReference;
            this.AttributesToRead = attributesToRead;
            this.ReturnInnerErrorInfo = returnInnerErrorInfo;
            this.MaxAge = maxAge;
        }

        [DataMember]
        public string InstanceId { get; set; }
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public EditContextReference EditContextReference { get; set; }
        [DataMember]
        public uDTMList<ReadSpecifier> AttributesToRead { get; set; }
        [DataMember]
        public Boolean ReturnInnerErrorInfo { get; set; }
        [DataMember]
        public UInt32 MaxAge { get; set; }
    }

    /// <summary>
    /// Carries ReadResult values for a read request, matched to it only by InvokeId.
    /// </summary>
    [DataContractAttribute]
    public sealed class ReadResponseMessage : DtmResponseMessage
    {
        public ReadResponseMessage(string invokeid, uDTMList<ReadResult> readResults)
        {
            this.InvokeId = invokeid;
            this.ReadResults = readResults;
        }

        /// <summary>
        /// Gets or sets the invoke id, which has been set when the  corresponding request was sent
        /// </summary>
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public uDTMList<ReadResult> ReadResults { get; set; }
    }

    /// <summary>
    /// Writes the values described by the WriteSpecifier entries within an edit context, with the
    /// same inner-error flag as the read request.
    /// </summary>
    [DataContractAttribute]
    public sealed class WriteRequestMessage : DtmRequestMessage
    {
        /// <summary>
        /// The plural attributesToWrite argument is stored in the singular AttributeToWrite
        /// property, and the singular name is what is serialized.
        /// </summary>
        public WriteRequestMessage(string instanceId, String invokeId, EditContextReference editContextReference,
            uDTMList<WriteSpecifier> attributesToWrite,Boolean returnInnerErrorInfo)
        {
            this.InstanceId = instanceId;
            this.InvokeId = invokeId;
            this.EditContextReference = editContextReference;
            this.AttributeToWrite = attributesToWrite;
            this.ReturnInnerErrorInfo = returnInnerErrorInfo;
        }

        [DataMember]
        public string InstanceId { get; set; }
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public EditContextReference EditContextReference { get; set; }
        [DataMember]
        public uDTMList<WriteSpecifier> AttributeToWrite { get; set; }
        [DataMember]
        public Boolean ReturnInnerErrorInfo { get; set; }
    }

    [DataContractAttribute]
    public sealed class WriteResponseMessage : DtmResponseMessage
    {
        /// <summary>
        /// Holds one uDTMList of WriteResult values for the write request named by invokeid.
        /// </summary>
        public WriteResponseMessage(string invokeid, uDTMList<WriteResult> writeResults)
        {
            this.InvokeId = invokeid;
            this.WriteResults = writeResults;
        }

        /// <summary>
        /// Gets or sets the invoke id, which has been set when the  corresponding request was sent
        /// </summary>
        [DataMember]
        public String InvokeId { get; set; }

        /// <summary>
        /// Gets or sets the Write results.
        /// </summary>
        /// <value>
        /// The Write results.
        /// </value>
        [DataMember]
        public uDTMList<WriteResult> WriteResults { get; set; }
    }


    /// <summary>
    /// Requests a lock on one node of the instance. Context is a free string passed through
    /// unchanged; ExitLockRequestMessage takes the same kind of NodeSpecifier but no context.
    /// </summary>
    [DataContractAttribute]
    public sealed class InitLockRequestMessage : DtmRequestMessage
    {
        public InitLockRequestMessage(string instanceId, String invokeId, NodeSpecifier node, String context)
        {
            this.InstanceId = instanceId;
            this.InvokeId = invokeId;
            this.NodeSpecifier = node;
            this.Context = context;
        }

        [DataMember]
        public string InstanceId { get; set; }
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public NodeSpecifier NodeSpecifier { get; set; }
        [DataMember]
        public String Context { get; set; }
    }

    /// <summary>
    /// Carries only the instance, invoke id and node; it has no context string and no
    /// EditContextReference.
    /// </summary>
    [DataContractAttribute]
    public sealed class ExitLockRequestMessage : DtmRequestMessage
    {
        public ExitLockRequestMessage(string instanceId, String invokeId, NodeSpecifier node)
        {
            this.InstanceId = instanceId;
            this.InvokeId = invokeId;
            this.NodeSpecifier = node;
        }

        [DataMember]
        public string InstanceId { get; set; }
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public NodeSpecifier NodeSpecifier { get; set; }
    }

    /// <summary>
    /// Together with TransferRequestMessage and ExitDirectAccessRequestMessage this forms the init,
    /// transfer and exit direct-access requests. None of the three carries an EditContextReference.
    /// </summary>
    [DataContractAttribute]
    public sealed class InitDirectAccessRequestMessage : DtmRequestMessage
    {
        public InitDirectAccessRequestMessage(string instanceId, String invokeId, String context)
        {
            this.InstanceId = instanceId;
            this.InvokeId = invokeId;
            this.Context = context;
        }

        [DataMember]
        public string InstanceId { get; set; }
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public String Context { get; set; }
    }

    /// <summary>
    /// SendData here and Result in TransferResponseMessage are both typed as String, so any payload
    /// must be represented as text.
    /// </summary>
    [DataContractAttribute]
    public sealed class TransferRequestMessage : DtmRequestMessage
    {
        public TransferRequestMessage(string instanceId, String invokeId, String sendData)
        {
            this.InstanceId = instanceId;
            this.InvokeId = invokeId;
            this.SendData = sendData;
        }

        [DataMember]
        public string InstanceId { get; set; }
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public String SendData { get; set; }
    }

    [DataContractAttribute]
    public sealed class TransferResponseMessage : DtmResponseMessage
    {
        public TransferResponseMessage(String invokeId, String result)
        {
            this.InvokeId = invokeId;
            this.Result = result;
        }

        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public String Result { get; set; }
    }

    /// <summary>
    /// InvalidateCache is a plain flag carried with the exit request. This class only stores it.
    /// </summary>
    [DataContractAttribute]
    public sealed class ExitDirectAccessRequestMessage : DtmRequestMessage
    {
        public ExitDirectAccessRequestMessage(string instanceId, String invokeId, Boolean invalidateCache)
        {
            this.InstanceId = instanceId;
            this.InvokeId = invokeId;
            this.InvalidateCache = invalidateCache;
        }

        [DataMember]
        public string InstanceId { get; set; }
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public Boolean InvalidateCache { get; set; }
    }

    /// <summary>
    /// Requests a new edit context. The request already takes an EditContextReference, and the
    /// reply returns an EditContextReference in CreateEditContextResponseMessage.
    /// </summary>
    [DataContractAttribute]
    public sealed class CreateEditContextRequestMessage : DtmRequestMessage
    {
        public CreateEditContextRequestMessage(string instanceId, string invokeId, EditContextReference editContextReference)
        {
            this.InstanceId = instanceId;
            this.InvokeId = invokeId;
            this.EditContextReference = editContextReference;
        }
        [DataMember]
        public string InstanceId { get; set; }
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public EditContextReference EditContextReference { get; set; }
    }

    [DataContractAttribute]
    public sealed class CreateEditContextResponseMessage : DtmResponseMessage
    {
        public CreateEditContextResponseMessage(String invokeId, EditContextReference editContextReference)
        {
            this.InvokeId = invokeId;
            this.EditContextReference = editContextReference;
        }
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public EditContextReference EditContextReference { get; set; }
    }

    /// <summary>
    /// ApplyChanges is a plain flag passed on unchanged. The outcome comes back as a CommitResult
    /// in CommitEditContextResponseMessage.
    /// </summary>
    [DataContractAttribute]
    public sealed class CommitEditContextRequestMessage : DtmRequestMessage
    {
        public CommitEditContextRequestMessage(String instanceId, String invokeId,
            EditContextReference editContextReference, Boolean applyChanges)
        {
            this.InstanceId = instanceId;
            this.InvokeId = invokeId;
            this.EditContextReference = editContextReference;
            this.ApplyChanges = applyChanges;
        }
        [DataMember]
        public string InstanceId { get; set; }
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public EditContextReference EditContextReference { get; set; }
        [DataMember]
        public Boolean ApplyChanges { get; set; }
    }

    [DataContractAttribute]
    public sealed class CommitEditContextResponseMessage : DtmResponseMessage
    {
        public CommitEditContextResponseMessage(String invokeId, CommitResult commitResult)
        {
            this.InvokeId = invokeId;
            this.CommitResult = commitResult;
        }
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public CommitResult CommitResult { get; set; }
    }

    /// <summary>
    /// Closes the edit context named by EditContextReference. Unlike the commit request it carries
    /// no ApplyChanges flag.
    /// </summary>
    [DataContractAttribute]
    public sealed class CloseEditContextRequestMessage : DtmRequestMessage
    {
        public CloseEditContextRequestMessage(String instanceId, string invokeId, EditContextReference editContextReference)
        {
            this.InstanceId = instanceId;
            this.InvokeId = invokeId;
            this.EditContextReference = editContextReference;
        }
        [DataMember]
        public string InstanceId { get; set; }
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public EditContextReference EditContextReference { get; set; }
    }

    /// <summary>
    /// InvokeActionId is a Guid while InvokeId is a string. The two are separate identifiers, and
    /// both are serialized.
    /// </summary>
    [DataContractAttribute]
    public sealed class InvokeActionRequestMessage : DtmRequestMessage
    {
        /// <summary>
        /// The node argument is stored in a property called Node, not NodeSpecifier as on the
        /// browse and lock requests, so its serialized name differs as well.
        /// </summary>
        public InvokeActionRequestMessage(string instanceId, String invokeId, EditContextReference editContextReference,Guid invokeActionId,NodeSpecifier node)
        {
            this.InstanceId = instanceId;
            this.InvokeId = invokeId;
            this.EditContextReference = editContextReference;
            this.InvokeActionId = invokeActionId;
            this.Node = node;
        }
        [DataMember]
        public string InstanceId { get; set; }
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public EditContextReference EditContextReference { get; set; }
        [DataMember]
        public Guid InvokeActionId { get; set; }
        [DataMember]
        public NodeSpecifier Node { get; set; }
    }

    /// <summary>
    /// Returns a single DataValue rather than a list of results.
    /// </summary>
    [DataContractAttribute]
    public sealed class InvokeActionResponseMessage : DtmResponseMessage
    {
        public InvokeActionResponseMessage(String invokeId, DataValue dataValue)
        {
            this.InvokeId = invokeId;
            this.DataValue = dataValue;
        }
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public DataValue DataValue { get; set; }

    }

    /// <summary>
    /// Sends an ActionResponseInfo back for the transaction named by TransactionId, a Guid. This
    /// request names no edit context and no node.
    /// </summary>
    [DataContractAttribute]
    public sealed class SendActionResponseRequestMessage : DtmRequestMessage
    {
        public SendActionResponseRequestMessage(String instanceId, String invokeId, Guid transactionId, ActionResponseInfo response)
        {
            this.InstanceId = instanceId;
            this.InvokeId = invokeId;
            this.TransactionId = transactionId;
            this.Response = response;
        }
        [DataMember]
        public string InstanceId { get; set; }
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public Guid TransactionId { get; set; }
        [DataMember]
        public ActionResponseInfo Response { get; set; }

    }

    /// <summary>
    /// Asks for a UIP package by Uuid, PackageId and PackagePath. All three are stored without
    /// checks, and a Guid.Empty uuid is not rejected here.
    /// </summary>
    [DataContractAttribute]
    public sealed class GetUipPackageStreamRequestMessage : DtmRequestMessage
    {
        public GetUipPackageStreamRequestMessage(string instanceId, String invokeId, Guid uuid, String packageId, String packagePath)
        {
            this.InstanceId = instanceId;
            this.InvokeId = invokeId;
            this.Uuid = uuid;
            this.PackageId = packageId;
            this.PackagePath = packagePath;
        }
        [DataMember]
        public string InstanceId { get; set; }
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public Guid Uuid { get; set; }
        [DataMember]
        public String PackageId { get; set; }
        [DataMember]
        public String PackagePath { get; set; }
    }

    /// <summary>
    /// The constructor parameter is named result but is stored in UipDownloadResult, which is also
    /// the serialized name.
    /// </summary>
    [DataContractAttribute]
    public sealed class GetUipStreamResponseMessage : DtmResponseMessage
    {
        public GetUipStreamResponseMessage(String invokeId, UipDownloadResult result)
        {
            this.InvokeId = invokeId;
            this.UipDownloadResult = result;
        }
        [DataMember]
        public String InvokeId { get; set; }
        [DataMember]
        public UipDownloadResult UipDownloadResult { get; set; }
    }

    /// <summary>
    /// Carries only InstanceId and InvokeId. Nothing else in this type names the operation being
    /// cancelled.
    /// </summary>
    [DataContractAttribute]
    public sealed class CancelRequestMessage : DtmRequestMessage
    {
        public CancelRequestMessage(string instanceId, String invokeId)
        {
            this.InstanceId = instanceId;
            this.InvokeId = invokeId;
        }
        [DataMember]
        public string InstanceId { get; set; }
        [DataMember]
        public String InvokeId { get; set; }
    }

    /// <summary>
    /// Reply with no payload beyond the InvokeId.
    /// </summary>
    [DataContractAttribute]
    public sealed class VoidResponseMessage : DtmResponseMessage
    {
        public VoidResponseMessage(String invokeId)
        {
            this.InvokeId = invokeId;
        }
        [DataMember]
        public String InvokeId { get; set; }
    }


    /// <summary>
    /// Event for a subscription. Unlike the responses it has no InvokeId, so only SubscriptionId
    /// links it to its subscription. This class and ActionRequestMessage are not sealed, unlike the
    /// request and response classes above.
    /// </summary>
    [DataContractAttribute]
    public class DataChangeCallbackMessage : DtmEventMessage
    {
        /// <summary>
        /// The values argument becomes ChangedData, which is also the serialized name.
        /// </summary>
        public DataChangeCallbackMessage(SubscriptionId subscriptionId, uDTMList<ChangeNotificationData> values)
        {
            this.SubscriptionId = subscriptionId;
            this.ChangedData = values;
        }

        [DataMember]
        public SubscriptionId SubscriptionId { get; set; }
        [DataMember]
        public uDTMList<ChangeNotificationData> ChangedData { get; set; }
    }
    /// <summary>
    /// Wraps a sender and its BuiltinArgs as an event message, with no instance or invoke id.
    /// </summary>
    [DataContractAttribute]
    public class ActionRequestMessage : DtmEventMessage
    {
        public ActionRequestMessage(Object sender, BuiltinArgs args)
        {
            this.Sender = sender;
            this.Arguments = args;
        }

        /// <summary>
        /// Sender is typed Object, so the data contract serializer can only write it when its
        /// runtime type is a type known to that serializer.
        /// </summary>
        [DataMember]
        public Object Sender { get; set; }
        [DataMember]
        public BuiltinArgs Arguments { get; set; }

    }

    /// <summary>
    /// Plain catalog record with the implicit parameterless constructor. It derives from no message
    /// base class, and all six of its members are required strings.
    /// </summary>
    [DataContractAttribute]
    public class UDtmCatalog
    {
        /// <summary>
        /// With IsRequired = true, the data contract serializer throws during deserialization if
        /// this member is absent from the incoming data. The same holds for the other five
        /// properties.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string DeviceTypeId
        {
            get; set;
        }
        [DataMember(IsRequired = true)]
        public string DataSetFormatId
        {
            get; set;
        }
        [DataMember(IsRequired = true)]
        public string VendorId
        {
            get; set;
        }
        [DataMember(IsRequired = true)]
        public string ModelId
        {
            get; set;
        }
        [DataMember(IsRequired = true)]
        public string PackageId
        {
            get; set;
        }
        /// <summary>
        /// Version is kept as a string, so no version comparison or parsing happens in this type.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Version
        {
            get; set;
        }

    }
    /// <summary>
    /// The only request here with no InstanceId. Its InvokeId is marked IsRequired, so
    /// deserializing a message without it fails.
    /// </summary>
    [DataContractAttribute]
    public class GetPackageInfoRequestMessage : DtmRequestMessage
    {
        public GetPackageInfoRequestMessage(string invokeId)
        {
            InvokeId = invokeId;
        }
        [DataMember(IsRequired = true)]
        public string InvokeId
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Response carrying PackageInfo, and the only response here without an InvokeId. Nothing in it
    /// identifies which GetPackageInfoRequestMessage it answers.
    /// </summary>
    [DataContractAttribute]
    public class GetPackageInfoMessage : DtmResponseMessage
    {
        public GetPackageInfoMessage(PackageInfo packageInfo)
        {
            // IsRequired on PackageInfo governs whether the member is present when reading. It
            // does not stop this constructor from storing a null.
            PackageInfo = packageInfo;
        }
        [DataMember(IsRequired = true)]
        public PackageInfo PackageInfo
        {
            get;
            set;
        }
    }
}
