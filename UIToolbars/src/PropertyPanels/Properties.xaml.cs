/*
 * Code-behind for a property panel that builds one editor control per property, plus a row of
 * action items, from a PropertiesModel. Each time the model reports a PropertyGroups change, both
 * the editor stack and the action toolbar are rebuilt, and the model's Status text is set from its
 * selection count. Each editor is created by reflection from the property's RenderType. Some
 * editor kinds get lookup lists (luminaires, materials, categories, levels) from the model before
 * they get the property. Views from the previous build are kept so their timers can be ended
 * before the next build.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System;
using UIToolbars.PropertyPanels.Controllers;
using UIToolbars.PropertyPanels.PropertyViews;
using UICore;
using DomainData.Entity;
using DomainLogic.Services;

namespace UIToolbars.PropertyPanels
{
    /// <summary>
    /// Interaction logic for Properties.xaml
    /// </summary>
    public partial class Properties : UserControl
    {
        public Properties()
        {
            // After InitializeComponent, DataContext must be non-null and implement
            // INotifyPropertyChanged, because it is cast straight away.
            InitializeComponent();
            ((INotifyPropertyChanged)DataContext).PropertyChanged += (sender, args) =>
            {
                // Only a PropertyGroups notification triggers a rebuild, so a change to
                // ActionProperties alone does not refresh the toolbar. The model is taken from the
                // sender and stays null until the first such notification.
                if (sender != null && args != null && args.PropertyName != null && args.PropertyName.Equals("PropertyGroups"))
                {
                    model = (PropertiesModel)sender;
                    ThreadHelper.InvokeIfNecessary(() =>
                    {
                        UpdateDisplayedProperties(model.PropertyGroups);
                        UpdateActionToolbar(model.ActionProperties);
                    });
                }
            };
            // Runs with model still null, so the panel starts empty and Status is left untouched.
            UpdateDisplayedProperties(null);
            UpdateActionToolbar(null);
            // Both popups share one placement callback.
            AlignPopup.CustomPopupPlacementCallback = UITheme.Controls.PopupCustomLocation.PlacePopup;
            SpacingPopup.CustomPopupPlacementCallback = UITheme.Controls.PopupCustomLocation.PlacePopup;
        }

        /// <summary>
        /// Clears before checking the list, so a null or empty list leaves no stale items and also
        /// hides the toolbar grid.
        /// </summary>
        private void UpdateActionToolbar(List<PropertyInfo>? actionProperties)
        {
            ActionToolbarStack.Children.Clear();
            if (actionProperties == null || actionProperties.Count == 0)
            {
                ActionToolbarGrid.Visibility = Visibility.Collapsed;
                return;
            }
            ActionToolbarGrid.Visibility = Visibility.Visible;
            foreach (var info in actionProperties)
            {
                var item = new ActionToolbarItem();
                item.SetPropertyInfo(info);
                ActionToolbarStack.Children.Add(item);
            }
        }

        private void UpdateDisplayedProperties(List<PropertyGroup>? groups)
        {
            // Ends each previous view's timer before the views are discarded.
            for (int i = 0; i < lastProperties.Count; i++)
            {
                lastProperties[i].EndTimer();
            }
            PropertiesStack.Children.Clear();
            lastProperties.Clear();
            // With no groups, a SelectionCount of 3 gives "Selected Count: 3" and 0 gives "No
            // selection". When groups exist, the count is shown even if it is 0.
            if (groups == null || groups.Count == 0)
            {
                if (model != null && model.SelectionCount > 0)
                {
                    model.Status = $"Selected Count: {model.SelectionCount}";
                }
                else
                {
                    if (model != null) { model.Status = "No selection"; }
                }
                return;
            }
            if (model != null) { model.Status = $"Selected Count: {model.SelectionCount}"; }
            foreach (PropertyGroup group in groups)
            {
                // Every group gets a bold heading, even if none of its properties produces an
                // editor.
                PropertiesStack.Children.Add(new TextBlock() { Text = group.DisplayName, FontWeight = System.Windows.FontWeights.Bold, Margin=new Thickness(0, 5, 0, 5) });
                var infos = group.GetPropertyInfos();
                foreach (PropertyInfo info in infos)
                {
                    // A property with no RenderType, or whose type does not create a
                    // BasePropertyView, gets no editor. Activator needs a public parameterless
                    // constructor.
                    if (info.RenderType == null) { continue; }
                    if (Activator.CreateInstance(info.RenderType) is BasePropertyView property)
                    {
                        // Only the first matching branch runs, so the order matters for view types
                        // that derive from one another. Each matching editor queries the model
                        // again for its list.
                        if (property is LuminaireProperty luminaireProperty && model != null)
                        {
                            luminaireProperty.Luminaires = model.GetLuminaires();
                        }
                        else if (property is ProductProperty productProperty && model != null)
                        {
                            productProperty.Luminaires = model.GetLuminaires();
                        }
                        else if (property is GuidValueProperty guidValueProperty && model != null)
                        {
                            // The list is chosen by substring of the property name, and "Material"
                            // is checked first. A name containing both words gets materials, and a
                            // name containing neither gets no list.
                            if (info.Name.Contains("Material"))
                            {
                                guidValueProperty.Entities = model.GetMaterials().Cast<BaseEntity>().ToList();
                            }
                            else if (info.Name.Contains("Category"))
                            {
                                guidValueProperty.Entities = model.GetCategories().Cast<BaseEntity>().ToList();
                            }
                        }
                        else if (property is OverrideMaterialProperty overrideMaterialProperty && model != null)
                        {
                            var materials = model.GetOverrideMaterials();
                            overrideMaterialProperty.Entities = materials.Cast<BaseEntity>().ToList();
                            // The same materials list serves as both the choices and the swap
                            // logic's source.
                            overrideMaterialProperty.SwapLogic = new MaterialsSwapLogic(materials);
                        }
                        else if (property is GuidLevelProperty levelProperty && model != null)
                        {
                            if (info.Name.Contains("Level"))
                            {
                                levelProperty.Entities = model.GetLevels().Cast<BaseEntity>().ToList();
                            }
                        }
                        else if (property is Coords coordsProperty && model != null)
                        {
                            coordsProperty.Levels = model.GetLevels();
                        }
                        else if (property is RevitMaterialProperty revitMaterialProperty && model != null)
                        {
                            revitMaterialProperty.Entities = model.GetMaterials().Cast<BaseEntity>().ToList();
                        }
                        // The view is tracked and given its lookup list before SetPropertyInfo is
                        // called.
                        lastProperties.Add(property);
                        property.SetPropertyInfo(info);
                        PropertiesStack.Children.Add(property);
                    }
                }
            }
        }
        /// <summary>
        /// The popup opens at the position chosen by the placement callback set in the constructor.
        /// </summary>
        private void AlignButton_Click(object sender, RoutedEventArgs e)
        {
            AlignPopup.IsOpen = true;
        }

        private void SpacingButton_Click(object sender, RoutedEventArgs e)
        {
            SpacingPopup.IsOpen = true;
        }

        /// <summary>
        /// Set only from PropertyGroups notifications; every use checks it for null.
        /// </summary>
        private PropertiesModel? model;
        /// <summary>
        /// Holds the editors from the last build only so their timers can be ended on the next
        /// rebuild.
        /// </summary>
        private List<PropertyViews.BasePropertyView> lastProperties = new List<PropertyViews.BasePropertyView>();
    }
}
