/*
 * Shows the active drawing command's property object as a list of editable property groups, and
 * sends edits back out as events. Property objects arrive through CommandPropertiesEvent, and each
 * arrival rebuilds the groups. The handlers on the new groups are hooked and those on the old
 * groups are unhooked. While an object is shown, its own PropertyChanged also triggers a rebuild,
 * and a DrawingCommandStatusEvent reporting completion clears the panel. Committed edits are
 * written into the property containers and republished as CommandPropertiesEditedEvent; updates
 * are republished as CommandPropertiesUpdatedEvent.
 */
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.Services;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Prism.Events;
using Prism.Mvvm;
using UICore;
using UICore.Events;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels
{
    using ProductSchedule = DomainLogic.Services.ProductSchedule;
    public class CmdPropertiesViewModel : BindableBase
    {
        /// <summary>
        /// Subscribes before the fields are assigned, then calls UpdatePanel(null) so the panel
        /// starts empty and Selected changes from its initial value to the placeholder text.
        /// </summary>
        public CmdPropertiesViewModel(IEventAggregator eventAggregator, IProjectData data)
        {
            eventAggregator.GetEvent<CommandPropertiesEvent>().Subscribe(CmdPropertiesSet);
            eventAggregator.GetEvent<DrawingCommandStatusEvent>().Subscribe(CommandStatus);
            this.eventAggregator = eventAggregator;
            this.projectData = data;

            UpdatePanel(null);
        }

        private void CommandStatus(DrawingCommandStatus state)
        {
            // Only clears when a command object is shown, so a completed command with nothing
            // displayed causes no rebuild. Detaching the listener before dropping the reference
            // stops later changes on that object from rebuilding the panel.
            if (state.Complete && cmdProps != null)
            {
                SubscribeToCmdProps(null);
                cmdProps = null;
                UpdatePanel(null);
            }
        }

        internal void CmdPropertiesSet(BaseCmdProperties properties)
        {
            UpdatePanel(properties);
        }

        /// <summary>
        /// Rebuilds every group on every call, even for the same object, so a change notification
        /// from the shown object refreshes all values. The listener is switched only when a
        /// different object arrives.
        /// </summary>
        private void UpdatePanel(BaseCmdProperties properties)
        {
            if (cmdProps != properties)
            {
                SubscribeToCmdProps(properties);
            }
            cmdProps = properties;
            PropertyGroup[]? oldProperties = null;
            // Takes a copy of the old groups before PropertyGroups is replaced, so their handlers
            // can still be detached after the new list is published.
            if (PropertyGroups != null) { oldProperties = propertyGroups?.ToArray(); }
            if (properties == null)
            {
                Selected = "cmd properties";
                // Publishes an empty list rather than null, so bound views receive an empty
                // collection.
                PropertyGroups = new List<PropertyGroup>();
            }
            else
            {
                Title = properties.Name;
                Selected = string.Empty;
                PropertyController propertyController = new PropertyController();
                propertyController.AddObjectProperties(properties);
                List<PropertyGroup> newProperties = propertyController.GetPropertyGroups();
                foreach (var property in newProperties)
                {
                    property.PropertyChanged += EntityPropertyChanged;
                    property.PropertyUpdated += EntityPropertyUpdated;
                }
                PropertyGroups = newProperties;
            }

            // Without this, every rebuild would leave discarded groups wired to the edit handlers
            // and still able to publish events.
            if (oldProperties != null)
            {
                foreach (var oldProperty in oldProperties)
                {
                    oldProperty.PropertyChanged -= EntityPropertyChanged;
                    oldProperty.PropertyUpdated -= EntityPropertyUpdated;
                }
            }
        }

        /// <summary>
        /// Keeps at most one object's PropertyChanged wired to this view model; passing null only
        /// detaches the current one.
        /// </summary>
        private void SubscribeToCmdProps(BaseCmdProperties? properties)
        {
            if (cmdPropsNotify != null)
            {
                cmdPropsNotify.PropertyChanged -= CmdProps_PropertyChanged;
            }
            cmdPropsNotify = properties;
            if (cmdPropsNotify != null)
            {
                cmdPropsNotify.PropertyChanged += CmdProps_PropertyChanged;
            }
        }

        /// <summary>
        /// Any property change on the shown object rebuilds all groups, whatever property changed.
        /// </summary>
        private void CmdProps_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            ThreadHelper.InvokeIfNecessary(() =>
            {
                UpdatePanel(cmdProps);
            });
        }

        /// <summary>
        /// Applies only changes flagged Changed and skips null values, so nothing is cleared to
        /// null here. If several containers return a command object from SetValue, the last one is
        /// used, and at most one event is published per change.
        /// </summary>
        private void EntityPropertyChanged(object? sender, PropertyInfo e)
        {
            if (!e.Changed) { return; }
            BaseCmdProperties? updatedProperties = null;
            var containers = e.GetPropertyContainers();
            foreach (PropertyContainer container in containers)
            {
                object? newValue = e.GetCurrentValue();
                if (newValue != null)
                {
                    if (container.SetValue(newValue) is BaseCmdProperties properties)
                    {
                        updatedProperties = properties;
                    }
                }
            }

            if (updatedProperties != null)
            {
                eventAggregator.GetEvent<CommandPropertiesEditedEvent>().Publish(updatedProperties);
            }
        }

        /// <summary>
        /// Unlike EntityPropertyChanged, this writes nothing and ignores Changed. The command
        /// object is taken from a container's Parent, and only when the current value is non-null.
        /// </summary>
        private void EntityPropertyUpdated(object? sender, PropertyInfo e)
        {
            BaseCmdProperties? updatedProperties = null;
            var containers = e.GetPropertyContainers();
            foreach (PropertyContainer container in containers)
            {
                object? currentValue = e.GetCurrentValue();
                if (currentValue != null)
                {
                    if (container.Parent is BaseCmdProperties properties)
                    {
                        updatedProperties = properties;
                    }
                }
            }
            
            if (updatedProperties != null)
            {
                eventAggregator.GetEvent<CommandPropertiesUpdatedEvent>().Publish(updatedProperties);
            }
        }

        public string Title { get; set; } = "Command Properties";

        public string Selected
        {
            get => selected;
            set => SetProperty(ref selected, value);
        }

        public List<PropertyGroup>? PropertyGroups
        {
            get => propertyGroups;
            set => SetProperty(ref propertyGroups, value);
        }

        public List<BaseProductDefinition> GetLuminaires()
        {
            return ProductSchedule.GetActivePlaceableLuminaires(projectData).ToList();
        }

        public List<Level> GetLevels()
        {
            return projectData.GetEntityType<Level>().ToList();
        }

        private readonly IProjectData projectData;
        private readonly IEventAggregator eventAggregator;
        /// <summary>
        /// cmdProps is the object shown; cmdPropsNotify is the object whose PropertyChanged is
        /// subscribed, kept so it can be unsubscribed later.
        /// </summary>
        private BaseCmdProperties? cmdProps;
        private INotifyPropertyChanged? cmdPropsNotify;
        private List<PropertyGroup>? propertyGroups;
        /// <summary>
        /// This value lasts only until the constructor's UpdatePanel(null) sets the placeholder.
        /// </summary>
        private string selected = "default";
    }
}
