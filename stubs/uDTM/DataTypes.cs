// Stand-in for the DTM toolkit's data types (uDTM.DataTypes, uDTM2.HART.Datatypes): its FDT list (the base
// of Fdt.FdtList), its XML serializer, and the UID layout of a menu (menus, parameters and menu references).
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace uDTM.DataTypes
{
    /// <summary>The toolkit's list of FDT items; Fdt.FdtList is one.</summary>
    public class FdtList<T> : List<T>
    {
        public FdtList() { }

        public FdtList(IEnumerable<T> items) : base(items) { }
    }

    public static class Serializer<T>
    {
        public static T Deserialize(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}

namespace uDTM2.HART.Datatypes
{
    /// <summary>The UID layout of a menu.</summary>
    [XmlRoot("UidLayout")]
    public class UidLayoutInformation
    {
        [XmlElement("Menu", typeof(MenuT))]
        public object Item { get; set; }
    }

    public class MenuT
    {
        [XmlElement("Parameter", typeof(ParameterT))]
        [XmlElement("MenuReference", typeof(MenuReferenceT))]
        public object[] ItemList { get; set; }
    }

    public enum Visibility { ReadWrite, ReadOnly }

    public class ParameterT
    {
        [XmlAttribute]
        public string NodePath { get; set; }

        [XmlAttribute]
        public string Label { get; set; }

        [XmlAttribute]
        public Visibility Handling { get; set; }

        [XmlAttribute]
        public string DisplayFormat { get; set; }
    }

    public class MenuReferenceT
    {
        [XmlAttribute]
        public string NodePath { get; set; }
    }
}
