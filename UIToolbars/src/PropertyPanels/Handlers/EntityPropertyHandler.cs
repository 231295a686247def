/*
 * Works out what the property panel shows for a set of selected ids. An empty selection yields a
 * prompt with no properties. When the first id resolves to a drawing entity, all ids are loaded
 * from that entity's drawing and grouped by wrapper type. With several types and no chosen key,
 * the result carries only the type options for a chooser; otherwise one group's merged properties
 * are returned. A lone non-drawing entity gets its own properties, and anything else yields an
 * empty result that still counts as a selection.
 */
using UIToolbars.PropertyPanels.Controllers;
using UIToolbars.PropertyPanels.EntityWrappers;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;

namespace UIToolbars.PropertyPanels.Handlers
{
    /// <summary>
    /// Handles property processing for entity selections
    /// </summary>
    internal class EntityPropertyHandler
    {
        /// <summary>
        /// Source for resolving ids to entities; set once in the constructor.
        /// </summary>
        private readonly IProjectData projectData;

        public EntityPropertyHandler(IProjectData projectData)
        {
            this.projectData = projectData;
        }

        /// <summary>
        /// selectedTypeKey is a TypeKey picked from an earlier chooser result; it only matters when
        /// the drawing entities span more than one type.
        /// </summary>
        public PropertyHandlerResult HandleEntityProperties(Guid[] selectedIds, string? selectedTypeKey = null)
        {
            if (selectedIds.Length == 0)
            {
                return new PropertyHandlerResult
                {
                    PropertyGroups = new List<PropertyGroup>(),
                    DisplayText = "Select items to view properties",
                    HasSelection = false
                };
            }

            var propertyController = new PropertyController();
            // Only the first id is looked up here, and its kind picks the branch for the whole
            // selection.
            var firstEntity = projectData.GetEntity(selectedIds[0]);

            if (firstEntity is IDrawingEntity drwEnt)
            {
                return HandleDrawingEntities(selectedIds, drwEnt, selectedTypeKey);
            }
            else if (firstEntity != null && selectedIds.Length == 1)
            {
                return HandleSingleEntity(firstEntity, propertyController);
            }

            return new PropertyHandlerResult
            {
                PropertyGroups = new List<PropertyGroup>(),
                DisplayText = string.Empty,
                HasSelection = true
            };
        }

        private PropertyHandlerResult HandleDrawingEntities(Guid[] selectedIds, IDrawingEntity drawEnt, string? selectedTypeKey)
        {
            // The first entity's DrawingId is passed along with every selected id, so all ids are
            // resolved against that one drawing.
            var drawingEntities = projectData.GetDrawingEntities(drawEnt.DrawingId, selectedIds).ToList();
            var typeGroups = MixedEntityTypeHelper.GroupEntities(drawingEntities.Cast<object>());

            // Several types and no choice yet: no properties are returned, only the options with
            // their counts. For example, three lines and two arrangements give two options,
            // labelled with counts 3 and 2.
            if (typeGroups.Count > 1 && string.IsNullOrEmpty(selectedTypeKey))
            {
                return new PropertyHandlerResult
                {
                    PropertyGroups = new List<PropertyGroup>(),
                    ActionProperties = new List<PropertyInfo>(),
                    DisplayText = "Mixed Entities",
                    HasSelection = true,
                    HasMixedProperties = true,
                    SelectionCount = drawingEntities.Count,
                    MixedEntityTypes = typeGroups.Select(x => x.Option).ToList(),
                    ShowMixedEntityChooser = true
                };
            }

            // With a single group the key is ignored; with several groups the key must equal a
            // group's TypeKey.
            var selectedGroup = typeGroups.Count > 1
                ? typeGroups.FirstOrDefault(x => x.Option.TypeKey == selectedTypeKey)
                : typeGroups.FirstOrDefault();

            // An unknown key, or an empty group list, falls back to the same chooser result as
            // above.
            if (selectedGroup == null)
            {
                return new PropertyHandlerResult
                {
                    PropertyGroups = new List<PropertyGroup>(),
                    ActionProperties = new List<PropertyInfo>(),
                    DisplayText = "Mixed Entities",
                    HasSelection = true,
                    HasMixedProperties = true,
                    SelectionCount = drawingEntities.Count,
                    MixedEntityTypes = typeGroups.Select(x => x.Option).ToList(),
                    ShowMixedEntityChooser = true
                };
            }

            var propertyController = new PropertyController();
            // Every entity of the chosen group goes into one controller, which then builds the
            // combined property groups.
            foreach (var entity in selectedGroup.Entities)
            {
                propertyController.AddObjectProperties(entity);
            }

            return new PropertyHandlerResult
            {
                PropertyGroups = propertyController.GetPropertyGroups(),
                ActionProperties = propertyController.GetActionProperties(),
                DisplayText = typeGroups.Count > 1 ? selectedGroup.Option.DisplayName : string.Empty,
                HasSelection = true,
                HasMixedProperties = false,
                SelectionCount = selectedGroup.Entities.Count,
                MixedEntityTypes = typeGroups.Count > 1 ? typeGroups.Select(x => x.Option).ToList() : new List<MixedEntityTypeOption>(),
                ActiveMixedEntityTypeKey = typeGroups.Count > 1 ? selectedGroup.Option.TypeKey : null
            };
        }

        private PropertyHandlerResult HandleSingleEntity(IEntity entity, PropertyController propertyController)
        {
            // A fresh controller is filled from the one entity; SelectionCount is fixed at 1.
            propertyController.AddObjectProperties(entity);

            return new PropertyHandlerResult
            {
                PropertyGroups = propertyController.GetPropertyGroups(),
                ActionProperties = propertyController.GetActionProperties(),
                DisplayText = string.Empty,
                HasSelection = true,
                HasMixedProperties = false,
                SelectionCount = 1
            };
        }
    }
}
