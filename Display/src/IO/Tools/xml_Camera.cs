/*
 * Reads a camera from the Camera child of xmlNode. Version 1 stores Origin, View_Direction and
 * Up_Direction as X/Y/Z child elements, and any other version stores them as X/Y/Z attributes.
 * Extents_X, defaulting to 10.0, and Perspective, defaulting to false, are child elements in both
 * layouts, and the camera is built with the same arguments either way.
 */
using System.Xml;
using Display.Math;
using Display.AttributeSystem;
using Display.Geometry;
using SelmeVex;
#pragma warning disable 

namespace Display.IO.Tools
{
    internal class xml_Camera
    {
        internal static Camera From_XML(int version, XmlNode xmlNode)
        {
            XmlNode camNode;
            Vector3 origin;
            Vector3 viewDir;
            Vector3 upDir;
            double extentsX;
            bool isPerspective;
            Camera camera;

            // A missing Camera child leaves camNode null, and the first vector read then throws.
            camNode = xmlNode.SelectSingleNode("Camera");

            if (version != 1)
            {
                origin = xml_Vector3.From_XML_Attribute(camNode, "Origin");
                viewDir = xml_Vector3.From_XML_Attribute(camNode, "View_Direction");
                upDir = xml_Vector3.From_XML_Attribute(camNode, "Up_Direction");
                extentsX = xml_Double.From_XML_Element(camNode, "Extents_X", 10.0);
                isPerspective = xml_Bool.From_XML_Element(camNode, "Perspective", false);
                camera = new Camera(origin, viewDir, upDir, extentsX, isPerspective, false);
                return camera;
            }

            origin = xml_Vector3.From_XML_Element(camNode, "Origin");
            viewDir = xml_Vector3.From_XML_Element(camNode, "View_Direction");
            upDir = xml_Vector3.From_XML_Element(camNode, "Up_Direction");
            extentsX = xml_Double.From_XML_Element(camNode, "Extents_X", 10.0);
            isPerspective = xml_Bool.From_XML_Element(camNode, "Perspective", false);
            camera = new Camera(origin, viewDir, upDir, extentsX, isPerspective, false);
            return camera;
        }
    }
}
