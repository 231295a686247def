/*
 * Shows project settings and project metadata as two columns of generated property editors.
 * BaseProjectInfo wraps one of the two objects: Column1Info exposes editable unit choices over the
 * settings, and Column2Info exposes read-only project and site fields over the metadata, each
 * tagged with a display name and category. The control listens to its data context. Whenever the
 * Column1Groups or Column2Groups list is replaced, it ends the previous editors for that column
 * and builds new ones from the groups.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using DomainData.Entity.RevitProperties;
using UICore;
using UIToolbars.PropertyPanels.Controllers;
using UIToolbars.PropertyPanels.PropertyViews;

namespace UIToolbars.ProjectInfo
{
    /// <summary>
    /// Each constructor fills only one of the two fields and leaves the other null; each subclass
    /// reads only the field its own constructor fills.
    /// </summary>
    class BaseProjectInfo
    {
        internal DomainData.Project.ProjectSettings? _projectSettings;
        internal Metadata? _metaData;
        public BaseProjectInfo(DomainData.Project.ProjectSettings settings)
        {
            _projectSettings = settings;
        }

        public BaseProjectInfo(Metadata metadata)
        {
            _metaData = metadata;
        }
    }
    /// <summary>
    /// Both properties read and write straight through to the wrapped ProjectSettings, so an edit
    /// here changes that settings instance.
    /// </summary>
    class Column1Info : BaseProjectInfo
    {
        public Column1Info(DomainData.Project.ProjectSettings settings) : base(settings)
        {
        }

        [DisplayName("Length"), Category("Units")]
        public DomainData.Project.Units.LengthUnit LengthUnit { get => _projectSettings.LengthUnit; set => _projectSettings.LengthUnit = value; }
        [DisplayName("Illuminance"), Category("Units")]
        public DomainData.Project.Units.IlluminanceUnit IlluminanceUnit { get => _projectSettings.IlluminanceUnit; set => _projectSettings.IlluminanceUnit = value; }
    }
    /// <summary>
    /// No property has a setter; Longitude, Latitude, Elevation and TimeZone are doubles and the
    /// rest are nullable strings.
    /// </summary>
    class Column2Info : BaseProjectInfo
    {
        public Column2Info(Metadata metadata) : base(metadata)
        {
        }

        [DisplayName("Name"), Category("Project")]
        public string? Name { get => _metaData.ProjectName; }
        [DisplayName("Number"), Category("Project")]
        public string? Number { get => _metaData.ProjectNumber; }
        [DisplayName("Building Name"), Category("Project")]
        public string? BuildingName { get => _metaData.ProjectBuildingName; }
        [DisplayName("Address"), Category("Project")]
        public string? Address { get => _metaData.ProjectAddress; }
        [DisplayName("Client Name"), Category("Project")]
        public string? ClientName { get => _metaData.ProjectClientName; }
        [DisplayName("Issue Date"), Category("Project")]
        public string? IssueDate { get => _metaData.ProjectIssueDate; }
        [DisplayName("Status"), Category("Project")]
        public string? Status { get => _metaData.ProjectStatus; }
        [DisplayName("Author"), Category("Project")]
        public string? Author { get => _metaData.ProjectAuthor; }
        [DisplayName("Organization Name"), Category("Project")]
        public string? OrganizationName { get => _metaData.ProjectOrganizationName; }
        [DisplayName("Organization Description"), Category("Project")]
        public string? OrganizationDescription { get => _metaData.ProjectOrganizationDescription; }
        [DisplayName("Place Name"), Category("Site")]
        public string? PlaceName { get => _metaData.SitePlaceName; }
        [DisplayName("Longitude"), Category("Site")]
        public double Longitude { get => _metaData.SiteLongitude; }
        [DisplayName("Latitude"), Category("Site")]
        public double Latitude { get => _metaData.SiteLatitude; }
        [DisplayName("Elevation"), Category("Site")]
        public double Elevation { get => _metaData.SiteElevation; }
        [DisplayName("Time Zone"), Category("Site")]
        public double TimeZone { get => _metaData.SiteTimeZone; }
        [DisplayName("Weather Station Name"), Category("Site")]
        public string? WeatherStationName { get => _metaData.SiteWeatherLocationName; }
        [DisplayName("Geo Coordinate System Id"), Category("Site")]
        public string? GeoCoordinateSystemId { get => _metaData.SiteGeoCoordinateSystemId; }
    }
    /// <summary>
    /// Interaction logic for ProjectInfoPropBased.xaml
    /// </summary>
    public partial class ProjectInfoPropBased : UserControl
    {
        /// <summary>
        /// Set from the sender of the last groups change; the rebuild lambdas read their groups
        /// from it.
        /// </summary>
        private ProjectInfoViewModel model;
        /// <summary>
        /// Editors currently shown, keyed by column id, so their timers can be ended before the
        /// column is rebuilt.
        /// </summary>
        private Dictionary<string, List<BasePropertyView>> lastProperties = new Dictionary<string, List<BasePropertyView>>();
        public ProjectInfoPropBased()
        {
            InitializeComponent();

            // With null groups this only clears the Column1 panel and returns before building
            // anything.
            UpdateDisplayedProperties(null, Column1, "Col1");
        }
        /// <summary>
        /// Replaces the panel's contents with one bold header per group followed by one editor per
        /// renderable property, and id picks the lastProperties entry that tracks them. For
        /// example, two groups with three and two renderable properties give seven children: two
        /// headers and five editors.
        /// </summary>
        private void UpdateDisplayedProperties(List<PropertyGroup>? groups, StackPanel stackPanel, string id)
        {
            if (lastProperties.ContainsKey(id))
            {
                // Each old editor's timer is ended before the editor is dropped, so no timer keeps
                // running for a view that is no longer shown.
                for (int i = 0; i < lastProperties[id].Count; i++)
                {
                    lastProperties[id][i].EndTimer();
                }
                lastProperties[id].Clear();
            }
            stackPanel.Children.Clear();

            // A null list leaves the column empty; the old editors were already ended and removed
            // above.
            if (groups == null) return;


            foreach (PropertyGroup group in groups)
            {
                stackPanel.Children.Add(new TextBlock { Text = group.DisplayName, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 5, 0, 0) });
                // The tracking list is created on the first group, so an empty groups list adds no
                // entry for this id.
                if (!lastProperties.ContainsKey(id)) lastProperties.Add(id, new List<BasePropertyView>());
                foreach (PropertyInfo prop in group.GetPropertyInfos())
                {
                    if (prop.RenderType == null)
                        continue;

                    // The editor type comes from the property itself and is built with its
                    // parameterless constructor; an instance that is not a BasePropertyView is
                    // dropped.
                    var instance = Activator.CreateInstance(prop.RenderType);
                    if (instance is BasePropertyView propView)
                    {
                        lastProperties[id].Add(propView);
                        propView.SetPropertyInfo(prop);
                        stackPanel.Children.Add(propView);
                    }
                }

            }
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The data context must implement INotifyPropertyChanged for this cast; a new handler
            // is attached on each data context change.
            INotifyPropertyChanged dataContextChanged = (INotifyPropertyChanged)DataContext;
            dataContextChanged.PropertyChanged += (object? sender, PropertyChangedEventArgs? args) =>
            {
                if (sender != null && args != null && args.PropertyName != null)
                {
                    // Only the two group list properties trigger a rebuild; every other property
                    // name is ignored.
                    if (args.PropertyName.Equals(nameof(ProjectInfoViewModel.Column1Groups)))
                    {
                        //No cast exception unless model was really recreated.
                        model = (ProjectInfoViewModel)sender;
                        // The rebuild adds and removes UI elements, so it goes through
                        // ThreadHelper.InvokeIfNecessary rather than running directly in the
                        // handler.
                        ThreadHelper.InvokeIfNecessary(() => UpdateDisplayedProperties(model.Column1Groups, Column1, "col1"));
                    }
                    else if (args.PropertyName.Equals(nameof(ProjectInfoViewModel.Column2Groups)))
                    {
                        //No cast exception unless model was really recreated.
                        model = (ProjectInfoViewModel)sender;
                        ThreadHelper.InvokeIfNecessary(() => UpdateDisplayedProperties(model.Column2Groups, Column2, "col2"));
                    }
                }
            };
        }
    }
}
