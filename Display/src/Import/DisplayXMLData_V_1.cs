/*
 * Static readers that turn child elements of an XML node into primitives, colors, vectors, planes
 * and lists. Each reader finds its element by name relative to the node it is given and converts
 * the element's InnerText with Convert, so numbers are parsed with the current culture's format.
 * The Bool, DepthLevel and Double readers return a fallback when their element is absent, and the
 * other readers need their elements to be present. The composite readers build on the simpler
 * ones: Color goes through Double, and Plane goes through Origin and Vector3.
 */
using System;
using System.Collections.Generic;

using Display.Math;

using System.Runtime.InteropServices;

namespace Display.Import
{
    internal class DisplayXMLData_V_1
    {
        #region Primitive data

        /// <summary>
        /// The return value is marshaled as a single byte only when this method crosses into native
        /// code; managed callers see an ordinary bool.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal static bool Bool(System.Xml.XmlNode xmlNode, string name, bool defaultValue)
        {
            var value = defaultValue;

            var node = xmlNode.SelectSingleNode(name);
            if (node != null)
            {
                // Convert.ToBoolean accepts "True" or "False" in any letter case, and text such as
                // "1" raises FormatException.
                value = Convert.ToBoolean(node.InnerText);
            }

            return value;
        }

        internal static int DepthLevel(System.Xml.XmlNode xmlNode)
        {
            // Zero is the result when no DepthLevel child exists.
            var value = 0;

            var node = xmlNode.SelectSingleNode("DepthLevel");
            if (node != null)
            {
                value = Convert.ToInt32(node.InnerText);
            }

            return value;
        }

        internal static double Double(System.Xml.XmlNode xmlNode, string name, double defaultValue)
        {
            var value = defaultValue;

            var node = xmlNode.SelectSingleNode(name);
            if (node != null)
            {
                value = Convert.ToDouble(node.InnerText);
            }

            return value;
        }

        internal static int Id(System.Xml.XmlNode xmlNode)
        {
            return Convert.ToInt32(xmlNode.SelectSingleNode("Id").InnerText);
        }

        internal static List<int> Indices(System.Xml.XmlNode xmlNode)
        {
            // Matching children are read in document order, and none gives an empty list.
            var nodeList = xmlNode.SelectNodes("Index");
            var indices = new List<int>();

            for (var i = 0; i < nodeList.Count; ++i)
            {
                indices.Add(Convert.ToInt32(nodeList[i].InnerText));
            }

            return indices;
        }

        internal static int Style(System.Xml.XmlNode xmlNode)
        {
            return Convert.ToInt32(xmlNode.SelectSingleNode("Style").InnerText);
        }

        internal static float Thickness(System.Xml.XmlNode xmlNode)
        {
            return Convert.ToSingle(xmlNode.SelectSingleNode("Thickness").InnerText);
        }

        internal static float Scale(System.Xml.XmlNode xmlNode)
        {
            return Convert.ToSingle(xmlNode.SelectSingleNode("Scale").InnerText);
        }

        #endregion

        #region Complex data

        internal static ColorRGBA Color(System.Xml.XmlNode xmlNode)
        {
            // Only the four channels have fallbacks; the Color element itself must exist, because
            // Double is called on it directly.
            var node = xmlNode.SelectSingleNode("Color");

            var r = Double(node, "R", 0.0);
            var g = Double(node, "G", 0.0);
            var b = Double(node, "B", 0.0);
            // Alpha falls back to 1 while the colour channels fall back to 0, so
            // <Color><R>1</R></Color> reads as (1, 0, 0, 1), an opaque red.
            var a = Double(node, "A", 1.0);

            return new ColorRGBA((float)r, (float)g, (float)b, (float)a);
        }

        internal static List<ColorRGBA> Colors(System.Xml.XmlNode xmlNode)
        {
            // Each repeated Colors element is one entry, and unlike Color, all four channels,
            // including A, must be present in every entry.
            var nodeList = xmlNode.SelectNodes("Colors");
            var colors = new List<ColorRGBA>();

            for (var i = 0; i < nodeList.Count; ++i)
            {
                var node = nodeList[i];
                var r = Convert.ToDouble(node.SelectSingleNode("R").InnerText);
                var g = Convert.ToDouble(node.SelectSingleNode("G").InnerText);
                var b = Convert.ToDouble(node.SelectSingleNode("B").InnerText);
                var a = Convert.ToDouble(node.SelectSingleNode("A").InnerText);

                colors.Add(new ColorRGBA((float)r, (float)g, (float)b, (float)a));
            }

            return colors;
        }

        internal static Vector3 Direction(System.Xml.XmlNode xmlNode)
        {
            return Vector3(xmlNode, "Direction");
        }

        internal static Vector3 Normal(System.Xml.XmlNode xmlNode)
        {
            return Vector3(xmlNode, "Normal");
        }

        internal static List<Vector3> Normals(System.Xml.XmlNode xmlNode)
        {
            var nodeList = xmlNode.SelectNodes("Normal");
            var normals = new List<Vector3>();

            for (var i = 0; i < nodeList.Count; ++i)
            {
                var node = nodeList[i];
                var x = Convert.ToDouble(node.SelectSingleNode("X").InnerText);
                var y = Convert.ToDouble(node.SelectSingleNode("Y").InnerText);
                var z = Convert.ToDouble(node.SelectSingleNode("Z").InnerText);

                normals.Add(new Vector3(x, y, z));
            }

            return normals;
        }

        internal static Vector3 Origin(System.Xml.XmlNode xmlNode)
        {
            return Vector3(xmlNode, "Origin");
        }

        internal static Plane Plane(System.Xml.XmlNode xmlNode)
        {
            // Every part of the plane is read relative to the Plane element, so Origin,
            // Direction_X, Direction_Y and Scale are its children, each holding X, Y and Z.
            var node = xmlNode.SelectSingleNode("Plane");

            var origin = Origin(node);
            var directionX = Vector3(node, "Direction_X");
            var directionY = Vector3(node, "Direction_Y");
            var scale = Vector3(node, "Scale");

            return new Plane(origin, directionX, directionY, scale);
        }

        internal static List<Vector3> Points(System.Xml.XmlNode xmlNode)
        {
            var nodeList = xmlNode.SelectNodes("Point");
            var points = new List<Vector3>();

            for (var i = 0; i < nodeList.Count; ++i)
            {
                var node = nodeList[i];
                var x = Convert.ToDouble(node.SelectSingleNode("X").InnerText);
                var y = Convert.ToDouble(node.SelectSingleNode("Y").InnerText);
                var z = Convert.ToDouble(node.SelectSingleNode("Z").InnerText);

                points.Add(new Vector3(x, y, z));
            }

            return points;
        }

        internal static List<Vector2> TextureCoords_2D(System.Xml.XmlNode xmlNode)
        {
            // Texture coordinates come from Point elements, as Points does, but read S and T
            // children instead of X, Y and Z.
            var nodeList = xmlNode.SelectNodes("Point");
            var textureCoords = new List<Vector2>();

            for (var i = 0; i < nodeList.Count; ++i)
            {
                var node = nodeList[i];
                var s = Convert.ToDouble(node.SelectSingleNode("S").InnerText);
                var t = Convert.ToDouble(node.SelectSingleNode("T").InnerText);

                textureCoords.Add(new Vector2(s, t));
            }

            return textureCoords;
        }

        internal static Vector2 Vector2(System.Xml.XmlNode xmlNode, string name)
        {
            // The named element and both of its X and Y children must exist; there is no fallback.
            var node = xmlNode.SelectSingleNode(name);

            var x = Convert.ToDouble(node.SelectSingleNode("X").InnerText);
            var y = Convert.ToDouble(node.SelectSingleNode("Y").InnerText);

            return new Vector2(x, y);
        }

        internal static Vector3 Vector3(System.Xml.XmlNode xmlNode, string name)
        {
            // Direction, Normal, Origin and Plane all go through this reader, so a change here
            // changes every one of them.
            var node = xmlNode.SelectSingleNode(name);

            var x = Convert.ToDouble(node.SelectSingleNode("X").InnerText);
            var y = Convert.ToDouble(node.SelectSingleNode("Y").InnerText);
            var z = Convert.ToDouble(node.SelectSingleNode("Z").InnerText);

            return new Vector3(x, y, z);
        }

        #endregion
    }
}
