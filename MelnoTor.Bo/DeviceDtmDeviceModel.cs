namespace MelnoTor.Bo
{
    using Fdt.Dtm.CommonComponent.Contract;
    using MelnoTor.Bo.DeviceModel;
    using uDTM.Common.DtmCommunication;
    using uDTM2.Base.Common;

    /// <summary>
    /// The device model of the DTM, created by the frame: it creates the business object model, the user
    /// interface connector (when the business object model is initialized) and the process data.
    /// </summary>
    public class DeviceDtmDeviceModel : DeviceModelBase
    {
        #region Private declaration

        /// <summary>
        /// Defines the _DtmComponent
        /// </summary>
        private IDtmComponent _DtmComponent;

        /// <summary>
        /// Defines the _DeviceDtmBOModel
        /// </summary>
        private DeviceDtmBOModel _DeviceDtmBOModel;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceDtmDeviceModel"/> class.
        /// </summary>
        /// <param name="dtmComponent">The dtmComponent<see cref="IDtmComponent"/></param>
        /// <param name="onlineCommunication">The onlineCommunication<see cref="IOnlineCommunication"/></param>
        /// <param name="offlineCommunication">The offlineCommunication<see cref="IOfflineCommunication"/></param>
        /// <param name="languageId">The languageId<see cref="int"/></param>
        public DeviceDtmDeviceModel(IDtmComponent dtmComponent, IOnlineCommunication onlineCommunication, IOfflineCommunication offlineCommunication, int languageId)
        {
            _DtmComponent = dtmComponent;
            _DeviceDtmBOModel = new DeviceDtmBOModel(onlineCommunication, offlineCommunication, dtmComponent, this, languageId);
            // Subscribe here, before the frame can call BeginInitialize. The business object model
            // raises this event only after the package has loaded, and it raises it through
            // delegate BeginInvoke, which allows only one subscriber.
            _DeviceDtmBOModel.OnDeviceModelInitialized += OnDeviceModelInitialized;
            BusinessObjectModel = _DeviceDtmBOModel;
            ProcessData = new ProfibusProcessData(this, dtmComponent);
        }

        #endregion

        /// <summary>
        /// Creates the user interface connector once the business object model knows its package.
        /// </summary>
        private void OnDeviceModelInitialized()
        {
            // This runs through an asynchronous delegate call, not on the thread that loaded the
            // package, so UserInterfaceConnector stays unset until it completes.
            UserInterfaceConnector = new UserMessageConnector(_DtmComponent, this, _DeviceDtmBOModel);
        }
    }
}
