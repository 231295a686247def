/*
 * Draws a BlockDefinition's symbol as WPF shapes on SymbolCanvas, scaled to fit and centred, and
 * can render the control to PNG bytes. Setting Data or resizing the control calls UpdateSymbol,
 * which draws only once the control has a size and Data is set. DrawSymbol then clears the canvas
 * and computes a scale from the entities' bounding box. It adds filled polygons, then stroked
 * polylines, then gray dimension lines labelled with the box's width or height. Labels take the
 * background of an enclosing DataGrid row, so they sit over their lines inside a grid cell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DomainData.DrawingEntity;
using DomainData.Project;

namespace UIToolbars.ProductSchedule
{
    public partial class SymbolDraw : UserControl
    {
        public SymbolDraw() { InitializeComponent(); this.SizeChanged += SymbolDraw_SizeChanged; }

        public BlockDefinition Data
        {
            get => (BlockDefinition)GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }

        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register(nameof(Data), typeof(BlockDefinition), typeof(SymbolDraw),
                new PropertyMetadata(null, OnDataChanged));

        /// <summary>
        /// Property-changed callback for Data; it redraws the instance so that a new value shows at
        /// once.
        /// </summary>
        private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SymbolDraw instance)
            {
                instance.UpdateSymbol();
            }
        }

        /// <summary>
        /// Scale and centre depend on the canvas size, so every resize rebuilds all shapes.
        /// </summary>
        private void SymbolDraw_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateSymbol();
        }

        /// <summary>
        /// Skips drawing before the first layout pass, while ActualWidth and ActualHeight are still
        /// zero.
        /// </summary>
        private void UpdateSymbol()
        {
            if (ActualWidth > 0 && ActualHeight > 0 && Data != null)
            {
                DrawSymbol(Data);
            }
        }

        /// <summary>
        /// Forces this control to a square of pixelSize device-independent units, lays it out,
        /// redraws it, then renders it at 96 DPI so that one unit is one pixel. Returns null when
        /// Data is unset. Width and Height stay set after the call.
        /// </summary>
        public byte[]? RenderToPngBytes(int pixelSize = 128)
        {
            if (Data == null) return null;

            // Ensure we draw into pixel buffer exactly sized
            Width = pixelSize;
            Height = pixelSize;
            // Measure and Arrange give the control an actual size even when no visible window
            // hosts it, and UpdateSymbol needs that size.
            Measure(new Size(pixelSize, pixelSize));
            Arrange(new Rect(0, 0, pixelSize, pixelSize));
            UpdateLayout();
            UpdateSymbol(); // redraw with final canvas size
            UpdateLayout();

            var rtb = new RenderTargetBitmap(pixelSize, pixelSize, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(this);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rtb));

            // ToArray copies the encoded bytes out before the MemoryStream is disposed.
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }

        public void DrawSymbol(BlockDefinition data)
        {
            // Clearing first keeps repeated calls from stacking shapes, and it means each early
            // return below leaves an empty canvas.
            SymbolCanvas.Children.Clear();
            if (data == null || data.Symbol == null) return;

            // Only Polygon and Polyline3 entities count here, so a symbol made only of other
            // entity types, such as meshes, stays blank.
            bool hasPolygons = data.Symbol.OfType<DomainData.DrawingEntity.Polygon>().Any();
            bool hasPolylines = data.Symbol.OfType<Polyline3>().Any();
            if (!hasPolygons && !hasPolylines) return;

            double centerX = SymbolCanvas.ActualWidth / 2;
            double centerY = SymbolCanvas.ActualHeight / 2;
            // Half the shorter canvas side: for example, 128 by 96 gives centre (64, 48) and
            // radius 48.
            double radius = Math.Min(centerX, centerY);
            if (radius <= 0) return;

            // The scale comes from the union of the entity boxes, while the centre used for
            // offsets comes from the block's own BoundingBox.
            double scale = GetScale(data.Symbol, radius);
            var symbolCenter = data.BoundingBox().Center;

            // Polygons are added before polylines, so outlines paint over the fills.
            DrawPolygons(data.Symbol, centerX, centerY, scale, symbolCenter);
            DrawPolylines(data.Symbol, centerX, centerY, scale, symbolCenter);

            var bbox = data.BoundingBox();
            double minX = bbox.Min.X;
            double maxX = bbox.Max.X;
            double minY = bbox.Min.Y;
            double maxY = bbox.Max.Y;
            double xSpan = Math.Abs(maxX - minX);
            double ySpan = Math.Abs(maxY - minY);
            // Spans of similar size get only a width dimension. Otherwise each span that rounds to
            // 0.8 or more gets its own line. For example, spans 2.0 by 0.5 give a ratio of 0.25,
            // so the width line is drawn and the height line is not, because 0.5 is under 0.8.
            if (AreWithin50Percent(xSpan, ySpan))
            {
                DrawHorizontalDimensionLine(data, centerX, centerY, scale, symbolCenter);
                return;
            }
            if (Math.Round(xSpan, 1) >= 0.8)
                DrawHorizontalDimensionLine(data, centerX, centerY, scale, symbolCenter);
            if (Math.Round(ySpan, 1) >= 0.8)
                DrawVerticalDimensionLine(data, centerX, centerY, scale, symbolCenter);
        }

        /// <summary>
        /// True when the smaller value is more than 60% of the larger, e.g. 1.0 and 0.7 give 0.7.
        /// When either value is zero, it is true only if both are zero.
        /// </summary>
        private bool AreWithin50Percent(double a, double b)
        {
            if (a == 0 || b == 0) return a == b;
            double min = Math.Min(a, b);
            double max = Math.Max(a, b);
            return (min / max) > 0.6;
        }

        /// <summary>
        /// Grows one box over every entity's box and maps its MaxRadiusXY onto 69% of the radius.
        /// For example, radius 64 and MaxRadiusXY 2 give 64 / 2 * 0.69 = 22.08 pixels per drawing
        /// unit. A MaxRadiusXY of zero yields an infinite scale.
        /// </summary>
        private static double GetScale(IList<BaseDrawingEntity> ents, double radius)
        {
            BoundingBox bbox = new BoundingBox();
            foreach (BaseDrawingEntity ent in ents)
            {
                bbox.Add(ent.BoundingBox());
            }
            return radius / bbox.MaxRadiusXY * 0.69;
        }

        /// <summary>
        /// Treats each run of three consecutive indices as one triangle and fills it with the given
        /// brush, with no stroke.
        /// </summary>
        private void DrawMeshes(IList<BaseDrawingEntity> ents, double centerX, double centerY, double scale, Brush brush, XYZ symbolCenter)
        {
            var meshes = ents.OfType<Mesh>().ToList();
            foreach (var zm in meshes)
            {
                for (int i = 0; i < zm.Indices.Length; i += 3)
                {
                    int idx0 = zm.Indices[i];
                    int idx1 = zm.Indices[i + 1];
                    int idx2 = zm.Indices[i + 2];

                    var polygon = new System.Windows.Shapes.Polygon
                    {
                        Stroke = null,
                        Fill = brush
                    };

                    System.Windows.Point p0 = ScalePoint(zm.Vertices[idx0], centerX, centerY, scale, symbolCenter);
                    System.Windows.Point p1 = ScalePoint(zm.Vertices[idx1], centerX, centerY, scale, symbolCenter);
                    System.Windows.Point p2 = ScalePoint(zm.Vertices[idx2], centerX, centerY, scale, symbolCenter);

                    // Area calculation using shoelace formula to skip degenerate triangles
                    double area = Math.Abs((p0.X * (p1.Y - p2.Y)) + (p1.X * (p2.Y - p0.Y)) + (p2.X * (p0.Y - p1.Y)));
                    // The expression is twice the triangle's pixel area, so triangles that
                    // rounding in ScalePoint collapses to a line or point are dropped.
                    if (area < 0.0001) continue;

                    polygon.Points.Add(p0);
                    polygon.Points.Add(p1);
                    polygon.Points.Add(p2);

                    SymbolCanvas.Children.Add(polygon);
                }
            }
        }

        private void DrawPolygons(IList<BaseDrawingEntity> ents, double centerX, double centerY, double scale, XYZ symbolCenter)
        {
            var polygons = ents.OfType<DomainData.DrawingEntity.Polygon>().ToList();
            foreach (var zp in polygons)
            {
                // Fill alpha is cut to 70% and truncated by the byte cast, so 255 becomes 178.
                var brush = new SolidColorBrush(Color.FromArgb((byte)(zp.Color.A * 0.7),
                    zp.Color.R, zp.Color.G, zp.Color.B));
                // A Polyline with Fill paints its area as if closed, though its stroke is not
                // drawn back to the first vertex.
                var polyline = new Polyline
                {
                    Stroke = brush,
                    Fill = brush,
                    StrokeThickness = 1
                };
                for (int i = 0; i < zp.Vertices.Length; i++)
                {
                    polyline.Points.Add(ScalePoint(zp.Vertices[i], centerX, centerY, scale, symbolCenter));
                }
                SymbolCanvas.Children.Add(polyline);
            }
        }

        private void DrawPolylines(IList<BaseDrawingEntity> ents, double centerX, double centerY, double scale, XYZ symbolCenter)
        {
            var polylines = ents.OfType<Polyline3>().ToList();
            foreach (var zp in polylines)
            {
                // Polylines keep their full alpha and get no fill.
                var brush = new SolidColorBrush(Color.FromArgb(zp.Color.A, zp.Color.R, zp.Color.G, zp.Color.B));
                var polyline = new Polyline
                {
                    Stroke = brush,
                    StrokeThickness = 1
                };
                for (int i = 0; i < zp.Vertices.Length; i++)
                {
                    polyline.Points.Add(ScalePoint(zp.Vertices[i], centerX, centerY, scale, symbolCenter));
                }
                SymbolCanvas.Children.Add(polyline);
            }
        }

        /// <summary>
        /// Scales each offset from the symbol centre, rounds it to whole pixels and adds it to the
        /// canvas centre, negating Y because canvas Y grows downward. For example, point (3, 1),
        /// centre (2, 0), scale 10 and canvas centre (64, 64) give (74, 54).
        /// </summary>
        private System.Windows.Point ScalePoint(XYZ point, double centerX, double centerY, double scale, XYZ symbolCenter)
        {
            double x = centerX + Math.Round((point.X - symbolCenter.X) * scale);
            double y = centerY - Math.Round((point.Y - symbolCenter.Y) * scale);
            return new System.Windows.Point(x, y);
        }

        private void DrawHorizontalDimensionLine(BlockDefinition data, double centerX, double centerY, double scale, XYZ symbolCenter)
        {
            var bbox = data.BoundingBox();
            double minX = bbox.Min.X;
            double maxX = bbox.Max.X;
            double minY = bbox.Min.Y;

            // Because symbolCenter is the box centre, minY lies half the height below it, so this
            // is the drawn top edge moved up 8 pixels. The line spans the full width above the
            // symbol, and unlike ScalePoint these coordinates are not rounded.
            double yOffset = centerY + (minY - symbolCenter.Y) * scale - 8;
            double x1 = centerX + (minX - symbolCenter.X) * scale;
            double x2 = centerX + (maxX - symbolCenter.X) * scale;

            // A non-finite scale or box coordinate skips the dimension entirely.
            if (!double.IsFinite(x1) || !double.IsFinite(yOffset) || !double.IsFinite(x2))
            {
                return;
            }

            var dimensionLine = new Line
            {
                X1 = x1,
                Y1 = yOffset,
                X2 = x2,
                Y2 = yOffset,
                Stroke = Brushes.Gray,
                StrokeThickness = 1
            };
            SymbolCanvas.Children.Add(dimensionLine);

            double length = Math.Abs(maxX - minX);
            // The value from Units.ShowValue is formatted with at most one decimal place.
            var text = Units.ShowValue(length, Units.UnitKind.FractionalInch).ToString("0.#");
            var textBlock = new TextBlock
            {
                Text = text,
                Background = GetDataGridRowBackground(),
                FontSize = 8,
                Padding = new Thickness(1, 0, 1, 0)
            };
            // Centres the label roughly by allowing 2 pixels per character, and lifts it 6 pixels
            // so its background lies over the line beneath the text.
            double textX = (x1 + x2) / 2 - textBlock.Text.Length * 2;
            double textY = yOffset - 6;
            Canvas.SetLeft(textBlock, textX);
            Canvas.SetTop(textBlock, textY);
            SymbolCanvas.Children.Add(textBlock);
        }

        private void DrawVerticalDimensionLine(BlockDefinition data, double centerX, double centerY, double scale, XYZ symbolCenter)
        {
            var bbox = data.BoundingBox();
            double minX = bbox.Min.X;
            double minY = bbox.Min.Y;
            double maxY = bbox.Max.Y;
            double length = Math.Abs(maxY - minY);

            // Mirrors the horizontal case: the line sits 8 pixels left of the drawn left edge and
            // runs from the top edge y1 to the bottom edge y2.
            double xOffset = centerX + (minX - symbolCenter.X) * scale - 8;
            double y1 = centerY + (minY - symbolCenter.Y) * scale;
            double y2 = centerY + (maxY - symbolCenter.Y) * scale;

            if (!double.IsFinite(xOffset) || !double.IsFinite(y1) || !double.IsFinite(y2))
            {
                return;
            }

            var dimensionLine = new Line
            {
                X1 = xOffset,
                Y1 = y1,
                X2 = xOffset,
                Y2 = y2,
                Stroke = Brushes.Gray,
                StrokeThickness = 1
            };
            SymbolCanvas.Children.Add(dimensionLine);

            var text = Units.ShowValue(length, Units.UnitKind.FractionalInch).ToString("0.#");
            var textBlock = new TextBlock
            {
                Text = text,
                Background = GetDataGridRowBackground(),
                FontSize = 8,
                Padding = new Thickness(0, 1, 0, 1)
            };
            // Places the label left of the line by 2 pixels per character, roughly centred on it
            // vertically.
            double textX = xOffset - textBlock.Text.Length * 2;
            double textY = (y1 + y2) / 2 - 7;
            Canvas.SetLeft(textBlock, textX);
            Canvas.SetTop(textBlock, textY);
            SymbolCanvas.Children.Add(textBlock);
        }

        /// <summary>
        /// Walks up the visual tree from this control. At a DataGridRow it returns the row's
        /// Background if set, otherwise the RowBackground of a DataGrid that is the row's direct
        /// visual parent; if neither is set it keeps climbing. Outside any row it returns
        /// Transparent.
        /// </summary>
        private Brush GetDataGridRowBackground()
        {
            DependencyObject? parent = this;
            while (parent != null)
            {
                if (parent is DataGridRow row)
                {
                    if (row.Background != null) return row.Background;
                    var dataGrid = VisualTreeHelper.GetParent(row) as DataGrid;
                    if (dataGrid != null && dataGrid.RowBackground != null)
                        return dataGrid.RowBackground;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            return Brushes.Transparent;
        }
    }
}
