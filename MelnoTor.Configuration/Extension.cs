/*
 * Translates a catalog ClassificationId into the FDT DeviceClassification.ClassificationId that a
 * DeviceClassification is built from. The switch groups related catalog kinds onto one FDT
 * category: valves, IO cards, drives, actuators and network infrastructure each collapse
 * many-to-one, while a few kinds map to a same-named counterpart. Every value not given its own
 * category, whether listed explicitly or not, yields Undefined, so the method never throws.
 */
namespace MelnoTor.Configuration
{
    using Fdt.Dtm;
    using uFdiDtm.DataContracts.Catalog;

    internal static class Extension
    {
        /// <summary>
        /// Declared as an extension method, so it can be called on a catalog value, e.g.
        /// ClassificationId.Analysis.GetFdtClassificationId() gives Analyzer.
        /// </summary>
        internal static DeviceClassification.ClassificationId GetFdtClassificationId(
            this ClassificationId fdiClassificationId)
        {
            switch (fdiClassificationId)
            {
                // All four valve-like kinds, including the general final control element, collapse
                // to ActuatorValve.
                case ClassificationId.ControlValve:
                case ClassificationId.FinalControlElement:
                case ClassificationId.ShutdownValve:
                case ClassificationId.SolenoidValve:
                    return DeviceClassification.ClassificationId.ActuatorValve;
                // Both the wired and the wireless IO card variants become GatewayIOLink.
                case ClassificationId.IOCard:
                case ClassificationId.IOCardWirelessHARTR:
                    return DeviceClassification.ClassificationId.GatewayIOLink;
                case ClassificationId.PIDControlling:
                    return DeviceClassification.ClassificationId.PIDController;
                case ClassificationId.DriveController:
                case ClassificationId.VariableFrequencyDriveAcDrive:
                    return DeviceClassification.ClassificationId.ActuatorElectricDriver;
                case ClassificationId.Integrator:
                case ClassificationId.RTUSoftware:
                    return DeviceClassification.ClassificationId.IntegratorAPI;
                // Every actuator kind that is not a valve lands in ActuatorOther, regardless of
                // drive medium or motion.
                case ClassificationId.ActuatingControlUnitEVDDM:
                case ClassificationId.ActuatorCylindricPneumatic:
                case ClassificationId.ActuatorElectric:
                case ClassificationId.ActuatorElectricMotorOperated:
                case ClassificationId.ActuatorHydraulic:
                case ClassificationId.ActuatorPneumatic:
                case ClassificationId.ActuatorLinear:
                case ClassificationId.ActuatorRotary:
                    return DeviceClassification.ClassificationId.ActuatorOther;
                // Seven bus and infrastructure kinds, wired and wireless alike, share the single
                // Network category.
                case ClassificationId.BusBridge:
                case ClassificationId.Coupler:
                case ClassificationId.Gateway:
                case ClassificationId.RemoteIOSystem:
                case ClassificationId.RemoteIOSystemWirelessHARTR:
                case ClassificationId.Repeater:
                case ClassificationId.WirelessHARTRRouter:
                    return DeviceClassification.ClassificationId.Network;
                // These cases map to an FDT value of the same name.
                case ClassificationId.BlockChainSoftware:
                    return DeviceClassification.ClassificationId.BlockChainSoftware;
                case ClassificationId.CloudApp:
                    return DeviceClassification.ClassificationId.CloudApp;
                case ClassificationId.WirelessImager:
                    return DeviceClassification.ClassificationId.WirelessImager;
                // ProcessController goes to ControllerOther, while PID and safety controllers keep
                // their own categories.
                case ClassificationId.ProcessController:
                    return DeviceClassification.ClassificationId.ControllerOther;
                case ClassificationId.PointLevelMeasurementGauge:
                    return DeviceClassification.ClassificationId.MiniLevelMeasurement;
                case ClassificationId.MagneticTachometer:
                    return DeviceClassification.ClassificationId.MiniRotationMonitor;
                case ClassificationId.Analysis:
                    return DeviceClassification.ClassificationId.Analyzer;
                case ClassificationId.CameraIPCamera:
                    return DeviceClassification.ClassificationId.Camera;
                case ClassificationId.Infrared:
                    return DeviceClassification.ClassificationId.Infrared;
                case ClassificationId.SafetyCategoryController:
                    return DeviceClassification.ClassificationId.SafetyController;
                // These listed kinds give the same result as the default branch; for example,
                // GasDetector yields Undefined, not Analyzer.
                case ClassificationId.CommDtm:
                case ClassificationId.CommDtmWirelessHARTR:
                case ClassificationId.Display:
                case ClassificationId.ESD:
                case ClassificationId.ExplosiveDetector:
                case ClassificationId.FireDetector:
                case ClassificationId.GasDetector:
                case ClassificationId.HiddenDevice:
                case ClassificationId.MaterialFlowCounter:
                case ClassificationId.Vehicle:
                    return DeviceClassification.ClassificationId.Undefined;
                // Also covers any enum value not listed above, so catalog values added later map
                // to Undefined instead of failing.
                default:
                    return DeviceClassification.ClassificationId.Undefined;
            }
        }
    }
}
