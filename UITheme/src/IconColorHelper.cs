/*
 * Recolors vector icons in a WPF visual tree to match a light or dark theme. GetBrushesForTheme
 * builds the accent and theme brushes from fixed hex colors. ThemeImages collects every Image
 * under a parent through FindImages and FindVisualChildren, then passes each one to ThemeImage.
 * ThemeImage acts only on DrawingImage sources whose root drawing is a DrawingGroup: it gets an
 * editable copy of the group where needed, paints each unfrozen fill and pen with the replacement
 * brush, and assigns a fresh DrawingImage. ReplaceBrushInDrawingGroup and
 * DrawingGroupHasOnlyColors walk the same drawing tree but match brushes by their string form.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace UITheme
{
    public static class IconColorHelper
    {
        /// <summary>
        /// Returns the accent brush first and the theme brush second. For dark = true these are
        /// #0A99D5 and #F5F5F5; for false they are #0A99D5 and #363636. Null is returned only if
        /// the converter yields null for either string.
        /// </summary>
        public static Tuple<Brush, Brush>? GetBrushesForTheme(bool dark)
        {
            // Supported colors are #0A99D5 and #363636 and #F5F5F5
            // If dark mode is enabled, use #F5F5F5 for light grey, else #363636 for dark
            var brushConverter = new BrushConverter();
            var accent = brushConverter.ConvertFromString("#0A99D5");
            var theme = brushConverter.ConvertFromString(dark ? "#F5F5F5" : "#363636");

            if (accent != null && theme != null)
            {
                // The casts hold because BrushConverter turns a hex color string into a
                // SolidColorBrush.
                return new Tuple<Brush, Brush>((SolidColorBrush)accent, (SolidColorBrush)theme);
            }
            return null;
        }
        public static void ThemeImages(DependencyObject parent, Brush search, Brush replace)
        {
            List<Image>? images = FindImages(parent);
            if (images == null)
                return;
            foreach (Image img in images)
            {
                ThemeImage(img, search, replace);
            }
        }
        public static void ThemeImage(Image img, Brush search, Brush replace)
        {
            // Images with bitmap or other sources are left untouched, as are drawing images whose
            // root is a single drawing rather than a group.
            if (img.Source is not DrawingImage drawingImage)
                return;
            if (drawingImage.Drawing is not DrawingGroup drawingGroup)
                return;
            // A new DrawingImage is assigned instead of editing the old one, because the existing
            // source may be frozen and would refuse changes.
            img.Source = new DrawingImage(SetColorInDrawingGroup(drawingGroup, replace));
        }
        /// <summary>
        /// Searches depth-first in pre-order, excluding depObj itself but still descending below
        /// matches. For a Grid holding an Image and a StackPanel with a second Image, the result is
        /// the first Image followed by the second. A null depObj yields an empty list, never null.
        /// </summary>
        public static List<T>? FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            List<T>? visualChildren = new();
            if (depObj == null)
                return visualChildren;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                if (child is T t)
                    visualChildren.Add(t);
                visualChildren.AddRange(FindVisualChildren<T>(child) ?? []);
            }
            return visualChildren;
        }
        public static List<Image>? FindImages(DependencyObject depObj)
        {
            List<Image>? images = new();
            images.AddRange(FindVisualChildren<Image>(depObj) ?? []);
            return images;
        }
        internal static void ReplaceBrushInDrawingGroup(DrawingGroup drawingGroup, Brush search, Brush replace)
        {
            foreach (Drawing d in drawingGroup.Children)
            {
                // Brushes are matched by their ToString result, so a different brush instance with
                // the same color still counts. Only fills and pens that are not frozen are
                // swapped.
                if (d is GeometryDrawing geom)
                {
                    // Ignore if we're not looking for this color (prevents exceptions from frozen objects)
                    if (geom.Brush is not null && geom.Brush.ToString() == search.ToString() && !geom.Brush.IsFrozen)
                        geom.Brush = replace;
                    // Ignore if we're not looking for this color (prevents exceptions from frozen objects)
                    if (geom.Pen is not null && geom.Pen.Brush.ToString() == search.ToString() && !geom.Pen.IsFrozen)
                        geom.Pen.Brush = replace;
                }
                else if (d is DrawingGroup g)
                {
                    ReplaceBrushInDrawingGroup(g, search, replace);
                }
            }
        }
        public static DrawingGroup SetColorInDrawingGroup(DrawingGroup drawingGroup, Brush replace)
        {
            // Works on a clone when the group is frozen, so callers must use the returned group,
            // not the argument.
            drawingGroup = UnfreezeElementsInDrawingGroup(drawingGroup);
            foreach (Drawing d in drawingGroup.Children)
            {
                if (d is GeometryDrawing geom)
                {
                    // Each unfrozen fill and pen gets the same replace instance regardless of its
                    // original color, so a multicolor icon becomes one color. Frozen ones keep
                    // their color.
                    if (geom.Brush is not null && !geom.Brush.IsFrozen)
                        geom.Brush = replace;
                    if (geom.Pen is not null && !geom.Pen.IsFrozen)
                        geom.Pen.Brush = replace;
                }
                else if (d is DrawingGroup g)
                {
                    SetColorInDrawingGroup(g, replace);
                }
            }
            return drawingGroup;
        }
        private static DrawingGroup UnfreezeDrawingGroup(DrawingGroup drawingGroup) => drawingGroup.IsFrozen ? drawingGroup.Clone() : drawingGroup;
        private static DrawingGroup UnfreezeElementsInDrawingGroup(DrawingGroup drawingGroup)
        {
            // Clone gives a modifiable deep copy of a frozen group. An unfrozen group is returned
            // as is and is edited in place.
            drawingGroup = UnfreezeDrawingGroup(drawingGroup);
            for (int i = 0; i < drawingGroup.Children.Count; i++)
            {
                Drawing item = drawingGroup.Children[i];
                // A frozen child is replaced in the collection by its clone at the same index, so
                // the parent refers to the editable copy.
                if (item.IsFrozen)
                    drawingGroup.Children[i] = item.Clone();
                if (item is DrawingGroup group)
                {
                    _ = UnfreezeElementsInDrawingGroup(group);
                }
            }
            return drawingGroup;
        }
        internal static bool DrawingGroupHasOnlyColors(DrawingGroup drawingGroup, Brush search1, Brush search2)
        {
            // Colors are compared by their string form, so for solid brushes a match means the
            // same color text regardless of instance.
            string search1Text = search1.ToString();
            string search2Text = search2.ToString();
            foreach (Drawing d in drawingGroup.Children)
            {
                if (d is GeometryDrawing geom)
                {
                    // Returns false at the first fill or pen whose color is neither search color.
                    // Geometries without a fill or pen count as matching, and so do empty groups,
                    // so an empty group yields true.
                    if (geom.Brush is not null && geom.Brush.ToString() != search1Text && geom.Brush.ToString() != search2Text)
                        return false;
                    if (geom.Pen is not null && geom.Pen.Brush.ToString() != search1Text && geom.Pen.Brush.ToString() != search2Text)
                        return false;
                }
                else if (d is DrawingGroup g)
                {
                    if (!DrawingGroupHasOnlyColors(g, search1, search2))
                        return false;
                }
            }
            return true;
        }
    }
}
