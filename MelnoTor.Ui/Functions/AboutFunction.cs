#region using System

using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Threading;

#endregion using System

#region using uFDI

using Fdt.Deployment;
using Fdt.Dtm;
using Fdt.Dtm.CommonComponent.Contract.Configuration;
using Fdt.Dtm.Functions;
using Fdt.Dtm.Ui;
using Fdt.ServiceContract.DtmInterfaces.Ui;
using uDTM.Common.Logger;
using uDTM2.Base.Common;
using uDTM2.Base.DeviceDtm;
using uFdiDtm.Common;
using uFdiDtm.DeviceUI;
using uFdiDtm2.Messages;

#endregion using uFDI

namespace MelnoTor.Ui.Functions
{
	/// <summary>
	/// AboutFunction class implements the about function and it displays the
	/// UI representing About function.
	/// </summary>
	[DtmUserInterfaceFunction(1230)]
    [DtmUserInterfaceFunctionControl(UiControlType.NetUi, IsModal = false)]
	public class AboutFunction : UserInterfaceFunctionBase
	{
		protected IDeviceUIView _View;

		protected UiDeviceModel _UIDeviceModel;

		protected string _SystemTag;

		private ResourceManager _Resources;

		private PackageInfo _PackageInfo;

        /// <summary>
        /// This method intializes the assets required for the function.
        /// </summary>
        protected override void Initialize(ProgressCallback progress)
        {
			// Package info has to be fetched before CreateControl, which hands it to
			// UiDeviceModel. If the request fails, _PackageInfo stays null and the model is built
			// with null.
			GetPackageInfo();
			// The UI culture is read once, here. Later culture changes do not affect this
			// ResourceManager.
			_Resources = GetResourceManager(Thread.CurrentThread.CurrentUICulture);
		}
        
        /// <summary>
        /// This method creates the UI device.
        /// </summary>
        /// <returns>object</returns>
		public override object CreateControl()
		{
			// The model is created on the first call and reused after that. _SystemTag is passed
			// in only at that moment, so tags received later never reach the model.
			if (_UIDeviceModel == null)
			{
				_UIDeviceModel = new UiDeviceModel(_GuiComponent, _PackageInfo, _SystemTag);
			}

			// The menu to load is the localized "Res_About" string from the manager chosen in
			// Initialize.
			object returnUi = _UIDeviceModel.LoadDeviceUI(_Resources.GetString("Res_About"));
			// A null UI is returned as is, with no Close handler and no standard actions set.
			if (returnUi == null)
			{
				return returnUi;
			}

			// The dispatcher is only taken from a WPF UserControl. For any other type it keeps its
			// previous value.
			if (returnUi is System.Windows.Controls.UserControl)
			{
				_Dispatcher = (returnUi as System.Windows.Controls.UserControl).Dispatcher;
			}

			// The loaded UI is expected to implement IDeviceUIView, because the next line
			// subscribes to its Close event.
			_View = returnUi as IDeviceUIView;
			_View.Close += OnClose; //Close event handler

			// Only Finish is offered, and InvokeStandardAction handles only Finish.
			FdtList<StandardActionItem> typeList = new FdtList<StandardActionItem>();
			typeList.Add(new StandardActionItem(true, StandardActionId.Finish));

			if (_GuiComponent != null)
			{
				_GuiComponent.Function.SetStandardActions(typeList);
			}

			return _View;
		}

        /// <summary>
        /// This method initiates the standard action.
        /// </summary>
        /// <param name="actionId">actionId</param>
        public override void InvokeStandardAction(StandardActionId action)
		{
			// Finish and the view's own close both only ask the frame to close. The frame then
			// calls Close(progress).
			if (action == StandardActionId.Finish && _GuiComponent != null && _GuiComponent.Function != null)
			{
				_GuiComponent.Function.SendCloseRequest(); // We need to send the message to frame
			}
		}

        /// <summary>
        /// This method invokes the custom action.
        /// </summary>
        /// <param name="actionId">actionId</param>
        public override void InvokeCustomAction(int actionId)
		{
			
		}

		private void OnClose()
		{
			if (_GuiComponent != null && _GuiComponent.Function != null)
			{
				_GuiComponent.Function.SendCloseRequest(); // We need to send the message to frame
			}
		}

		/// <summary>
		/// The match is on the exact culture name. A neutral or regional variant falls through to
		/// English, e.g. "de-AT" or "en" both load Resources-EN.
		/// </summary>
		private ResourceManager GetResourceManager(CultureInfo culture)
		{
			if (culture.Name == "en-US")
			{
				return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-EN", typeof(AboutFunction).Assembly);
			}

			if (culture.Name == "ru-RU")
			{
				return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-RU", typeof(AboutFunction).Assembly);
			}

			if (culture.Name == "zh-CN")
			{
				return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-ZH", typeof(AboutFunction).Assembly);
			}

			if (culture.Name == "fr-FR")
			{
				return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-FR", typeof(AboutFunction).Assembly);
			}

			if (culture.Name == "de-DE")
			{
				return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-DE", typeof(AboutFunction).Assembly);
			}

			if (culture.Name == "ja-JP")
			{
				return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-JA", typeof(AboutFunction).Assembly);
			}

			if (culture.Name == "es-ES")
			{
				return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-ES", typeof(AboutFunction).Assembly);
			}

			if (culture.Name == "it-IT")
			{
				return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-IT", typeof(AboutFunction).Assembly);
			}

			return new ResourceManager("MelnoTor.Ui.Resources.Strings.Resources-EN", typeof(AboutFunction).Assembly);
		}

        /// <summary>
        /// This method closes the ui
        /// by unloading.
        /// </summary>
        /// <param name="progress">Progres information call back</param>
        /// <returns>true/false wether its unloaded</returns>
        protected override bool Close(ProgressCallback progress)
        {
            // Unsubscribing here stops a late view Close event from sending another close request.
            // _UIDeviceModel must exist, so CreateControl has to have run before Close.
            _IsCloseRequestFired = true;
            if (_View != null)
            {
                _View.Close -= OnClose;
                _View = null;
            }

            return _UIDeviceModel.UnloadDeviceUI();
        }
        /// <summary>
        /// This method performs the system GUI label changed
        /// </summary>
        public override void OnDtmSystemGuiLabelChanged() { }
		
		/// <summary>
        /// This method sends the system tag and device state changed
        /// messages to the ui.
        /// </summary>
        protected override void SendEventMessages()
		{
			if (_EventMessages == null)
			{
				_GuiComponent.Logger.LogError(this, "About::SendEventMessages:Failed to send the event messages, Event message is null");
				return;
			}

			// get the system tag message 
			DtmEventMessage eventMessage = _EventMessages.Where(E => E is DtmSystemTagMessage).FirstOrDefault();
			// Only the first system tag message in the list is used; any duplicates are ignored.
			if (eventMessage != null && eventMessage is DtmSystemTagMessage)
			{
				_SystemTag = (eventMessage as DtmSystemTagMessage).SystemTag;
			}

			// get DeviceStateChanged Message
			DtmEventMessage onlineMessage = _EventMessages.Where(E => E is StateChangeMessage).FirstOrDefault();
			// The online state is forwarded only once the view exists. A state message that
			// arrives before CreateControl has no effect on the UI.
			if (onlineMessage != null && _View != null)
			{
				_View.OnOnlineStateChanged((onlineMessage as StateChangeMessage).IsStateChanged);
			}
		}
		
		/// <summary>
		/// This method returns the opertaion mode..
		/// </summary>
		/// <returns>UiOperationMode</returns>
		protected override UiOperationMode GetOperationMode()
		{
			return UiOperationMode.Online;
		}

		/// <summary>
		/// This method gets the package info
		/// </summary>
		private void GetPackageInfo()
		{
			// create Request message 
			GetPackageInfoRequestMessage getPackageInfoReq = new GetPackageInfoRequestMessage(Guid.NewGuid().ToString());
			try
			{
				// This blocks the Initialize thread until the host answers. The callback is empty
				// because the result is collected after the wait handle is signalled.
				IAsyncResult sendMessagesResult = _GuiComponent.DtmUiMessaging.BeginSendMessages(new FdtList<DtmRequestMessage> { getPackageInfoReq }, null, delegate { }, null);
				sendMessagesResult.AsyncWaitHandle.WaitOne();

				// end the Send messages
				FdtList<DtmResponseMessage> dtmResponseMessage = _GuiComponent.DtmUiMessaging.EndSendMessages(sendMessagesResult);

				// An empty or missing response leaves _PackageInfo unchanged.
				if (dtmResponseMessage == null || dtmResponseMessage.Count== 0)
				{
					return;
				}

				// Only the first response is inspected.
				var firstPackageInfo = dtmResponseMessage.First() as GetPackageInfoMessage;
				if (firstPackageInfo == null || firstPackageInfo.PackageInfo == null)
				{
					return;
				}

				_PackageInfo = firstPackageInfo.PackageInfo;
			}
			catch (Exception ex)
			{
				// Failures are logged and not rethrown, so Initialize completes without package
				// info.
				_GuiComponent.Logger.LogError(this, string.Format("AboutFunction::Exception occured {0}", ex.ToString()));
			}
		}

		/// <summary>
		/// This method disposes the objects.
		/// </summary>
		/// <param name="disposing"></param>
		[SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "View will be disposed in caller method.")]
		protected override void Dispose(bool disposing)
		{
			// Dispose releases the view and drops the model reference. UnloadDeviceUI is only
			// called from Close.
			if (disposing)
			{
				if (_View != null)
				{
					_View.Dispose();
					_View = null;
				}

				_UIDeviceModel = null;
				_Dispatcher = null;
			}

			base.Dispose(disposing);
		}
	}
}
