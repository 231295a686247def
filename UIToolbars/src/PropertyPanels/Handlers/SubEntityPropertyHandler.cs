using UIToolbars.PropertyPanels.Controllers;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;

namespace UIToolbars.PropertyPanels.Handlers
{
    /// <summary>
    /// Handles property processing for sub-entity selections, such as symbols in a block insert.
    /// Since most sub-entities will be symbols that share a lot of the same properties, this class
    /// will find the intersection of properties that are shared among all selected instances of a sub-entity type.
    /// </summary>
    internal class SubEntityPropertyHandler
    {
        private readonly IProjectData projectData;

        public SubEntityPropertyHandler(IProjectData projectData)
        {
            this.projectData = projectData;
        }

        /// <summary>
        /// Only block inserts whose definition has symbols produce properties. Every other case
        /// returns a result with no selection.
        /// </summary>
        public PropertyHandlerResult HandleSubEntityProperties(SubEntitySelection subEnts, string? selectedTypeKey = null)
        {
            var ent = projectData.GetEntity(subEnts.Id);
            int propertyCount = 0;

            // This could be a block insert.
            if (ent is BlockInsert blockInsert)
            {
                // Need to go through the sub-entities and collect types.
                // Since equipment and lighting symbols could be mixed because they are sub entities of the same parent insert,
                // we need to check first to see if all the entities share an equal set of properties. 
                // Different types of entities will mean different sets of properties so what's in the property panel will
                // be determined based on the type of selection. The most general case being a pure symbol selection.
                if (blockInsert.BlockDefinition != null && blockInsert.BlockDefinition.Symbol.Count > 0)
                {
                    List<BaseDrawingEntity> symbols = new();
                    // The ids in SubEntities are 1-based indexes into BlockDefinition.Symbol. Ids
                    // above the symbol count are skipped, so with 4 symbols, id 5 is ignored and
                    // id 4 maps to index 3.
                    foreach (var subEntityId in subEnts.SubEntities)
                    {
                        if (blockInsert.BlockDefinition.Symbol.Count + 1 > subEntityId)
                        {
                            // The code assumes an id is never 0, since that would give index -1.
                            var idx = (int)subEntityId - 1;
                            symbols.Add(blockInsert.BlockDefinition.Symbol[idx]);
                            // propertyCount counts only the ids that map to a symbol, and it is
                            // used as the count while the type is still being chosen.
                            propertyCount++;
                        }
                    }

                    var typeGroups = MixedEntityTypeHelper.GroupEntities(symbols.Cast<object>());

                    // This follows the same chooser flow as EntityPropertyHandler, but for symbols
                    // inside one insert.
                    if (typeGroups.Count > 1 && string.IsNullOrEmpty(selectedTypeKey))
                    {
                        return new PropertyHandlerResult
                        {
                            PropertyGroups = new List<PropertyGroup>(),
                            ActionProperties = new List<PropertyInfo>(),
                            DisplayText = "Mixed Entities",
                            HasMixedProperties = true,
                            HasSelection = true,
                            SelectionCount = propertyCount,
                            MixedEntityTypes = typeGroups.Select(x => x.Option).ToList(),
                            ShowMixedEntityChooser = true
                        };
                    }

                    // With one group the key is ignored. With several, an unmatched key returns
                    // the chooser below.
                    var selectedGroup = typeGroups.Count > 1
                        ? typeGroups.FirstOrDefault(x => x.Option.TypeKey == selectedTypeKey)
                        : typeGroups.FirstOrDefault();

                    if (selectedGroup == null)
                    {
                        return new PropertyHandlerResult
                        {
                            PropertyGroups = new List<PropertyGroup>(),
                            ActionProperties = new List<PropertyInfo>(),
                            DisplayText = "Mixed Entities",
                            HasMixedProperties = true,
                            HasSelection = true,
                            SelectionCount = propertyCount,
                            MixedEntityTypes = typeGroups.Select(x => x.Option).ToList(),
                            ShowMixedEntityChooser = true
                        };
                    }

                    var propertyController = new PropertyController();

                    foreach (var symEnt in selectedGroup.Entities)
                    {
                        propertyController.AddObjectProperties(symEnt);
                    }

                    var propGroups = propertyController.GetPropertyGroups();

                    // All properties must be viewOnly.
                    foreach (var pg in  propGroups) 
                    {
                        // Symbols inside a block are shown but not edited, so every group is made
                        // read-only after it is built.
                        pg.SetAllPropertiesReadOnly(true);
                    }

                    return new PropertyHandlerResult
                    {
                        PropertyGroups = propGroups,
                        ActionProperties = propertyController.GetActionProperties(),
                        DisplayText = typeGroups.Count > 1 ? selectedGroup.Option.DisplayName : string.Empty,
                        HasMixedProperties = false,
                        HasSelection = true,
                        SelectionCount = selectedGroup.Entities.Count,
                        MixedEntityTypes = typeGroups.Count > 1 ? typeGroups.Select(x => x.Option).ToList() : new List<MixedEntityTypeOption>(),
                        ActiveMixedEntityTypeKey = typeGroups.Count > 1 ? selectedGroup.Option.TypeKey : null
                    };
                }
            }

            // Nothing available for sub-entity?
            return new PropertyHandlerResult
            {
                PropertyGroups = new List<PropertyGroup>(),
                DisplayText = string.Empty,
                HasMixedProperties = false,
                HasSelection = false
            };
        }
    }
}
