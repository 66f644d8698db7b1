// Stand-in for the FDT 2.0 user-interface function contracts (Fdt, Fdt.Dtm, Fdt.Deployment, Fdt.Dtm.Ui,
// Fdt.Dtm.Functions, Fdt.Dtm.Core, Fdt.Dtm.CommonComponent.Contract.UserInterface): what the frame gives a
// DTM's user interface function (the function's component with its frame function, logger, UI messaging and
// frame UI; the DTM's type and the user's information), the attributes that declare a UI function, its
// standard and application specific actions, and the FDT progress callback. Plain: data and contracts only.
using System;
using Fdt.Dtm;
using Fdt.Dtm.CommonComponent.Contract;
using Fdt.Dtm.Functions;

namespace Fdt
{
    /// <summary>Reports the progress of a long FDT operation.</summary>
    public delegate void ProgressCallback(int percent, string message);

    /// <summary>The role of the user logged in to the frame.</summary>
    public enum UserLevel { Observer, Operator, Maintenance, Planning, Administrator, OEMService }

    /// <summary>The user logged in to the frame.</summary>
    public class UserInfo
    {
        public UserLevel Level { get; set; }
    }
}

namespace Fdt.Dtm
{
    /// <summary>The type information of the DTM.</summary>
    public class TypeInfo
    {
        public string ProductName { get; set; }
    }
}

namespace Fdt.Deployment
{
    using Fdt.Dtm.Ui;

    /// <summary>Declares a class as the DTM's user interface function with the given function id.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DtmUserInterfaceFunctionAttribute : Attribute
    {
        public DtmUserInterfaceFunctionAttribute(int functionId)
        {
            FunctionId = functionId;
        }

        public int FunctionId { get; }
    }

    /// <summary>Declares the kind of control a user interface function gives the frame.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DtmUserInterfaceFunctionControlAttribute : Attribute
    {
        public DtmUserInterfaceFunctionControlAttribute(UiControlType controlType)
        {
            ControlType = controlType;
        }

        public UiControlType ControlType { get; }

        public bool IsModal { get; set; }
    }
}

namespace Fdt.Dtm.Ui
{
    public enum UiControlType { NetUi, UserControl }

    /// <summary>How a user interface function works with the device.</summary>
    public enum UiOperationMode { Active, Online }
}

namespace Fdt.Dtm.Functions
{
    /// <summary>The standard user interface functions of a device DTM.</summary>
    public enum UserInterfaceFunctionTypes { DeviceOperation, DeviceConfiguration, DeviceMaintenance }

    public enum StandardActionId { Finish, Close }

    /// <summary>A standard action (button) the frame shows for a user interface function.</summary>
    public class StandardActionItem
    {
        public StandardActionItem(bool isEnabled, StandardActionId actionId)
        {
            IsEnabled = isEnabled;
            ActionId = actionId;
        }

        public bool IsEnabled { get; }

        public StandardActionId ActionId { get; }
    }

    /// <summary>An action of the DTM's own (button) the frame shows for a user interface function.</summary>
    public class ApplicationSpecificActionItem
    {
        public ApplicationSpecificActionItem(bool isEnabled, int actionId, string label, string description)
        {
            IsEnabled = isEnabled;
            ActionId = actionId;
            Label = label;
            Description = description;
        }

        public bool IsEnabled { get; }

        public int ActionId { get; }

        public string Label { get; }

        public string Description { get; }
    }
}

namespace Fdt.Dtm.Core
{
    using Fdt.Dtm.Functions;

    public delegate void ApplicationSpecificActionHandler(FdtList<ApplicationSpecificActionItem> newActionItemSet);

    /// <summary>The DTM's own actions of a user interface function.</summary>
    public interface IApplicationSpecificActions
    {
        FdtList<ApplicationSpecificActionItem> ApplicationSpecificActionItemSet { get; }

        event ApplicationSpecificActionHandler ApplicationSpecificActionItemSetChanged;

        void InvokeApplicationSpecificAction(int actionId);
    }
}

namespace Fdt.Dtm.CommonComponent.Contract.UserInterface
{
    /// <summary>The user interface function as the frame runs it.</summary>
    public interface IUserInterfaceFunction
    {
        int FunctionId { get; }

        void SetStandardActions(FdtList<StandardActionItem> standardActions);

        void SetCustomActions(FdtList<ApplicationSpecificActionItem> customActions);

        /// <summary>Asks the frame to close the function.</summary>
        void SendCloseRequest();
    }

    /// <summary>What the frame gives a DTM's user interface function.</summary>
    public interface IUserInterfaceFunctionComponent
    {
        IUserInterfaceFunction Function { get; }

        IDtmLogger Logger { get; }

        IDtmUiMessaging DtmUiMessaging { get; }

        IFrameUi FrameUi { get; }

        TypeInfo GetDtmTypeInfo();

        UserInfo GetUserInfo();
    }
}
