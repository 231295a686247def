/*
 * Turns an XML description of display entities into entity objects and either adds them to a scene
 * or collects them in a caller's list. Add_Entity passes one XML node to a reader for each entity
 * kind. Each reader looks for the child element named after its kind and builds one entity per
 * "Id" child under it, reading colours, styles and geometry with fallback values. Add_To_Scene
 * then picks the main, auxiliary or working model for the entity. Add_Block calls Add_Entity again
 * on each block's own node with addToScene false, so a block's members land in its list rather
 * than in the scene. Image points and texture fills load pixel data from a side file whose path
 * comes from the XML file name and is checked by Pixel_Data_Path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using AB_Display;
using AB_Display.RenderService;
using Display.AttributeSystem;
using Display.Entities;
using Display.Math;
using Display.IO.Tools;

namespace Display.Import
{
    internal partial class DisplayXML_V_2
    {
        /// <summary>
        /// Runs every per-kind reader on the same node, in a fixed order. That order sets the order
        /// in which entities reach the scene or the list: all blocks first, then arcs, arrows and
        /// so on, down to texture fills. Within one kind, entities keep their document order. A
        /// reader whose element is absent adds nothing, so a node may hold any subset of kinds.
        /// Each reader uses SelectSingleNode, so only the first child element of a given kind name
        /// is read.
        /// </summary>
        internal static unsafe void Add_Entity(string fileName, RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            // Only the readers that may need to find side files get fileName: Block, which can
            // hold points and texture fills, and BlockInstance, Point and TextureFill.
            Add_Block(fileName, renderService, scene, modelType, xmlNode, addToScene, entities);
            Add_Arc(renderService, scene, modelType, xmlNode, addToScene, entities);
            Add_Arrow(renderService, scene, modelType, xmlNode, addToScene, entities);
            Add_AssemblyInstance(renderService, scene, modelType, xmlNode, addToScene, entities);
            Add_BlockInstance(fileName, renderService, scene, modelType, xmlNode, addToScene, entities);
            Add_CircleFill(renderService, scene, modelType, xmlNode, addToScene, entities);
            Add_Edge(renderService, scene, modelType, xmlNode, addToScene, entities);
            Add_Face(renderService, scene, modelType, xmlNode, addToScene, entities);
            Add_Fill(renderService, scene, modelType, xmlNode, addToScene, entities);
            Add_GridText(renderService, scene, modelType, xmlNode, addToScene, entities);
            Add_Label(renderService, scene, modelType, xmlNode, addToScene, entities);
            Add_Line(renderService, scene, modelType, xmlNode, addToScene, entities);
            Add_Point(fileName, renderService, scene, modelType, xmlNode, addToScene, entities);
            Add_PolyLine(renderService, scene, modelType, xmlNode, addToScene, entities);
            Add_QuadMesh(renderService, scene, modelType, xmlNode, addToScene, entities);
            Add_ScreenText(renderService, scene, modelType, xmlNode, addToScene, entities);
            Add_ScreenTextFill(renderService, scene, modelType, xmlNode, addToScene, entities);
            Add_Spline(renderService, scene, modelType, xmlNode, addToScene, entities);
            Add_Text(renderService, scene, modelType, xmlNode, addToScene, entities);
            Add_TextFill(renderService, scene, modelType, xmlNode, addToScene, entities);
            Add_TextureFill(fileName, renderService, scene, modelType, xmlNode, addToScene, entities);
        }

        /// <summary>
        /// Reads arcs. The geometry comes from a Plane attribute, a radius (fallback 0.0) and a
        /// start and end angle (fallback 0.0 and 360.0). A color, line style, thickness and depth
        /// level make up the WireAt style passed to the Arc constructor.
        /// </summary>
        internal static unsafe void Add_Arc(RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {

            // A plain name in SelectSingleNode matches only direct children of xmlNode, so an Arc
            // element nested deeper, for example inside a block's Id node, is not seen here. It is
            // read only when Add_Block passes that Id node back through Add_Entity.
            XmlNode entityNode = xmlNode.SelectSingleNode("Arc");

            if (entityNode != null)
            {
                // Each "Id" child element describes one arc. An "Arc" element with no "Id"
                // children adds nothing.
                foreach (XmlNode node in entityNode.SelectNodes("Id"))
                {
                    // The id is read as an int and cast to uint when the entity is built. In C#'s
                    // default unchecked context an AppId of -1 becomes 4294967295 rather than
                    // failing.
                    int appId = xml_Int.From_XML_Attribute(node, "AppId", 0);
                    int sceneUid = xml_Int.From_XML_Attribute(node, "SceneUid", 0);
                    ColorRGBA wireColor = xml_ColorRGBA.From_XML_Attribute(node, "Color");
                    // Depth level falls back to 1 and line style to 0 when the element is missing.
                    // These are the same fallbacks every wire, fill and text reader below uses.
                    int depthLevel = xml_Int.From_XML_Element(node, "DepthLevel", 1);
                    // The number is cast straight to LineStyle. C# accepts any int in an enum
                    // cast, so a number with no named LineStyle member still passes through to
                    // WireAt unchanged.
                    int lineStyleNum = xml_Int.From_XML_Element(node, "Style", 0);
                    double thickness = xml_Double.From_XML_Element(node, "Thickness", 1.0);
                    Plane plane = xml_Plane.From_XML_Attribute(node, "Plane");
                    double radius = xml_Double.From_XML_Element(node, "Radius", 0.0);
                    double startAngle = xml_Double.From_XML_Element(node, "StartAngle", 0.0);
                    double endAngle = xml_Double.From_XML_Element(node, "EndAngle", 360.0);

                    // This is the four-argument WireAt form, with depth level last. Add_Block's
                    // override style uses the three-argument form without depth.
                    Arc entity = new Arc((uint)appId, plane, radius, startAngle, endAngle, new WireAt(
                        wireColor,
                        (LineStyle)lineStyleNum,
                        thickness, depthLevel));
                    // When addToScene is true, the entity goes into the model chosen by modelType.
                    // Otherwise it goes only into the caller's list. A recursive call from
                    // Add_Block always takes the list branch.
                    if (addToScene)
                        Add_To_Scene(scene, modelType, entity);
                    else
                        entities.Add(entity);
                }
            }
        }

        /// <summary>
        /// Reads arrows. An arrow is placed by an origin and a direction vector. Its style combines
        /// a color, an ArrowStyle number, a 2D scale, two shading flags and a depth level.
        /// </summary>
        internal static unsafe void Add_Arrow(RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            XmlNode entityNode = xmlNode.SelectSingleNode("Arrow");

            if (entityNode != null)
            {
                foreach (XmlNode node in entityNode.SelectNodes("Id"))
                {
                    int id = xml_Int.From_XML_Attribute(node, "AppId", 0);
                    int sceneUid = xml_Int.From_XML_Attribute(node, "SceneUid", 0);
                    ColorRGBA wireColor = xml_ColorRGBA.From_XML_Attribute(node, "Color");
                    int depthLevel = xml_Int.From_XML_Element(node, "DepthLevel", 1);
                    Vector3 origin = xml_Vector3.From_XML_Attribute(node, "Origin");
                    Vector3 direction = xml_Vector3.From_XML_Attribute(node, "Direction");
                    Vector2 scale = xml_Vector2.From_XML_Attribute(node, "Scale");

                    int styleNum = xml_Int.From_XML_Element(node, "Style", 0);
                    // The two flags have different fallbacks: FlatShade is true when absent, while
                    // RespectDollHouse is false when absent.
                    bool flatShade = xml_Bool.From_XML_Element(node, "FlatShade", true);
                    bool respectDollHouse = xml_Bool.From_XML_Element(node, "RespectDollHouse", false);

                    Arrow entity = new Arrow((uint)id, origin, direction, new ArrowAt(
                        wireColor,
                        (ArrowStyle)styleNum,
                        scale,
                        flatShade,
                        respectDollHouse,
                        depthLevel));
                    if (addToScene)
                        Add_To_Scene(scene, modelType, entity);
                    else
                        entities.Add(entity);
                }
            }
        }

        /// <summary>
        /// Reads blocks, which group other entities. Each "Id" node of a block is itself treated as
        /// a container and is run through Add_Entity. Any entity kind, including nested blocks, can
        /// appear inside it and is gathered into the block's own list. A block's color, style and
        /// thickness are read only when OverrideAttributes is true. That flag also selects which
        /// Block constructor is used.
        /// </summary>
        internal static unsafe void Add_Block(string fileName, RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            {
                XmlNode entityNode = xmlNode.SelectSingleNode("Block");

                if (entityNode != null)
                {
                    foreach (XmlNode node in entityNode.SelectNodes("Id"))
                    {
                        int id = xml_Int.From_XML_Attribute(node, "AppId", 0);
                        int sceneUid = xml_Int.From_XML_Attribute(node, "SceneUid", 0);

                        // With OverrideAttributes absent or false, any Color, Style or Thickness
                        // on the block node is ignored, and the Block is built without a style.
                        bool overrideAttributes = xml_Bool.From_XML_Element(node, "OverrideAttributes", false);

                        ColorRGBA color = new ColorRGBA();
                        WireAt wireStyle = new WireAt(color, LineStyle.SOLID, 1.0);
                        if (overrideAttributes)
                        {
                            ColorRGBA wireColor = xml_ColorRGBA.From_XML_Attribute(node, "Color");
                            int lineStyleNum = xml_Int.From_XML_Element(node, "Style", 0);
                            double thickness = xml_Double.From_XML_Element(node, "Thickness", 1.0);
                            // Thickness falls back to 1.0 and style to 0. Unlike the other wire
                            // readers, no depth level is read for a block's override style.
                            wireStyle = new WireAt(
                                wireColor,
                                (LineStyle)lineStyleNum,
                                thickness);
                        }
                        // The 10 is only the starting capacity. The list grows as needed for
                        // blocks with more members.
                        List<Entity> blockEntities = new List<Entity>(10);

                        // Passing the Id node, not the Block element, makes that node's children
                        // the block's members. addToScene is forced to false so the members are
                        // collected here and only the finished Block reaches the scene or the
                        // caller's list. Deeper nesting recurses through Add_Entity and Add_Block
                        // the same way, one level per nested Block element.
                        Add_Entity(fileName, renderService, scene, modelType, node, false, blockEntities);


                        Block entity;
                        // With the override flag set, the block receives the wire style read
                        // above. Without it, the two-argument constructor is used and no style is
                        // given.
                        if (overrideAttributes)
                        {
                            entity = new Block((uint)id, blockEntities, wireStyle);
                        }
                        else
                        {
                            entity = new Block((uint)id, blockEntities);
                        }

                        if (addToScene)
                            Add_To_Scene(scene, modelType, entity);
                        else
                            entities.Add(entity);
                    }
                }
            }
        }

        /// <summary>
        /// Reads filled circles. Each one is placed by a Plane and a radius (fallback 0.0) and
        /// styled by a FillAt built from color, wipeout, background-matching, pickability and depth
        /// level.
        /// </summary>
        internal static unsafe void Add_CircleFill(RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            XmlNode entityNode = xmlNode.SelectSingleNode("CircleFill");

            if (entityNode != null)
            {
                foreach (XmlNode node in entityNode.SelectNodes("Id"))
                {
                    int id = xml_Int.From_XML_Attribute(node, "AppId", 0);
                    int sceneUid = xml_Int.From_XML_Attribute(node, "SceneUid", 0);
                    ColorRGBA fillColor = xml_ColorRGBA.From_XML_Attribute(node, "Color");
                    int depthLevel = xml_Int.From_XML_Element(node, "DepthLevel", 1);
                    bool wipeout = xml_Bool.From_XML_Element(node, "Wipeout", false);
                    // MatchBackground falls back to whatever Wipeout was read as. With Wipeout
                    // true and no MatchBackground element, both are true. An explicit
                    // MatchBackground element of false still turns it off.
                    bool matchBackground = xml_Bool.From_XML_Element(node, "MatchBackground", wipeout);
                    bool nonPickable = xml_Bool.From_XML_Element(node, "NonPickable", false);

                    FillAt fillStyle = new FillAt(fillColor, wipeout, matchBackground, nonPickable, depthLevel);
                    Plane plane = xml_Plane.From_XML_Attribute(node, "Plane");
                    double radius = xml_Double.From_XML_Element(node, "Radius", 0.0);
                    CircleFill entity = new CircleFill((uint)id, plane, radius, fillStyle);
                    if (addToScene)
                        Add_To_Scene(scene, modelType, entity);
                    else
                        entities.Add(entity);
                }
            }
        }

        /// <summary>
        /// Reads edges from the vertex list of a VertexData attribute, with a wire style of color,
        /// line style, thickness and depth.
        /// </summary>
        internal static unsafe void Add_Edge(RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            XmlNode entityNode = xmlNode.SelectSingleNode("Edge");

            if (entityNode != null)
            {
                foreach (XmlNode node in entityNode.SelectNodes("Id"))
                {
                    int id = xml_Int.From_XML_Attribute(node, "AppId", 0);
                    int sceneUid = xml_Int.From_XML_Attribute(node, "SceneUid", 0);
                    ColorRGBA wireColor = xml_ColorRGBA.From_XML_Attribute(node, "Color");
                    int depthLevel = xml_Int.From_XML_Element(node, "DepthLevel", 1);
                    int lineStyleNum = xml_Int.From_XML_Element(node, "Style", 0);
                    double thickness = xml_Double.From_XML_Element(node, "Thickness", 1.0);
                    VertexData vertexData = xml_VertexData.From_XML_Attribute(node, "VertexData");
                    // Edge, Line, PolyLine and Spline take only the Vertices array. Fill, QuadMesh
                    // and TextureFill hand the whole VertexData to their constructors.
                    Vector3[] points = vertexData.Vertices;

                    Edge entity = new Edge((uint)id, points, new WireAt(
                        wireColor,
                        (LineStyle)lineStyleNum,
                        thickness, depthLevel));
                    if (addToScene)
                        Add_To_Scene(scene, modelType, entity);
                    else
                        entities.Add(entity);
                }
            }
        }

        /// <summary>
        /// Reads polygon fills. The style rules match CircleFill, including MatchBackground falling
        /// back to the Wipeout value. The shape comes from a VertexData attribute instead of a
        /// plane and radius.
        /// </summary>
        internal static unsafe void Add_Fill(RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            XmlNode entityNode = xmlNode.SelectSingleNode("Fill");

            if (entityNode != null)
            {
                foreach (XmlNode node in entityNode.SelectNodes("Id"))
                {
                    int id = xml_Int.From_XML_Attribute(node, "AppId", 0);
                    int sceneUid = xml_Int.From_XML_Attribute(node, "SceneUid", 0);
                    ColorRGBA fillColor = xml_ColorRGBA.From_XML_Attribute(node, "Color");
                    int depthLevel = xml_Int.From_XML_Element(node, "DepthLevel", 1);
                    bool wipeout = xml_Bool.From_XML_Element(node, "Wipeout", false);
                    bool matchBackground = xml_Bool.From_XML_Element(node, "MatchBackground", wipeout);
                    bool nonPickable = xml_Bool.From_XML_Element(node, "NonPickable", false);

                    FillAt fillStyle = new FillAt(fillColor, wipeout, matchBackground, nonPickable, depthLevel);

                    VertexData vertexData = xml_VertexData.From_XML_Attribute(node, "VertexData");

                    Fill entity = new Fill((uint)id, vertexData, fillStyle);
                    if (addToScene)
                        Add_To_Scene(scene, modelType, entity);
                    else
                        entities.Add(entity);
                }
            }
        }

        /// <summary>
        /// Reads grid text, which is text with a normal vector, an origin and a height. Its
        /// GridTextAt style carries color, locked size, a fixed zero offset, font name, both
        /// justifications and depth level.
        /// </summary>
        internal static unsafe void Add_GridText(RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            XmlNode entityNode = xmlNode.SelectSingleNode("GridText");

            if (entityNode != null)
            {
                foreach (XmlNode node in entityNode.SelectNodes("Id"))
                {
                    int id = xml_Int.From_XML_Attribute(node, "AppId", 0);
                    int sceneUid = xml_Int.From_XML_Attribute(node, "SceneUid", 0);
                    ColorRGBA textColor = xml_ColorRGBA.From_XML_Attribute(node, "Color");
                    int depthLevel = xml_Int.From_XML_Element(node, "DepthLevel", 1);
                    // FontName, HorizontalJustify, VerticalJustify and TextString are read
                    // directly from child elements with no fallback. SelectSingleNode returns null
                    // when the element is missing, so InnerText then throws
                    // NullReferenceException. Non-numeric justification text makes Convert.ToInt32
                    // throw FormatException. Either exception stops the whole read. The same holds
                    // in every text reader below.
                    string fontName = node.SelectSingleNode("FontName").InnerText;
                    // Convert.ToInt32 parses the element text, for example "2" gives 2, and the
                    // int is cast to the enum without any range check.
                    HorizontalJustify textJustificationHorizontal = (HorizontalJustify)Convert.ToInt32(node.SelectSingleNode("HorizontalJustify").InnerText);
                    VerticalJustify textJustificationVertical = (VerticalJustify)Convert.ToInt32(node.SelectSingleNode("VerticalJustify").InnerText);

                    bool bold = xml_Bool.From_XML_Element(node, "Bold", false);
                    bool italic = xml_Bool.From_XML_Element(node, "Italic", false);
                    bool strikeout = xml_Bool.From_XML_Element(node, "Strikeout", false);
                    bool underline = xml_Bool.From_XML_Element(node, "Underline", false);
                    bool lockedSize = xml_Bool.From_XML_Element(node, "LockedSize", false);

                    Vector3 normal = xml_Vector3.From_XML_Attribute(node, "Normal");
                    string textString = node.SelectSingleNode("TextString").InnerText;
                    double textHeight = xml_Double.From_XML_Element(node, "Height", 1.0);
                    Vector3 origin = xml_Vector3.From_XML_Attribute(node, "Origin");
                    // Grid text always gets a zero offset. Label, ScreenText and ScreenTextFill
                    // read their offset from an Offset attribute instead.
                    Vector2 offset = new Vector2(0.0, 0.0);
                    GridTextAt textStyle = new GridTextAt(
                        textColor, normal, lockedSize, offset,
                        fontName, textJustificationVertical, textJustificationHorizontal, depthLevel);

                    GridText entity = new GridText((uint)id, textString, origin, textHeight, textStyle);
                    if (addToScene)
                        Add_To_Scene(scene, modelType, entity);
                    else
                        entities.Add(entity);
                }
            }
        }

        /// <summary>
        /// Reads labels. A label has a ScreenTextAt style and a text origin like ScreenText, and
        /// also an ObjectCenter point that is passed to the Label constructor first, ahead of the
        /// text.
        /// </summary>
        internal static unsafe void Add_Label(RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            XmlNode entityNode = xmlNode.SelectSingleNode("Label");

            if (entityNode != null)
            {
                foreach (XmlNode node in entityNode.SelectNodes("Id"))
                {
                    int id = xml_Int.From_XML_Attribute(node, "AppId", 0);
                    int sceneUid = xml_Int.From_XML_Attribute(node, "SceneUid", 0);
                    ColorRGBA textColor = xml_ColorRGBA.From_XML_Attribute(node, "Color");
                    int depthLevel = xml_Int.From_XML_Element(node, "DepthLevel", 1);
                    string fontName = node.SelectSingleNode("FontName").InnerText;
                    HorizontalJustify textJustificationHorizontal = (HorizontalJustify)Convert.ToInt32(node.SelectSingleNode("HorizontalJustify").InnerText);
                    VerticalJustify textJustificationVertical = (VerticalJustify)Convert.ToInt32(node.SelectSingleNode("VerticalJustify").InnerText);

                    bool bold = xml_Bool.From_XML_Element(node, "Bold", false);
                    bool italic = xml_Bool.From_XML_Element(node, "Italic", false);
                    bool strikeout = xml_Bool.From_XML_Element(node, "Strikeout", false);
                    bool underline = xml_Bool.From_XML_Element(node, "Underline", false);
                    bool lockedSize = xml_Bool.From_XML_Element(node, "LockedSize", false);

                    Vector2 offset = xml_Vector2.From_XML_Attribute(node, "Offset");
                    string textString = node.SelectSingleNode("TextString").InnerText;
                    double textHeight = xml_Double.From_XML_Element(node, "Height", 1.0);
                    Vector3 origin = xml_Vector3.From_XML_Attribute(node, "Origin");
                    // ObjectCenter is read separately from Origin, so a label carries two points:
                    // the object center and the text origin.
                    Vector3 objectCenter = xml_Vector3.From_XML_Attribute(node, "ObjectCenter");

                    ScreenTextAt textStyle = new ScreenTextAt(
                        textColor, lockedSize, offset,
                        fontName, textJustificationVertical, textJustificationHorizontal, depthLevel);

                    Label entity = new Label((uint)id, objectCenter, textString, origin, textHeight, textStyle);
                    if (addToScene)
                        Add_To_Scene(scene, modelType, entity);
                    else
                        entities.Add(entity);
                }
            }
        }

        /// <summary>
        /// Reads "Line" elements but builds PolyLine entities from their vertices. No separate line
        /// type is used.
        /// </summary>
        internal static unsafe void Add_Line(RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            XmlNode entityNode = xmlNode.SelectSingleNode("Line");

            if (entityNode != null)
            {
                foreach (XmlNode node in entityNode.SelectNodes("Id"))
                {
                    int id = xml_Int.From_XML_Attribute(node, "AppId", 0);
                    int sceneUid = xml_Int.From_XML_Attribute(node, "SceneUid", 0);
                    ColorRGBA wireColor = xml_ColorRGBA.From_XML_Attribute(node, "Color");
                    int depthLevel = xml_Int.From_XML_Element(node, "DepthLevel", 1);
                    int lineStyleNum = xml_Int.From_XML_Element(node, "Style", 0);
                    double thickness = xml_Double.From_XML_Element(node, "Thickness", 1.0);
                    VertexData vertexData = xml_VertexData.From_XML_Attribute(node, "VertexData");
                    Vector3[] points = vertexData.Vertices;

                    // Lines with fewer than two vertices are dropped without an error. With 0 or 1
                    // vertex nothing is added, and with 2 vertices a two-point PolyLine is built.
                    if (points.Length > 1)
                    {
                        PolyLine entity = new PolyLine((uint)id, points, new WireAt(
                            wireColor,
                            (LineStyle)lineStyleNum,
                            thickness, depthLevel));
                        if (addToScene)
                            Add_To_Scene(scene, modelType, entity);
                        else
                            entities.Add(entity);
                    }
                }
            }
        }

        /// <summary>
        /// Reads points. Each "Id" node becomes either a styled Point or, when it has a FileName
        /// child, an ImageSymbol drawn from pixel data. The image path is derived from fileName. An
        /// image whose path fails the check in Pixel_Data_Path is skipped.
        /// </summary>
        internal static unsafe void Add_Point(string fileName, RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            XmlNode entityNode = xmlNode.SelectSingleNode("Point");

            if (entityNode != null)
            {
                foreach (XmlNode node in entityNode.SelectNodes("Id"))
                {
                    int id = xml_Int.From_XML_Attribute(node, "AppId", 0);
                    int sceneUid = xml_Int.From_XML_Attribute(node, "SceneUid", 0);
                    ColorRGBA wireColor = xml_ColorRGBA.From_XML_Attribute(node, "Color");
                    int depthLevel = xml_Int.From_XML_Element(node, "DepthLevel", 1);
                    int pointStyleNum = xml_Int.From_XML_Element(node, "Style", 0);
                    double scale = xml_Double.From_XML_Element(node, "Scale", 1.0);
                    double thickness = xml_Double.From_XML_Element(node, "Thickness", 1.0);

                    Vector3 origin = xml_Vector3.From_XML_Attribute(node, "Origin");

                    Entity? entity = null;

                    // Is this an image symbol?
                    XmlNode? fileNameNode = node.SelectSingleNode("FileName");
                    // The presence of the FileName element alone picks the image branch. Even an
                    // empty FileName text leads there, and in that branch color, style, thickness
                    // and depth level are not used.
                    if (fileNameNode != null)
                    {
                        string pixelDataFileName = fileNameNode.InnerText;
                        // This cuts off only the extension of the file name. For example,
                        // "plan.v2.xml" gives "plan.v2", and "C:\a.b\plan.xml" gives
                        // "C:\a.b\plan".
                        int idx = fileName.Length - Path.GetExtension(fileName).Length;
                        string shortFileName;
                        if (idx != -1)
                            shortFileName = fileName.Substring(0, idx);
                        else
                            shortFileName = fileName;

                        // The side file's path combines the XML file name, minus its extension,
                        // with the name in FileName.
                        string? pixelDataPath = Pixel_Data_Path(shortFileName, pixelDataFileName);
                        // A null result skips this Id node entirely. Nothing is added, and the
                        // loop moves on to the next point.
                        if (pixelDataPath == null)
                            continue;

                        PixelData pixelData = new PixelData(pixelDataPath);
                        // An image symbol takes only the id, pixel data, origin and scale. Scale
                        // falls back to 1.0, as it does for ordinary points.
                        entity = new ImageSymbol((uint)id, pixelData, origin, scale);
                    }
                    else
                    {
                        // PointAt receives the color, the style number cast to PointStyle, scale,
                        // thickness and depth level.
                        entity = new Point((uint)id, origin, new PointAt(
                            wireColor,
                            (PointStyle)pointStyleNum,
                            scale, thickness, depthLevel));
                    }

                    if (addToScene)
                        Add_To_Scene(scene, modelType, entity);
                    else
                        entities.Add(entity);
                }
            }
        }

        /// <summary>
        /// Reads polylines from the vertex array of a VertexData attribute, with the same wire
        /// style fields as Arc and Edge.
        /// </summary>
        internal static unsafe void Add_PolyLine(RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            XmlNode entityNode = xmlNode.SelectSingleNode("PolyLine");

            if (entityNode != null)
            {
                foreach (XmlNode node in entityNode.SelectNodes("Id"))
                {
                    int id = xml_Int.From_XML_Attribute(node, "AppId", 0);
                    int sceneUid = xml_Int.From_XML_Attribute(node, "SceneUid", 0);
                    ColorRGBA wireColor = xml_ColorRGBA.From_XML_Attribute(node, "Color");
                    int depthLevel = xml_Int.From_XML_Element(node, "DepthLevel", 1);
                    int lineStyleNum = xml_Int.From_XML_Element(node, "Style", 0);
                    double thickness = xml_Double.From_XML_Element(node, "Thickness", 1.0);
                    bool closed = xml_Bool.From_XML_Element(node, "Closed", false);
                    VertexData vertexData = xml_VertexData.From_XML_Attribute(node, "VertexData");
                    Vector3[] points = vertexData.Vertices;

                    PolyLine entity = new PolyLine((uint)id, points, new WireAt(
                        wireColor,
                        (LineStyle)lineStyleNum,
                        thickness, depthLevel));
                    if (addToScene)
                        Add_To_Scene(scene, modelType, entity);
                    else
                        entities.Add(entity);
                }
            }
        }

        /// <summary>
        /// Reads quad meshes. The whole VertexData goes to the mesh, and the style is only a
        /// ColorAt of color and depth level.
        /// </summary>
        internal static unsafe void Add_QuadMesh(RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            XmlNode entityNode = xmlNode.SelectSingleNode("QuadMesh");

            if (entityNode != null)
            {
                foreach (XmlNode node in entityNode.SelectNodes("Id"))
                {
                    int id = xml_Int.From_XML_Attribute(node, "AppId", 0);
                    int sceneUid = xml_Int.From_XML_Attribute(node, "SceneUid", 0);
                    ColorRGBA meshColor = xml_ColorRGBA.From_XML_Attribute(node, "Color");
                    int depthLevel = xml_Int.From_XML_Element(node, "DepthLevel", 1);
                    ColorAt colorAt = new ColorAt(meshColor, depthLevel);
                    VertexData vertexData = xml_VertexData.From_XML_Attribute(node, "VertexData");
                    QuadMesh entity = new QuadMesh((uint)id, vertexData, colorAt);
                    if (addToScene)
                        Add_To_Scene(scene, modelType, entity);
                    else
                        entities.Add(entity);
                }
            }
        }

        /// <summary>
        /// Reads screen text. Its ScreenTextAt style is built from color, locked size, an Offset
        /// attribute, font name, both justifications and depth level, and it is placed by an origin
        /// and height.
        /// </summary>
        internal static unsafe void Add_ScreenText(RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            XmlNode entityNode = xmlNode.SelectSingleNode("ScreenText");

            if (entityNode != null)
            {
                foreach (XmlNode node in entityNode.SelectNodes("Id"))
                {
                    int id = xml_Int.From_XML_Attribute(node, "AppId", 0);
                    int sceneUid = xml_Int.From_XML_Attribute(node, "SceneUid", 0);
                    ColorRGBA textColor = xml_ColorRGBA.From_XML_Attribute(node, "Color");
                    int depthLevel = xml_Int.From_XML_Element(node, "DepthLevel", 1);
                    string fontName = node.SelectSingleNode("FontName").InnerText;
                    HorizontalJustify textJustificationHorizontal = (HorizontalJustify)Convert.ToInt32(node.SelectSingleNode("HorizontalJustify").InnerText);
                    VerticalJustify textJustificationVertical = (VerticalJustify)Convert.ToInt32(node.SelectSingleNode("VerticalJustify").InnerText);

                    bool bold = xml_Bool.From_XML_Element(node, "Bold", false);
                    bool italic = xml_Bool.From_XML_Element(node, "Italic", false);
                    bool strikeout = xml_Bool.From_XML_Element(node, "Strikeout", false);
                    bool underline = xml_Bool.From_XML_Element(node, "Underline", false);
                    bool lockedSize = xml_Bool.From_XML_Element(node, "LockedSize", false);

                    Vector2 offset = xml_Vector2.From_XML_Attribute(node, "Offset");
                    string textString = node.SelectSingleNode("TextString").InnerText;
                    double textHeight = xml_Double.From_XML_Element(node, "Height", 1.0);
                    Vector3 origin = xml_Vector3.From_XML_Attribute(node, "Origin");

                    ScreenTextAt textStyle = new ScreenTextAt(
                        textColor, lockedSize, offset,
                        fontName, textJustificationVertical, textJustificationHorizontal, depthLevel);

                    ScreenText entity = new ScreenText((uint)id, textString, origin, textHeight, textStyle);
                    if (addToScene)
                        Add_To_Scene(scene, modelType, entity);
                    else
                        entities.Add(entity);
                }
            }
        }

        /// <summary>
        /// Reads screen text fills. Every field and the style are read exactly as in
        /// Add_ScreenText. Only the entity type differs.
        /// </summary>
        internal static unsafe void Add_ScreenTextFill(RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            XmlNode entityNode = xmlNode.SelectSingleNode("ScreenTextFill");

            if (entityNode != null)
            {
                foreach (XmlNode node in entityNode.SelectNodes("Id"))
                {
                    int id = xml_Int.From_XML_Attribute(node, "AppId", 0);
                    int sceneUid = xml_Int.From_XML_Attribute(node, "SceneUid", 0);
                    ColorRGBA textColor = xml_ColorRGBA.From_XML_Attribute(node, "Color");
                    int depthLevel = xml_Int.From_XML_Element(node, "DepthLevel", 1);
                    string fontName = node.SelectSingleNode("FontName").InnerText;
                    HorizontalJustify textJustificationHorizontal = (HorizontalJustify)Convert.ToInt32(node.SelectSingleNode("HorizontalJustify").InnerText);
                    VerticalJustify textJustificationVertical = (VerticalJustify)Convert.ToInt32(node.SelectSingleNode("VerticalJustify").InnerText);

                    bool bold = xml_Bool.From_XML_Element(node, "Bold", false);
                    bool italic = xml_Bool.From_XML_Element(node, "Italic", false);
                    bool strikeout = xml_Bool.From_XML_Element(node, "Strikeout", false);
                    bool underline = xml_Bool.From_XML_Element(node, "Underline", false);
                    bool lockedSize = xml_Bool.From_XML_Element(node, "LockedSize", false);

                    Vector2 offset = xml_Vector2.From_XML_Attribute(node, "Offset");
                    string textString = node.SelectSingleNode("TextString").InnerText;
                    double textHeight = xml_Double.From_XML_Element(node, "Height", 1.0);
                    Vector3 origin = xml_Vector3.From_XML_Attribute(node, "Origin");

                    ScreenTextAt textStyle = new ScreenTextAt(
                        textColor, lockedSize, offset,
                        fontName, textJustificationVertical, textJustificationHorizontal, depthLevel);

                    ScreenTextFill entity = new ScreenTextFill((uint)id, textString, origin, textHeight, textStyle);
                    if (addToScene)
                        Add_To_Scene(scene, modelType, entity);
                    else
                        entities.Add(entity);
                }
            }
        }

        /// <summary>
        /// Reads splines from the vertex array of a VertexData attribute, styled with the same
        /// WireAt fields as the other wire readers.
        /// </summary>
        internal static unsafe void Add_Spline(RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            XmlNode entityNode = xmlNode.SelectSingleNode("Spline");

            if (entityNode != null)
            {
                foreach (XmlNode node in entityNode.SelectNodes("Id"))
                {
                    int id = xml_Int.From_XML_Attribute(node, "AppId", 0);
                    int sceneUid = xml_Int.From_XML_Attribute(node, "SceneUid", 0);
                    ColorRGBA wireColor = xml_ColorRGBA.From_XML_Attribute(node, "Color");
                    int depthLevel = xml_Int.From_XML_Element(node, "DepthLevel", 1);
                    int lineStyleNum = xml_Int.From_XML_Element(node, "Style", 0);
                    double thickness = xml_Double.From_XML_Element(node, "Thickness", 1.0);
                    bool closed = xml_Bool.From_XML_Element(node, "Closed", false);

                    VertexData vertexData = xml_VertexData.From_XML_Attribute(node, "VertexData");
                    Vector3[] points = vertexData.Vertices;

                    Spline entity = new Spline((uint)id, points, new WireAt(
                        wireColor,
                        (LineStyle)lineStyleNum,
                        thickness, depthLevel));
                    if (addToScene)
                        Add_To_Scene(scene, modelType, entity);
                    else
                        entities.Add(entity);
                }
            }
        }

        /// <summary>
        /// Reads planar text placed by a Plane, with a width (fallback 0.0) and height (fallback
        /// 1.0). Unlike the screen text readers, its TextAt style receives the bold, italic,
        /// strikeout and underline flags and takes no offset or locked-size flag.
        /// </summary>
        internal static unsafe void Add_Text(RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            XmlNode entityNode = xmlNode.SelectSingleNode("Text");

            if (entityNode != null)
            {
                foreach (XmlNode node in entityNode.SelectNodes("Id"))
                {
                    int id = xml_Int.From_XML_Attribute(node, "AppId", 0);
                    int sceneUid = xml_Int.From_XML_Attribute(node, "SceneUid", 0);
                    ColorRGBA textColor = xml_ColorRGBA.From_XML_Attribute(node, "Color");
                    int depthLevel = xml_Int.From_XML_Element(node, "DepthLevel", 1);
                    string fontName = node.SelectSingleNode("FontName").InnerText;
                    HorizontalJustify textJustificationHorizontal = (HorizontalJustify)Convert.ToInt32(node.SelectSingleNode("HorizontalJustify").InnerText);
                    VerticalJustify textJustificationVertical = (VerticalJustify)Convert.ToInt32(node.SelectSingleNode("VerticalJustify").InnerText);

                    bool bold = xml_Bool.From_XML_Element(node, "Bold", false);
                    bool italic = xml_Bool.From_XML_Element(node, "Italic", false);
                    bool strikeout = xml_Bool.From_XML_Element(node, "Strikeout", false);
                    bool underline = xml_Bool.From_XML_Element(node, "Underline", false);
                    string textString = node.SelectSingleNode("TextString").InnerText;
                    double textWidth = xml_Double.From_XML_Element(node, "Width", 0.0);
                    double textHeight = xml_Double.From_XML_Element(node, "Height", 1.0);
                    Plane plane = xml_Plane.From_XML_Attribute(node, "Plane");

                    TextAt textStyle = new TextAt(
                        textColor, fontName, textJustificationVertical, textJustificationHorizontal,
                        bold, italic, strikeout, underline, depthLevel);

                    Text entity = new Text((uint)id, textString, plane, textWidth, textHeight, textStyle);
                    if (addToScene)
                        Add_To_Scene(scene, modelType, entity);
                    else
                        entities.Add(entity);
                }
            }
        }

        /// <summary>
        /// Reads text fills. Fields and style match Add_Text, and only the entity type differs.
        /// </summary>
        internal static unsafe void Add_TextFill(RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            XmlNode entityNode = xmlNode.SelectSingleNode("TextFill");

            if (entityNode != null)
            {
                foreach (XmlNode node in entityNode.SelectNodes("Id"))
                {
                    int id = xml_Int.From_XML_Attribute(node, "AppId", 0);
                    int sceneUid = xml_Int.From_XML_Attribute(node, "SceneUid", 0);
                    ColorRGBA textColor = xml_ColorRGBA.From_XML_Attribute(node, "Color");
                    int depthLevel = xml_Int.From_XML_Element(node, "DepthLevel", 1);
                    string fontName = node.SelectSingleNode("FontName").InnerText;
                    HorizontalJustify textJustificationHorizontal = (HorizontalJustify)Convert.ToInt32(node.SelectSingleNode("HorizontalJustify").InnerText);
                    VerticalJustify textJustificationVertical = (VerticalJustify)Convert.ToInt32(node.SelectSingleNode("VerticalJustify").InnerText);

                    bool bold = xml_Bool.From_XML_Element(node, "Bold", false);
                    bool italic = xml_Bool.From_XML_Element(node, "Italic", false);
                    bool strikeout = xml_Bool.From_XML_Element(node, "Strikeout", false);
                    bool underline = xml_Bool.From_XML_Element(node, "Underline", false);
                    string textString = node.SelectSingleNode("TextString").InnerText;
                    double textWidth = xml_Double.From_XML_Element(node, "Width", 0.0);
                    double textHeight = xml_Double.From_XML_Element(node, "Height", 1.0);
                    Plane plane = xml_Plane.From_XML_Attribute(node, "Plane");

                    TextAt textStyle = new TextAt(
                        textColor, fontName, textJustificationVertical, textJustificationHorizontal,
                        bold, italic, strikeout, underline, depthLevel);
                    TextFill entity = new TextFill((uint)id, textString, plane, textWidth, textHeight, textStyle);
                    if (addToScene)
                        Add_To_Scene(scene, modelType, entity);
                    else
                        entities.Add(entity);
                }
            }
        }

        /// <summary>
        /// Reads texture fills. Each one combines a VertexData shape, pixel data loaded from a side
        /// file and a TextureFillAt style. Unlike Add_Point, the FileName element is required here:
        /// if it is missing, InnerText is read from null and throws NullReferenceException.
        /// </summary>
        internal static unsafe void Add_TextureFill(string fileName, RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            XmlNode entityNode = xmlNode.SelectSingleNode("TextureFill");

            if (entityNode != null)
            {
                foreach (XmlNode node in entityNode.SelectNodes("Id"))
                {
                    int id = xml_Int.From_XML_Attribute(node, "AppId", 0);
                    int sceneUid = xml_Int.From_XML_Attribute(node, "SceneUid", 0);
                    VertexData vertexData = xml_VertexData.From_XML_Attribute(node, "VertexData");
                    string pixelDataFileName = node.SelectSingleNode("FileName").InnerText;
                    // The side file's base name is derived as in Add_Point. When fileName has no
                    // extension, Path.GetExtension returns an empty string, so idx equals the full
                    // length and the whole name is kept.
                    int idx = fileName.Length - Path.GetExtension(fileName).Length;
                    string shortFileName;
                    if (idx != -1)
                        shortFileName = fileName.Substring(0, idx);
                    else
                        shortFileName = fileName;
                    // A null path skips this texture fill before any pixel data or style is read.
                    string? pixelDataPath = Pixel_Data_Path(shortFileName, pixelDataFileName);
                    if (pixelDataPath == null)
                        continue;
                    // Each texture fill builds its own PixelData from its path. Two fills naming
                    // the same file each construct a separate object here.
                    PixelData pixelData = new PixelData(pixelDataPath);
                    // The style is read only after the path check has passed, so a skipped entity
                    // never reaches this call.
                    TextureFillAt textureFillAt = xml_TextureFillAt.From_XML(2, node, "TextureFillAt");

                    TextureFill entity = new TextureFill((uint)id, vertexData, pixelData, textureFillAt);
                    if (addToScene)
                        Add_To_Scene(scene, modelType, entity);
                    else
                        entities.Add(entity);
                }
            }
        }

        /// <summary>
        /// Builds the side file path as "&lt;xml path without extension&gt;_&lt;FileName&gt;". It
        /// returns that path only if, once resolved, it lies under the XML file's directory, and
        /// returns null otherwise. For example, "C:\data\plan" with "img.png" gives
        /// "C:\data\plan_img.png". Its directory resolves to "C:\data\" and the full path starts
        /// with it, so the path is returned. A FileName whose ".." segments lead out of "C:\data"
        /// resolves elsewhere and yields null.
        /// </summary>
        private static string? Pixel_Data_Path(string shortFileName, string pixelDataFileName)
        {
            // The returned value is this unresolved path, not the full path computed below, so a
            // relative XML name yields a relative side file path.
            string path = shortFileName + "_" + pixelDataFileName;
            string? directory = Path.GetDirectoryName(shortFileName);
            // A name with no directory part, such as "plan", gives a null or empty directory. "."
            // then stands for the current working directory, which is also what a relative path
            // resolves against.
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
            // The trailing separator makes the prefix test compare whole directory names. Without
            // it, "C:\data" would also match a path under "C:\database".
            if (!Path.EndsInDirectorySeparator(baseDir))
                baseDir += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            // The comparison ignores case, so "C:\Data\" and "c:\data\" count as the same base
            // directory.
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                return null;
            return path;
        }

        /// <summary>
        /// Sends an entity to one of the scene's three models. MAIN goes to the main model and
        /// AUXILIARY to the auxiliary model. Every other ModelType value, including one with no
        /// named member, goes to the working model.
        /// </summary>
        internal static void Add_To_Scene(Scene scene, ModelType modelType, Entity entity)
        {
            if (modelType == ModelType.MAIN)
                scene.Model_Main_Add(entity);
            else if (modelType == ModelType.AUXILIARY)
                scene.Model_Aux_Add(entity);
            else
                scene.Model_Working_Add(entity);
        }
    }
}
