using System.Linq;
using System.Xml;
using Display.Math;

namespace Display.IO.Tools
{
    /// <summary>
    /// xml_VertexData's readers and writers: vertex data as an element holding one Vertex element
    /// per vertex, then its Normal, Color and TexCoord elements (each with its components as
    /// attributes) and Index elements. xml_VertexData itself stands empty, so they are declared
    /// here as static extensions of it.
    /// </summary>
    internal static class xml_VertexData_Attribute
    {
        private static readonly string[] xyz = { "X", "Y", "Z" };

        extension(xml_VertexData)
        {
            internal static VertexData From_XML_Attribute(XmlNode xmlNode, string name)
            {
                XmlNode node = xmlNode.SelectSingleNode(name);
                var vertexData = new VertexData(node.SelectNodes("Vertex").Cast<XmlNode>().Select(n => xml_Vector3.From_XML_Attribute(n, xyz)));
                vertexData.Add_Normals(node.SelectNodes("Normal").Cast<XmlNode>().Select(n => xml_Vector3.From_XML_Attribute(n, xyz)));
                vertexData.Add_Colors(node.SelectNodes("Color").Cast<XmlNode>().Select(n => xml_ColorRGBA.From_XML_Attribute(n)));
                vertexData.Add_TextureCoords_2D(node.SelectNodes("TexCoord").Cast<XmlNode>().Select(n => xml_Vector2.From_XML_Attribute(n)));
                vertexData.Add_Indices(xml_Int.From_XML_Element_List(node, "Index"));
                return vertexData;
            }

            internal static unsafe void To_XML_Attribute(XmlTextWriter writer, string name, VertexData vertexData)
            {
                writer.WriteStartElement(name);
                foreach (Vector3 v in vertexData.Vertices)
                {
                    var native = new SelmeVex.Math.Vector3 { X = v.X, Y = v.Y, Z = v.Z };
                    xml_Vector3.To_XML_Attribute(writer, "Vertex", &native);
                }
                foreach (Vector3 v in vertexData.Normals)
                {
                    var native = new SelmeVex.Math.Vector3 { X = v.X, Y = v.Y, Z = v.Z };
                    xml_Vector3.To_XML_Attribute(writer, "Normal", &native);
                }
                foreach (ColorRGBA c in vertexData.Colors)
                {
                    var native = new SelmeVex.Math.ColorRGBA { R = c.R, G = c.G, B = c.B, A = c.A };
                    xml_ColorRGBA.To_XML_Attribute(writer, "Color", &native);
                }
                foreach (Vector2 t in vertexData.TextureCoords_2D)
                {
                    writer.WriteStartElement("TexCoord");
                    xml_Double.To_XML_Attribute(writer, "X", t.X);
                    xml_Double.To_XML_Attribute(writer, "Y", t.Y);
                    writer.WriteEndElement();
                }
                foreach (int index in vertexData.Indices)
                    xml_Int.To_XML_Element(writer, "Index", index);
                writer.WriteEndElement();
            }
        }
    }
}
