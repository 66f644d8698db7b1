// Stand-in for the FDT 2.0 UI messaging contract (Fdt.Dtm.CommonComponent.Contract.UserInterface): how a
// user interface function sends request messages to its DTM and receives the DTM's event messages; and the
// FDT service contract's list (Fdt.ServiceContract.DtmInterfaces.Ui) in which the responses come back.
using System;
using System.Collections.Generic;
using Fdt.Dtm;
using Fdt.Dtm.CommonComponent.Infrastructure.DtmOperations;

namespace Fdt.Dtm.CommonComponent.Contract.UserInterface
{
    public delegate void DtmSpecificEventHandler(FdtList<DtmEventMessage> eventMessages);

    public interface IDtmUiMessaging
    {
        event DtmSpecificEventHandler DtmSpecificEventOccured;

        IAsyncResult BeginSendMessages(FdtList<DtmRequestMessage> requestMessages, DtmOperationCancellationToken cancellationToken = null, AsyncCallback callback = null, object asyncState = null);

        Fdt.ServiceContract.DtmInterfaces.Ui.FdtList<DtmResponseMessage> EndSendMessages(IAsyncResult asyncResult);
    }
}

namespace Fdt.ServiceContract.DtmInterfaces.Ui
{
    /// <summary>A list of FDT items as the UI service contract gives it.</summary>
    public class FdtList<T> : Fdt.FdtList<T>
    {
        public FdtList() { }

        public FdtList(IEnumerable<T> items) : base(items) { }
    }
}
