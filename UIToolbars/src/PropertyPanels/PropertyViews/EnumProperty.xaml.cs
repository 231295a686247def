/*
 * Shows an enum property as a drop-down list. SetPropertyInfo lists every value of the original
 * value's enum type, sorted by description, and puts a placeholder item first when the selected
 * objects have mixed values. It selects the entry whose name matches the original value. A valid
 * selection goes straight to PropertyInfo.UpdateValue, with no input timer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews
{
  public partial class EnumProperty : BasePropertyView
  {
    private EnumProperty.DisplayItem fieldValue;

    public BindingList<EnumProperty.DisplayItem> Items { get; set; } = new BindingList<EnumProperty.DisplayItem>();

    public EnumProperty()
    {
      InitializeComponent();
    }

    public override void SetPropertyInfo(PropertyInfo PropertyInfo)
    {
      base.SetPropertyInfo(PropertyInfo);
      if (PropertyInfo == null)
        return;
      this.DataContext = this;
      if (PropertyInfo.OriginalValue is Enum originalValue)
      {
        this.EnumType = originalValue.GetType();
        List<Enum> enumValues = new List<Enum>();
        foreach (object enumValue in Enum.GetValues(PropertyInfo.OriginalValue.GetType()))
          enumValues.Add((Enum) enumValue);
        List<EnumProperty.DisplayItem> displayItemList = new List<EnumProperty.DisplayItem>();
        if (PropertyInfo.HasMixedValues())
        {
          // The placeholder carries a null Value, which the SelectedValue setter ignores, so
          // choosing it changes nothing.
          displayItemList.Add(new EnumProperty.DisplayItem(MixedValues, null));
          this.fieldValue = displayItemList[0];
        }
        foreach (Enum enumData in enumValues.OrderBy(x => x.GetDescription() ?? x.ToString()))
        {
          string description = enumData.GetDescription();
          displayItemList.Add(new EnumProperty.DisplayItem(description ?? enumData.ToString(), enumData));
          // Values are matched by name string, so the selected entry corresponds to the original
          // value.
          if (PropertyInfo.OriginalValue.ToString() == enumData.ToString())
            this.fieldValue = displayItemList.Last();
        }
        this.Items = new BindingList<EnumProperty.DisplayItem>(displayItemList);
      }
    }

    public Type EnumType { get; private set; }

    public EnumProperty.DisplayItem SelectedValue
    {
      get
      {
        // While values are mixed, the first item, which SetPropertyInfo filled with the
        // placeholder, stays shown.
        return this.PropertyInfo != null && this.PropertyInfo.HasMixedValues() && this.Items.Count > 0 ? this.Items[0] : this.fieldValue;
      }
      set
      {
        if (value == null || value.Value == null || this.EnumType == null)
          return;
        this.fieldValue = value;
        // Enum.IsDefined rejects values that are not members of EnumType before any update is
        // made.
        if (!Enum.IsDefined(this.EnumType, value.Value) || this.PropertyInfo?.OriginalValue == value.Value)
          return;
        this.PropertyInfo?.UpdateValue(value.Value);
      }
    }

    /// <summary>
    /// Returns null for integers that are not defined members; for an enum with members 0 and 1,
    /// passing 2 gives null.
    /// </summary>
    public static TEnum? ParseEnumFromInt<TEnum>(int value) where TEnum : struct, Enum
    {
      return !Enum.IsDefined(typeof (TEnum), (object) value) ? new TEnum?() : new TEnum?((TEnum) Enum.ToObject(typeof (TEnum), value));
    }

    /// <summary>
    /// Pairs the text shown in the list with its enum value, or with null for the mixed-values
    /// placeholder.
    /// </summary>
    public class DisplayItem
    {
      public DisplayItem(string name, object? value)
      {
        this.DisplayName = name;
        this.Value = value;
      }

      public object? Value { get; set; }

      public string DisplayName { get; set; }
    }
  }
}
