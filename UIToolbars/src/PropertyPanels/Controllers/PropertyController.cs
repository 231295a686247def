/*
 * Builds the property panel model from one or more selected objects. Each object is replaced by
 * its wrapper, its descriptors are read once per type name and sorted by DisplayAttribute order,
 * and each shown descriptor gets a renderer view type chosen by property type and, for Guid, by
 * name. A descriptor whose display name already exists joins that row, so one row can serve
 * several objects, and new rows are filed into a PropertyGroup per category. Adding an object of a
 * different type clears all groups and blocks further additions.
 */
using System.ComponentModel;
using DomainData.Calc;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using UICore;
using UIToolbars.PropertyPanels.EntityWrappers;
using UIToolbars.PropertyPanels.PropertyViews;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace UIToolbars.PropertyPanels.Controllers;

internal class PropertyController
{
    /// <summary>
    /// Set only when two added objects differ in type and never reset here, so a new controller is
    /// needed for the next selection.
    /// </summary>
    private bool MixedEntityTypes;
    private object lastObject;

    public PropertyController()
    {
    }

    /// <summary>
    /// Keeps a group if at least one of its rows renders as something other than a CommandProperty
    /// view, so groups of only commands are left out of the grouped list.
    /// </summary>
    internal List<PropertyGroup> GetPropertyGroups()
    {
        return PropGroups
            .Where(g => g.GetPropertyInfos().Any(p => p.RenderType != typeof(PropertyViews.CommandProperty)))
            .ToList();
    }

    /// <summary>
    /// Collects the CommandProperty rows from every group, in group order, so they can be listed
    /// apart from GetPropertyGroups.
    /// </summary>
    internal List<PropertyInfo> GetActionProperties()
    {
        return PropGroups.SelectMany(g => g.GetPropertyInfos())
            .Where(p => p.RenderType == typeof(PropertyViews.CommandProperty)).ToList();
    }

    internal bool HasMixedProperties()
    {
        return MixedEntityTypes;
    }

    private bool IsImperial { get; set; } = true;
    private readonly List<PropertyGroup> PropGroups = new();

    /// <summary>
    /// Call once per selected object. The type check runs on the wrapper, so two objects match if
    /// WrapperFactory hands back the same type for both.
    /// </summary>
    internal void AddObjectProperties(object obj)
    {
        if (obj == null)
            return;

        if (MixedEntityTypes)
            return;

        obj = WrapperFactory.TryGetWrapper(obj);

        if (lastObject == null)
        {
            lastObject = obj;
        }
        else if (lastObject.GetType() != obj.GetType())
        {
            // Example: adding an A then a B drops every row built from A, HasMixedProperties
            // becomes true, and any third object is ignored.
            PropGroups.Clear();
            MixedEntityTypes = true;
            return;
        }

        // Descriptors without a DisplayAttribute Order sort as 1000, after any with a lower
        // explicit Order; OrderBy is stable, so ties keep TypeDescriptor order.
        int defaultOrder = 1000;
        var typeKey = obj.GetType().Name;
        if (!propertyLookup.ContainsKey(typeKey))
        {
            // Descriptors are read from this instance and then reused for every later object with
            // the same type name.
            PropertyDescriptorCollection descriptors = TypeDescriptor.GetProperties(obj);

            // Convert explicitly to List<PropertyDescriptor>
            List<PropertyDescriptor> list = new();
            foreach (PropertyDescriptor d in descriptors)
            {
                list.Add(d);
            }

            propertyLookup[typeKey] = list
                .OrderBy(x =>
                    x.Attributes.OfType<DisplayAttribute>().FirstOrDefault()?.GetOrder() ?? defaultOrder)
                .ToList();
        }


        List<PropertyDescriptor> properties = null;
        propertyLookup.TryGetValue(typeKey, out properties);
        if (properties != null)
            foreach (PropertyDescriptor prop in properties)
                if (BrowsableOrDebug(prop))
                    AddProperty(prop, obj);
    }

    /// <summary>
    /// A Debug category, compared case-insensitively, overrides browsability: such a property shows
    /// exactly when FeatureFlags.Debug is on, even if not browsable. Others show only when
    /// browsable.
    /// </summary>
    private static bool BrowsableOrDebug(PropertyDescriptor prop)
    {
        // 1. If marked as Debug, only include when debug mode is enabled
        if (string.Equals(prop.Category, "Debug", StringComparison.OrdinalIgnoreCase))
            return FeatureFlags.Debug;

        // 2. Otherwise, use standard browsable logic
        if (prop.IsBrowsable)
            return true;

        return false;
    }


    /// <summary>
    /// Sorted descriptors per short type name, kept for this controller's lifetime and filled only
    /// on a type name's first appearance.
    /// </summary>
    private readonly Dictionary<string, List<PropertyDescriptor>> propertyLookup = new();

    /// <summary>
    /// Chooses a renderer from the property type, checked in this order, with Guid also split by
    /// name; a type with no match, or a CommandProperty whose value is null or not valid, gets no
    /// row.
    /// </summary>
    private void AddProperty(PropertyDescriptor propDesc, object parentObject)
    {
        if (propDesc == null)
            return;

        // An XYZ named normal in any case gets the NormalProperty editor and is made editable even
        // when the descriptor is read-only, but only if a new row was created.
        if (propDesc.PropertyType == typeof(XYZ))
            if (string.Equals(propDesc.Name, "normal", StringComparison.OrdinalIgnoreCase))
            {
                var info = AddPropertyRenderer(propDesc, parentObject, typeof(NormalProperty));
                if (info != null)
                    info.ReadOnly = false;
            }
            else
            {
                AddPropertyRenderer(propDesc, parentObject, typeof(Coords));
            }

        if (propDesc.PropertyType == typeof(XY))
        {
            AddPropertyRenderer(propDesc, parentObject, typeof(CoordsXY));
            return;
        }

        if (propDesc.PropertyType == typeof(XYZ[]) || propDesc.PropertyType == typeof(List<XYZ>))
        {
            AddPropertyRenderer(propDesc, parentObject, typeof(CoordListProperty));
            return;
        }

        if (propDesc.PropertyType == typeof(System.Drawing.Color))
        {
            AddPropertyRenderer(propDesc, parentObject, typeof(ColorProperty));
            return;
        }

        if (propDesc.PropertyType == typeof(Guid))
        {
            if (propDesc.Name == "ProductDefinitionId")
            {
                AddPropertyRenderer(propDesc, parentObject, typeof(LuminaireProperty));
                return;
            }

            if (propDesc.Name == "RevitMaterialId")
            {
                AddPropertyRenderer(propDesc, parentObject, typeof(RevitMaterialProperty));
                return;
            }

            if (propDesc.Name == "OverrideMaterialId")
            {
                AddPropertyRenderer(propDesc, parentObject, typeof(OverrideMaterialProperty));
                return;
            }

            // RevitCategoryId gets GuidValueProperty only on a Mesh or BlockInsert; on any other
            // object it falls through the Level check to plain GuidProperty.
            if (propDesc.Name == "RevitCategoryId")
                if (parentObject is Mesh ||
                    parentObject is BlockInsert)
                {
                    AddPropertyRenderer(propDesc, parentObject, typeof(GuidValueProperty));
                    return;
                }

            // Case-sensitive substring match, e.g. a Guid named BaseLevelId gets GuidLevelProperty
            // while one named baselevelid does not.
            if (propDesc.Name.Contains("Level"))
            {
                AddPropertyRenderer(propDesc, parentObject, typeof(GuidLevelProperty));
                return;
            }

            AddPropertyRenderer(propDesc, parentObject, typeof(GuidProperty));
            return;
        }

        if (propDesc.PropertyType == typeof(Guid?))
        {
            AddPropertyRenderer(propDesc, parentObject, typeof(GuidProperty));
            return;
        }

        if (propDesc.PropertyType == typeof(BaseProductDefinition))
        {
            AddPropertyRenderer(propDesc, parentObject, typeof(ProductProperty));
            return;
        }

        if (propDesc.PropertyType == typeof(int))
        {
            AddPropertyRenderer(propDesc, parentObject, typeof(IntProperty));
            return;
        }

        if (propDesc.PropertyType == typeof(long))
        {
            AddPropertyRenderer(propDesc, parentObject, typeof(LongProperty));
            return;
        }

        if (propDesc.PropertyType == typeof(long?))
        {
            AddPropertyRenderer(propDesc, parentObject, typeof(LongNullableProperty));
            return;
        }

        if (propDesc.PropertyType == typeof(double))
        {
            AddPropertyRenderer(propDesc, parentObject, typeof(DoubleProperty));
            return;
        }

        if (propDesc.PropertyType == typeof(float))
        {
            AddPropertyRenderer(propDesc, parentObject, typeof(FloatProperty));
            return;
        }

        if (propDesc.PropertyType == typeof(float?))
        {
            AddPropertyRenderer(propDesc, parentObject, typeof(FloatNullableProperty));
            return;
        }

        if (propDesc.PropertyType == typeof(string))
        {
            AddPropertyRenderer(propDesc, parentObject, typeof(StringProperty));
            return;
        }

        if (propDesc.PropertyType == typeof(bool))
        {
            AddPropertyRenderer(propDesc, parentObject, typeof(BoolProperty));
            return;
        }

        if (propDesc.PropertyType.IsEnum)
        {
            AddPropertyRenderer(propDesc, parentObject, typeof(EnumProperty));
            return;
        }

        if (propDesc.PropertyType == typeof(DomainLogic.DesignCommands.Properties.ButtonProperty))
        {
            AddPropertyRenderer(propDesc, parentObject, typeof(PropertyViews.ButtonProperty));
            return;
        }

        if (propDesc.PropertyType == typeof(DomainLogic.DesignCommands.Properties.CommandProperty))
        {
            // The descriptor's value is read here, so a command row appears only when this
            // object's command exists and reports IsValid.
            var existingCommandProp = propDesc.GetValue(parentObject) as DomainLogic.DesignCommands.Properties.CommandProperty;
            if (existingCommandProp != null && existingCommandProp.IsValid)
            {
                AddPropertyRenderer(propDesc, parentObject, typeof(PropertyViews.CommandProperty));
                return;
            }
        }

        if (propDesc.PropertyType == typeof(Result))
        {
            AddPropertyRenderer(propDesc, parentObject, typeof(ResultsProperty));
            return;
        }

        if (propDesc.PropertyType == typeof(Criteria))
        {
            AddPropertyRenderer(propDesc, parentObject, typeof(CalcCriteriaProperty));
            return;
        }

        if (propDesc.PropertyType == typeof(CalcLimit))
        {
            AddPropertyRenderer(propDesc, parentObject, typeof(CalcLimitProperty));
            return;
        }

        if (propDesc.PropertyType == typeof(VisualReflectance))
            AddPropertyRenderer(propDesc, parentObject, typeof(VisualReflectanceProperty));
    }

    /// <summary>
    /// Rows match by name alone across all groups, whatever their category or renderer; on a match
    /// this object's descriptor joins that row. Example: two objects each with Height yield one
    /// Height row holding two containers.
    /// </summary>
    private bool PropertyExists(PropertyDescriptor propDesc, object parObject)
    {
        foreach (var g in PropGroups)
            foreach (var p in g.GetPropertyInfos())
                if (p.Name == propDesc.DisplayName)
                {
                    p.AddToPropertyList(propDesc, parObject);
                    return true;
                }

        return false;
    }

    /// <summary>
    /// Returns the new row, or null when the descriptor was merged into an existing one.
    /// OriginalValue comes from the first object that supplied the property.
    /// </summary>
    private PropertyInfo AddPropertyRenderer(PropertyDescriptor propDesc, object parentObject, Type renderer)
    {
        if (!PropertyExists(propDesc, parentObject))
        {
            var prop = new PropertyInfo
            {
                SourceObject = parentObject,
                Name = GetName(propDesc),
                Category = propDesc.Category,
                ReadOnly = propDesc.IsReadOnly || IsInitOnlyProperty(propDesc),
                UnitType = Units.GetUnitEnum(propDesc.Description),
                OriginalValue = propDesc.GetValue(parentObject),
                RenderType = renderer
            };

            prop.AddToPropertyList(propDesc, parentObject);
            RegisterProperty(prop, propDesc, parentObject);
            return prop;
        }

        return null;
    }

    /// <summary>
    /// An init accessor carries a required IsExternalInit modifier on the setter's return
    /// parameter; no setter, or no property found by that name and type, gives false.
    /// </summary>
    private static bool IsInitOnlyProperty(PropertyDescriptor propDesc)
    {
        // Lookup by name and property type, so a property hidden with new resolves to the most
        // derived declaration.
        var setMethod = propDesc.ComponentType.GetProperty(propDesc.Name, propDesc.PropertyType)?.SetMethod;
        if (setMethod == null) return false;

        return setMethod.ReturnParameter.GetRequiredCustomModifiers()
            .Any(m => m.Name == "IsExternalInit");
    }

    private void RegisterProperty(PropertyInfo prop, PropertyDescriptor propDesc, object parent)
    {
        RegisterPropGroup(propDesc, parent).AddProperty(prop);
    }

    /// <summary>
    /// Groups match on the raw Category string, and DisplayName comes from the object that created
    /// the group: a Misc property on a type marked DisplayName Lamp makes group Misc shown as Lamp.
    /// </summary>
    private PropertyGroup RegisterPropGroup(PropertyDescriptor prop, object parent)
    {
        //Only works if categories are set. 
        var propCat = prop.Category;
        PropertyGroup group = null;
        foreach (var g in PropGroups)
        {
            if (g.Category == propCat)
            {
                group = g;
                break;
            }
        }

        if (group == null)
        {
            var catName = GetCategory(prop, parent);
            group = new PropertyGroup
            {
                Category = propCat,
                DisplayName = catName
            };

            PropGroups.Add(group);
        }

        return group;
    }

    private static string GetName(PropertyDescriptor prop)
    {
        return string.IsNullOrEmpty(prop.DisplayName) ? prop.Name : prop.DisplayName;
    }

    /// <summary>
    /// An empty category falls back to the property's own name.
    /// </summary>
    private static string GetCategory(PropertyDescriptor prop, object parent)
    {
        //Category only.if there is no category, we can use the display name
        if (!string.IsNullOrEmpty(prop.Category))
        {
            // Misc is the category TypeDescriptor gives unmarked properties, so the owning type's
            // display name is used instead.
            if (string.Equals(prop.Category, "Misc"))
                return GetDisplayName(parent);
            return prop.Category;
        }

        return GetName(prop);
    }

    ///Gets the Display name attribute, or if missing, the Name of the Type.
    private static string GetDisplayName(object obj)
    {
        var type = obj.GetType();

        var attr =
            type.GetCustomAttributes(typeof(DisplayNameAttribute), true)
                .FirstOrDefault() as DisplayNameAttribute;

        if (attr != null)
            return attr.DisplayName;

        return type.Name;
    }
}
