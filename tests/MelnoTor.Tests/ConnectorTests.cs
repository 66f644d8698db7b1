/*
 * Sends the UI's requests to a connected DTM and checks the responses and the events the component
 * records. The constructor wires a UiMessaging to the Dtm's component and connector, fetches the
 * instance id from the package info, and only then connects. Every later request carries that
 * instance id and a new request id. Send puts one message into a list, waits for the answers, and
 * casts the single response to the expected type. Tests cover browsing, edit contexts,
 * subscriptions, locks, direct access, actions, the UIP stream and cancelling.
 */
using System;
using System.IO;
using System.Linq;
using Fdt;
using Fdt.Dtm;
using Frame;
using uDTM2.Base.DeviceDtm;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.ActionManagement;
using uFdiDtm2.Messages;
using Xunit;

namespace MelnoTor.Tests
{
    /// <summary>The UI's requests, through the frame's UI messaging and the connector the DTM creates.</summary>
    public class ConnectorTests
    {
        private const string Damping = "/ParameterSet/damping";
        /// <summary>
        /// xUnit creates a new test class object for each test, so each test gets its own Dtm,
        /// device and messaging.
        /// </summary>
        private readonly Dtm _Dtm = new Dtm();
        private readonly UiMessaging _Messaging;
        private readonly string _InstanceId;

        public ConnectorTests()
        {
            _Messaging = new UiMessaging(_Dtm.Component, _Dtm.Connector);
            _InstanceId = Send<GetPackageInfoMessage>(new GetPackageInfoRequestMessage(Id())).PackageInfo.InstanceInfo.InstanceId;
            _Dtm.Connect();
        }

        /// <summary>
        /// Each request gets a new id. The cancel test keeps one id so that it can refer back to
        /// its browse request.
        /// </summary>
        private static string Id() => Guid.NewGuid().ToString();

        /// <summary>
        /// A response of another type than T makes the cast throw.
        /// </summary>
        private T Send<T>(DtmRequestMessage message) where T : DtmResponseMessage =>
            (T)_Messaging.EndSendMessages(_Messaging.BeginSendMessages(new FdtList<DtmRequestMessage> { message })).Single();

        /// <summary>
        /// Reads the Value attribute of one node in the given edit context and returns the single
        /// result's value.
        /// </summary>
        private DataValue Read(EditContextReference context, string nodePath) => Send<ReadResponseMessage>(new ReadRequestMessage(_InstanceId, Id(), context,
            new uDTMList<ReadSpecifier> { new ReadSpecifier(new NodeSpecifier(nodePath, true), AttributeType.Value) }, false, 0)).ReadResults.Single().Value;

        private void Write(EditContextReference context, string nodePath, DataValue value) => Send<WriteResponseMessage>(new WriteRequestMessage(_InstanceId, Id(), context,
            new uDTMList<WriteSpecifier> { new WriteSpecifier(new NodeSpecifier(nodePath, true), value) }, false));

        /// <summary>
        /// Each new edit context is opened over the online parameters.
        /// </summary>
        private EditContextReference CreateEditContext() =>
            Send<CreateEditContextResponseMessage>(new CreateEditContextRequestMessage(_InstanceId, Id(), EditContextReference.OnlineParameters)).EditContextReference;

        [Fact]
        public void RegisteringAFunctionSendsTheSystemTagAndTheUseOfOnlineFunctions()
        {
            _Dtm.Connector.RegisterFunction(1230, Guid.NewGuid());
            // Registering a function sends exactly one system tag event, "GA-101", and one event
            // allowing the online functions.
            Assert.Equal("GA-101", _Dtm.Component.Events.OfType<DtmSystemTagMessage>().Single().SystemTag);
            Assert.True(_Dtm.Component.Events.OfType<UseOfOnlineFunctionAllowedMessage>().Single().IsAllowed);
        }

        [Fact]
        public void BrowseThenWriteInAnEditContextReachesTheDeviceOnlyOnCommit()
        {
            var browsed = Send<BrowseResponseMessage>(new BrowseRequestMessage(_InstanceId, Id(), EditContextReference.OfflineParameters, new NodeSpecifier("/offline_root_menu", false)));
            // The offline root menu gives two parameters and then a sub-menu's UID path, in that
            // order.
            Assert.Equal(new[] { "/ParameterSet/tag", "/ParameterSet/gas_type", "/offline_alarm_menu/UID" }, browsed.BrowseResults.Select(result => result.NodePath));

            EditContextReference context = CreateEditContext();
            Write(context, Damping, new FloatValue(8));
            // The written 8 is seen only inside the edit context; the online parameters still read
            // the device's 2.
            Assert.Equal((8f, 2f), (Read(context, Damping).Value, Read(EditContextReference.OnlineParameters, Damping).Value));
            var committed = Send<CommitEditContextResponseMessage>(new CommitEditContextRequestMessage(_InstanceId, Id(), context, true));
            Assert.Empty(committed.CommitResult.FailedParameters);
            // The commit lists no failed parameters, and only then does the device hold 8.
            Assert.Equal(8f, _Dtm.Device.Values[Damping].Value);

            EditContextReference closed = CreateEditContext();
            Write(closed, Damping, new FloatValue(9));
            // Closing the context without a commit drops its 9, so the device keeps the committed
            // 8.
            Send<VoidResponseMessage>(new CloseEditContextRequestMessage(_InstanceId, Id(), closed));
            Assert.Equal(8f, _Dtm.Device.Values[Damping].Value);
        }

        [Fact]
        public void CommitListsAValueOutOfRangeAmongTheFailedParameters()
        {
            EditContextReference context = CreateEditContext();
            Write(context, Damping, new FloatValue(600));
            var failed = Send<CommitEditContextResponseMessage>(new CommitEditContextRequestMessage(_InstanceId, Id(), context, true)).CommitResult.FailedParameters.Single();
            // The out-of-range 600 is listed under damping's path with the status code the test
            // expects, and the device keeps 2.
            Assert.Equal((Damping, 14483456u), (failed.Name, failed.StatusCode));
            Assert.Equal(2f, _Dtm.Device.Values[Damping].Value);
        }

        [Fact]
        public void SubscriptionsSendTheChangesOfMonitoredItems()
        {
            var subscription = Send<CreateSubscriptionResponseMessage>(new CreateSubscriptionRequestMessage(_InstanceId, Id(), EditContextReference.OnlineParameters, 500)).SubscriptionData;
            var items = new uDTMList<MonitoredItemSpecifier> { new MonitoredItemSpecifier { Node = new NodeSpecifier(Damping, true) } };
            MonitoredItemId item = Send<SubscribeResponseMessage>(new SubscribeRequestMessage(_InstanceId, Id(), subscription.SubscriptionId, items, false)).SubscribeResults.Single().MonitoredItemId;

            // A change made on the device produces exactly one data change event, carrying the
            // monitored item's id and the new value 4.
            _Dtm.Device.SetValue(Damping, new FloatValue(4));
            var changed = _Dtm.Component.Events.OfType<DataChangeCallbackMessage>().Single();
            Assert.Equal((item.Id, 4f), (changed.ChangedData.Single().MonitoredItemId.Id, changed.ChangedData.Single().Value.Value));

            Send<UnsubscribeResponseMessage>(new UnsubscribeRequestMessage(_InstanceId, Id(), subscription.SubscriptionId, new uDTMList<MonitoredItemId> { item }));
            _Dtm.Device.SetValue(Damping, new FloatValue(5));
            // After unsubscribing, the change to 5 adds no second event.
            Assert.Single(_Dtm.Component.Events.OfType<DataChangeCallbackMessage>());
            Send<VoidResponseMessage>(new DeleteSubscriptionRequestMessage(_InstanceId, Id(), subscription.SubscriptionId));
        }

        [Fact]
        public void LocksAreExclusiveAndTransferNeedsDirectAccess()
        {
            var node = new NodeSpecifier("/ParameterSet/tag", true);
            Send<VoidResponseMessage>(new InitLockRequestMessage(_InstanceId, Id(), node, "test"));
            // A second lock on a node that is already locked is refused. After ExitLock the node
            // can be locked again.
            Assert.ThrowsAny<Exception>(() => Send<VoidResponseMessage>(new InitLockRequestMessage(_InstanceId, Id(), node, "test")));
            Send<VoidResponseMessage>(new ExitLockRequestMessage(_InstanceId, Id(), node));
            Send<VoidResponseMessage>(new InitLockRequestMessage(_InstanceId, Id(), node, "test"));

            // Transfer is refused until direct access is opened.
            Assert.ThrowsAny<Exception>(() => Send<TransferResponseMessage>(new TransferRequestMessage(_InstanceId, Id(), "00")));
            Send<VoidResponseMessage>(new InitDirectAccessRequestMessage(_InstanceId, Id(), "test"));
            Assert.Equal("00FE60E8E3AF", Send<TransferResponseMessage>(new TransferRequestMessage(_InstanceId, Id(), "00")).Result);
            Send<VoidResponseMessage>(new ExitDirectAccessRequestMessage(_InstanceId, Id(), false));
        }

        [Fact]
        public void AnActionSendsItsRequestAndTakesTheResponse()
        {
            var invoked = Send<InvokeActionResponseMessage>(new InvokeActionRequestMessage(_InstanceId, Id(), EditContextReference.OnlineParameters, Guid.NewGuid(), new NodeSpecifier("/ActionSet/SelfTest", true)));
            // Invoking the self test answers with the byte 0 and records one action request event,
            // whose transaction id the response below must carry.
            Assert.Equal((byte)0, invoked.DataValue.Value);
            var request = (BuiltinArgs)_Dtm.Component.Events.OfType<ActionRequestMessage>().Single().Arguments;
            Assert.StartsWith("The analyzer runs its self test", request.Message);

            Func<SendActionResponseRequestMessage> response = () => new SendActionResponseRequestMessage(_InstanceId, Id(), request.TransactionId, new ActionResponseInfo { Accepted = true });
            Send<VoidResponseMessage>(response());
            // The first response to the transaction is taken. A second response with the same
            // transaction id is refused.
            Assert.ThrowsAny<Exception>(() => Send<VoidResponseMessage>(response()));
        }

        [Fact]
        public void PackageInfoUipStreamAndCancel()
        {
            var packageInfo = Send<GetPackageInfoMessage>(new GetPackageInfoRequestMessage(Id())).PackageInfo;
            string packagePath = DtmSetup.InstallPackages(Dtm.Identity);
            var uip = Send<GetUipStreamResponseMessage>(new GetUipPackageStreamRequestMessage(_InstanceId, Id(), Guid.NewGuid(), packageInfo.CatalogItem.PackageId, packagePath)).UipDownloadResult;
            // The UIP stream must match, byte for byte, the UIP file under the package's folder in
            // the installed package path.
            Assert.Equal(File.ReadAllBytes(Path.Combine(packagePath, packageInfo.CatalogItem.PackageId, "UIP", "ZentariaAdvant.uip")), uip.Data);

            string browseId = Id();
            Send<BrowseResponseMessage>(new BrowseRequestMessage(_InstanceId, browseId, EditContextReference.OnlineParameters, new NodeSpecifier("/device_root_menu", true)));
            // Send waits for the browse to end, so cancelling it afterwards by the same request id
            // is refused.
            Assert.ThrowsAny<Exception>(() => Send<VoidResponseMessage>(new CancelRequestMessage(_InstanceId, browseId)));
        }
    }
}
