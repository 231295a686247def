/*
 * Groups selected objects by the type of wrapper WrapperFactory returns for them, so that the
 * property handlers can offer one option per type and show one type's properties at a time. Each
 * group keeps the original objects, not the wrappers. Option labels come from the wrapper's
 * DisplayName attribute. The result type shared by the handlers is also defined here.
 */
using UIToolbars.PropertyPanels.Controllers;
using UIToolbars.PropertyPanels.EntityWrappers;
using System.ComponentModel;

namespace UIToolbars.PropertyPanels.Handlers
{
    internal static class MixedEntityTypeHelper
    {
        /// <summary>
        /// The key is the wrapper type's full name, so different raw types that share a wrapper
        /// class end up in one group.
        /// </summary>
        internal static List<MixedEntityTypeGroup> GroupEntities(IEnumerable<object> entities)
        {
            var groups = new Dictionary<string, MixedEntityTypeGroup>();

            foreach (var entity in entities)
            {
                var wrappedEntity = WrapperFactory.TryGetWrapper(entity);
                var entityType = wrappedEntity.GetType();
                var key = entityType.FullName ?? entityType.Name;

                if (!groups.TryGetValue(key, out var group))
                {
                    // The option is created on first sight of a key with Count 0, and the count is
                    // corrected just below.
                    group = new MixedEntityTypeGroup(new MixedEntityTypeOption
                    {
                        TypeKey = key,
                        DisplayName = GetDisplayName(wrappedEntity),
                        Count = 0
                    });
                    groups.Add(key, group);
                }

                group.Entities.Add(entity);
                // Count tracks the group size after each add; three entities of one type leave
                // Count at 3 and DisplayLabel as "Name (3)".
                group.Option.Count = group.Entities.Count;
            }

            // Sorting by display name, ignoring case under the current culture, makes the option
            // order independent of selection order.
            return groups.Values
                .OrderBy(x => x.Option.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        private static string GetDisplayName(object obj)
        {
            var type = obj.GetType();
            // Inherited DisplayName attributes count; without one, the bare type name is used. For
            // example, ArrangementArcByQuantity shows as "Arrangement".
            return type.GetCustomAttributes(typeof(DisplayNameAttribute), true).OfType<DisplayNameAttribute>().FirstOrDefault()?.DisplayName
                ?? type.Name;
        }
    }

    internal class MixedEntityTypeGroup
    {
        public MixedEntityTypeGroup(MixedEntityTypeOption option)
        {
            Option = option;
        }

        public MixedEntityTypeOption Option { get; }

        public List<object> Entities { get; } = new List<object>();
    }

    public class MixedEntityTypeOption
    {
        public required string TypeKey { get; init; }

        public required string DisplayName { get; init; }

        public int Count { get; set; }

        public string DisplayLabel => $"{DisplayName} ({Count})";
    }

    internal class PropertyHandlerResult
    {
        public List<PropertyGroup> PropertyGroups { get; set; } = new List<PropertyGroup>();

        public List<PropertyInfo> ActionProperties { get; set; } = new List<PropertyInfo>();

        public string DisplayText { get; set; } = string.Empty;

        public bool HasSelection { get; set; }

        public bool HasMixedProperties { get; set; }

        public int SelectionCount { get; set; }

        public List<MixedEntityTypeOption> MixedEntityTypes { get; set; } = new List<MixedEntityTypeOption>();

        public bool ShowMixedEntityChooser { get; set; }

        public string? ActiveMixedEntityTypeKey { get; set; }
    }
}
