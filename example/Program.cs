// The example: a console frame that creates the ZENTARIA Advant DTM through DeviceDtmDeviceModel with the
// frame's stand-ins and runs the commands it reads, one a line (arguments or standard input). "help" lists them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Fdt;
using Fdt.Dtm;
using Fdt.Dtm.Comparison;
using Fdt.Dtm.DataAccess;
using Frame;
using MelnoTor.Bo;
using MelnoTor.Configuration;
using uDTM2.Base;
using uDTM2.Base.Datatypes;
using uDTM2.Base.DeviceDtm;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.ActionManagement;
using uFdiDtm2.Messages;

namespace Example
{
    /// <summary>
    /// Drives the DTM one command at a time. Each line is split into at most three words and run
    /// against the business object model, the process data, the online device or the user interface
    /// connector. State that carries from one command to the next lives in the static fields below.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Commands in the first three lines are handled by Run. The user interface requests are
        /// handled by RunUiRequest.
        /// </summary>
        private const string Help = @"configuration | init [name] | validate | connect | disconnect | status | upload | download
instance | device | read-instance PATH | write-instance PATH VALUE | read-device PATH | write-device PATH VALUE
report [FUNCTION] | online-compare | snapshot | compare | process-data | set-device PATH VALUE | events
UI requests: register | package-info | uip | browse NODE | read PATH | write PATH VALUE | edit | commit | revert | close
subscribe PATH | unsubscribe | lock NODE | unlock NODE | direct-access | transfer HEX | exit-direct-access
action NODE | action-response | cancel INVOKEID";

        private static readonly DeviceDtmConfiguration Configuration = new DeviceDtmConfiguration();
        /// <summary>
        /// The component is created once with the base directory, the DTM identity and the third
        /// argument as given. All commands share it.
        /// </summary>
        private static readonly DtmComponent Component = new DtmComponent(AppDomain.CurrentDomain.BaseDirectory, Configuration.DtmIdentity, "GA-101");
        private static readonly OnlineCommunication Online = new OnlineCommunication();
        private static DeviceDtmDeviceModel _Model;
        private static IUDeviceDtmBOModel2 _Bo;
        private static UiMessaging _Messaging;
        /// <summary>
        /// Set on the first user interface request and reused by every later one.
        /// </summary>
        private static string _InstanceId;
        /// <summary>
        /// Stays null until edit creates an edit context. Until then, user interface requests fall
        /// back to the online parameters.
        /// </summary>
        private static EditContextReference _EditContext;
        /// <summary>
        /// Created by the first subscribe and shared by every subscribed item. Unsubscribe deletes
        /// it and forgets all monitored items.
        /// </summary>
        private static SubscriptionData _Subscription;
        private static List<MonitoredItemId> _MonitoredItems = new List<MonitoredItemId>();
        /// <summary>
        /// Stays null until snapshot is run. Compare passes it on as it is.
        /// </summary>
        private static List<InstanceDataItem> _Snapshot;
        private static string _PackagePath;
        /// <summary>
        /// The number of the component's events already printed, so that events prints only the new
        /// ones.
        /// </summary>
        private static int _EventsShown;

        public static int Main(string[] args)
        {
            // Invariant culture makes printed numbers use the same decimal point that Parse
            // accepts.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            // The packages are installed before the model is created. The returned path is later
            // sent with the UIP request.
            _PackagePath = DtmSetup.InstallPackages(Configuration.DtmIdentity);
            // The constructor creates the business object model and the process data at once. The
            // user interface connector appears only once the business object model reports that it
            // is initialized.
            _Model = new DeviceDtmDeviceModel(Component, Online, new OfflineCommunication(), 1033);
            _Bo = _Model.BusinessObjectModel;
            // Each command-line argument is taken as one whole command line. When there are no
            // arguments, standard input is read to its end.
            IEnumerable<string> lines = args.Length > 0 ? args : ReadLines();
            foreach (string line in lines.Where(l => !string.IsNullOrWhiteSpace(l)))
            {
                Console.WriteLine("> " + line);
                try
                {
                    // The line is split into at most three parts on single spaces, so VALUE keeps
                    // its inner spaces. For example, "write-instance /a/b hello world" gives
                    // write-instance, /a/b and "hello world". A double space yields an empty word.
                    Run(line.Trim().Split(new[] { ' ' }, 3));
                }
                catch (Exception exception)
                {
                    // A failing command prints its message, and the loop goes on with the next
                    // line.
                    Console.WriteLine("error: " + exception.Message);
                }
            }

            // The exit code is 0 even when commands failed.
            return 0;
        }

        private static IEnumerable<string> ReadLines()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                yield return line;
            }
        }

        private static void Run(string[] words)
        {
            // A missing word becomes null, and each command decides what null means.
            string argument = words.Length > 1 ? words[1] : null;
            string value = words.Length > 2 ? words[2] : null;
            switch (words[0])
            {
                case "help":
                    Console.WriteLine(Help);
                    break;
                case "configuration":
                    Configuration.Initialize(AppDomain.CurrentDomain.BaseDirectory);
                    Console.WriteLine($"{Configuration.DtmIdentity.Vendor} {Configuration.DtmIdentity.Name} {Configuration.DtmIdentity.Version} {Configuration.DtmIdentity.Id}");
                    foreach (var deviceType in Configuration.DeviceTypeConfigurations.Cast<Fdt.Dtm.CommonComponent.Contract.Configuration.DeviceTypeConfiguration>())
                    {
                        // The cast and Single expect exactly one HART ident info for each device
                        // type. Anything else fails the command with an error line.
                        var hart = (Fdt.Dtm.CommonComponent.Contract.Configuration.DeviceIdentInfo<Fdt.Dtm.Hart.HartDeviceIdentInfo>)deviceType.DeviceIdentInfos.Single();
                        Console.WriteLine($"device type {deviceType.Identity.Id} HART {hart.Info.ManufacturerId.Value}/{hart.Info.DeviceTypeId.Value} dataset {deviceType.DatasetFormatId.Id}: {deviceType.Descriptor}");
                        Console.WriteLine("icon " + Configuration.GetFdtIcons(new Guid(deviceType.Identity.Id)).Single().IconId);
                    }

                    break;
                case "init":
                    // With no name given, the DTM identity's name is used. Begin and End are
                    // called back to back here, as in every command, so each command blocks until
                    // the DTM finishes.
                    Console.WriteLine(_Bo.EndInitialize(_Bo.BeginInitialize(argument ?? Configuration.DtmIdentity.Name, Console.WriteLine, null, null)));
                    break;
                case "validate":
                    Console.WriteLine(_Bo.EndValidateDevice(_Bo.BeginValidateDevice(Guid.NewGuid(), Console.WriteLine, null, null)));
                    break;
                case "connect":
                    bool connected = _Bo.EndEnableCommunication(_Bo.BeginEnableCommunication(null, null));
                    // The device model's communication status follows the result, so a failed
                    // connect leaves it offline.
                    _Model.CommunicationStatus = connected ? CommunicationStatus.Online : CommunicationStatus.Offline;
                    Console.WriteLine(connected);
                    break;
                case "disconnect":
                    Console.WriteLine(_Bo.EndDisableCommunication(_Bo.BeginDisableCommunication(null, null)));
                    // The status is set to offline whatever result was printed.
                    _Model.CommunicationStatus = CommunicationStatus.Offline;
                    break;
                case "status":
                    Console.WriteLine(_Bo.EndGetDeviceStatus(_Bo.BeginGetDeviceStatus(null, null)).StatusFlag);
                    break;
                case "upload":
                    // The progress, abort and message callbacks each print to the console.
                    // Download below uses the same three.
                    Console.WriteLine(_Bo.EndUploadRequest(_Bo.BeginUploadRequest(Guid.NewGuid(), p => Console.WriteLine($"{p.Percentage}% {p.Message}"), a => Console.WriteLine("aborted: " + a.Message), Console.WriteLine, null, null)));
                    break;
                case "download":
                    Console.WriteLine(_Bo.EndDownloadRequest(_Bo.BeginDownloadRequest(Guid.NewGuid(), p => Console.WriteLine($"{p.Percentage}% {p.Message}"), a => Console.WriteLine("aborted: " + a.Message), Console.WriteLine, null, null)));
                    break;
                case "instance":
                    Print(InstanceData());
                    break;
                case "device":
                    Print(DeviceData());
                    break;
                case "read-instance":
                    // The path is looked up by name in the data info to get its data item id. An
                    // unknown path throws ArgumentException.
                    Print(_Bo.EndSingleInstanceRead(_Bo.BeginSingleInstanceRead(Reads(IdOf(InstanceData(), argument)), p => { }, null, null)));
                    break;
                case "write-instance":
                    // Parse takes the type from the online device's value at the same path, so
                    // write-instance also needs that path on the device.
                    Print(_Bo.EndSingleInstanceWrite(_Bo.BeginSingleInstanceWrite(Writes(IdOf(InstanceData(), argument), Parse(argument, value)), p => { }, null, null)));
                    break;
                case "read-device":
                    Print(_Bo.EndSingleDeviceRead(_Bo.BeginSingleDeviceRead(Reads(IdOf(DeviceData(), argument)), p => { }, null, null)));
                    break;
                case "write-device":
                    Print(_Bo.EndSingleDeviceWrite(_Bo.BeginSingleDeviceWrite(Writes(IdOf(DeviceData(), argument), Parse(argument, value)), p => { }, null, null)));
                    break;
                case "report":
                    // The report function defaults to 1, and a non-numeric argument throws
                    // FormatException. A null report prints no groups and then "no report".
                    ReportParameters report = _Bo.EndReport(_Bo.BeginReport(int.Parse(argument ?? "1"), AppDomain.CurrentDomain.BaseDirectory, p => { }, null, null));
                    foreach (ReportGroupInfo group in report?.ReportGroupInfo ?? new List<ReportGroupInfo>())
                    {
                        Console.WriteLine(group.GroupName);
                        group.Parameters.ForEach(p => Console.WriteLine($"  {p.Name} = {p.Value} {p.Unit} [{p.LowerLimitValue}..{p.UpperLimitValue}] {p.State}"));
                    }

                    Console.WriteLine(report == null ? "no report" : "image " + report.ImagePath);
                    break;
                case "online-compare":
                    Print(_Bo.EndOnlineCompare(_Bo.BeginOnlineCompare(Guid.NewGuid(), p => { }, null, null)));
                    break;
                case "snapshot":
                    // Reads every value of the instance data set now, for a later compare.
                    _Snapshot = DataSet();
                    Console.WriteLine($"{_Snapshot.Count} values kept");
                    break;
                case "compare":
                    // With no earlier snapshot, null is passed as the first data set.
                    Print(_Bo.EndCompare(_Bo.BeginCompare(Guid.NewGuid(), _Snapshot, DataSet(), p => { }, null, null)));
                    break;
                case "process-data":
                    // Lists the process data items of every entry returned for Guid.Empty.
                    foreach (var info in _Model.ProcessData.InitializeProcessDataInfo(Guid.Empty).Values.SelectMany(i => i.ProcessDataItems))
                    {
                        Console.WriteLine($"{info.Id} {info.Label} {info.Descriptor}");
                    }

                    break;
                case "set-device":
                    // Changes the online device directly rather than through the DTM, so later
                    // device reads or uploads see the new value.
                    Online.Device.SetValue(argument, Parse(argument, value));
                    Console.WriteLine($"{argument} = {Online.Device.Values[argument]}");
                    break;
                case "events":
                    List<DtmEventMessage> events;
                    // The events are read and the count is taken under one lock on the list. No
                    // event can then be skipped or printed twice between the two steps.
                    lock (Component.Events)
                    {
                        events = Component.Events.Skip(_EventsShown).ToList();
                        _EventsShown = Component.Events.Count;
                    }

                    events.ForEach(e => Console.WriteLine(Describe(e)));
                    break;
                default:
                    // Every word not matched above is treated as a user interface request.
                    RunUiRequest(words[0], argument, value);
                    break;
            }
        }

        private static void RunUiRequest(string command, string argument, string value)
        {
            // The messaging and the instance id are set up on the first request only. Before init
            // the connector is null, this throws, and _Messaging stays null, so the next request
            // tries again.
            if (_Messaging == null)
            {
                _Messaging = new UiMessaging(Component, _Model.UserInterfaceConnector ?? throw new InvalidOperationException("init the DTM first"));
                _InstanceId = ((GetPackageInfoMessage)Send(new GetPackageInfoRequestMessage(NewId()))).PackageInfo.InstanceInfo.InstanceId;
            }

            // One invoke id is made per request and printed at the end, so it can be handed to
            // cancel.
            EditContextReference context = _EditContext ?? EditContextReference.OnlineParameters;
            string invokeId = NewId();
            DtmResponseMessage response;
            switch (command)
            {
                case "register":
                    // Registers a function with the connector, then prints the events this raised.
                    // Returning here skips the "ok" line.
                    _Model.UserInterfaceConnector.RegisterFunction(1230, Guid.NewGuid());
                    Run(new[] { "events" });
                    return;
                case "package-info":
                    var package = ((GetPackageInfoMessage)Send(new GetPackageInfoRequestMessage(invokeId))).PackageInfo;
                    Console.WriteLine($"{package.CatalogItem.GetDeviceName()} {package.CatalogItem.ManufacturerName} {package.CatalogItem.Version} {package.CatalogItem.PackageId} instance {package.InstanceInfo.InstanceId} {package.InstanceInfo.LicenseType}");
                    package.InstanceInfo.EntryPoints.ForEach(e => Console.WriteLine("  entry point " + e.RootMenuPath));
                    return;
                case "uip":
                    string packageId = ((GetPackageInfoMessage)Send(new GetPackageInfoRequestMessage(NewId()))).PackageInfo.CatalogItem.PackageId;
                    // The package id comes from a fresh package info request. The path comes from
                    // the package installation done at start.
                    response = Send(new GetUipPackageStreamRequestMessage(_InstanceId, invokeId, Guid.NewGuid(), packageId, _PackagePath));
                    Console.WriteLine($"{((GetUipStreamResponseMessage)response).UipDownloadResult.Data.Length} bytes");
                    return;
                case "browse":
                    response = Send(new BrowseRequestMessage(_InstanceId, invokeId, context, new NodeSpecifier(argument, true)));
                    ((BrowseResponseMessage)response).BrowseResults.ForEach(b => Console.WriteLine("  " + b.NodePath));
                    break;
                case "read":
                    var reads = new uDTMList<ReadSpecifier> { new ReadSpecifier(new NodeSpecifier(argument, true), AttributeType.Value) };
                    ((ReadResponseMessage)Send(new ReadRequestMessage(_InstanceId, invokeId, context, reads, false, 0))).ReadResults.ForEach(r => Console.WriteLine($"  {r.Value} {r.StatusCode}"));
                    break;
                case "write":
                    var writes = new uDTMList<WriteSpecifier> { new WriteSpecifier(new NodeSpecifier(argument, true), Parse(argument, value)) };
                    ((WriteResponseMessage)Send(new WriteRequestMessage(_InstanceId, invokeId, context, writes, false))).WriteResults.ForEach(w => Console.WriteLine($"  {(StatusCode)w.ResultCode}"));
                    break;
                case "edit":
                    // Always opened on the online parameters. The returned reference becomes the
                    // context of the following browse, read, write, commit, close, subscribe and
                    // action requests.
                    _EditContext = ((CreateEditContextResponseMessage)Send(new CreateEditContextRequestMessage(_InstanceId, invokeId, EditContextReference.OnlineParameters))).EditContextReference;
                    break;
                case "commit":
                case "revert":
                    // Commit and revert both send the commit request. ApplyChanges is true only
                    // for commit, so revert drops the changes and never brings up the loop
                    // warning.
                    var commit = ((CommitEditContextResponseMessage)Send(new CommitEditContextRequestMessage(_InstanceId, invokeId, context, command == "commit"))).CommitResult;
                    commit.FailedParameters.ForEach(f => Console.WriteLine($"  failed {f.Label} ({f.Name}) {f.StatusCode}: {f.ErrorMessage}"));
                    // Prints the messages the component collected during the request, then clears
                    // them, so each commit or revert shows only its own.
                    Component.Messages.ForEach(m => Console.WriteLine("  message box: " + m));
                    Component.Messages.Clear();
                    break;
                case "close":
                    Send(new CloseEditContextRequestMessage(_InstanceId, invokeId, context));
                    // Later requests fall back to the online parameters.
                    _EditContext = null;
                    break;
                case "subscribe":
                    // The subscription is created only on the first subscribe. Later subscribes
                    // add their items to it.
                    _Subscription = _Subscription ?? ((CreateSubscriptionResponseMessage)Send(new CreateSubscriptionRequestMessage(_InstanceId, NewId(), context, 500))).SubscriptionData;
                    var items = new uDTMList<MonitoredItemSpecifier> { new MonitoredItemSpecifier { Node = new NodeSpecifier(argument, true) } };
                    // The monitored item ids are kept so that unsubscribe can remove them all in
                    // one request.
                    _MonitoredItems.AddRange(((SubscribeResponseMessage)Send(new SubscribeRequestMessage(_InstanceId, invokeId, _Subscription.SubscriptionId, items, false))).SubscribeResults.Select(r => r.MonitoredItemId));
                    break;
                case "unsubscribe":
                    Send(new UnsubscribeRequestMessage(_InstanceId, invokeId, _Subscription.SubscriptionId, new uDTMList<MonitoredItemId>(_MonitoredItems)));
                    // The subscription is deleted after its items are unsubscribed. The fields are
                    // then reset, so the next subscribe creates a new one.
                    Send(new DeleteSubscriptionRequestMessage(_InstanceId, NewId(), _Subscription.SubscriptionId));
                    _Subscription = null;
                    _MonitoredItems.Clear();
                    break;
                case "lock":
                    Send(new InitLockRequestMessage(_InstanceId, invokeId, new NodeSpecifier(argument, true), "example"));
                    break;
                case "unlock":
                    Send(new ExitLockRequestMessage(_InstanceId, invokeId, new NodeSpecifier(argument, true)));
                    break;
                case "direct-access":
                    Send(new InitDirectAccessRequestMessage(_InstanceId, invokeId, "example"));
                    break;
                case "transfer":
                    // The argument is sent unchanged as the transfer data.
                    Console.WriteLine("  " + ((TransferResponseMessage)Send(new TransferRequestMessage(_InstanceId, invokeId, argument))).Result);
                    break;
                case "exit-direct-access":
                    Send(new ExitDirectAccessRequestMessage(_InstanceId, invokeId, true));
                    break;
                case "action":
                    // Prints the action's value, then the events the action raised, such as an
                    // action request that action-response can answer.
                    Console.WriteLine("  " + ((InvokeActionResponseMessage)Send(new InvokeActionRequestMessage(_InstanceId, invokeId, context, Guid.NewGuid(), new NodeSpecifier(argument, true)))).DataValue);
                    Run(new[] { "events" });
                    break;
                case "action-response":
                    BuiltinArgs request;
                    lock (Component.Events)
                    {
                        // Takes the most recent action request. Last throws when none has been
                        // raised yet, and the command then prints an error.
                        request = Component.Events.OfType<ActionRequestMessage>().Last().Arguments;
                    }

                    // Always accepts, quoting the request's transaction id.
                    Send(new SendActionResponseRequestMessage(_InstanceId, invokeId, request.TransactionId, new ActionResponseInfo { Accepted = true }));
                    break;
                case "cancel":
                    // Cancels the request whose invoke id is given. The argument is the id printed
                    // by an earlier request.
                    Send(new CancelRequestMessage(_InstanceId, argument));
                    break;
                default:
                    // Returns without the "ok" line, since no request was sent.
                    Console.WriteLine("unknown command; help lists them");
                    return;
            }

            Console.WriteLine("  ok, invoke id " + invokeId);
        }

        /// <summary>
        /// Each request is sent alone, and exactly one response is expected, otherwise Single
        /// throws. Callers cast the response to the type they expect, so a different response type
        /// fails that command.
        /// </summary>
        private static DtmResponseMessage Send(DtmRequestMessage message) => _Messaging.EndSendMessages(_Messaging.BeginSendMessages(new FdtList<DtmRequestMessage> { message })).Single();

        private static string NewId() => Guid.NewGuid().ToString();

        private static DataInfo InstanceData() => _Bo.EndGetInstanceDataInfo(_Bo.BeginGetInstanceDataInfo(p => { }, null, null));

        private static DataInfo DeviceData() => _Bo.EndGetDeviceDataInfo(_Bo.BeginGetDeviceDataInfo(p => { }, null, null));

        /// <summary>
        /// The first item whose name equals the path gives the id.
        /// </summary>
        private static string IdOf(DataInfo dataInfo, string nodePath) =>
            (dataInfo.DeviceDataItems.Find(item => item.Name == nodePath) ?? throw new ArgumentException("no data item " + nodePath)).Id;

        private static FdtList<ReadRequest> Reads(string id) => new FdtList<ReadRequest> { new ReadRequest { DataId = id } };

        private static FdtList<WriteRequest> Writes(string id, DataValue value) => new FdtList<WriteRequest> { new WriteRequest { DataId = id, DataValue = value } };

        /// <summary>The instance data set's values, as a frame hands a data set in for comparison.</summary>
        private static List<InstanceDataItem> DataSet()
        {
            DataInfo dataInfo = InstanceData();
            // One read is made for each item of the instance data set, so a single call returns
            // all values.
            var reads = new FdtList<ReadRequest>(dataInfo.DeviceDataItems.Select(item => new ReadRequest { DataId = item.Id }));
            var values = _Bo.EndSingleInstanceRead(_Bo.BeginSingleInstanceRead(reads, p => { }, null, null));
            // Each value is mapped back to its item's name by id. A null DataValue gives a null
            // value.
            return values.Select(v => new InstanceDataItem { Name = dataInfo.DeviceDataItems.Find(i => i.Id == v.DataId).Name, Value = v.DataValue?.Value }).ToList();
        }

        /// <summary>A value of the parameter's data type (as the device holds it).</summary>
        private static DataValue Parse(string nodePath, string text)
        {
            // The type comes from the online device's value at the path. Only Float and Byte are
            // parsed, and every other type is sent as a string.
            switch (Online.Device.Values[nodePath].DataType)
            {
                case DataType.Float:
                    // For example, "12.5" becomes a FloatValue of 12.5. Text that isn't a number
                    // throws FormatException, and the command prints an error.
                    return new FloatValue(float.Parse(text, CultureInfo.InvariantCulture));
                case DataType.Byte:
                    return new ByteValue(byte.Parse(text, CultureInfo.InvariantCulture));
                default:
                    return new StringValue(text);
            }
        }

        /// <summary>
        /// Each item is cast to Data to reach its data type and its writable flag.
        /// </summary>
        private static void Print(DataInfo dataInfo) =>
            dataInfo.DeviceDataItems.Cast<Data>().ToList().ForEach(d => Console.WriteLine($"  {d.Id} {d.Name} \"{d.Label}\" {d.DatatypeInfo.Datatype} writable={d.IsWritable}"));

        private static void Print(IEnumerable<ResponseInfo> responses) =>
            responses.ToList().ForEach(r => Console.WriteLine($"  {r.DataId} = {r.DataValue} {r.Quality?.Indicator} {r.ErrorInfo?.Error}"));

        private static void Print(ComparisonResult result)
        {
            Console.WriteLine(result.IsDifferent ? "different" : "equal");
            // A result without details prints only "different" or "equal".
            result.Details?.ForEach(d => Console.WriteLine($"  {d.Label}: {d.Descriptor}"));
        }

        private static string Describe(DtmEventMessage message)
        {
            // The first matching type pattern decides the text.
            switch (message)
            {
                case DtmSystemTagMessage tag:
                    return "system tag " + tag.SystemTag;
                case UseOfOnlineFunctionAllowedMessage allowed:
                    return "use of online functions allowed " + allowed.IsAllowed;
                case DataChangeCallbackMessage changed:
                    return $"data change in subscription {changed.SubscriptionId.Id}: " + string.Join(", ", changed.ChangedData.Select(c => c.Value));
                case ActionRequestMessage request:
                    return "action request: " + request.Arguments.Message;
                default:
                    // Any other event prints only its type name.
                    return message.GetType().Name;
            }
        }
    }
}
