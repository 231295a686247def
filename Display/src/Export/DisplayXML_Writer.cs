using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Display.AttributeSystem;
using Display.Entities;
using Display.IO.Tools;

namespace Display.Export
{
    /// <summary>
    /// Writes a view and its scene as Display XML version 2, in the layout Import.DisplayXML_V_2
    /// reads back: under the root, the camera, the clipping datums, then one element per model
    /// holding one element per kind of entity with an Id element for each entity. Image files of
    /// image symbols and texture fills read from a file are copied beside the XML file, named as
    /// the importer looks for them. Grid quads and screen-space polylines have no reader and are
    /// not written.
    /// </summary>
    internal static unsafe class DisplayXML_Writer
    {
        internal static readonly (string Name, ModelType Type)[] Models =
        {
            ("Model_Main", ModelType.MAIN),
            ("Model_Working", ModelType.WORKING),
            ("Model_Aux", ModelType.AUXILIARY)
        };

        internal static void Write(XmlTextWriter writer, string fileName, ViewData view, SceneData scene)
        {
            writer.WriteStartElement("Display");
            writer.WriteAttributeString("Version", "2");
            Camera(writer, view.Camera);
            writer.WriteStartElement("ClippingDatum");
            foreach (Math.ClippingDatum clipping in view.ClippingDatums.Values)
            {
                writer.WriteStartElement("Id");
                writer.WriteAttributeString("Value", clipping.Id.ToString());
                writer.WriteAttributeString("Display", clipping.Display.ToString());
                writer.WriteStartElement("Datum");
                xml_Double.To_XML_Attribute(writer, "A", clipping.Datum.Normal.X);
                xml_Double.To_XML_Attribute(writer, "B", clipping.Datum.Normal.Y);
                xml_Double.To_XML_Attribute(writer, "C", clipping.Datum.Normal.Z);
                xml_Double.To_XML_Attribute(writer, "D", clipping.Datum.D);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            foreach ((string name, ModelType type) in Models)
            {
                writer.WriteStartElement(name);
                Entities(writer, fileName, type == ModelType.MAIN ? scene.Main : type == ModelType.WORKING ? scene.Working : scene.Aux);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        private static void Camera(XmlTextWriter writer, Display.Camera camera)
        {
            writer.WriteStartElement("Camera");
            Vector3(writer, "Origin", camera.Origin);
            Vector3(writer, "View_Direction", camera.ViewDirection);
            Vector3(writer, "Up_Direction", camera.UpDirection);
            xml_Double.To_XML_Element(writer, "Extents_X", camera.Extents_X);
            xml_Bool.To_XML_Element(writer, "Perspective", camera.Perspective);
            writer.WriteEndElement();
        }

        /// <summary>The element name each kind is read back from; null for kinds with no reader.</summary>
        private static string Kind(Entity entity)
        {
            switch (entity)
            {
                case Arc _: return "Arc";
                case Arrow _: return "Arrow";
                case BlockInstance _: return "BlockInstance";
                case AssemblyInstance _: return "AssemblyInstance";
                case Block _: return "Block";
                case CircleFill _: return "CircleFill";
                case Edge _: return "Edge";
                case Face _: return "Face";
                case Fill _: return "Fill";
                case GridText _: return "GridText";
                case Label _: return "Label";
                case PolyLine _: return "PolyLine";
                case Point _: return "Point";
                case ImageSymbol _: return "Point";
                case QuadMesh _: return "QuadMesh";
                case ScreenText _: return "ScreenText";
                case ScreenTextFill _: return "ScreenTextFill";
                case Spline _: return "Spline";
                case Text _: return "Text";
                case TextFill _: return "TextFill";
                case TextureFill _: return "TextureFill";
                default: return null;
            }
        }

        internal static void Entities(XmlTextWriter writer, string fileName, IEnumerable<Entity> entities)
        {
            foreach (var kind in entities.GroupBy(Kind).Where(g => g.Key != null))
            {
                writer.WriteStartElement(kind.Key);
                foreach (Entity entity in kind)
                {
                    writer.WriteStartElement("Id");
                    xml_Int.To_XML_Attribute(writer, "AppId", (int)entity.Id);
                    Body(writer, fileName, entity);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        private static void Body(XmlTextWriter writer, string fileName, Entity entity)
        {
            switch (entity)
            {
                case Arc arc:
                    Wire(writer, arc.Attributes);
                    Plane(writer, arc.Plane);
                    xml_Double.To_XML_Element(writer, "Radius", arc.Radius);
                    xml_Double.To_XML_Element(writer, "StartAngle", arc.StartAngle);
                    xml_Double.To_XML_Element(writer, "EndAngle", arc.EndAngle);
                    break;
                case Arrow arrow:
                    Color(writer, arrow.Attributes.Color);
                    DisplayXMLData.DepthLevel(writer, arrow.Attributes.DepthLevel);
                    Vector3(writer, "Origin", arrow.Origin);
                    Vector3(writer, "Direction", arrow.Direction);
                    Vector2(writer, "Scale", arrow.Attributes.Scale);
                    DisplayXMLData.Style(writer, (int)arrow.Attributes.Style);
                    xml_Bool.To_XML_Element(writer, "FlatShade", arrow.Attributes.FlatShade);
                    xml_Bool.To_XML_Element(writer, "RespectDollHouse", arrow.Attributes.RespectDollHouse);
                    break;
                case AssemblyInstance instance:
                    Plane(writer, instance.Plane);
                    Entities(writer, fileName, new Entity[] { instance.Block });
                    break;
                case Block block:
                    xml_Bool.To_XML_Element(writer, "OverrideAttributes", block.Attributes != null);
                    if (block.Attributes != null)
                    {
                        Color(writer, block.Attributes.Color);
                        DisplayXMLData.Style(writer, (int)block.Attributes.Style);
                        DisplayXMLData.Thickness(writer, block.Attributes.Thickness);
                    }
                    Entities(writer, fileName, block.Items);
                    break;
                case CircleFill circleFill:
                    FillAttributes(writer, circleFill.Attributes);
                    Plane(writer, circleFill.Plane);
                    xml_Double.To_XML_Element(writer, "Radius", circleFill.Radius);
                    break;
                case PointListEntity line:
                    Wire(writer, line.Attributes);
                    xml_VertexData.To_XML_Attribute(writer, "VertexData", new Math.VertexData(line.Points));
                    break;
                case Face face:
                    Color(writer, face.Attributes.Color);
                    DisplayXMLData.DepthLevel(writer, face.Attributes.DepthLevel);
                    xml_VertexData.To_XML_Attribute(writer, "VertexData", face.VertexData);
                    break;
                case Fill fill:
                    FillAttributes(writer, fill.Attributes);
                    xml_VertexData.To_XML_Attribute(writer, "VertexData", fill.VertexData);
                    break;
                case QuadMesh quadMesh:
                    Color(writer, quadMesh.Attributes.Color);
                    DisplayXMLData.DepthLevel(writer, quadMesh.Attributes.DepthLevel);
                    xml_VertexData.To_XML_Attribute(writer, "VertexData", quadMesh.VertexData);
                    break;
                case TextureFill textureFill:
                    xml_VertexData.To_XML_Attribute(writer, "VertexData", textureFill.VertexData);
                    writer.WriteElementString("FileName", PixelDataFile(fileName, textureFill.PixelData));
                    writer.WriteStartElement("TextureFillAt");
                    Color(writer, new Math.ColorRGBA(textureFill.Attributes.Color.R, textureFill.Attributes.Color.G, textureFill.Attributes.Color.B, textureFill.Attributes.Alpha));
                    DisplayXMLData.DepthLevel(writer, textureFill.Attributes.DepthLevel);
                    xml_Bool.To_XML_Element(writer, "IsData", textureFill.Attributes.IsData);
                    xml_Bool.To_XML_Element(writer, "IsHeight", textureFill.Attributes.IsHeight);
                    writer.WriteEndElement();
                    break;
                case Point point:
                    Color(writer, point.Attributes.Color);
                    DisplayXMLData.DepthLevel(writer, point.Attributes.DepthLevel);
                    DisplayXMLData.Style(writer, (int)point.Attributes.Style);
                    xml_Double.To_XML_Element(writer, "Scale", point.Attributes.Scale);
                    xml_Double.To_XML_Element(writer, "Thickness", point.Attributes.Thickness);
                    Vector3(writer, "Origin", point.Origin);
                    break;
                case ImageSymbol symbol:
                    xml_Double.To_XML_Element(writer, "Scale", symbol.Scale);
                    Vector3(writer, "Origin", symbol.Origin);
                    writer.WriteElementString("FileName", PixelDataFile(fileName, symbol.PixelData));
                    break;
                case PlaneTextEntity text:
                    TextAttributes(writer, text.Attributes.Color, text.Attributes.DepthLevel, text.Attributes.FontName,
                        text.Attributes.HorizontalJustify, text.Attributes.VerticalJustify);
                    xml_Bool.To_XML_Element(writer, "Bold", text.Attributes.Bold);
                    xml_Bool.To_XML_Element(writer, "Italic", text.Attributes.Italic);
                    xml_Bool.To_XML_Element(writer, "Strikeout", text.Attributes.StrikeOut);
                    xml_Bool.To_XML_Element(writer, "Underline", text.Attributes.Underline);
                    writer.WriteElementString("TextString", text.TextString);
                    xml_Double.To_XML_Element(writer, "Width", text.Width);
                    xml_Double.To_XML_Element(writer, "Height", text.Height);
                    Plane(writer, text.Plane);
                    break;
                case ScreenTextEntity text:
                    TextAttributes(writer, text.Attributes.Color, text.Attributes.DepthLevel, text.Attributes.FontName,
                        text.Attributes.HorizontalJustify, text.Attributes.VerticalJustify);
                    xml_Bool.To_XML_Element(writer, "LockedSize", text.Attributes.LockedSize);
                    Vector2(writer, "Offset", text.Attributes.Offset);
                    writer.WriteElementString("TextString", text.TextString);
                    xml_Double.To_XML_Element(writer, "Height", text.Height);
                    Vector3(writer, "Origin", text.Origin);
                    if (text is GridText gridText)
                        Vector3(writer, "Normal", gridText.Attributes.Normal);
                    if (text is Label label)
                        Vector3(writer, "ObjectCenter", label.ObjectCenter);
                    break;
            }
        }

        private static void Wire(XmlTextWriter writer, WireAt wire)
        {
            Color(writer, wire.Color);
            DisplayXMLData.DepthLevel(writer, wire.DepthLevel);
            DisplayXMLData.Style(writer, (int)wire.Style);
            xml_Double.To_XML_Element(writer, "Thickness", wire.Thickness);
        }

        private static void FillAttributes(XmlTextWriter writer, FillAt fill)
        {
            Color(writer, fill.Color);
            DisplayXMLData.DepthLevel(writer, fill.DepthLevel);
            xml_Bool.To_XML_Element(writer, "Wipeout", fill.Wipeout);
            xml_Bool.To_XML_Element(writer, "MatchBackground", fill.MatchBackground);
            xml_Bool.To_XML_Element(writer, "NonPickable", fill.NonPickable);
        }

        private static void TextAttributes(XmlTextWriter writer, Math.ColorRGBA color, int depthLevel, string fontName,
            HorizontalJustify horizontal, VerticalJustify vertical)
        {
            Color(writer, color);
            DisplayXMLData.DepthLevel(writer, depthLevel);
            writer.WriteElementString("FontName", fontName);
            xml_Int.To_XML_Element(writer, "HorizontalJustify", (int)horizontal);
            xml_Int.To_XML_Element(writer, "VerticalJustify", (int)vertical);
        }

        /// <summary>
        /// The name the importer finds the image under, beside the XML file (the file's name without
        /// its extension, an underscore, then this name); an image read from a file is copied there.
        /// </summary>
        private static string PixelDataFile(string fileName, PixelData pixelData)
        {
            int idx = fileName.Length - Path.GetExtension(fileName).Length;
            string stem = idx != -1 ? fileName.Substring(0, idx) : fileName;
            string target = stem + "_" + pixelData.Name;
            if (pixelData.SourcePath != null && File.Exists(pixelData.SourcePath)
                && Path.GetFullPath(pixelData.SourcePath) != Path.GetFullPath(target))
                File.Copy(pixelData.SourcePath, target, true);
            return pixelData.Name;
        }

        private static void Color(XmlTextWriter writer, Math.ColorRGBA color)
        {
            var native = new SelmeVex.Math.ColorRGBA { R = color.R, G = color.G, B = color.B, A = color.A };
            xml_ColorRGBA.To_XML_Attribute(writer, "Color", &native);
        }

        private static void Vector3(XmlTextWriter writer, string name, Math.Vector3 value)
        {
            var native = new SelmeVex.Math.Vector3 { X = value.X, Y = value.Y, Z = value.Z };
            xml_Vector3.To_XML_Attribute(writer, name, &native);
        }

        private static void Vector2(XmlTextWriter writer, string name, Math.Vector2 value)
        {
            writer.WriteStartElement(name);
            xml_Double.To_XML_Attribute(writer, "X", value.X);
            xml_Double.To_XML_Attribute(writer, "Y", value.Y);
            writer.WriteEndElement();
        }

        private static void Plane(XmlTextWriter writer, Math.Plane plane)
        {
            var native = new SelmeVex.Math.Plane
            {
                Origin = new SelmeVex.Math.Vector3 { X = plane.Origin.X, Y = plane.Origin.Y, Z = plane.Origin.Z },
                DirX = new SelmeVex.Math.Vector3 { X = plane.DirX.X, Y = plane.DirX.Y, Z = plane.DirX.Z },
                DirY = new SelmeVex.Math.Vector3 { X = plane.DirY.X, Y = plane.DirY.Y, Z = plane.DirY.Z },
                Scale = new SelmeVex.Math.Vector3 { X = plane.Scale.X, Y = plane.Scale.Y, Z = plane.Scale.Z }
            };
            xml_Plane.To_XML_Attribute(writer, "Plane", &native);
        }
    }
}
