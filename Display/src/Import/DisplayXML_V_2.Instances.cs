/*
 * Reads face, assembly-instance and block-instance entries from an XML node and turns each Id
 * child into an entity. Each reader finds one wrapper element by name and walks its Id children.
 * It builds an entity from the values on each child, then either adds it to the scene's model of
 * the given type or appends it to the caller's list. The two instance readers share
 * Instance_Block, which runs Add_Block on the Id node with scene insertion off. The block
 * therefore lives only inside the instance that shows it, and an Id with no block yields no
 * instance.
 */
using System.Collections.Generic;
using System.Xml;
using AB_Display.RenderService;
using Display.AttributeSystem;
using Display.Entities;
using Display.Math;
using Display.IO.Tools;

namespace Display.Import
{
    /// <summary>
    /// The kinds Add_Entity reads that the rest of the class lacks: faces, and block and assembly
    /// instances, whose Id node holds the plane that places them and a Block element with the
    /// block they show.
    /// </summary>
    internal partial class DisplayXML_V_2
    {
        internal static unsafe void Add_Face(RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            // SelectSingleNode takes only the first Face element under xmlNode, so later Face
            // elements are not read; with none, nothing is added and entities is left unchanged.
            XmlNode entityNode = xmlNode.SelectSingleNode("Face");

            if (entityNode != null)
            {
                foreach (XmlNode node in entityNode.SelectNodes("Id"))
                {
                    int id = xml_Int.From_XML_Attribute(node, "AppId", 0);
                    ColorRGBA faceColor = xml_ColorRGBA.From_XML_Attribute(node, "Color");
                    // DepthLevel is read from a child element of the Id node, while the other
                    // three values come from attributes.
                    int depthLevel = xml_Int.From_XML_Element(node, "DepthLevel", 1);
                    VertexData vertexData = xml_VertexData.From_XML_Attribute(node, "VertexData");

                    Face entity = new Face((uint)id, vertexData, new FaceAt(faceColor, depthLevel));
                    // With addToScene false the face goes only into entities, and the caller
                    // decides where it ends up.
                    if (addToScene)
                        Add_To_Scene(scene, modelType, entity);
                    else
                        entities.Add(entity);
                }
            }
        }

        /// <summary>
        /// With no drawing file name to hand, image symbols inside an assembly's block are looked
        /// for beside the working directory.
        /// </summary>
        internal static unsafe void Add_AssemblyInstance(RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            XmlNode entityNode = xmlNode.SelectSingleNode("AssemblyInstance");

            if (entityNode != null)
            {
                foreach (XmlNode node in entityNode.SelectNodes("Id"))
                {
                    int id = xml_Int.From_XML_Attribute(node, "AppId", 0);
                    Plane plane = xml_Plane.From_XML_Attribute(node, "Plane");
                    Block block = Instance_Block("", renderService, scene, modelType, node);
                    // An Id without a block is skipped whole: neither the scene nor entities gets
                    // an entry, and the loop moves on to the next Id.
                    if (block == null)
                        continue;

                    AssemblyInstance entity = new AssemblyInstance((uint)id, plane, block);
                    if (addToScene)
                        Add_To_Scene(scene, modelType, entity);
                    else
                        entities.Add(entity);
                }
            }
        }

        internal static unsafe void Add_BlockInstance(string fileName, RenderService* renderService, Scene scene, ModelType modelType, XmlNode xmlNode, bool addToScene, List<Entity> entities)
        {
            XmlNode entityNode = xmlNode.SelectSingleNode("BlockInstance");

            if (entityNode != null)
            {
                foreach (XmlNode node in entityNode.SelectNodes("Id"))
                {
                    int id = xml_Int.From_XML_Attribute(node, "AppId", 0);
                    Plane plane = xml_Plane.From_XML_Attribute(node, "Plane");
                    // fileName is passed unchanged to Add_Block; this is the only difference from
                    // Add_AssemblyInstance, which passes an empty name.
                    Block block = Instance_Block(fileName, renderService, scene, modelType, node);
                    if (block == null)
                        continue;

                    BlockInstance entity = new BlockInstance((uint)id, plane, block);
                    if (addToScene)
                        Add_To_Scene(scene, modelType, entity);
                    else
                        entities.Add(entity);
                }
            }
        }

        /// <summary>The block an instance's node holds; null when it holds none, and the instance is skipped.</summary>
        private static unsafe Block Instance_Block(string fileName, RenderService* renderService, Scene scene, ModelType modelType, XmlNode node)
        {
            // Add_Block runs with addToScene false, so the block it reads goes into this local
            // list and not into the scene; only the instance built from it is added there.
            List<Entity> blocks = new List<Entity>(1);
            Add_Block(fileName, renderService, scene, modelType, node, false, blocks);
            // Only the first entity in the list is used, and it is cast to Block, so anything else
            // at index 0 throws InvalidCastException; an empty list gives null.
            return blocks.Count > 0 ? (Block)blocks[0] : null;
        }
    }
}
