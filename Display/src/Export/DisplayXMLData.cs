/*
 * Writes display properties as XML elements through a shared XmlTextWriter, one element per call
 * at the writer's current position, so the caller opens and closes the enclosing element. Scalars
 * are written with ToString, vectors go through a Vector3 helper that takes the element name and a
 * pointer, and Plane nests four vectors inside one element.
 */
using System.Xml;
namespace Display.Export
{
	internal partial class DisplayXMLData
	{
		internal static void DepthLevel(XmlTextWriter writer, int depthLevel)
		{
			writer.WriteElementString("DepthLevel", depthLevel.ToString());
		}
		internal unsafe static void Direction(XmlTextWriter writer, SelmeVex.Math.Vector3* direction)
		{
			Export.DisplayXMLData.Vector3(writer, "Direction", direction);
		}
		internal static void Id(XmlTextWriter writer, int id)
		{
			writer.WriteElementString("Id", id.ToString());
		}
		internal unsafe static void Normal(XmlTextWriter writer, SelmeVex.Math.Vector3* normal)
		{
			Export.DisplayXMLData.Vector3(writer, "Normal", normal);
		}
		internal unsafe static void Origin(XmlTextWriter writer, SelmeVex.Math.Vector3* origin)
		{
			Export.DisplayXMLData.Vector3(writer, "Origin", origin);
		}
		internal unsafe static void Plane(XmlTextWriter writer, SelmeVex.Math.Plane* plane)
		{
			// The child names and their order here are the layout that the import side's Plane
			// reads back.
			writer.WriteStartElement("Plane");
			Export.DisplayXMLData.Vector3(writer, "Origin", NativePlane.GetOrigin(plane));
			Export.DisplayXMLData.Vector3(writer, "Direction_X", NativePlane.GetDirectionX(plane));
			Export.DisplayXMLData.Vector3(writer, "Direction_Y", NativePlane.GetDirectionY(plane));
			Export.DisplayXMLData.Vector3(writer, "Scale", NativePlane.GetScale(plane));
			writer.WriteEndElement();
		}
		internal static void Style(XmlTextWriter writer, int style)
		{
			writer.WriteElementString("Style", style.ToString());
		}
		internal static void Thickness(XmlTextWriter writer, double thickness)
		{
			// ToString uses the current culture, so 1.5 may be written as 1,5, and reading it back
			// needs the same culture.
			writer.WriteElementString("Thickness", thickness.ToString());
		}
		internal static void Scale(XmlTextWriter writer, double scale)
		{
			writer.WriteElementString("Scale", scale.ToString());
		}
	}
}
