using System.Xml;

namespace Display.IO.Tools
{
    internal partial class xml_Vector3
    {
        /// <summary>Writes the vector's components as child elements named by componentNames.</summary>
        internal static unsafe void To_XML_Element(XmlTextWriter writer, string[] componentNames, SelmeVex.Math.Vector3* value)
        {
            xml_Double.To_XML_Element(writer, componentNames[0], value->X);
            xml_Double.To_XML_Element(writer, componentNames[1], value->Y);
            xml_Double.To_XML_Element(writer, componentNames[2], value->Z);
        }

        /// <summary>Writes the vector's components as attributes of the open element.</summary>
        internal static unsafe void To_XML_Attribute(XmlTextWriter writer, string[] componentNames, SelmeVex.Math.Vector3* value)
        {
            xml_Double.To_XML_Attribute(writer, componentNames[0], value->X);
            xml_Double.To_XML_Attribute(writer, componentNames[1], value->Y);
            xml_Double.To_XML_Attribute(writer, componentNames[2], value->Z);
        }
    }

    internal partial class xml_ColorRGBA
    {
        /// <summary>Writes R, G, B and A as attributes of the open element.</summary>
        internal static unsafe void To_XML_Attribute(XmlTextWriter writer, SelmeVex.Math.ColorRGBA* color)
        {
            xml_Double.To_XML_Attribute(writer, "R", color->R);
            xml_Double.To_XML_Attribute(writer, "G", color->G);
            xml_Double.To_XML_Attribute(writer, "B", color->B);
            xml_Double.To_XML_Attribute(writer, "A", color->A);
        }
    }
}

namespace Display.Export
{
    internal partial class DisplayXMLData
    {
        /// <summary>An element called name with the vector as X, Y and Z attributes, as Import.DisplayXMLData.Vector3 reads it.</summary>
        internal static unsafe void Vector3(XmlTextWriter writer, string name, SelmeVex.Math.Vector3* value)
        {
            writer.WriteStartElement(name);
            IO.Tools.xml_Double.To_XML_Attribute(writer, "X", value->X);
            IO.Tools.xml_Double.To_XML_Attribute(writer, "Y", value->Y);
            IO.Tools.xml_Double.To_XML_Attribute(writer, "Z", value->Z);
            writer.WriteEndElement();
        }
    }
}
