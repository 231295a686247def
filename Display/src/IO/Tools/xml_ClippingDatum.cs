using System.Collections.Generic;
using System.Xml;
using Display.Math;

namespace Display.IO.Tools;

internal class xml_ClippingDatum
{
	/// <summary>
	/// Reads every Id child under ClippingDatum; a missing ClippingDatum node yields an empty list
	/// rather than null.
	/// </summary>
	internal static List<ClippingDatum> From_XML(int version, XmlNode xmlNode)
	{
		int num = 0;
		List<ClippingDatum> list = new List<ClippingDatum>();
		XmlNode xmlNode2 = xmlNode.SelectSingleNode("ClippingDatum");
		if (xmlNode2 != null)
		{
			XmlNodeList xmlNodeList = xmlNode2.SelectNodes("Id");
			if (num < xmlNodeList.Count)
			{
				do
				{
					XmlAttributeCollection attributes = xmlNodeList[num].Attributes;
					// Value and Display attributes must both exist; a missing one fails on the
					// null lookup before the entry is added.
					int value = System.Convert.ToInt32(attributes.GetNamedItem("Value").InnerText);
					XmlAttributeCollection attributes2 = xmlNodeList[num].Attributes;
					bool flag = System.Convert.ToBoolean(attributes2.GetNamedItem("Display").InnerText);
					Datum datum = xml_Datum.From_XML(version, xmlNodeList[num]);
					ClippingDatum item = new ClippingDatum(value, datum, flag);
					list.Add(item);
					num++;
				}
				while (num < xmlNodeList.Count);
			}
		}
		return list;
	}
}
