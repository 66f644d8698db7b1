// Stand-in for the FDI DTM runtime's data contracts (uFdiDtm.Common, uFdiDtm.DataContracts.*,
// uFdiDtm.DeviceBO.Common, uFdiDtm.DeviceBO.Uitility): package catalog, package instance, edit contexts,
// subscriptions, commit results, up/download dialogs, action requests, the print descriptor and the logger.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFDI.Infrastructure.ErrorCodes;
using uFdiDtm.DataContracts.Catalog;
using uFdiDtm.DataContracts.PackageInstanceManagement;

namespace uFdiDtm.Common
{
    /// <summary>The loaded package of the DTM: its catalog entry and its instance.</summary>
    public class PackageInfo
    {
        public CatalogItem CatalogItem { get; set; }

        public InstanceInfo InstanceInfo { get; set; }

        public string Protocol { get; set; }

        public VMRInfo VmrInfo { get; set; }
    }

    public class CommunicationProfileInfo
    {
        public CommunicationProfileInfo(VMRInfo vmr, string protocol)
        {
            Vmr = vmr;
            Protocol = protocol;
        }

        public VMRInfo Vmr { get; }

        public string Protocol { get; }
    }

    /// <summary>Writes the log's lines to a file in the folder it is given.</summary>
    public class Logger : uDTM.Common.ILogger
    {
        private readonly string _FilePath;

        /// <summary>
        /// In this stub the configuration path is ignored, and every line is appended to the file
        /// named after the logger in the given folder.
        /// </summary>
        public Logger(string name, string folder, string configurationPath)
        {
            Directory.CreateDirectory(folder);
            _FilePath = Path.Combine(folder, name + ".log");
        }

        public void Info(string message) => Write("INFO", message);

        public void Debug(string message) => Write("DEBUG", message);

        public void Error(string message) => Write("ERROR", message);

        public void Exception(string message, Exception exception) => Write("ERROR", message + " " + exception);

        private void Write(string level, string message)
        {
            // In this stub all Logger instances share this one lock, so writes from different
            // loggers never interleave, even when they go to different files.
            lock (typeof(Logger))
            {
                File.AppendAllText(_FilePath, $"{DateTime.Now:O} {level} {message}{Environment.NewLine}");
            }
        }
    }
}

namespace uFdiDtm.DataContracts
{
    /// <summary>The context of reads and writes: the device (online), the instance data set (offline), or an edit context on one of them.</summary>
    public class EditContextReference
    {
        public static readonly EditContextReference OnlineParameters = new EditContextReference(true);

        public static readonly EditContextReference OfflineParameters = new EditContextReference(false);

        public EditContextReference(bool isOnline)
        {
            Identifier = Guid.NewGuid();
            IsOnline = isOnline;
        }

        public Guid Identifier { get; }

        public bool IsOnline { get; }
    }

    public enum LicenseType { None, Trial, Full }

    public enum DisableReason { ShuttingDown }

    public enum ParameterFilter { AllParameters }

    public class FdiParameter
    {
        public string NodePath { get; set; }
    }

    public class SubscriptionData
    {
        public SubscriptionId SubscriptionId { get; set; }

        public uint UpdateRate { get; set; }
    }

    public class CommitResult
    {
        public List<FailedParameter> FailedParameters { get; set; } = new List<FailedParameter>();
    }
}

namespace uFdiDtm.DataContracts.Catalog
{
    public enum PackageType { Device, RoutingDevice, ApplicationDevice }

    public enum ClassificationId
    {
        ControlValve, FinalControlElement, ShutdownValve, SolenoidValve, IOCard, IOCardWirelessHARTR, PIDControlling,
        DriveController, VariableFrequencyDriveAcDrive, Integrator, RTUSoftware, ActuatingControlUnitEVDDM,
        ActuatorCylindricPneumatic, ActuatorElectric, ActuatorElectricMotorOperated, ActuatorHydraulic,
        ActuatorPneumatic, ActuatorLinear, ActuatorRotary, BusBridge, Coupler, Gateway, RemoteIOSystem,
        RemoteIOSystemWirelessHARTR, Repeater, WirelessHARTRRouter, BlockChainSoftware, CloudApp, WirelessImager,
        ProcessController, PointLevelMeasurementGauge, MagneticTachometer, Analysis, CameraIPCamera, Infrared,
        SafetyCategoryController, CommDtm, CommDtmWirelessHARTR, Display, ESD, ExplosiveDetector, FireDetector,
        GasDetector, HiddenDevice, MaterialFlowCounter, Vehicle
    }

    public class CommunicationInterface
    {
        public List<string> CommunicationProfiles { get; set; }

        public string Manufacturer { get; set; }

        public string DeviceModel { get; set; }
    }

    public class DeviceTypeItem
    {
        public string SupportedDeviceVersions { get; set; }

        public List<CommunicationInterface> ListOfCommunicationInterfaces { get; set; }
    }

    /// <summary>The catalog entry of a package.</summary>
    public class CatalogItem
    {
        public string PackageId { get; set; }

        public PackageType PackageType { get; set; }

        public string ManufacturerName { get; set; }

        public string Version { get; set; }

        public string DeviceName { get; set; }

        public List<DeviceTypeItem> DeviceTypes { get; set; }

        public string GetDeviceName() => DeviceName;
    }

    public class UipDownloadResult
    {
        public Guid Uuid { get; set; }

        public byte[] Data { get; set; }
    }
}

namespace uFdiDtm.DataContracts.PackageInstanceManagement
{
    public class VMRInfo
    {
        public string VendorId { get; set; }

        public string ModelId { get; set; }

        public string Revision { get; set; }
    }

    public class LoadPackageInfo
    {
        /// <summary>
        /// In this stub only the package id and the package path are kept; the communication
        /// interface, the communication protocol and the culture name are dropped.
        /// </summary>
        public LoadPackageInfo(string packageId, CommunicationInterface communicationInterface, string communicationProtocol, string packagePath, string cultureName)
        {
            PackageId = packageId;
            PackagePath = packagePath;
        }

        public string PackageId { get; }

        public string PackagePath { get; }
    }

    /// <summary>A root menu of the package.</summary>
    public class EntryPoint
    {
        public string NodePath { get; set; }

        public string RootMenuPath { get; set; }
    }

    public class InstanceInfo
    {
        public string InstanceId { get; set; }

        public List<EntryPoint> EntryPoints { get; set; }

        public uFdiDtm.DataContracts.LicenseType LicenseType { get; set; }
    }
}

namespace uFdiDtm.DataContracts.Exceptions
{
    public class InvalidLicenseException : Exception
    {
        public InvalidLicenseException(string message) : base(message) { }
    }
}

namespace uFdiDtm.DataContracts.UpDownload
{
    /// <summary>The kinds of up/download dialog (two names of one kind share a value).</summary>
    public enum DialogRequestType
    {
        Information, Progress = Information, Abort, InformationAbort = Abort, Warning, Skippable, InformationOkContinue = Skippable,
        Error, Retryable, ErrorAbort = Retryable, Success, QuestionAbort = Success, Information2, Question = Information2
    }

    public enum DialogResponse { YES, OkContinue = YES, NO, No = NO, ABORT, Abort = ABORT }

    public class DialogRequest
    {
        public DialogRequestType DialogType { get; set; }

        public uint ProgressInPercent { get; set; }

        public string Message { get; set; }

        public string Details { get; set; }

        public bool IsLogMessage { get; set; }
    }

    public delegate void HandleUpDownloadDialogRequest(Guid transactionId, DialogRequest dialogRequest);

    public class UpDownloadResult
    {
        public StatusCode ResultCode { get; set; }
    }
}

namespace uFdiDtm.DataContracts.ActionManagement
{
    /// <summary>A request of a running action to the user.</summary>
    public class BuiltinArgs
    {
        public Guid TransactionId { get; set; }

        public string Message { get; set; }
    }

    public class ActionResponseInfo
    {
        public bool Accepted { get; set; }
    }

    public delegate void HandleActionRequest(object sender, BuiltinArgs args);
}

namespace uFdiDtm.DeviceBO.Uitility
{
    public static class CultureExtensions
    {
        public static string ToCultureName(this int languageId) => new CultureInfo(languageId).Name;
    }
}

namespace uFdiDtm.DeviceBO.Common
{
    /// <summary>The print descriptor: prints by function id, their groups and items (node paths).</summary>
    public class Report
    {
        [XmlElement("Print")]
        public Print[] Print { get; set; }
    }

    public class Print
    {
        [XmlAttribute]
        public int ID { get; set; }

        [XmlElement("PrintGroup")]
        public PrintGroup[] PrintGroup { get; set; }
    }

    public class PrintGroup
    {
        [XmlAttribute]
        public string Label { get; set; }

        [XmlElement("PrintItem")]
        public PrintItem[] PrintItem { get; set; }
    }

    public class PrintItem
    {
        [XmlAttribute]
        public string Name { get; set; }
    }

    public enum FdiResponseTypes { ItemRead }

    public class FdiResponse
    {
        public string InvokeId { get; set; }

        public FdiResponseTypes ResponseType { get; set; }

        public object ResponseData { get; set; }

        public bool IsErrorResponse { get; set; }
    }
}
