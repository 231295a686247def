/*
 * Edits a Guid that points to a level entity by letting the user pick a level name.
 * SetPropertyInfo either shows the mixed-values text or resolves the Guid to a Level in Entities.
 * In the second case it fills Levels with every Level name and reads editability from the first
 * container's parent. SelectedLevel turns a chosen name back into a Level and passes it to
 * UpdateValue. Entities must be filled before SetPropertyInfo runs, since both the list and the
 * match come from it.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.RevitProperties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews
{
    /// <summary>
    /// Interaction logic for GuidLevelProperty.xaml
    /// </summary>
    public partial class GuidLevelProperty : BasePropertyView
    {
        public List<BaseEntity> Entities { get; set; } = [];

        public List<string> Levels { get; set; } = [];

        public GuidLevelProperty()
        {
            InitializeComponent();
        }

        public override void SetPropertyInfo(PropertyInfo PropertyInfo)
        {
            base.SetPropertyInfo(PropertyInfo);
            if (PropertyInfo is null)
            {
                return;
            }

            Guid levelId;

            if (PropertyInfo.HasMixedValues())
            {
                // Goes through the setter, which writes nothing unless a Level happens to bear
                // that exact name.
                SelectedLevel = MixedValues;
            }
            else if (PropertyInfo.OriginalValue is Guid)
            {
                levelId = (Guid)PropertyInfo.OriginalValue;

                var panel = PropertyInfo.GetPropertyContainers().FirstOrDefault();
                _ = panel?.Parent;

                if (panel?.Parent is IRevitHostInsert insert)
                {
                    IsEditable = insert.LevelEditable;
                }
                Levels = Entities
                    .OfType<Level>()
                    .Select(x => x.Name)
                    .ToList();

                var levelMatch = Entities.Find(ent => ent.Id == levelId);
                if (levelMatch is Level level)
                {
                    // Sets the field, not the property, so the setter's UpdateValue is not
                    // triggered while loading.
                    _selectedLevel = level.Name;

                    PropertyInfo?.UpdateValueOnly(level);
                }
                else
                {
                    _selectedLevel = string.Empty;
                }
            }
            DataContext = this;
        }
        public bool IsEditable { get; set; }

        private string _selectedLevel = string.Empty;
        public string SelectedLevel
        {
            get => _selectedLevel;
            set
            {
                if (_selectedLevel != value)
                {

                    _selectedLevel = value;

                    // With duplicate names the first Level wins; an unknown name changes the shown
                    // text without updating the property.
                    var levelMatch = Entities.OfType<Level>().FirstOrDefault(l => l.Name == value);

                    if (levelMatch != null)
                        PropertyInfo?.UpdateValue(levelMatch);
                }
            }
        }
    }
}
