/*
 * Returns the text of an enum value's DescriptionAttribute, or the value's name when it has none.
 */
using System;
using System.Linq;

namespace UIToolbars.PropertyPanels.PropertyViews
{
  public static class EnumExtension
  {
    public static string GetDescription(this Enum GenericEnum)
    {
      Type type = GenericEnum.GetType();
      // A combined flags value or an undefined number has no member with that name, so the lookup
      // is empty and ToString is returned.
      System.Reflection.MemberInfo[] member = type.GetMember(GenericEnum.ToString());
      if (member != null && member.Length != 0)
      {
        object[] customAttributes = member[0].GetCustomAttributes(typeof (System.ComponentModel.DescriptionAttribute), false);
        if (customAttributes != null && customAttributes.Count<object>() > 0)
          return (customAttributes.ElementAt<object>(0) as System.ComponentModel.DescriptionAttribute).Description;
      }
      return GenericEnum.ToString();
    }
  }
}
