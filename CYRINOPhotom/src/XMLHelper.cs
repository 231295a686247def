/*
 * Writes typed values as child elements, reads typed values back from attributes or child nodes,
 * and wraps XmlSerializer for strings and files. Readers convert text through the TypeDescriptor
 * converter for the requested type. Absent or empty values raise XMLMissingDataException, and text
 * that fails to convert raises XMLInvalidDataException. The ToNode overloads reduce every value to
 * a string and share one string overload, which appends the new element.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Globalization;

namespace CYRINO.Photom
{
  class XMLHelper
  {
    /// <summary>
    /// Null and empty values both give an element with empty text. The new element is appended to
    /// parentNode and returned, so callers can nest further children under it.
    /// </summary>
    public static XmlElement ToNode(XmlElement parentNode, XmlDocument doc, string name, string value)
    {
      var thisNode = doc.CreateElement(name);
      if (value == null || string.IsNullOrEmpty(value))
      {
        thisNode.InnerText = "";
      }
      else
      {
        thisNode.InnerText = value;
      }

      parentNode.AppendChild(thisNode);

      return thisNode;
    }

    public static XmlElement ToNode(XmlElement parentNode, XmlDocument doc, string name, bool value)
    {
      // Booleans are stored as "1" or "0", not "true" or "false".
      string nodeValue = value ? "1" : "0";
      return ToNode(parentNode, doc, name, nodeValue);
    }

    public static XmlElement ToNode(XmlElement parentNode, XmlDocument doc, string name, int value)
    {
      return ToNode(parentNode, doc, name, value.ToString());
    }

    public static XmlElement ToNode(XmlElement parentNode, XmlDocument doc, string name, float value)
    {
      // Floats and doubles are formatted with the invariant culture, so decimals are written with
      // a period on every locale.
      return ToNode(parentNode, doc, name, value.ToString(CultureInfo.InvariantCulture));
    }

    public static XmlElement ToNode(XmlElement parentNode, XmlDocument doc, string name, double value)
    {
      return ToNode(parentNode, doc, name, value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// A missing attribute returns defValue. An attribute that is present but empty returns its
    /// empty value.
    /// </summary>
    public static string GetStringFromAttribute(XmlNode thisNode, string nodeName, string defValue = "")
    {
      XmlNode n = thisNode.Attributes.GetNamedItem(nodeName);

      if (n != null)
      {
        return  n.Value;
      }
      else
      {
        return defValue;
      }
    }

    /// <summary>
    /// Gets the number from node.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="thisNode">This node.</param>
    /// <returns></returns>
    public static T GetNumberFromAttribute<T>(XmlNode thisNode, string nodeName)
    {
      XmlNode n = thisNode.Attributes.GetNamedItem(nodeName);

      // An attribute that is present but empty is treated the same as a missing one.
      if (n == null || string.IsNullOrEmpty(n.Value))
      {
        throw new XMLMissingDataException("The required <" + nodeName + "> element is missing from the file.");
      }

      TypeConverter tc = TypeDescriptor.GetConverter(typeof(T));
      try
      {
        // Any conversion failure is replaced by XMLInvalidDataException naming the attribute, and
        // the original exception is not kept.
        return (T)tc.ConvertFromString(n.Value);
      }
      catch (Exception)
      {
        throw new XMLInvalidDataException("The required <" + nodeName + "> element could not be parsed");
      }
    }

    public static T GetNumberFromNode<T>(XmlNode thisNode)
    {
      if (thisNode == null || string.IsNullOrEmpty(thisNode.InnerText))
      {
        throw new XMLMissingDataException("The node is missing from the file.");
      }

      TypeConverter tc = TypeDescriptor.GetConverter(typeof(T));
      try
      {
        return (T)tc.ConvertFromString(thisNode.InnerText);
      }
      catch (Exception)
      {
        throw new XMLInvalidDataException("The node could not be parsed");
      }
    }

    public static T GetNumberFromChildNode<T>(XmlNode thisNode, string nodeName)
    {
      if (thisNode == null)
      {
        throw new XMLMissingDataException("Parent node for <" + nodeName + "> is null");
      }

      // Matches child names exactly and case-sensitively, and uses only the first match. A
      // matching child with empty text still throws, through GetNumberFromNode.
      foreach (XmlNode n in thisNode.ChildNodes)
      {
        if (n.Name == nodeName)
        {
          return GetNumberFromNode<T>(n);
        }
      }
      throw new XMLMissingDataException("<" + nodeName + "> is missing from <" + thisNode.Name + "> node");
    }

    public static List<string> GetStringListFromChildNode(XmlNode parentNode, string nodeName)
    {
      var valuesList = new List<string>();
      foreach (XmlNode n in parentNode.ChildNodes)
      {
        // The child's name is lowercased before comparing, but nodeName is not. A nodeName with
        // capital letters therefore never matches.
        if (n.Name.ToLower() == nodeName)
        {
          // The inner text of the children of every matching node is collected in document order.
          // If nothing matches, the result is an empty list.
          foreach (var c in n.ChildNodes)
          {
            var xn = c as XmlNode;
            if (xn != null)
            {
              string innerText = xn.InnerText;
              if (innerText != null)
              {
                valuesList.Add(innerText);
              }
            }
          }
        }
      }
      return valuesList;
    }

    /// <summary>
    /// Convert the class to an XML Node
    /// </summary>
    /// <param name="classOBJ">Class object to convert to an Xml Node</param>
    /// <returns>Always null</returns>
    public static XmlElement SerializeToXMLNode(object classOBJ)
    {
      // The serializer is built from the object's runtime type, so a derived instance is written
      // as its own type.
      XmlSerializer serializer = new XmlSerializer(classOBJ.GetType());
      StringWriter writer = new StringWriter();

      serializer.Serialize(writer, classOBJ);
      string msg = writer.ToString();
      writer.Close();

      XmlDocument xmlObj = new XmlDocument();
      xmlObj.LoadXml(msg);
      return null;
    }

    /// <summary>
    /// Convert the class to an XML string
    /// </summary>
    /// <param name="classOBJ">Class object to serialize</param>
    /// <returns>A string with xml</returns>
    public static string SerializeToString(object classOBJ)
    {
      XmlSerializer serializer = new XmlSerializer(classOBJ.GetType());
      StringWriter writer = new StringWriter();
      serializer.Serialize(writer, classOBJ);
      string msg = writer.ToString();
      writer.Close();
      return msg;
    }

    /// <summary>
    /// Serialize to XML file
    /// </summary>
    /// <param name="classOBJ">Class to serialize.</param>
    /// <param name="fileName">Name of the file.</param>
    /// <returns></returns>
    public static bool SerializeToXMLFile(object classOBJ, string fileName)
    {
      XmlSerializer serializer = new XmlSerializer(classOBJ.GetType());
      // StreamWriter creates the file, or overwrites it if it exists. The method returns true
      // whenever Serialize does not throw.
      TextWriter txtStream = new StreamWriter(fileName);

      serializer.Serialize(txtStream, classOBJ);

      txtStream.Close();
      return true;
    }

    /// <summary>
    /// De-Serializes from XML file.
    /// </summary>
    /// <param name="classOBJ">Class object.</param>
    /// <param name="fileName">Name of file to load.</param>
    /// <returns></returns>
    public static Object DeSerializeFromXMLFile(object classOBJ, string fileName)
    {
      // The file is opened read-only and shared for reading, and a missing file throws before
      // deserialization starts.
      System.IO.FileStream classFile = new System.IO.FileStream(fileName,
      System.IO.FileMode.Open,
      System.IO.FileAccess.Read,
      System.IO.FileShare.Read);

      XmlSerializer serializer = new XmlSerializer(classOBJ.GetType());

      // classOBJ supplies the type to deserialize and is not filled in. Callers must cast the
      // returned object.
      object classObj = classOBJ;

      try
      {
        classObj = serializer.Deserialize(classFile);
      }
      catch (Exception e)
      {
        // Any deserialization error is rethrown as a plain Exception that carries only the
        // original message.
        throw new Exception("Cannot Deserialize File. " + e.Message);
      }

      classFile.Close();

      return classObj;
    }
  }
}
