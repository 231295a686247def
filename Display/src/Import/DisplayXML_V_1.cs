/*
 * Turns XML elements into display entities. Each Add_ reader selects the direct children of the
 * given node that have one element name. It reads their fields through the IO.Tools helpers and
 * builds the entity with its attribute record. It then passes the entity to
 * scene.Model_Working_Add or appends it to the entities list, depending on addToScene. Add_Entity
 * runs the readers one after another, so results come out grouped by element kind rather than in
 * document order. Add_Block calls Add_Entity on its own element with addToScene false, which lets
 * blocks nest to any depth while their members stay out of the scene.
 */
using Display.Entities;
using Display.IO;
using System;
using System.Collections.Generic;
using System.Xml;
namespace Display.Import
{
internal partial class DisplayXML_V_1
{
    /// <summary>
    /// Handles every supported child kind of xmlNode by calling each reader in turn; a reader skips
    /// children whose name it does not match, so one pass down this list covers all kinds. Every
    /// reader gets the same scene, flag and list, so with addToScene false all results collect in
    /// one list.
    /// </summary>
    unsafe internal static void Add_Entity(AB_Display.RenderService.RenderService* renderService, Scene scene, XmlNode xmlNode, bool addToScene, List<Entity> entities)
    {
        // Call order fixes output order: for children <Line/><Arc/><Block/>, the list ends up
        // holding the Block, then the Arc, then the Line, because Add_Block runs first and
        // Add_Line runs after Add_Arc.
        Add_Block(renderService, scene, xmlNode, addToScene, entities);
        Add_Arc(renderService, scene, xmlNode, addToScene, entities);
        Add_Arrow(renderService, scene, xmlNode, addToScene, entities);
        Add_AssemblyInstance(renderService, scene, xmlNode, addToScene, entities);
        Add_BlockInstance(renderService, scene, xmlNode, addToScene, entities);
        Add_CircleFill(renderService, scene, xmlNode, addToScene, entities);
        Add_Edge(renderService, scene, xmlNode, addToScene, entities);
        Add_Face(renderService, scene, xmlNode, addToScene, entities);
        Add_Fill(renderService, scene, xmlNode, addToScene, entities);
        Add_Line(renderService, scene, xmlNode, addToScene, entities);
        Add_Point(renderService, scene, xmlNode, addToScene, entities);
        Add_PolyLine(renderService, scene, xmlNode, addToScene, entities);
        Add_Spline(renderService, scene, xmlNode, addToScene, entities);
        Add_Text(renderService, scene, xmlNode, addToScene, entities);
        Add_TextFill(renderService, scene, xmlNode, addToScene, entities);
    }

    /// <summary>
    /// Reads each Arc child as a plane, a radius and start and end angles, plus wire attributes:
    /// color, line style, thickness and depth level.
    /// </summary>
    unsafe internal static void Add_Arc(AB_Display.RenderService.RenderService* renderService, Scene scene, XmlNode xmlNode, bool addToScene, List<Entity> entities)
    {
        foreach (XmlNode childNode in xmlNode.SelectNodes("Arc"))
        {
			Entities.Arc arc;
			Math.Plane plane;
			// The Id is not range-checked here; the later (uint) cast in the default unchecked
			// context turns an Id of -1 into 4294967295.
			int decId = IO.Tools.xml_Int.From_XML_Element(childNode, "Id", 0);
            Math.ColorRGBA colorRGBA = IO.Tools.xml_ColorRGBA.From_XML_Element(childNode, "Color");
            int depthLevel = IO.Tools.xml_Int.From_XML_Element(childNode, "DepthLevel", 1);
            // Style stays a plain int and is cast to AttributeSystem.LineStyle without a range
            // check, so a number with no named member still reaches WireAt as that raw value.
            int style = IO.Tools.xml_Int.From_XML_Element(childNode, "Style", 0);
            double thickness = IO.Tools.xml_Double.From_XML_Element(childNode, "Thickness", 1.0);
            plane = IO.Tools.xml_Plane.From_XML_Element(childNode, "Plane");
            double radius = IO.Tools.xml_Double.From_XML_Element(childNode, "Radius", 0.0);
            double startAngle = IO.Tools.xml_Double.From_XML_Element(childNode, "StartAngle", 0.0);
            // The fallbacks given to the helper are 0 for StartAngle and 360 for EndAngle, a span
            // of 360 between them.
            double endAngle = IO.Tools.xml_Double.From_XML_Element(childNode, "EndAngle", 360.0);
            arc = new Entities.Arc((uint)decId, plane, radius, startAngle, endAngle, new AttributeSystem.WireAt(colorRGBA, (AttributeSystem.LineStyle)style, thickness, depthLevel));
			// The flag picks only the destination; the entity is built the same way in both
			// branches, and the entities list is touched only when addToScene is false.
			if (addToScene)
			{
				scene.Model_Working_Add(arc);
			}
			else
			{
				entities.Add(arc);
			}
		}
    }

    /// <summary>
    /// Reads each Arrow child as an origin and a direction plus ArrowAt attributes; unlike the wire
    /// readers it reads no Thickness and takes a two-component Scale.
    /// </summary>
    unsafe internal static void Add_Arrow(AB_Display.RenderService.RenderService* renderService, Scene scene, XmlNode xmlNode, bool addToScene, List<Entity> entities)
    {
        foreach (XmlNode childNode in xmlNode.SelectNodes("Arrow"))
        {
			Entities.Arrow arrow;
			Math.Vector3 origin;
			Math.Vector2 scale;
			int decId = IO.Tools.xml_Int.From_XML_Element(childNode, "Id", 0);
            Math.ColorRGBA colorRGBA = IO.Tools.xml_ColorRGBA.From_XML_Element(childNode, "Color");
            int depthLevel = IO.Tools.xml_Int.From_XML_Element(childNode, "DepthLevel", 1);
            origin = IO.Tools.xml_Vector3.From_XML_Element(childNode, "Origin");
            Math.Vector3 direction = IO.Tools.xml_Vector3.From_XML_Element(childNode, "Direction");
            scale = IO.Tools.xml_Vector2.From_XML_Element(childNode, "Scale");
            int style = IO.Tools.xml_Int.From_XML_Element(childNode, "Style", 0);
            // FlatShade has the fallback true and RespectDollHouse false; both go straight into
            // ArrowAt, with the style cast to AttributeSystem.ArrowStyle.
            bool flatShade = IO.Tools.xml_Bool.From_XML_Element(childNode, "FlatShade", true);
            bool respectDollHouse = IO.Tools.xml_Bool.From_XML_Element(childNode, "RespectDollHouse", false);
            arrow = new Entities.Arrow((uint)decId, origin, direction, new AttributeSystem.ArrowAt(colorRGBA, (AttributeSystem.ArrowStyle)style, scale, flatShade, respectDollHouse, depthLevel));
			if (addToScene)
			{
				scene.Model_Working_Add(arrow);
			}
			else
			{
				entities.Add(arrow);
			}
		}
    }

    /// <summary>
    /// Reads each Block child as a group whose member entities come from its own child elements,
    /// with an optional override that gives the block its own wire attributes.
    /// </summary>
    unsafe internal static void Add_Block(AB_Display.RenderService.RenderService* renderService, Scene scene, XmlNode xmlNode, bool addToScene, List<Entity> entities)
    {
        foreach (XmlNode childNode in xmlNode.SelectNodes("Block"))
        {
			Entities.Block block;
			int decId = IO.Tools.xml_Int.From_XML_Element(childNode, "Id", 0);
            bool overrideAttributes = IO.Tools.xml_Bool.From_XML_Element(childNode, "OverrideAttributes", false);
            // This placeholder (default color, SOLID, thickness 1.0) matters only when
            // OverrideAttributes is true, and then it is replaced at once, so its values never
            // reach a Block.
            AttributeSystem.WireAt attributeAt = new AttributeSystem.WireAt(default(Math.ColorRGBA), AttributeSystem.LineStyle.SOLID, 1.0);
            // Color, Style and Thickness are read only inside this branch, so without
            // OverrideAttributes those elements are ignored even if present; no DepthLevel is read
            // for a block.
            if (overrideAttributes)
            {
                Math.ColorRGBA colorRGBA = IO.Tools.xml_ColorRGBA.From_XML_Element(childNode, "Color");
                int style = IO.Tools.xml_Int.From_XML_Element(childNode, "Style", 0);
                double thickness = IO.Tools.xml_Double.From_XML_Element(childNode, "Thickness", 1.0);
                attributeAt = new AttributeSystem.WireAt(colorRGBA, (AttributeSystem.LineStyle)style, thickness);
            }
            // A fresh list for each block keeps the members of sibling blocks apart; 10 is only
            // the starting capacity and the list grows past it.
            List<Entity> blockEntities = new List<Entity>(10);
            // Recursing with addToScene false sends every member, nested blocks included, into
            // blockEntities instead of the scene, whatever the caller asked for; only the finished
            // block follows the caller's flag. A block with no recognised children gets an empty
            // list.
            Add_Entity(renderService, scene, childNode, addToScene: false, blockEntities);
            // The two constructors differ only in whether the override attribute is passed.
            block = ((!overrideAttributes) ? new Entities.Block((uint)decId, blockEntities) : new Entities.Block((uint)decId, blockEntities, attributeAt));
			if (addToScene)
			{
				scene.Model_Working_Add(block);
			}
			else
			{
				entities.Add(block);
			}
		}
    }

    /// <summary>
    /// Reads each CircleFill child as a plane and a radius with FillAt attributes, using the same
    /// fill fields that Add_Fill reads.
    /// </summary>
    unsafe internal static void Add_CircleFill(AB_Display.RenderService.RenderService* renderService, Scene scene, XmlNode xmlNode, bool addToScene, List<Entity> entities)
    {
        foreach (XmlNode childNode in xmlNode.SelectNodes("CircleFill"))
        {
			Entities.CircleFill circleFill;
			Math.Plane plane;
			int decId = IO.Tools.xml_Int.From_XML_Element(childNode, "Id", 0);
            Math.ColorRGBA colorRGBA = IO.Tools.xml_ColorRGBA.From_XML_Element(childNode, "Color");
            int depthLevel = IO.Tools.xml_Int.From_XML_Element(childNode, "DepthLevel", 1);
            bool wipeout = IO.Tools.xml_Bool.From_XML_Element(childNode, "Wipeout", false);
            // MatchBackground takes Wipeout as its fallback: Wipeout true with no MatchBackground
            // element gives matchBackground true, while an explicit MatchBackground false still
            // wins.
            bool matchBackground = IO.Tools.xml_Bool.From_XML_Element(childNode, "MatchBackground", wipeout);
            bool nonPickable = IO.Tools.xml_Bool.From_XML_Element(childNode, "NonPickable", false);
            AttributeSystem.FillAt attributeAt = new AttributeSystem.FillAt(colorRGBA, wipeout, matchBackground, nonPickable, depthLevel);
            plane = IO.Tools.xml_Plane.From_XML_Element(childNode, "Plane");
            double radius = IO.Tools.xml_Double.From_XML_Element(childNode, "Radius", 0.0);
            circleFill = new Entities.CircleFill((uint)decId, plane, radius, attributeAt);
			if (addToScene)
			{
				scene.Model_Working_Add(circleFill);
			}
			else
			{
				entities.Add(circleFill);
			}
		}
    }

    /// <summary>
    /// Reads each Edge child the same way as a PolyLine, wire attributes plus a point list, but
    /// builds an Entities.Edge.
    /// </summary>
    unsafe internal static void Add_Edge(AB_Display.RenderService.RenderService* renderService, Scene scene, XmlNode xmlNode, bool addToScene, List<Entity> entities)
    {
        foreach (XmlNode childNode in xmlNode.SelectNodes("Edge"))
        {
			Entities.Edge edge;
			int decId = IO.Tools.xml_Int.From_XML_Element(childNode, "Id", 0);
            Math.ColorRGBA colorRGBA = IO.Tools.xml_ColorRGBA.From_XML_Element(childNode, "Color");
            int depthLevel = IO.Tools.xml_Int.From_XML_Element(childNode, "DepthLevel", 1);
            int style = IO.Tools.xml_Int.From_XML_Element(childNode, "Style", 0);
            double thickness = IO.Tools.xml_Double.From_XML_Element(childNode, "Thickness", 1.0);
            // All Point children are read into one array in the order the helper returns them; the
            // point count is not checked here.
            Math.Vector3[] points = IO.Tools.xml_Vector3.From_XML_Element_Array(childNode, "Point");
            edge = new Entities.Edge((uint)decId, points, new AttributeSystem.WireAt(colorRGBA, (AttributeSystem.LineStyle)style, thickness, depthLevel));
			if (addToScene)
			{
				scene.Model_Working_Add(edge);
			}
			else
			{
				entities.Add(edge);
			}
		}
    }

    /// <summary>
    /// Reads filled faces; the element name it selects is FaceFill, not Fill.
    /// </summary>
    unsafe internal static void Add_Fill(AB_Display.RenderService.RenderService* renderService, Scene scene, XmlNode xmlNode, bool addToScene, List<Entity> entities)
    {
        foreach (XmlNode childNode in xmlNode.SelectNodes("FaceFill"))
        {
			Entities.Fill fill;
			int decId = IO.Tools.xml_Int.From_XML_Element(childNode, "Id", 0);
            Math.ColorRGBA colorRGBA = IO.Tools.xml_ColorRGBA.From_XML_Element(childNode, "Color");
            int depthLevel = IO.Tools.xml_Int.From_XML_Element(childNode, "DepthLevel", 1);
            bool wipeout = IO.Tools.xml_Bool.From_XML_Element(childNode, "Wipeout", false);
            bool matchBackground = IO.Tools.xml_Bool.From_XML_Element(childNode, "MatchBackground", wipeout);
            bool nonPickable = IO.Tools.xml_Bool.From_XML_Element(childNode, "NonPickable", false);
            AttributeSystem.FillAt attributeAt = new AttributeSystem.FillAt(colorRGBA, wipeout, matchBackground, nonPickable, depthLevel);
            Math.Vector3[] points = IO.Tools.xml_Vector3.From_XML_Element_Array(childNode, "Point");
            // The points are wrapped in a VertexData before they reach the Fill constructor, which
            // takes vertex data rather than an array.
            Math.VertexData vertexData = new Math.VertexData(points);
            fill = new Entities.Fill((uint)decId, vertexData, attributeAt);
			if (addToScene)
			{
				scene.Model_Working_Add(fill);
			}
			else
			{
				entities.Add(fill);
			}
		}
    }

    /// <summary>
    /// Line elements produce PolyLine entities and are read with the same fields as Add_PolyLine.
    /// </summary>
    unsafe internal static void Add_Line(AB_Display.RenderService.RenderService* renderService, Scene scene, XmlNode xmlNode, bool addToScene, List<Entity> entities)
    {
        foreach (XmlNode childNode in xmlNode.SelectNodes("Line"))
        {
			Entities.PolyLine polyLine;
			int decId = IO.Tools.xml_Int.From_XML_Element(childNode, "Id", 0);
            Math.ColorRGBA colorRGBA = IO.Tools.xml_ColorRGBA.From_XML_Element(childNode, "Color");
            int depthLevel = IO.Tools.xml_Int.From_XML_Element(childNode, "DepthLevel", 1);
            int style = IO.Tools.xml_Int.From_XML_Element(childNode, "Style", 0);
            double thickness = IO.Tools.xml_Double.From_XML_Element(childNode, "Thickness", 1.0);
            Math.Vector3[] points = IO.Tools.xml_Vector3.From_XML_Element_Array(childNode, "Point");
            // A Line needs at least two points: with zero or one it is dropped without error and
            // nothing is added to the scene or the list, while Add_PolyLine keeps such input.
            if (points.Length > 1)
            {
				polyLine = new Entities.PolyLine((uint)decId, points, new AttributeSystem.WireAt(colorRGBA, (AttributeSystem.LineStyle)style, thickness, depthLevel));
				if (addToScene)
				{
					scene.Model_Working_Add(polyLine);
				}
				else
				{
					entities.Add(polyLine);
				}
			}
		}
    }

    /// <summary>
    /// Reads point markers from PointEnt elements; each gets an origin and PointAt attributes
    /// carrying both a scalar Scale and a Thickness, each with the fallback 1.0.
    /// </summary>
    unsafe internal static void Add_Point(AB_Display.RenderService.RenderService* renderService, Scene scene, XmlNode xmlNode, bool addToScene, List<Entity> entities)
    {
        foreach (XmlNode childNode in xmlNode.SelectNodes("PointEnt"))
        {
			Entities.Point point;
			Math.Vector3 origin;
			int decId = IO.Tools.xml_Int.From_XML_Element(childNode, "Id", 0);
            Math.ColorRGBA colorRGBA = IO.Tools.xml_ColorRGBA.From_XML_Element(childNode, "Color");
            int depthLevel = IO.Tools.xml_Int.From_XML_Element(childNode, "DepthLevel", 1);
            int style = IO.Tools.xml_Int.From_XML_Element(childNode, "Style", 0);
            double scale = IO.Tools.xml_Double.From_XML_Element(childNode, "Scale", 1.0);
            double thickness = IO.Tools.xml_Double.From_XML_Element(childNode, "Thickness", 1.0);
            origin = IO.Tools.xml_Vector3.From_XML_Element(childNode, "Origin");
            // Style is cast to AttributeSystem.PointStyle, not LineStyle, so the same number is
            // read against a different enum here than for wires.
            point = new Entities.Point((uint)decId, origin, new AttributeSystem.PointAt(colorRGBA, (AttributeSystem.PointStyle)style, scale, thickness, depthLevel));
			if (addToScene)
			{
				scene.Model_Working_Add(point);
			}
			else
			{
				entities.Add(point);
			}
		}
    }

    /// <summary>
    /// Reads each PolyLine child as a point array with wire attributes; there is no minimum point
    /// count, unlike Add_Line.
    /// </summary>
    unsafe internal static void Add_PolyLine(AB_Display.RenderService.RenderService* renderService, Scene scene, XmlNode xmlNode, bool addToScene, List<Entity> entities)
    {
        foreach (XmlNode childNode in xmlNode.SelectNodes("PolyLine"))
        {
			Entities.PolyLine polyLine;
			int decId = IO.Tools.xml_Int.From_XML_Element(childNode, "Id", 0);
            Math.ColorRGBA colorRGBA = IO.Tools.xml_ColorRGBA.From_XML_Element(childNode, "Color");
            int depthLevel = IO.Tools.xml_Int.From_XML_Element(childNode, "DepthLevel", 1);
            int style = IO.Tools.xml_Int.From_XML_Element(childNode, "Style", 0);
            double thickness = IO.Tools.xml_Double.From_XML_Element(childNode, "Thickness", 1.0);
            bool closed = IO.Tools.xml_Bool.From_XML_Element(childNode, "Closed", false);
            Math.Vector3[] points = IO.Tools.xml_Vector3.From_XML_Element_Array(childNode, "Point");
            polyLine = new Entities.PolyLine((uint)decId, points, new AttributeSystem.WireAt(colorRGBA, (AttributeSystem.LineStyle)style, thickness, depthLevel));
			if (addToScene)
			{
				scene.Model_Working_Add(polyLine);
			}
			else
			{
				entities.Add(polyLine);
			}
		}
    }

    /// <summary>
    /// Reads each Spline child the same way as a PolyLine, passing its Point array and wire
    /// attributes to an Entities.Spline.
    /// </summary>
    unsafe internal static void Add_Spline(AB_Display.RenderService.RenderService* renderService, Scene scene, XmlNode xmlNode, bool addToScene, List<Entity> entities)
    {
        foreach (XmlNode childNode in xmlNode.SelectNodes("Spline"))
        {
			Entities.Spline spline;
			int decId = IO.Tools.xml_Int.From_XML_Element(childNode, "Id", 0);
            Math.ColorRGBA colorRGBA = IO.Tools.xml_ColorRGBA.From_XML_Element(childNode, "Color");
            int depthLevel = IO.Tools.xml_Int.From_XML_Element(childNode, "DepthLevel", 1);
            int style = IO.Tools.xml_Int.From_XML_Element(childNode, "Style", 0);
            double thickness = IO.Tools.xml_Double.From_XML_Element(childNode, "Thickness", 1.0);
            bool closed = IO.Tools.xml_Bool.From_XML_Element(childNode, "Closed", false);
            Math.Vector3[] points = IO.Tools.xml_Vector3.From_XML_Element_Array(childNode, "Point");
            spline = new Entities.Spline((uint)decId, points, new AttributeSystem.WireAt(colorRGBA, (AttributeSystem.LineStyle)style, thickness, depthLevel));
			if (addToScene)
			{
				scene.Model_Working_Add(spline);
			}
			else
			{
				entities.Add(spline);
			}
		}
    }

    /// <summary>
    /// Reads each Text child: font, justification, style flags, the string, a width and height and
    /// a plane, combined into TextAt attributes.
    /// </summary>
    unsafe internal static void Add_Text(AB_Display.RenderService.RenderService* renderService, Scene scene, XmlNode xmlNode, bool addToScene, List<Entity> entities)
    {
        foreach (XmlNode childNode in xmlNode.SelectNodes("Text"))
        {
			Entities.Text text;
			Math.Plane plane;
			int decId = IO.Tools.xml_Int.From_XML_Element(childNode, "Id", 0);
            Math.ColorRGBA colorRGBA = IO.Tools.xml_ColorRGBA.From_XML_Element(childNode, "Color");
            int depthLevel = IO.Tools.xml_Int.From_XML_Element(childNode, "DepthLevel", 1);
            // FontName, the two justify elements and TextString are read directly rather than
            // through the IO.Tools helpers, so they are required. If one is missing,
            // SelectSingleNode returns null and the InnerText access throws
            // NullReferenceException. The exception leaves the loop, so later children and the
            // readers after this one in Add_Entity are not processed.
            string fontName = childNode.SelectSingleNode("FontName").InnerText;
            // Convert.ToInt32 throws FormatException when the text is not an integer.
            int horizontalJustify = Convert.ToInt32(childNode.SelectSingleNode("HorizontalJustify").InnerText);
            int verticalJustify = Convert.ToInt32(childNode.SelectSingleNode("VerticalJustify").InnerText);
            bool bold = IO.Tools.xml_Bool.From_XML_Element(childNode, "Bold", false);
            bool italic = IO.Tools.xml_Bool.From_XML_Element(childNode, "Italic", false);
            bool strikeOut = IO.Tools.xml_Bool.From_XML_Element(childNode, "Strikeout", false);
            bool underline = IO.Tools.xml_Bool.From_XML_Element(childNode, "Underline", false);
            // InnerText also joins in the text of any nested elements, so markup inside TextString
            // becomes part of the string.
            string textString = childNode.SelectSingleNode("TextString").InnerText;
            double width = IO.Tools.xml_Double.From_XML_Element(childNode, "Width", 0.0);
            double height = IO.Tools.xml_Double.From_XML_Element(childNode, "Height", 1.0);
            plane = IO.Tools.xml_Plane.From_XML_Element(childNode, "Plane");
            // TextAt takes the vertical justification before the horizontal one, the reverse of
            // the order they are read above; both start as ints, so swapping the arguments would
            // mix up the two enums without any error.
            AttributeSystem.TextAt attributeAt = new AttributeSystem.TextAt(colorRGBA, fontName, (AttributeSystem.VerticalJustify)verticalJustify, (AttributeSystem.HorizontalJustify)horizontalJustify, bold, italic, strikeOut, underline, depthLevel);
            text = new Entities.Text((uint)decId, textString, plane, width, height, attributeAt);
			if (addToScene)
			{
				scene.Model_Working_Add(text);
			}
			else
			{
				entities.Add(text);
			}
		}
    }

    /// <summary>
    /// Reads TextFill children with exactly the same fields as Add_Text; only the built type,
    /// Entities.TextFill, differs.
    /// </summary>
    unsafe internal static void Add_TextFill(AB_Display.RenderService.RenderService* renderService, Scene scene, XmlNode xmlNode, bool addToScene, List<Entity> entities)
    {
        foreach (XmlNode childNode in xmlNode.SelectNodes("TextFill"))
        {
			Entities.TextFill textFill;
			Math.Plane plane;
			int decId = IO.Tools.xml_Int.From_XML_Element(childNode, "Id", 0);
            Math.ColorRGBA colorRGBA = IO.Tools.xml_ColorRGBA.From_XML_Element(childNode, "Color");
            int depthLevel = IO.Tools.xml_Int.From_XML_Element(childNode, "DepthLevel", 1);
            // The same required elements apply: a missing FontName, justify element or TextString
            // throws before the entity is built.
            string fontName = childNode.SelectSingleNode("FontName").InnerText;
            // As in Add_Text, each justify element maps to the enum of the same name.
            int horizontalJustify = Convert.ToInt32(childNode.SelectSingleNode("HorizontalJustify").InnerText);
            int verticalJustify = Convert.ToInt32(childNode.SelectSingleNode("VerticalJustify").InnerText);
            bool bold = IO.Tools.xml_Bool.From_XML_Element(childNode, "Bold", false);
            bool italic = IO.Tools.xml_Bool.From_XML_Element(childNode, "Italic", false);
            bool strikeOut = IO.Tools.xml_Bool.From_XML_Element(childNode, "Strikeout", false);
            bool underline = IO.Tools.xml_Bool.From_XML_Element(childNode, "Underline", false);
            string textString = childNode.SelectSingleNode("TextString").InnerText;
            double width = IO.Tools.xml_Double.From_XML_Element(childNode, "Width", 0.0);
            double height = IO.Tools.xml_Double.From_XML_Element(childNode, "Height", 1.0);
            plane = IO.Tools.xml_Plane.From_XML_Element(childNode, "Plane");
            AttributeSystem.TextAt attributeAt = new AttributeSystem.TextAt(colorRGBA, fontName, (AttributeSystem.VerticalJustify)verticalJustify, (AttributeSystem.HorizontalJustify)horizontalJustify, bold, italic, strikeOut, underline, depthLevel);
            // The arguments follow the same order as for Entities.Text: id, string, plane, width,
            // height, attributes.
            textFill = new Entities.TextFill((uint)decId, textString, plane, width, height, attributeAt);
			if (addToScene)
			{
				scene.Model_Working_Add(textFill);
			}
			else
			{
				entities.Add(textFill);
			}
		}
    }
}
}
