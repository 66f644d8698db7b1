// Stand-in for the FDI runtime's device access contracts (uFDI.Infrastructure.DeviceAccess): node
// specifiers, read and write specifiers and results, browse results, subscriptions and status codes.
using uFDI.Infrastructure.Datatypes;

namespace uFDI.Infrastructure.DeviceAccess
{
    /// <summary>The node path of a parameter, menu, collection or action; live nodes are read from the device.</summary>
    public class NodeSpecifier
    {
        public NodeSpecifier(string nodePath, bool isLive)
        {
            NodePath = nodePath;
            IsLive = isLive;
        }

        public string NodePath { get; set; }

        public bool IsLive { get; set; }
    }

    public enum AttributeType { Value, Label, Help, DataType, UnitSymbol, ValueRange, EnumEntries, ParameterImage }

    /// <summary>Status of a read, a write or an up/download (two names of one status share a value).</summary>
    public enum StatusCode : uint
    {
        Good = 0, OK_No_Errors = Good, BadOutOfRange = 14483456, Bad = 0x80000000, OperationFailed = 0x80010000,
        BadNodeIdUnknown = 0x80340000, BadNotWritable = 0x803B0000, BadTypeMismatch = 0x80740000, BadCommunicationLost = 0x80AB0000
    }

    /// <summary>Named status codes of the FDI runtime.</summary>
    public static class uFDIStatusCode
    {
        public const StatusCode Bad = StatusCode.Bad;
    }

    public class ReadSpecifier
    {
        public ReadSpecifier(NodeSpecifier node, AttributeType attribute)
        {
            Node = node;
            Attribute = attribute;
        }

        public NodeSpecifier Node { get; set; }

        public AttributeType Attribute { get; set; }
    }

    public class ReadResult
    {
        public DataValue Value { get; set; }

        public StatusCode StatusCode { get; set; }
    }

    public class WriteSpecifier
    {
        public WriteSpecifier(NodeSpecifier node, DataValue value)
        {
            Node = node;
            Value = value;
        }

        public NodeSpecifier Node { get; set; }

        public DataValue Value { get; set; }
    }

    public class WriteResult
    {
        public uint ResultCode { get; set; }
    }

    public class BrowseResult
    {
        public string NodePath { get; set; }
    }

    public class SubscriptionId
    {
        public uint Id { get; set; }
    }

    public class MonitoredItemId
    {
        public uint Id { get; set; }
    }

    /// <summary>A node to monitor in a subscription.</summary>
    public class MonitoredItemSpecifier
    {
        public NodeSpecifier Node { get; set; }
    }

    public class SubscribeResult
    {
        public MonitoredItemId MonitoredItemId { get; set; }

        public StatusCode StatusCode { get; set; }
    }

    public class UnsubscribeResult
    {
        public MonitoredItemId MonitoredItemId { get; set; }

        public StatusCode StatusCode { get; set; }
    }

    /// <summary>The new value of a monitored item.</summary>
    public class ChangeNotificationData
    {
        public MonitoredItemId MonitoredItemId { get; set; }

        public DataValue Value { get; set; }
    }

    public delegate void DataChangeCallback(SubscriptionId subscriptionId, uDTMList<ChangeNotificationData> values);
}
