/*
 * Writes bools, doubles, ints, vectors and planes to an XmlTextWriter and reads them back from
 * XmlNode trees. Most types have an element form, where a value is the text of a named child
 * element, and an attribute form, where it is the value of a named attribute, and data has to be
 * read back in the form it was written in. Scalar readers return a caller-given default when the
 * child or attribute is absent, while present but unparsable text makes the System.Convert call
 * throw. Vector readers build on xml_Double with X, Y and Z names defaulting to 0, and plane
 * readers build on the vector readers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Xml;
using Display.Geometry;
using Display.Math;
using Display.AttributeSystem;
using Display.zRoot;
using Display.Geometry.Implicit;
using System.Runtime.InteropServices;
using SelmeVex;
#pragma warning disable 

namespace Display.IO.Tools
{
    /// <summary>
    /// bool.ToString writes True or False, which Convert.ToBoolean reads back ignoring case and
    /// surrounding whitespace; any other text, such as 1 or yes, throws FormatException.
    /// </summary>
    internal class xml_Bool
    {
        internal static void To_XML_Element(XmlTextWriter writer, string name, [MarshalAs(UnmanagedType.U1)] bool value)
        {
            writer.WriteElementString(name, value.ToString());
        }

        internal static void To_XML_Attribute(XmlTextWriter writer, string name, [MarshalAs(UnmanagedType.U1)] bool value)
        {
            writer.WriteAttributeString(name, value.ToString());
        }

        [return: MarshalAs(UnmanagedType.U1)]
        internal static bool From_XML_Element(XmlNode xmlNode, string name, [MarshalAs(UnmanagedType.U1)] bool defaultValue)
        {
            XmlNode node;
            bool result;

            // SelectSingleNode treats name as an XPath expression, so a plain name matches the
            // first child element with that name; a null xmlNode throws before any lookup happens.
            node = xmlNode.SelectSingleNode(name);
            if (node != null)
            {
                result = System.Convert.ToBoolean(node.InnerText);
            }
            else
            {
                result = defaultValue;
            }
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        internal static bool From_XML_Attribute(XmlNode xmlNode, string name, [MarshalAs(UnmanagedType.U1)] bool defaultValue)
        {
            XmlNode node;
            bool result;

            // Only a missing attribute yields defaultValue; a null xmlNode, or a node whose
            // Attributes is null because it is not an element, throws here.
            node = xmlNode.Attributes.GetNamedItem(name);
            if (node != null)
            {
                result = System.Convert.ToBoolean(node.InnerText);
            }
            else
            {
                result = defaultValue;
            }
            return result;
        }

        /// <summary>
        /// Takes the node the caller has already selected, so a null left by an earlier
        /// SelectSingleNode becomes defaultValue instead of an exception.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal static bool From_XML_Util(XmlNode xmlNode, [MarshalAs(UnmanagedType.U1)] bool defaultValue)
        {
            bool result;

            if (xmlNode != null)
            {
                result = System.Convert.ToBoolean(xmlNode.InnerText);
            }
            else
            {
                result = defaultValue;
            }
            return result;
        }
    }

    internal class xml_Double
    {
        internal static void To_XML_Element(XmlTextWriter writer, string name, double value)
        {
            writer.WriteElementString(name, value.ToString("G17"));
        }

        internal static void To_XML_Attribute(XmlTextWriter writer, string name, double value)
        {
            writer.WriteAttributeString(name, value.ToString("G17"));
        }

        internal static double From_XML_Element(XmlNode xmlNode, string name, double defaultValue)
        {
            XmlNode node;
            double result;

            node = xmlNode.SelectSingleNode(name);
            if (node != null)
            {
                result = System.Convert.ToDouble(node.InnerText);
            }
            else
            {
                result = defaultValue;
            }
            return result;
        }

        internal static double From_XML_Attribute(XmlNode xmlNode, string name, double defaultValue)
        {
            XmlNode node;
            double result;

            node = xmlNode.Attributes.GetNamedItem(name);
            if (node != null)
            {
                result = System.Convert.ToDouble(node.InnerText);
            }
            else
            {
                result = defaultValue;
            }
            return result;
        }

        internal static double From_XML_Util(XmlNode xmlNode, double defaultValue)
        {
            double result;

            if (xmlNode != null)
            {
                result = System.Convert.ToDouble(xmlNode.InnerText);
            }
            else
            {
                result = defaultValue;
            }
            return result;
        }
    }

    /// <summary>
    /// Convert.ToInt32 throws FormatException for non-numeric text and OverflowException for values
    /// outside the int range.
    /// </summary>
    internal class xml_Int
    {
        internal static void To_XML_Element(XmlTextWriter writer, string name, int value)
        {
            writer.WriteElementString(name, value.ToString());
        }

        internal static void To_XML_Attribute(XmlTextWriter writer, string name, int value)
        {
            writer.WriteAttributeString(name, value.ToString());
        }

        internal static int From_XML_Element(XmlNode xmlNode, string name, int defaultValue)
        {
            XmlNode node;
            int result;

            node = xmlNode.SelectSingleNode(name);
            if (node != null)
            {
                result = System.Convert.ToInt32(node.InnerText);
            }
            else
            {
                result = defaultValue;
            }
            return result;
        }

        /// <summary>
        /// Collects every node matching name in document order; no match gives an empty list rather
        /// than null.
        /// </summary>
        internal static List<int> From_XML_Element_List(XmlNode xmlRoot, string name)
        {
            XmlNodeList nodes;
            List<int> list;
            int idx;
            XmlNode node;
            int data;

            nodes = xmlRoot.SelectNodes(name);
            list = new List<int>();
            for (idx = 0; idx < nodes.Count; ++idx)
            {
                node = nodes[idx];
                if (node != null)
                {
                    data = System.Convert.ToInt32(node.InnerText);
                }
                else
                {
                    data = -1;
                }
                // The -1 given to a null entry fails this test, so null entries are skipped along
                // with every negative value: children holding 4, -1 and 7 give the list [4, 7].
                if (data > -1)
                {
                    list.Add(data);
                }
            }
            return list;
        }

        internal static int From_XML_Attribute(XmlNode xmlNode, string name, int defaultValue)
        {
            XmlNode node;
            int result;

            node = xmlNode.Attributes.GetNamedItem(name);
            if (node != null)
            {
                result = System.Convert.ToInt32(node.InnerText);
            }
            else
            {
                result = defaultValue;
            }
            return result;
        }

        internal static int From_XML_Util(XmlNode xmlNode, int defaultValue)
        {
            int result;

            if (xmlNode != null)
            {
                result = System.Convert.ToInt32(xmlNode.InnerText);
            }
            else
            {
                result = defaultValue;
            }
            return result;
        }
    }

    /// <summary>
    /// Writes a plane as a wrapper element holding Origin, Direction_X, Direction_Y and Scale
    /// vectors, and rebuilds a Plane from those four vectors.
    /// </summary>
    internal class xml_Plane
    {
        /// <summary>
        /// The four vectors come from Module1.uno, unm, unn and unp applied to the plane pointer;
        /// readers find the children by name, so their order in the file does not matter.
        /// </summary>
        internal static unsafe void To_XML_Element(XmlTextWriter writer, string name, SelmeVex.Math.Plane* plane)
        {
            writer.WriteStartElement(name);
            xml_Vector3.To_XML_Element(writer, "Origin", Module1.uno(plane));
            xml_Vector3.To_XML_Element(writer, "Direction_X", Module1.unm(plane));
            xml_Vector3.To_XML_Element(writer, "Direction_Y", Module1.unn(plane));
            // The element form writes the scale as a full X/Y/Z vector;
            // From_XML_Element recognises it by its X child.
            xml_Vector3.To_XML_Element(writer, "Scale", Module1.unp(plane));
            writer.WriteEndElement();
        }

        /// <summary>
        /// The matching reader is From_XML_Attribute, which expects each vector's X, Y and Z as
        /// attributes of its child element.
        /// </summary>
        internal static unsafe void To_XML_Attribute(XmlTextWriter writer, string name, SelmeVex.Math.Plane* plane)
        {
            writer.WriteStartElement(name);
            xml_Vector3.To_XML_Attribute(writer, "Origin", Module1.uno(plane));
            xml_Vector3.To_XML_Attribute(writer, "Direction_X", Module1.unm(plane));
            xml_Vector3.To_XML_Attribute(writer, "Direction_Y", Module1.unn(plane));
            // The attribute form writes the scale as a full X/Y/Z vector, as the element form does.
            xml_Vector3.To_XML_Attribute(writer, "Scale", Module1.unp(plane));
            writer.WriteEndElement();
        }

        internal static Plane From_XML_Element(XmlNode xmlNode, string name)
        {
            XmlNode node;
            XmlNode scaleNode;
            Vector3 origin;
            Vector3 dirX;
            Vector3 dirY;
            Vector3 scale;
            double scaleValue;
            Plane result;

            // It looks up the child with the given name; a missing child
            // makes node null and the reads below throw.
            node = xmlNode.SelectSingleNode(name);
            origin = xml_Vector3.From_XML_Element(node, "Origin");
            dirX = xml_Vector3.From_XML_Element(node, "Direction_X");
            dirY = xml_Vector3.From_XML_Element(node, "Direction_Y");
            scale = new Vector3(0.0);
            scaleNode = node.SelectSingleNode("Scale");
            // When Scale has no X child, its text is read as one number for all three axes, with
            // 1.0 when Scale is absent: <Scale>2</Scale> becomes (2, 2, 2), and a plane with no
            // Scale becomes (1, 1, 1).
            if (scaleNode != null && scaleNode.SelectSingleNode("X") != null)
            {
                scale = xml_Vector3.From_XML_Element(node, "Scale");
            }
            else
            {
                scaleValue = xml_Double.From_XML_Element(node, "Scale", 1.0);
                scale = new Vector3(scaleValue, scaleValue, scaleValue);
            }
            result = new Plane(origin, dirX, dirY, scale);
            return result;
        }

        /// <summary>
        /// This form has no single-number scale fallback: each vector child has to exist, since a
        /// missing one passes null on and reading its Attributes throws, while missing X, Y or Z
        /// attributes read as 0.
        /// </summary>
        internal static Plane From_XML_Attribute(XmlNode xmlNode, string name)
        {
            XmlNode node;
            Vector3 origin;
            Vector3 dirX;
            Vector3 dirY;
            Vector3 scale;
            Plane result;

            node = xmlNode.SelectSingleNode(name);
            origin = xml_Vector3.From_XML_Attribute(node, "Origin");
            dirX = xml_Vector3.From_XML_Attribute(node, "Direction_X");
            dirY = xml_Vector3.From_XML_Attribute(node, "Direction_Y");
            scale = xml_Vector3.From_XML_Attribute(node, "Scale");
            result = new Plane(origin, dirX, dirY, scale);
            return result;
        }
    }

    internal class xml_String
    {
        /// <summary>
        /// Returns the child's whole InnerText, including text inside nested elements, or an empty
        /// string when the child is missing, so callers cannot tell an absent child from an empty
        /// one.
        /// </summary>
        internal static string From_XML_Element(XmlNode xmlNode, string name)
        {
            string result;
            XmlNode node;

            result = "";
            node = xmlNode.SelectSingleNode(name);
            if (node != null)
            {
                result = node.InnerText;
            }
            return result;
        }
    }

    internal class xml_Vector2
    {
        /// <summary>
        /// Default names X and Y, set once by the static constructor and used by every overload
        /// that takes no name array.
        /// </summary>
        private static readonly string[] componentNames;

        static xml_Vector2()
        {
            componentNames = new string[2];
            componentNames[0] = "X";
            componentNames[1] = "Y";
        }

        internal static Vector2 From_XML_Element(XmlNode xmlNode)
        {
            double x;
            double y;
            Vector2 result;

            x = xml_Double.From_XML_Element(xmlNode, componentNames[0], 0.0);
            y = xml_Double.From_XML_Element(xmlNode, componentNames[1], 0.0);
            result = new Vector2(x, y);
            return result;
        }

        /// <summary>
        /// A missing named child passes null on, and the lookup of X inside xml_Double then throws
        /// NullReferenceException.
        /// </summary>
        internal static Vector2 From_XML_Element(XmlNode xmlNode, string name)
        {
            return From_XML_Element(xmlNode.SelectSingleNode(name));
        }

        /// <summary>
        /// The componentNames parameter hides the static field, so this overload reads the caller's
        /// names; the array needs at least two entries, and only the first two are used.
        /// </summary>
        internal static Vector2 From_XML_Attribute(XmlNode xmlNode, string[] componentNames)
        {
            double x;
            double y;
            Vector2 result;

            x = xml_Double.From_XML_Attribute(xmlNode, componentNames[0], 0.0);
            y = xml_Double.From_XML_Attribute(xmlNode, componentNames[1], 0.0);
            result = new Vector2(x, y);
            return result;
        }

        internal static Vector2 From_XML_Attribute(XmlNode xmlNode)
        {
            return From_XML_Attribute(xmlNode, componentNames);
        }

        internal static Vector2 From_XML_Attribute(XmlNode xmlNode, string name)
        {
            return From_XML_Attribute(xmlNode.SelectSingleNode(name), componentNames);
        }
    }

    internal partial class xml_Vector3
    {
        private static readonly string[] componentNames;

        static xml_Vector3()
        {
            componentNames = new string[3];
            componentNames[0] = "X";
            componentNames[1] = "Y";
            componentNames[2] = "Z";
        }

        /// <summary>
        /// Component writing is delegated to the overload that takes componentNames; the matching
        /// reader, From_XML_Element, expects X, Y and Z child elements under this element.
        /// </summary>
        internal static unsafe void To_XML_Element(XmlTextWriter writer, string name, SelmeVex.Math.Vector3* value)
        {
            writer.WriteStartElement(name);
            To_XML_Element(writer, componentNames, value);
            writer.WriteEndElement();
        }

        /// <summary>
        /// The matching reader, From_XML_Attribute with a name, expects X, Y and Z as attributes of
        /// this element.
        /// </summary>
        internal static unsafe void To_XML_Attribute(XmlTextWriter writer, string name, SelmeVex.Math.Vector3* value)
        {
            writer.WriteStartElement(name);
            To_XML_Attribute(writer, componentNames, value);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Missing components read as 0, so &lt;V&gt;&lt;X&gt;1&lt;/X&gt;&lt;/V&gt; yields (1, 0,
        /// 0); a missing named child throws instead.
        /// </summary>
        internal static Vector3 From_XML_Element(XmlNode xmlRoot, string name)
        {
            XmlNode node;
            double x;
            double y;
            double z;
            Vector3 result;

            node = xmlRoot.SelectSingleNode(name);
            x = xml_Double.From_XML_Element(node, componentNames[0], 0.0);
            y = xml_Double.From_XML_Element(node, componentNames[1], 0.0);
            z = xml_Double.From_XML_Element(node, componentNames[2], 0.0);
            result = new Vector3(x, y, z);
            return result;
        }

        /// <summary>
        /// Makes one vector per node matching name, in document order, each with missing components
        /// as 0; the array is sized from nodes.Count, so i stays in range, and no match gives an
        /// empty array.
        /// </summary>
        internal static Vector3[] From_XML_Element_Array(XmlNode xmlRoot, string name)
        {
            XmlNodeList nodes;
            Vector3[] vectors;
            int i;
            double x;
            double y;
            double z;

            nodes = xmlRoot.SelectNodes(name);
            vectors = new Vector3[nodes.Count];
            i = 0;
            foreach (XmlNode node in nodes)
            {
                x = xml_Double.From_XML_Element(node, componentNames[0], 0.0);
                y = xml_Double.From_XML_Element(node, componentNames[1], 0.0);
                z = xml_Double.From_XML_Element(node, componentNames[2], 0.0);
                vectors[i] = new Vector3(x, y, z);
                ++i;
            }
            return vectors;
        }

        /// <summary>
        /// As in xml_Vector2, the parameter hides the static names; this overload needs at least
        /// three entries.
        /// </summary>
        internal static Vector3 From_XML_Attribute(XmlNode xmlNode, string[] componentNames)
        {
            double x;
            double y;
            double z;
            Vector3 result;

            x = xml_Double.From_XML_Attribute(xmlNode, componentNames[0], 0.0);
            y = xml_Double.From_XML_Attribute(xmlNode, componentNames[1], 0.0);
            z = xml_Double.From_XML_Attribute(xmlNode, componentNames[2], 0.0);
            result = new Vector3(x, y, z);
            return result;
        }

        internal static Vector3 From_XML_Attribute(XmlNode xmlRoot, string name)
        {
            return From_XML_Attribute(xmlRoot.SelectSingleNode(name), componentNames);
        }
    }
}
