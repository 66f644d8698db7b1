/*
 * Builds a device DTM fixture for tests. Packages are installed for the configured identity, then
 * a DeviceDtmDeviceModel is created over a DtmComponent in the temp folder, with online and
 * offline communication, and its business object model is exposed as Bo. The constructor can run
 * initialization, and any error message from it lands in Error. Connect then enables communication
 * and marks the model online. Static helpers look up data ids and build FDT read and write request
 * lists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Fdt;
using Fdt.Dtm;
using Fdt.Dtm.DataAccess;
using Frame;
using MelnoTor.Bo;
using MelnoTor.Configuration;
using uDTM.Common.DtmCommunication;
using uDTM2.Base;
using uDTM2.Base.Common;
using uDTM2.Base.DeviceDtm;
using uFDI.Infrastructure.Datatypes;

namespace MelnoTor.Tests
{
    /// <summary>A DTM as the frame creates it through DeviceDtmDeviceModel, with the frame's stand-ins.</summary>
    internal class Dtm
    {
        public static readonly IdentityInfo Identity = new DeviceDtmConfiguration().DtmIdentity;

        /// <summary>
        /// The temp folder serves as the component's directory, and "GA-101" is passed as its third
        /// argument.
        /// </summary>
        public readonly DtmComponent Component = new DtmComponent(Path.GetTempPath(), Identity, "GA-101");
        public readonly OnlineCommunication Online = new OnlineCommunication();
        public readonly DeviceDtmDeviceModel Model;
        public readonly IUDeviceDtmBOModel2 Bo;
        public string Error;

        public Dtm(bool initialize = true)
        {
            // This runs for every instance, before the model is built from the component.
            DtmSetup.InstallPackages(Identity);
            Model = new DeviceDtmDeviceModel(Component, Online, new OfflineCommunication(), 1033);
            Bo = Model.BusinessObjectModel;
            // Passing false skips initialization, so a test can call Bo on an uninitialized DTM.
            if (initialize && !Initialize(Identity.Name))
            {
                throw new InvalidOperationException("The DTM did not initialize: " + Error);
            }
        }

        /// <summary>
        /// This is the device behind the online communication; tests set values on it directly.
        /// </summary>
        public Device Device => Online.Device;

        /// <summary>
        /// End is called on Begin's result straight away, so this runs as one call. The callback
        /// keeps the last message in Error, which the constructor puts into its exception.
        /// </summary>
        public bool Initialize(string dtmName) => Bo.EndInitialize(Bo.BeginInitialize(dtmName, message => Error = message, null, null));

        public void Connect()
        {
            if (!Bo.EndEnableCommunication(Bo.BeginEnableCommunication(null, null)))
            {
                throw new InvalidOperationException("The DTM did not connect.");
            }

            // The status changes only after EnableCommunication reports success.
            Model.CommunicationStatus = CommunicationStatus.Online;
        }

        /// <summary>The connector, which the DTM creates once it is initialized.</summary>
        public UserInterfaceConnectorBase Connector
        {
            get
            {
                var watch = Stopwatch.StartNew();
                // This polls every 10 ms for up to 10 seconds and returns null if no connector
                // appears in that time.
                while (Model.UserInterfaceConnector == null && watch.Elapsed < TimeSpan.FromSeconds(10))
                {
                    Thread.Sleep(10);
                }

                return Model.UserInterfaceConnector;
            }
        }

        /// <summary>The FDT id of a data item by its node path.</summary>
        public static string IdOf(DataInfo dataInfo, string nodePath) => dataInfo.DeviceDataItems.Find(item => item.Name == nodePath).Id;

        /// <summary>
        /// One ReadRequest is made per id, in the given order; no ids gives an empty list.
        /// </summary>
        public static FdtList<ReadRequest> Reads(params string[] ids)
        {
            var requests = new FdtList<ReadRequest>();
            foreach (string id in ids)
            {
                requests.Add(new ReadRequest { DataId = id });
            }

            return requests;
        }

        /// <summary>
        /// The list holds exactly one request.
        /// </summary>
        public static FdtList<WriteRequest> Write(string id, DataValue value) => new FdtList<WriteRequest> { new WriteRequest { DataId = id, DataValue = value } };
    }
}
