// Stand-in for the ZENTARIA Advant device behind the online communication: its identity (HART manufacturer
// and device type) and its parameter values, which the FDI runtime stand-in fills from the package when it
// loads and which the frame or a test may change; it answers direct-access HART commands.
using System;
using System.Collections.Concurrent;
using System.Linq;
using uFDI.Infrastructure.Datatypes;

namespace uDTM.Common.DtmCommunication
{
    public class Device
    {
        public string Manufacturer { get; set; }

        public string DeviceModel { get; set; }

        public ConcurrentDictionary<string, DataValue> Values { get; } = new ConcurrentDictionary<string, DataValue>();

        public event Action<string, DataValue> ValueChanged;

        /// <summary>Changes a value on the device (as the process or a local operator would).</summary>
        public void SetValue(string nodePath, DataValue value)
        {
            Values[nodePath] = value;
            ValueChanged?.Invoke(nodePath, value);
        }

        /// <summary>Answers a HART command given in hex (command number first): 00 reads the identity, 01 the gas concentration.</summary>
        public string Transfer(string request)
        {
            switch (request.Substring(0, 2))
            {
                case "00":
                    return $"00FE{Convert.ToInt32(Manufacturer, 16):X4}{Convert.ToInt32(DeviceModel, 16):X4}";
                case "01":
                    byte[] bytes = BitConverter.GetBytes(Convert.ToSingle(Values["/ParameterSet/gas_concentration"].Value));
                    return "00" + string.Concat(bytes.Reverse().Select(b => b.ToString("X2")));
                default:
                    return "40";
            }
        }
    }
}
