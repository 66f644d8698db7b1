// Stand-in for the FDT frame application that hosts the DTM: the DTM component it hands to the DTM (runtime
// information, functions whose UI function events it records, logger, frame UI), the online and offline
// communication, and the UI messaging that hands a user interface function's request messages to the DTM's
// connector and the DTM's events back. Plain: it records what the DTM shows and sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Fdt;
using Fdt.Dtm;
using Fdt.Dtm.CommonComponent.Contract;
using Fdt.Dtm.CommonComponent.Contract.UserInterface;
using Fdt.Dtm.CommonComponent.Infrastructure.DtmOperations;
using uDTM.Common;
using uDTM.Common.DtmCommunication;
using uDTM2.Base.Common;

namespace Frame
{
    /// <summary>The frame's installation of the DTM's FDI packages (the sample package shipped beside this assembly).</summary>
    public static class DtmSetup
    {
        /// <summary>Copies the packages to where the DTM looks for them: the common application data of its vendor and name.</summary>
        public static string InstallPackages(IdentityInfo dtmIdentity)
        {
            string source = Path.Combine(Path.GetDirectoryName(typeof(DtmSetup).Assembly.Location), "Package");
            string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), dtmIdentity.Vendor, dtmIdentity.Name, "Package");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy, true);
            }

            return target;
        }
    }

    public class DtmComponent : IDtmComponent, IRuntimeInformation, IDtmFunctions, IDtmLogger, IFrameApplication
    {
        public DtmComponent(string dtmRootPath, IdentityInfo dtmIdentity, object dtmSystemTag)
        {
            DtmRootPath = dtmRootPath;
            DtmIdentity = dtmIdentity;
            DtmSystemTag = dtmSystemTag;
        }

        public IRuntimeInformation RuntimeInformation => this;

        public IDtmFunctions Functions => this;

        public IDtmLogger Logger => this;

        public IFrameApplication FrameApplication => this;

        public IFrameUi FrameUi => new FrameUi(Messages);

        public string DtmRootPath { get; }

        public IdentityInfo DtmIdentity { get; }

        public object DtmSystemTag { get; }

        /// <summary>The UI function events the DTM sent, in order.</summary>
        public List<DtmEventMessage> Events { get; } = new List<DtmEventMessage>();

        /// <summary>The messages the DTM showed in the frame's message box.</summary>
        public List<string> Messages { get; } = new List<string>();

        public List<string> Errors { get; } = new List<string>();

        public event Action<DtmEventMessage> EventSent;

        public void SendUiFunctionEvent(DtmEventMessage eventMessage)
        {
            lock (Events)
            {
                Events.Add(eventMessage);
            }

            EventSent?.Invoke(eventMessage);
        }

        public void LogError(object sender, string message)
        {
            lock (Errors)
            {
                Errors.Add(message);
            }
        }

        public void LogError(object sender, Exception exception, string message) => LogError(sender, message + " " + exception.Message);
    }

    public class FrameUi : IFrameUi
    {
        private readonly List<string> _Messages;

        public FrameUi(List<string> messages) { _Messages = messages; }

        public MessageBoxResult ShowMessageBox(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            _Messages.Add(messageBoxText);
            return MessageBoxResult.OK;
        }
    }

    public class OnlineCommunication : IOnlineCommunication
    {
        public Device Device { get; } = new Device();
    }

    public class OfflineCommunication : IOfflineCommunication { }

    /// <summary>The UI messaging of a user interface function, joined to the DTM's connector.</summary>
    public class UiMessaging : IDtmUiMessaging
    {
        private readonly UserInterfaceConnectorBase _Connector;

        public UiMessaging(DtmComponent dtmComponent, UserInterfaceConnectorBase connector)
        {
            _Connector = connector;
            dtmComponent.EventSent += eventMessage => DtmSpecificEventOccured?.Invoke(new FdtList<DtmEventMessage> { eventMessage });
        }

        public event DtmSpecificEventHandler DtmSpecificEventOccured;

        public IAsyncResult BeginSendMessages(FdtList<DtmRequestMessage> requestMessages, DtmOperationCancellationToken cancellationToken = null, AsyncCallback callback = null, object asyncState = null)
        {
            var operation = new AsyncOperation<IEnumerable<DtmResponseMessage>>(callback, asyncState);
            try
            {
                operation.Complete(_Connector.SendMessages(requestMessages).Wait());
            }
            catch (Exception exception)
            {
                operation.HandleException(exception);
            }

            return operation;
        }

        public Fdt.ServiceContract.DtmInterfaces.Ui.FdtList<DtmResponseMessage> EndSendMessages(IAsyncResult asyncResult) =>
            new Fdt.ServiceContract.DtmInterfaces.Ui.FdtList<DtmResponseMessage>(((AsyncOperation<IEnumerable<DtmResponseMessage>>)asyncResult).Wait());
    }
}
