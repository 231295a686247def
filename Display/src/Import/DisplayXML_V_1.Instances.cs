using Display.Entities;
using System.Collections.Generic;
using System.Xml;

namespace Display.Import
{
    /// <summary>
    /// The kinds Add_Entity reads that the rest of the class lacks, in the version 1 layout (values
    /// as child elements): faces, and block and assembly instances, whose element holds the plane
    /// that places them and a Block element with the block they show.
    /// </summary>
    internal partial class DisplayXML_V_1
    {
        unsafe internal static void Add_Face(AB_Display.RenderService.RenderService* renderService, Scene scene, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            foreach (XmlNode childNode in xmlNode.SelectNodes("Face"))
            {
                int decId = IO.Tools.xml_Int.From_XML_Element(childNode, "Id", 0);
                Math.ColorRGBA colorRGBA = IO.Tools.xml_ColorRGBA.From_XML_Element(childNode, "Color");
                int depthLevel = IO.Tools.xml_Int.From_XML_Element(childNode, "DepthLevel", 1);
                Math.Vector3[] points = IO.Tools.xml_Vector3.From_XML_Element_Array(childNode, "Point");
                Entities.Face face = new Entities.Face((uint)decId, new Math.VertexData(points), new AttributeSystem.FaceAt(colorRGBA, depthLevel));
                if (addToScene)
                {
                    scene.Model_Working_Add(face);
                }
                else
                {
                    entities.Add(face);
                }
            }
        }

        unsafe internal static void Add_AssemblyInstance(AB_Display.RenderService.RenderService* renderService, Scene scene, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            foreach (XmlNode childNode in xmlNode.SelectNodes("AssemblyInstance"))
            {
                int decId = IO.Tools.xml_Int.From_XML_Element(childNode, "Id", 0);
                Math.Plane plane = IO.Tools.xml_Plane.From_XML_Element(childNode, "Plane");
                Entities.Block block = Instance_Block(renderService, scene, childNode);
                if (block == null)
                    continue;
                Entities.AssemblyInstance instance = new Entities.AssemblyInstance((uint)decId, plane, block);
                if (addToScene)
                {
                    scene.Model_Working_Add(instance);
                }
                else
                {
                    entities.Add(instance);
                }
            }
        }

        unsafe internal static void Add_BlockInstance(AB_Display.RenderService.RenderService* renderService, Scene scene, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            foreach (XmlNode childNode in xmlNode.SelectNodes("BlockInstance"))
            {
                int decId = IO.Tools.xml_Int.From_XML_Element(childNode, "Id", 0);
                Math.Plane plane = IO.Tools.xml_Plane.From_XML_Element(childNode, "Plane");
                Entities.Block block = Instance_Block(renderService, scene, childNode);
                if (block == null)
                    continue;
                Entities.BlockInstance instance = new Entities.BlockInstance((uint)decId, plane, block);
                if (addToScene)
                {
                    scene.Model_Working_Add(instance);
                }
                else
                {
                    entities.Add(instance);
                }
            }
        }

        /// <summary>The block an instance's element holds; null when it holds none, and the instance is skipped.</summary>
        unsafe private static Entities.Block Instance_Block(AB_Display.RenderService.RenderService* renderService, Scene scene, XmlNode childNode)
        {
            List<Entity> blocks = new List<Entity>(1);
            Add_Block(renderService, scene, childNode, false, blocks);
            return blocks.Count > 0 ? (Entities.Block)blocks[0] : null;
        }
    }
}
