/*
 * Draws a block definition's polygons and polylines onto a canvas, centered and scaled to fit,
 * with gray dimension lines labeled in inches. Setting Data and resizing both lead to
 * UpdateSymbol, which clears the canvas and draws everything again. Each point is placed by
 * ScalePoint relative to the block's bounding-box center, and the dimension lines use the same
 * center and scale so they line up with the shapes. Label backgrounds copy the background of the
 * enclosing DataGridRow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DomainData.DrawingEntity;
using DomainData.Entity.RevitProperties;
using DomainData.Project;

namespace UIToolbars.ProductSchedule
{
    public partial class SymbolDraw
    {

        #region Dependency Properties
        /// <summary>
        /// The change callback redraws as soon as a new block is bound.
        /// </summary>
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register(
                nameof(Data),
                typeof(BlockDefinition),
                typeof(SymbolDraw),
                new PropertyMetadata(null, OnDataChanged)
            );

        public BlockDefinition Data
        {
            get => (BlockDefinition)GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }

        private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SymbolDraw control)
            {
                control.UpdateSymbol();
            }
        }
        #endregion
        #region Constructor & Event Handler
        public SymbolDraw()
        {
            InitializeComponent();
            SizeChanged += PolarPlot_SizeChanged;
        }

        /// <summary>
        /// Resizing changes the available radius and therefore the scale, so the symbol is redrawn.
        /// </summary>
        private void PolarPlot_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateSymbol();
        }
        #endregion
        #region Drawing Methods
        /// <summary>
        /// Before layout the size is zero, so drawing is skipped until both dimensions are positive
        /// and a block is set.
        /// </summary>
        private void UpdateSymbol()
        {
            if(ActualWidth > 0 && ActualHeight > 0 && Data != null)
            {
                DrawSymbol(Data);
            }
        }

        public void DrawSymbol(BlockDefinition data)
        {
            // The canvas is cleared before the early returns, so a block with nothing drawable
            // leaves it empty.
            PolarPlotCanvas.Children.Clear();
            if(data == null || data.Symbol == null) return;
            bool hasPolygon = data.Symbol.OfType<DomainData.DrawingEntity.Polygon>().Any();
            bool hasPolyline = data.Symbol.OfType<Polyline3>().Any();
            if (!hasPolygon && !hasPolyline) return;

            double centerX = PolarPlotCanvas.ActualWidth / 2;
            double centerY = PolarPlotCanvas.ActualHeight / 2;

            // The radius is half the smaller canvas side. A 200×100 canvas gives center (100, 50)
            // and radius 50.
            double radius = Math.Min(centerX, centerY);
            if(radius <= 0) return;
            
            double scale = GetScale(data.Symbol, radius);
            // The block's own bounding-box center maps to the canvas center.
            var symbolCenter = data.BoundingBox().Center;
            DrawPolygons(data.Symbol, centerX, centerY, scale, symbolCenter);
            DrawPolylines(data.Symbol, centerX, centerY, scale, symbolCenter);

            var box = data.BoundingBox();
            double minX = box.Min.X;
            double maxX = box.Max.X;
            double minY = box.Min.Y;
            double maxY = box.Max.Y;
            
            double width = Math.Abs(maxX - minX);
            double height = Math.Abs(maxY - minY);

            //If the smaller side is more than 60% of the larger one,
            //they basically both have the same measurement,
            //so only draw one line from left to right.
            bool areSimilar = AreWithin50Percent(width, height);
            if (areSimilar)
            {
                DrawHorizontalDimensionLine(data, centerX, centerY, scale, symbolCenter);
                return;
            }
            // Each side gets a line only if, rounded to one decimal, it reaches 0.8 drawing units.
            // For example, 0.76 rounds to 0.8 and is drawn, while 0.74 rounds to 0.7 and is
            // skipped.
            if (Math.Round(width, 1) >= 0.8)
            {
                DrawHorizontalDimensionLine(data, centerX, centerY, scale, symbolCenter);
            }

            if (Math.Round(height, 1) >= 0.8)
            {
                DrawVerticalDimensionLine(data, centerX, centerY, scale, symbolCenter);
            }
        }

        /// <summary>
        /// Compares the smaller value to the larger. When either is zero, it is true only if both
        /// are zero.
        /// </summary>
        private bool AreWithin50Percent(double a, double b)
        {
            if (a == 0 || b == 0) return a == b;
            double ratio = Math.Min(a, b) / Math.Max(a, b);
            return ratio > 0.6;
        }

        /// <summary>
        /// Merges every entity's bounding box, then divides the canvas radius by the merged box's
        /// MaxRadiusXY. The result is in pixels per drawing unit.
        /// </summary>
        private static double GetScale(IList<BaseDrawingEntity> ents, double radius)
        {
            var box = new BoundingBox();
            foreach (var ent in ents)
            {
                box.Add(ent.BoundingBox());
            }

            return radius / box.MaxRadiusXY * 0.69; //Scaled down by 31% to make sure no dimension line overflows the canvas
        }

        /// <summary>
        /// Reads Indices three at a time as triangles, so the index count must be a multiple of
        /// three. The area value is the shoelace expression on the rounded screen points, which is
        /// twice the triangle's area. Triangles that collapse to near zero after rounding are
        /// dropped.
        /// </summary>
        private void DrawMeshes(IList<BaseDrawingEntity> ents, double centerX, double centerY, double scale, Brush brush, XYZ symbolCenter)
        {
            var meshes = ents.OfType<Mesh>().ToList();

            foreach (var mesh in meshes)
            {
                for (int i = 0; i < mesh.Indices.Length; i += 3)
                {
                    int i0 = mesh.Indices[i];
                    int i1 = mesh.Indices[i + 1];
                    int i2 = mesh.Indices[i + 2];

                    var triangle = new System.Windows.Shapes.Polygon
                    {
                        Stroke = null,
                        Fill = brush
                    };

                    var p0 = mesh.Vertices[i0];
                    var p1 = mesh.Vertices[i1];
                    var p2 = mesh.Vertices[i2];

                    var screen0 = ScalePoint(p0, centerX, centerY, scale, symbolCenter);
                    var screen1 = ScalePoint(p1, centerX, centerY, scale, symbolCenter);
                    var screen2 = ScalePoint(p2, centerX, centerY, scale, symbolCenter);
                    double area = Math.Abs(screen0.X * (screen1.Y - screen2.Y) + screen1.X * (screen2.Y - screen0.Y) + screen2.X * (screen0.Y - screen1.Y));
                    if (!(area < 0.0001))
                    {
                        triangle.Points.Add(screen0);
                        triangle.Points.Add(screen1);
                        triangle.Points.Add(screen2);
                        PolarPlotCanvas.Children.Add(triangle);
                    }


                }
            }
        }

        /// <summary>
        /// Polygons are filled and outlined with their color at 70% of its alpha. An alpha of 255
        /// becomes 178, because 178.5 is truncated by the byte cast.
        /// </summary>
        private void DrawPolygons(IList<BaseDrawingEntity> ents, double centerX, double centerY, double scale, XYZ symbolCenter)
        {
            var polygons = ents.OfType<DomainData.DrawingEntity.Polygon>().ToList();
            foreach (var solid in polygons)
            {
                var brush = new SolidColorBrush(Color.FromArgb((byte)(solid.Color.A * 0.7), solid.Color.R, solid.Color.G, solid.Color.B));
                System.Windows.Shapes.Polyline polyline = new()
                {
                    Stroke = brush,
                    Fill = brush,
                    StrokeThickness = 1
                };
                for (int i = 0; i < solid.Vertices.Length; i++)
                {
                    polyline.Points.Add(ScalePoint(solid.Vertices[i], centerX, centerY, scale, symbolCenter));
                }
                PolarPlotCanvas.Children.Add(polyline);
            }
        }
        /// <summary>
        /// Polylines are outlined only, with their color's full alpha and no fill.
        /// </summary>
        private void DrawPolylines(IList<BaseDrawingEntity> ents, double centerX, double centerY, double scale, XYZ symbolCenter)
        {
            var polylines = ents.OfType<Polyline3>().ToList();
            foreach (var line in polylines)
            {
                var brush = new SolidColorBrush(Color.FromArgb(line.Color.A, line.Color.R, line.Color.G, line.Color.B));
                System.Windows.Shapes.Polyline polyline = new()
                {
                    Stroke = brush,
                    StrokeThickness = 1
                };
                for (int i = 0; i < line.Vertices.Length; i++)
                {
                    polyline.Points.Add(ScalePoint(line.Vertices[i], centerX, centerY, scale, symbolCenter));
                }
                PolarPlotCanvas.Children.Add(polyline);
            }
        }

        /// <summary>
        /// Offsets are rounded to whole pixels, and Y is subtracted because canvas Y grows
        /// downward. Point (3, 2) with symbol center (1, 1), scale 10 and canvas center (100, 50)
        /// maps to (120, 40).
        /// </summary>
        private Point ScalePoint(XYZ point, double centerX, double centerY, double scale, XYZ symbolCenter)
        {
            var roundedSymbolX = Math.Round((point.X - symbolCenter.X) * scale);
            var x = centerX + roundedSymbolX;
            var roundedSymbolY = Math.Round((point.Y - symbolCenter.Y) * scale);
            var y = centerY - roundedSymbolY;
            return new Point(x, y);
        }

        /// <summary>
        /// Spans the box's X range at a height taken from the box's Min.Y offset, shifted 8 pixels
        /// up. The label text is the width in inches with at most one decimal. It is centered by
        /// moving left 2 pixels per character: "12.5" starts 8 pixels left of the midpoint.
        /// </summary>
        private void DrawHorizontalDimensionLine(BlockDefinition data, double centerX, double centerY, double scale, XYZ symbolCenter)
        {
            var dims = data.BoundingBox();
            double minX = dims.Min.X;
            double maxX = dims.Max.X;
            double topY = dims.Min.Y;
            double y = centerY + ((topY - symbolCenter.Y) * scale) - 8;
            double x1 = centerX + ((minX - symbolCenter.X) * scale);
            double x2 = centerX + ((maxX - symbolCenter.X) * scale);
            // A non-finite scale, for example from a zero MaxRadiusXY, yields non-finite
            // coordinates, and the line is skipped rather than added.
            if (!double.IsFinite(x1) || !double.IsFinite(y) || !double.IsFinite(x2))
                return;
            var line = new System.Windows.Shapes.Line
            {
                X1 = x1,
                Y1 = y,
                X2 = x2,
                Y2 = y,
                Stroke = Brushes.Gray,
                StrokeThickness = 1
            };

            PolarPlotCanvas.Children.Add(line);
            double width = Math.Abs(maxX - minX);
            var dimensions = new TextBlock
            {
                Text = Units.ShowValue(width, Units.UnitKind.Inch).ToString("0.#"),
                Background = GetDataGridRowBackground(),
                FontSize = 8,
                Padding = new Thickness(1, 0, 1, 0)
            };
            double textX = (x1+x2)/2-2*(dimensions.Text.Length);
            double textY = y - 6; // 6 points above the line

            Canvas.SetLeft(dimensions, textX);
            Canvas.SetTop(dimensions, textY);

            PolarPlotCanvas.Children.Add(dimensions);
        }
        /// <summary>
        /// Spans the box's Y range, 8 pixels left of its left edge. The label shows the height in
        /// inches, moved left 2 pixels per character and 7 pixels above the line's midpoint.
        /// </summary>
        private void DrawVerticalDimensionLine(BlockDefinition data, double centerX, double centerY, double scale, XYZ symbolCenter)
        {
            var dim = data.BoundingBox();
            double minX = dim.Min.X;
            double minY = dim.Min.Y;
            double maxY = dim.Max.Y;
            double length = Math.Abs(maxY - minY);

            double x = centerX + (minX - symbolCenter.X) * scale - 8; // 8 points to the left
            double y1 = centerY + (minY - symbolCenter.Y) * scale;
            double y2 = centerY + (maxY - symbolCenter.Y) * scale;

            // The same non-finite guard as for the horizontal line.
            if (!double.IsFinite(x) || !double.IsFinite(y1) || !double.IsFinite(y2))
                return;
            var line = new System.Windows.Shapes.Line
            {
                X1 = x,
                Y1 = y1,
                X2 = x,
                Y2 = y2,
                Stroke = Brushes.Gray,
                StrokeThickness = 1
            };

            PolarPlotCanvas.Children.Add(line);
            var dimensions = new TextBlock
            {
                Text = Units.ShowValue(length, Units.UnitKind.Inch).ToString("0.#"),
                Background = GetDataGridRowBackground(),
                FontSize = 8,
                Padding = new Thickness(0, 1, 0, 1)
            };
            double textX = x - 2 * dimensions.Text.Length;
            double textY = (y1 + y2) / 2 - 7;
            Canvas.SetLeft(dimensions, textX);
            Canvas.SetTop(dimensions, textY);

            PolarPlotCanvas.Children.Add(dimensions);
        }
        #endregion
        #region Helpers
        /// <summary>
        /// Walks up the visual tree from this control. At a DataGridRow, it returns the row's
        /// Background if set, otherwise the parent DataGrid's RowBackground. If neither is set, it
        /// keeps climbing. It returns Transparent when no row supplies a brush, so labels still
        /// draw outside a grid.
        /// </summary>
        private Brush GetDataGridRowBackground()
        {
            DependencyObject current = this;
            while (current != null)
            {
                if (current is DataGridRow row)
                {
                    // The row might have its own Background
                    if (row.Background != null)
                        return row.Background;

                    // Check the owning DataGrid's RowBackground
                    var parentGrid = VisualTreeHelper.GetParent(row) as DataGrid;
                    if (parentGrid?.RowBackground != null)
                        return parentGrid.RowBackground;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return Brushes.Transparent; // fallback
        }
        #endregion
    }
}
