/*
 * Supplies the groups of property editors for the project info control and saves edits back to the
 * project data. The constructor takes the first stored ProjectSettings and Metadata, or new ones
 * when none exist. Each navigation removes the handlers from the old groups, builds new groups
 * from Column1Info and Column2Info and assigns them. Those assignments raise the change
 * notifications the control rebuilds from. A changed property is written to its containers, and
 * then both entities are committed.
 */
using System.Windows;
using System.Collections.Generic;
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using UIToolbars.PropertyPanels.Controllers;
using UICore;
using Prism.Events;
using Prism.Regions;
using System.Linq;
using System.Windows.Media.Animation;
using DomainData.Entity;
using Utilities;
using System.Security.Cryptography;

namespace UIToolbars.ProjectInfo
{
    class ProjectInfoViewModel : BindableNaviableBase
    {
        private readonly ProjectSettings _projectSettings;
        private readonly Metadata _revitMetadata;
        private readonly IEventAggregator eventAggregator;
        private readonly IProjectData data;
        private List<PropertyGroup>? column1Groups;
        private List<PropertyGroup>? column2Groups;
        private Visibility showProjectInfo;

        #region Initialization
        public ProjectInfoViewModel(IRegionManager regionManager, IProjectData data, IEventAggregator eventAggregator) : base(regionManager)
        {
            this.data = data;
            this.eventAggregator = eventAggregator;

            _projectSettings = new ProjectSettings();
            // Falls back to a fresh default instance when the data holds no ProjectSettings;
            // Metadata below is handled the same way.
            var s = data.GetEntityType<ProjectSettings>().FirstOrDefault();
            if (s != null)
            {
                _projectSettings = s;
            }

            _revitMetadata = new Metadata();
            var m = data.GetEntityType<Metadata>().FirstOrDefault();
            if (m != null)
            {
                _revitMetadata = m;
            }
            // Visibility is decided once, at construction, from the feature flag.
            ShowProjectInfo = FeatureFlags.ShowRevitProjectInfo ? Visibility.Visible : Visibility.Collapsed;
        }

        public Visibility ShowProjectInfo { get => showProjectInfo; set => SetProperty(ref showProjectInfo, value); }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);

            // Handlers on the previous groups are removed before the fields are replaced;
            // otherwise those groups would keep calling EntityPropertyChanged after the new ones
            // take over.
            UnSubscribe(column1Groups);
            UnSubscribe(column2Groups);
            Column1Groups = UpdatePanel(new Column1Info(_projectSettings));
            Column2Groups = UpdatePanel(new Column2Info(_revitMetadata));

        }


        #endregion

        #region Private Function
        /// <summary>
        /// PropertyController turns the object's properties into groups, and each group is
        /// subscribed to EntityPropertyChanged so an edit leads to a save.
        /// </summary>
        private List<PropertyGroup> UpdatePanel(BaseProjectInfo properties)
        {
            PropertyController controller = new PropertyController();
            controller.AddObjectProperties(properties);
            List<PropertyGroup> grps = controller.GetPropertyGroups();
            foreach (PropertyGroup grp in grps)
            {
                grp.PropertyChanged += EntityPropertyChanged;
            }
            return grps;
        }
        private void UnSubscribe(List<PropertyGroup>? lastGroups)
        {
            if (lastGroups != null)
            {
                foreach (PropertyGroup grp in lastGroups)
                {
                    grp.PropertyChanged -= EntityPropertyChanged;
                }
            }
        }
        private void EntityPropertyChanged(object? sender, PropertyInfo e)
        {
            // Notifications for properties that did not change are ignored, so no save happens for
            // them.
            if (!e.Changed) return;
            foreach (var c in e.GetPropertyContainers())
            {
                object? value = e.GetCurrentValue();
                // A null current value is not written to the containers, but the save below still
                // runs.
                if (value != null)
                {
                    c.SetValue(value);
                }
            }
            SaveSettings();


        }
        #endregion

        #region Properties
        public List<PropertyGroup>? Column1Groups
        {
            get
            {
                return column1Groups;
            }

            set
            {
                SetProperty(ref column1Groups, value);
            }
        }

        public List<PropertyGroup>? Column2Groups
        {
            get
            {
                return column2Groups;
            }

            set
            {
                SetProperty(ref column2Groups, value);
            }
        }

        /// <summary>
        /// Both entities are committed as separate changes on every edit, even when only one of
        /// them was touched.
        /// </summary>
        private void SaveSettings()
        {
            // Save project settings

            if (_projectSettings != null)
            {
                // The chosen length and illuminance units are also applied through Units, not only
                // stored in the entity.
                Units.SetLengthUnit(_projectSettings.LengthUnit);
                Units.SetIlluminanceUnit(_projectSettings.IlluminanceUnit);
                var projectSettingsChange = new EntityChange();
                projectSettingsChange.TrackChanged(new List<IEntity> { _projectSettings! });

                data.CommitChange(projectSettingsChange);
            }

            if (_revitMetadata != null)
            {
                var revitMetadataChange = new EntityChange();
                revitMetadataChange.TrackChanged(new List<IEntity> { _revitMetadata! });

                data.CommitChange(revitMetadataChange);
            }
        }

        #endregion
    }
}
