/*
 * Loads an FDI device package for one named DTM and turns the result into a PackageInfo for the
 * caller. Execute finds the catalog item whose device name matches _DtmName and picks a
 * communication interface and protocol from its first device type. It then grants read access on
 * the package path, loads the package instance through IFdiService, and adds protocol and
 * vendor/model/revision data. Each handled failure logs and completes the job's async result with
 * false. Success raises OnDeviceInitialized with the PackageInfo and then completes with true.
 */
namespace MelnoTor.Bo.Jobs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using uDTM.Common;
    using uDTM.Common.JobManager;
    using uFdiDtm.DataContracts;
    using uFdiDtm.DataContracts.Catalog;
    using uFdiDtm.DataContracts.Exceptions;
    using uFdiDtm.DataContracts.PackageInstanceManagement;
    using uFdiDtm.DeviceBO.Interfaces;
    using uFdiDtm.DeviceBO.Uitility;
    /// <summary>
    /// A one-shot job run by the job manager: the constructor only stores its inputs and all work
    /// happens in Execute. _ErrorCallback receives user-facing text only when loading the package
    /// instance or reading its profile throws; the earlier catalog failures are only logged.
    /// </summary>
    public class DeviceInitializationJob : Job
    {
        /// <summary>
        /// log object to handle failures,
        /// error and information
        /// </summary>
        ILogger _Log;
        
        /// <summary>
        /// Package Path
        /// </summary>
        string _PackagePath = string.Empty;

        /// <summary>
        /// Instance of IFdiService interface
        /// </summary>
        IFdiService _FdiService;

        /// <summary>
        /// Callback to handle errors
        /// </summary>
        ErrorCallback _ErrorCallback;

        /// <summary>
        /// Represents current Culture
        /// </summary>
        int _LanguageId;
        
        /// <summary>
        /// Device initialized event handler
        /// </summary>
        internal event DeviceInitialized OnDeviceInitialized;

        /// <summary>
        /// Device name
        /// </summary>
        string _DtmName = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceInitializationJob" /> class.
        /// </summary>
        /// <param name="dtmName">represents dtm name.</param>
        /// <param name="packagePath">path to the package.</param>
        /// <param name="languageId"></param>
        /// <param name="fdiService"></param>
        /// <param name="errorCallback"></param>
        /// <param name="jobManager">Instance of <see cref="IJobManager" />.</param>
        /// <param name="log">Instance of the <see cref="ILogger" />.</param>
        public DeviceInitializationJob(string dtmName, string packagePath, int languageId, IFdiService fdiService, ErrorCallback errorCallback, IJobManager jobManager, ILogger log) : base(jobManager)
        {
            // No argument is checked here, so a null service, logger or path shows up only once
            // Execute runs.
            _Log = log;
            _DtmName = dtmName;
            _PackagePath = packagePath;
            _FdiService = fdiService;
            _ErrorCallback = errorCallback;
            _LanguageId = languageId;
        }

        /// <summary>
        /// Override method to execute the Device initilzation job.
        /// </summary>
        protected override void Execute()
        {
            // Reads the package catalog from _PackagePath; a null or empty result ends the job as
            // failed without calling _ErrorCallback.
            IEnumerable<CatalogItem> catalogs = _FdiService.GetCatalogs(_PackagePath);

            if (catalogs == null || catalogs.Count() == 0)
            {
                _Log.Error("DeviceInitializationJob::Execute : catalogs is NULL.");
                ((AsyncOperation<object>)this._AsyncResult).Complete(false);
                return;
            }

            // Picks the first catalog entry whose device name equals _DtmName exactly (ordinal,
            // case-sensitive comparison); no match completes the job with false.
            CatalogItem catalogItem = catalogs.ToList().Find(catalog => catalog.GetDeviceName().Equals(_DtmName));

            if (catalogItem == null)
            {
                _Log.Error("DeviceInitializationJob::Execute : catalogItem is NULL.");
                ((AsyncOperation<object>)this._AsyncResult).Complete(false);
                return;
            }

            uFdiDtm.Common.PackageInfo packageInfo = new uFdiDtm.Common.PackageInfo();
            packageInfo.CatalogItem = catalogItem;

            // Starts as "hart_fsk" and is overwritten only when GetSupportedCommunicationProfile
            // finds an interface with an accepted profile; otherwise this default stays and
            // commInterface is null.
            string commProtocol = "hart_fsk";
            CommunicationInterface commInterface = GetSupportedCommunicationProfile(catalogItem, ref commProtocol);
            // The language id is turned into a culture name for the load request, and the same
            // package path used for the catalog lookup is passed on.
            LoadPackageInfo loadPackageInfo = new LoadPackageInfo(catalogItem.PackageId, commInterface, commProtocol, _PackagePath, _LanguageId.ToCultureName());

            // The package is expected under the package path with the package id as its name;
            // permissions are changed only when that path exists as a file.
            string fullPath = Path.Combine(_PackagePath, catalogItem.PackageId);
            if (File.Exists(fullPath))
            {
                GrantAccess(fullPath);
            }

            try
            {
                // Begin is followed at once by End, which blocks this job until the service has
                // loaded the instance, so the steps below see a finished InstanceInfo.
                IAsyncResult tempResult = _FdiService.BeginLoadPackageInstance(loadPackageInfo, null, null);
                packageInfo.InstanceInfo = _FdiService.EndLoadPackageInstance(tempResult);

                // The communication profile is worked out again from the same catalog item; it
                // supplies the protocol text and the vendor/model/revision info stored in
                // PackageInfo.
                uFdiDtm.Common.CommunicationProfileInfo commProfileInfo = GetCommProfileInfo(catalogItem);
                if (commProfileInfo == null)
                {
                    _Log.Error("DeviceInitializationJob::Execute :Communication Profile is not found for the selected Dtm.");
                    ((AsyncOperation<object>)this._AsyncResult).Complete(false);
                    return;
                }
                packageInfo.Protocol = commProfileInfo.Protocol.ToString();
                packageInfo.VmrInfo = commProfileInfo.Vmr;

            }
            catch (InvalidLicenseException ex)
            {
                // This handler sits ahead of the general one so the user gets a fixed license
                // message instead of the exception text.
                _ErrorCallback("Invalid license!! Unable to initialize the DTM.");
                _Log.Error($"DeviceInitializationJob::Execute: Invalid License exception{ex.ToString()}");
                ((AsyncOperation<object>)this._AsyncResult).Complete(false);
                return;
            }
            catch (Exception ex)
            {
                // For any other failure the raw exception message goes to the user and the full
                // exception text to the log.
                _ErrorCallback(ex.Message);
                _Log.Error($"DeviceInitializationJob::Execute :{ex.ToString()}");
                ((AsyncOperation<object>)this._AsyncResult).Complete(false);
                return;
            }

            //report that Device Initialization is done
            OnDeviceInitialized?.Invoke(this, packageInfo);
            ((AsyncOperation<object>)this._AsyncResult).Complete(true);
        }

        /// <summary>
        /// To get Communication profile info
        /// </summary>
        /// <param name="catalogItem"></param>
        /// <returns></returns>
        private uFdiDtm.Common.CommunicationProfileInfo GetCommProfileInfo(CatalogItem catalogItem)
        {
            // Fields left unset keep VMRInfo's defaults; that is the outcome for ApplicationDevice
            // packages, which skip both branches below.
            VMRInfo vmrInfo = new VMRInfo();

            string commProtocol = "hart_fsk";
            CommunicationInterface item = GetSupportedCommunicationProfile(catalogItem, ref commProtocol);
            // Only Device and RoutingDevice packages get their hex ids normalised per protocol;
            // other non-application package types copy the catalog strings unchanged.
            if (catalogItem.PackageType == PackageType.Device || catalogItem.PackageType == PackageType.RoutingDevice)
            {
                switch (commProtocol)
                {
                    case "hart_fsk":
                        // Worked example: manufacturer "0x26" and model "0x1A" give 38 and 26;
                        // since 26 < 0xFF the model id becomes "0X261A", manufacturer then model
                        // with two hex digits each. A model of 0x1234 keeps the four-digit form
                        // "0X1234", and 0xFF itself is not below the bound, giving "0X00FF". The
                        // vendor id is always four digits, here "0X0026".
                        int deviceModel = HexStringToDecimal(item.DeviceModel);
                        int deviceManufacturer = HexStringToDecimal(item.Manufacturer);
                        vmrInfo.ModelId = string.Format("0X{0:X04}", deviceModel);
                        if (deviceModel < 0xFF)
                        {
                            vmrInfo.ModelId = string.Format("0X{0:X02}{1:X02}", deviceManufacturer, deviceModel);
                        }

                        vmrInfo.VendorId = string.Format("0X{0:X04}", deviceManufacturer);
                        // Revision comes from the first device type's supported versions, the same
                        // source used in every branch.
                        vmrInfo.Revision = catalogItem.DeviceTypes.FirstOrDefault().SupportedDeviceVersions;
                        break;

                    case "foundation_hse":
                    case "foundation_h1":
                    case "profinet_io":
                    case "profibus_pa":
                    case "profibus_dp":
                        // These protocols share one format: model and vendor each padded to four
                        // uppercase hex digits, so model "0x5" becomes "0X0005".
                        int foundationDeviceModel = HexStringToDecimal(item.DeviceModel);
                        int foundationDeviceManufacturer = HexStringToDecimal(item.Manufacturer);
                        vmrInfo.ModelId = string.Format("0X{0:X04}", foundationDeviceModel);
                        vmrInfo.VendorId = string.Format("0X{0:X04}", foundationDeviceManufacturer);
                        vmrInfo.Revision = catalogItem.DeviceTypes.FirstOrDefault().SupportedDeviceVersions;
                        break;

                    case "ISA100_Wireless":
                        int isaDeviceModel = HexStringToDecimal(item.DeviceModel);
                        int isaDeviceManufacturer = HexStringToDecimal(item.Manufacturer);
                        vmrInfo.ModelId = string.Format("0X{0:X04}", isaDeviceModel);
                        // ISA100 vendor ids are padded to six hex digits, so manufacturer "0x1234"
                        // becomes "0X001234", while the model keeps four digits.
                        vmrInfo.VendorId = string.Format("0X{0:X06}", isaDeviceManufacturer);
                        vmrInfo.Revision = catalogItem.DeviceTypes.FirstOrDefault().SupportedDeviceVersions;
                        break;

                    default:
                        // A protocol not named above, such as "hart_ip", keeps the catalog's
                        // manufacturer and model strings as they are.
                        vmrInfo.VendorId = item.Manufacturer;
                        vmrInfo.ModelId = item.DeviceModel;
                        vmrInfo.Revision = catalogItem.DeviceTypes.FirstOrDefault().SupportedDeviceVersions;
                        break;
                }
            }
            else if (catalogItem.PackageType != PackageType.ApplicationDevice)
            {
                vmrInfo.VendorId = item.Manufacturer;
                vmrInfo.ModelId = item.DeviceModel;
                vmrInfo.Revision = catalogItem.DeviceTypes.FirstOrDefault().SupportedDeviceVersions;
            }

            return new uFdiDtm.Common.CommunicationProfileInfo(vmrInfo, commProtocol);
        }

        /// <summary>
        ///  Get the first supported commProfile for DTM instanciation
        /// </summary>
        /// <param name="catalogItem">the catalogItem.</param>
        /// <param name="commProfile">the communication profile.</param>
        /// <returns>the commInterface</returns>
        private CommunicationInterface GetSupportedCommunicationProfile(CatalogItem catalogItem, ref string commProfile)
        {
            // A null catalog item or device-type list throws; an empty list, a null first device
            // type, or a missing or empty interface list all return null instead.
            if (catalogItem == null)
            {
                throw new ArgumentNullException(nameof(catalogItem));
            }

            if (catalogItem.DeviceTypes == null)
            {
                throw new ArgumentNullException("catalogItem.DeviceTypes");
            }

            if (catalogItem.DeviceTypes.Count > 0)
            {
                // Only the first device type is examined; later device types are never searched.
                DeviceTypeItem deviceType = catalogItem.DeviceTypes.First();
                if (deviceType != null && deviceType.ListOfCommunicationInterfaces != null && deviceType.ListOfCommunicationInterfaces.Count > 0)
                {
                    var communicationInterfaces = deviceType.ListOfCommunicationInterfaces;
                    if (communicationInterfaces != null)
                    {
                        // Interfaces are tried in list order and, within each, its profiles in
                        // order; the first profile IsValidCommProfile accepts is written to
                        // commProfile and its interface returned. When nothing matches,
                        // commProfile keeps the caller's value.
                        foreach (var communicationInterface in communicationInterfaces)
                        {
                            bool isCommunicationInterfaceSupported = false;
                            if (communicationInterface != null && communicationInterface.CommunicationProfiles != null)
                            {
                                foreach (var protocol in communicationInterface.CommunicationProfiles)
                                {
                                    if (IsValidCommProfile(protocol))
                                    {
                                        commProfile = protocol;
                                        isCommunicationInterfaceSupported = true;
                                        break;
                                    }
                                }
                            }

                            if (isCommunicationInterfaceSupported)
                            {
                                return communicationInterface;
                            }
                        }
                    }
                }
            }

            return null;
        }

        private bool IsValidCommProfile(string commProfile)
        {
            switch (commProfile)
            {
                case "hart_fsk":
                case "foundation_hse":
                case "foundation_h1":
                case "profinet_io":
                case "profibus_pa":
                case "profibus_dp":
                case "ISA100_Wireless":
                case "hart_ip":
                    return true;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Convert Hexa decimal values to decimal
        /// </summary>
        /// <param name="hex">Value to be converted</param>
        /// <returns>The converted decimal value</returns>
        private int HexStringToDecimal(string hex)
        {
            // Empty input throws ArgumentNullException as well as null.
            if (string.IsNullOrEmpty(hex))
            {
                throw new ArgumentNullException(nameof(hex));
            }

            // NumberStyles.HexNumber does not accept a "0x" prefix, so it is stripped after
            // lowercasing; every occurrence is removed, not only a leading one. Example: "0X1A2B"
            // becomes "1a2b" and parses to 6699.
            hex = hex.ToLower().Replace("0x", "");
            int convertedHex;
            // When the text is not valid hex, TryParse sets convertedHex to 0, and that 0 is what
            // the method returns.
            int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InstalledUICulture, out convertedHex);

            return convertedHex;
        }
        /// <summary>
        /// Adds an Allow rule giving the world SID (Everyone) ReadAndExecute on the path,
        /// inheritable by child files and folders, with NoPropagateInherit limiting inheritance to
        /// direct children; the rule is merged into the existing ACL and written back with
        /// SetAccessControl.
        /// </summary>
        private void GrantAccess(string fullPath)
        {
            DirectoryInfo dInfo = new DirectoryInfo(fullPath);
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.ReadAndExecute, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
            dInfo.SetAccessControl(dSecurity);
        }

    }
}
