// Part of the FDI runtime stand-in: reads an FDI package in the stand-in's own plain format, a folder with
// Catalog.xml (the catalog entry) and Device.xml (the device description: parameters with their attributes,
// collections, menus with their UID layouts, and actions). The sample package is stubs/Package/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using uFDI.Infrastructure.Datatypes;
using uFdiDtm.DataContracts.Catalog;

namespace uFdiDtm.DeviceBO
{
    internal class ParameterDescription
    {
        public string Label;
        public string Help;
        public DataType Type;
        public string Unit;
        public DataValue Low;
        public DataValue High;
        public List<EnumEntryItem> Entries = new List<EnumEntryItem>();
        public DataValue DefaultValue;
        public bool IsReadOnly;
    }

    internal class MenuDescription
    {
        public string UidLayout;
        public List<string> Items;
        public bool IsEntryPoint;
    }

    internal class ActionDescription
    {
        public string Result;
        public string Request;
    }

    internal class Package
    {
        public CatalogItem Catalog;
        public string Folder;
        public string Uip;
        public Dictionary<string, ParameterDescription> Parameters = new Dictionary<string, ParameterDescription>();
        public Dictionary<string, List<string>> Collections = new Dictionary<string, List<string>>();
        public Dictionary<string, MenuDescription> Menus = new Dictionary<string, MenuDescription>();
        public Dictionary<string, ActionDescription> Actions = new Dictionary<string, ActionDescription>();

        /// <summary>The packages in the folders under a path (a '\' is read as '/').</summary>
        public static IEnumerable<Package> FindAll(string packagePath)
        {
            string root = packagePath.Replace('\\', '/');
            if (!Directory.Exists(root))
            {
                return Enumerable.Empty<Package>();
            }

            return Directory.GetDirectories(root).Where(folder => File.Exists(Path.Combine(folder, "Catalog.xml"))).Select(ReadCatalog).ToList();
        }

        public static Package Find(string packagePath, string packageId)
        {
            Package package = FindAll(packagePath).FirstOrDefault(p => p.Catalog.PackageId == packageId);
            if (package == null)
            {
                throw new FileNotFoundException($"Package {packageId} is not installed under {packagePath}.");
            }

            package.ReadDevice();
            return package;
        }

        private static Package ReadCatalog(string folder)
        {
            XElement catalog = XElement.Load(Path.Combine(folder, "Catalog.xml"));
            return new Package
            {
                Folder = folder,
                Uip = (string)catalog.Attribute("Uip"),
                Catalog = new CatalogItem
                {
                    PackageId = (string)catalog.Attribute("PackageId"),
                    PackageType = (PackageType)Enum.Parse(typeof(PackageType), (string)catalog.Attribute("PackageType")),
                    ManufacturerName = (string)catalog.Attribute("ManufacturerName"),
                    Version = (string)catalog.Attribute("Version"),
                    DeviceName = (string)catalog.Attribute("DeviceName"),
                    DeviceTypes = catalog.Elements("DeviceType").Select(deviceType => new DeviceTypeItem
                    {
                        SupportedDeviceVersions = (string)deviceType.Attribute("SupportedDeviceVersions"),
                        ListOfCommunicationInterfaces = deviceType.Elements("CommunicationInterface").Select(item => new CommunicationInterface
                        {
                            CommunicationProfiles = new List<string> { (string)item.Attribute("Profile") },
                            Manufacturer = (string)item.Attribute("Manufacturer"),
                            DeviceModel = (string)item.Attribute("DeviceModel")
                        }).ToList()
                    }).ToList()
                }
            };
        }

        private void ReadDevice()
        {
            XElement device = XElement.Load(Path.Combine(Folder, "Device.xml"));
            foreach (XElement parameter in device.Elements("Parameter"))
            {
                DataType type = (DataType)Enum.Parse(typeof(DataType), (string)parameter.Attribute("Type"));
                Parameters[(string)parameter.Attribute("Path")] = new ParameterDescription
                {
                    Label = (string)parameter.Attribute("Label"),
                    Help = (string)parameter.Attribute("Help"),
                    Type = type,
                    Unit = (string)parameter.Attribute("Unit"),
                    Low = ParseValue(type, (string)parameter.Attribute("Low")),
                    High = ParseValue(type, (string)parameter.Attribute("High")),
                    DefaultValue = ParseValue(type, (string)parameter.Attribute("Value")),
                    IsReadOnly = (bool?)parameter.Attribute("ReadOnly") ?? false,
                    Entries = parameter.Elements("Enum").Select(entry => new EnumEntryItem
                    {
                        Index = (uint)entry.Attribute("Index"),
                        Label = new LocalizedText((string)entry.Attribute("Label"))
                    }).ToList()
                };
            }

            foreach (XElement collection in device.Elements("Collection"))
            {
                Collections[(string)collection.Attribute("Path")] = collection.Elements("Item").Select(item => (string)item.Attribute("Path")).ToList();
            }

            foreach (XElement menu in device.Elements("Menu"))
            {
                XElement layout = menu.Element("UidLayout");
                Menus[(string)menu.Attribute("Path")] = new MenuDescription
                {
                    UidLayout = layout.ToString(),
                    Items = layout.Descendants().Select(item => (string)item.Attribute("NodePath")).Where(path => path != null).ToList(),
                    IsEntryPoint = (bool?)menu.Attribute("EntryPoint") ?? false
                };
            }

            foreach (XElement action in device.Elements("Action"))
            {
                Actions[(string)action.Attribute("Path")] = new ActionDescription
                {
                    Result = (string)action.Attribute("Result"),
                    Request = (string)action.Attribute("Request")
                };
            }
        }

        /// <summary>The value of a text in the package, of a parameter's data type.</summary>
        public static DataValue ParseValue(DataType type, string text)
        {
            if (text == null)
            {
                return null;
            }

            switch (type)
            {
                case DataType.Float:
                    return new FloatValue(float.Parse(text, CultureInfo.InvariantCulture));
                case DataType.Byte:
                    return new ByteValue(byte.Parse(text, CultureInfo.InvariantCulture));
                case DataType.String:
                    return new StringValue(text);
                default:
                    throw new NotSupportedException($"The package uses the unsupported data type {type}.");
            }
        }
    }
}
