/*
 * Builds the property panel as controls in code, from the view model's property groups. It listens
 * for PropertyGroups change notifications on the DataContext, which must already be set when
 * InitializeComponent returns, because the constructor casts it and subscribes at once. Each
 * rebuild ends the timers of the previous property views, clears the stack, and adds a title line.
 * It then adds, for each group, a bold heading and one view per property info, created from that
 * property's RenderType. Luminaire and level views also get their lists from the view model before
 * SetPropertyInfo binds them to their property.
 */
using DomainData.Display;
using DomainData.Entity;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using UICore;
using UICore.Events;
using UIToolbars.PropertyPanels.Controllers;
using UIToolbars.PropertyPanels.PropertyViews;

namespace UIToolbars.PropertyPanels
{
    /// <summary>
    /// Interaction logic for CmdProperties.xaml
    /// </summary>
    public partial class CmdProperties : UserControl
    {
        /// <summary>
        /// Stays null until the first PropertyGroups notification, so the first build shows an
        /// empty title.
        /// </summary>
        CmdPropertiesViewModel? model = null;
        /// <summary>
        /// Views from the last build, kept so their timers can be ended before they are removed
        /// from the stack.
        /// </summary>
        List<BasePropertyView> lastProperties = new List<BasePropertyView>();

        public CmdProperties()
        {
            InitializeComponent();
            ((INotifyPropertyChanged)this.DataContext).PropertyChanged += (sender, args) =>
            {
                // nameof here yields "PropertyGroups", so notifications for any other view-model
                // property are ignored.
                if (sender != null && args != null && args.PropertyName != null
                    && args.PropertyName.Equals(nameof(CmdProperties.model.PropertyGroups)))
                {
                    // The sender is taken as the model, and the cast throws if another type raises
                    // a PropertyGroups change.
                    this.model = (CmdPropertiesViewModel)sender;

                    ThreadHelper.InvokeIfNecessary(() =>
                    {
                        UpdateDisplayedProperties(model.PropertyGroups);
                    });

                }
            };

            // Called with no groups, this adds only a title line, which is empty because model is
            // still null.
            UpdateDisplayedProperties();
        }

        private void UpdateDisplayedProperties(List<PropertyGroup>? groups = null)
        {
            // Timers are ended before the stack and the list are cleared, so discarded views do
            // not keep running.
            for (var i = 0; i < lastProperties.Count; i++)
            {
                lastProperties[i].EndTimer();
            }

            this.PropertiesStack.Children.Clear();
            string title = string.Empty;
            if (model is not null)
            {
                title = model.Title;
            }

            lastProperties.Clear();
            // With no groups the panel shows only the title; the branch below adds the same title
            // and then the groups.
            if (groups == null || groups.Count == 0)
            {
                this.PropertiesStack.Children.Add(new TextBlock()
                {
                    Text = title,
                    Margin = new Thickness(0, 5, 0, 0)
                });
            }
            else
            {
                this.PropertiesStack.Children.Add(new TextBlock
                {
                    Text = title,
                    Margin = new Thickness(0, 5, 0, 0)
                });

                foreach (var g in groups)
                {
                    this.PropertiesStack.Children.Add(new TextBlock()
                    {
                        Text = g.DisplayName,
                        FontWeight = FontWeights.Bold,
                        Margin = new Thickness(0, 5, 0, 0)
                    });

                    // A property info with no RenderType, or whose type does not create a
                    // BasePropertyView, is skipped without any placeholder. Activator needs the
                    // type to have a parameterless constructor.
                    foreach (var item in g.GetPropertyInfos())
                    {
                        if (item.RenderType is not null)
                        {
                            var newProperty = Activator.CreateInstance(item.RenderType) as BasePropertyView;
                            if (newProperty is not null)
                            {
                                // Lot of properties are only defined by information via PropertyInfo type.
                                // But luminaires are a special case where the complex type they can also be injected
                                // and lists of data created here in the view model.
                                if (newProperty is LuminaireProperty lp && this.model is not null)
                                {
                                    lp.Luminaires = model.GetLuminaires();
                                }
                                else if (newProperty is GuidLevelProperty gp && this.model is not null)
                                {
                                    // Only properties whose name contains "Level" get the level
                                    // list; other GUID properties are shown with no entities set.
                                    if (item.Name.Contains("Level"))
                                    {
                                        gp.Entities = model.GetLevels()
                                            .Cast<BaseEntity>()
                                            .ToList();
                                    }
                                }

                                // Tracked as soon as it is created, so its timer is ended on the
                                // next rebuild.
                                this.lastProperties.Add(newProperty);

                                // all properties need to set the property info and the data context.
                                // Events and Models of the user control are already defined in the
                                // xaml and datacontext to work automatically.
                                newProperty.SetPropertyInfo(item);

                                this.PropertiesStack.Children.Add(newProperty);
                            }
                        }
                    }
                }
            }

        }
    }
}
