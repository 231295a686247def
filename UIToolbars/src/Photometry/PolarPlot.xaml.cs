/*
 * Draws a polar candela diagram for the bound CandelaData onto a canvas. It redraws whenever the
 * Data dependency property changes or the control is resized. Each redraw clears the canvas, draws
 * a fixed grid, then four curves. The 0 and 180 degree horizontal planes are drawn in blue and 90
 * and 270 in red. The 180 and 270 curves are mirrored horizontally, so each pair forms a full
 * cross-section. All curves share one scale: the largest candela value in the whole table.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DomainData.Calc;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace UIToolbars.Photometry
{
    /// <summary>
    /// Interaction logic for PolarPlot.xaml
    /// </summary>
    public partial class PolarPlot : UserControl

    {
        public PolarPlot()
        {
            InitializeComponent();
            this.SizeChanged += PolarPlot_SizeChanged;
        }

        public CandelaData Data
        {
            get => (CandelaData)GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }

        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register(nameof(Data), typeof(CandelaData), typeof(PolarPlot), new PropertyMetadata(null, OnDataChanged));

        private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PolarPlot plot)
            {
                plot.UpdatePolarPlot();
            }
        }

        private void PolarPlot_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdatePolarPlot();
        }

        private void UpdatePolarPlot()
        {
            // Drawing is skipped until layout has given the control a size, and while no data is
            // bound.
            if (ActualWidth > 0 && ActualHeight > 0 && Data != null)
            {
                DrawPolarPlot(Data);
            }
        }

        public void DrawPolarPlot(CandelaData data)
        {
            PolarPlotCanvas.Children.Clear();
            if (data == null) return;

            double centerX = PolarPlotCanvas.ActualWidth / 2;
            double centerY = PolarPlotCanvas.ActualHeight / 2;
            // A 5-unit margin keeps the outer ring inside the canvas. For example, a 200 by 150
            // canvas gives centre (100, 75) and radius 70. Canvases under 10 units in either
            // direction yield no plot.
            double radius = Math.Min(centerX, centerY) - 5;

            if (radius <= 0) return;

            DrawPolarGrid(centerX, centerY, radius);

            DrawPolarData(data, 0, centerX, centerY, radius, Brushes.Blue);
            DrawPolarData(data, 180, centerX, centerY, radius, Brushes.Blue, true);

            DrawPolarData(data, 90, centerX, centerY, radius, Brushes.Red);
            DrawPolarData(data, 270, centerX, centerY, radius, Brushes.Red, true);
        }

        private void DrawPolarData(CandelaData data, int horizontalAngle, double centerX, double centerY, double radius, Brush brush, bool flip = false)
        {
            // The plane must match a horizontal angle in the table exactly. If it is absent, that
            // curve is simply not drawn.
            int hAngleIndex = Array.IndexOf(data.HorizontalAngles, horizontalAngle);
            if (hAngleIndex == -1) return;

            // The maximum is taken over every plane, not just this one, so curves are comparable.
            // For example, with a peak of 800, a value of 400 plots at half the radius. Values at
            // or below 1 scale against 1.
            double maxCandela = 1; // Avoid division by zero
            foreach (double c in data.Candelas)
            {
                if (c > maxCandela) maxCandela = c;
            }

            var polyline = new Polyline
            {
                Stroke = brush,
                StrokeThickness = 2
            };

            int flipIndex = flip ? -1 : 1;

            for (int i = 0; i < data.VerticalAngles.Length; i++)
            {
                double angle = data.VerticalAngles[i] * Math.PI / 180.0;
                double candela = data.Candelas[hAngleIndex, i];
                double normalizedRadius = ((candela / maxCandela) * radius);
                // Vertical angle 0 plots straight down, because canvas y grows downward. Angle 90
                // plots to the right, or to the left when flipped. Angle 180 plots straight up.
                // Coordinates are rounded to whole units, e.g. the peak candela at 90 degrees with
                // radius 70 lands at centreX + 70.
                double x = centerX + Math.Round(normalizedRadius * Math.Sin(angle)) * flipIndex;
                double y = centerY + Math.Round(normalizedRadius * Math.Cos(angle));
                polyline.Points.Add(new Point(x, y));
            }

            PolarPlotCanvas.Children.Add(polyline);
        }

        private void DrawPolarGrid(double centerX, double centerY, double radius)
        {
            int rings = 5;
            int spokes = 12; // number of radial lines


            // Lines for concentric circles
            for (int i = 1; i <= rings; i++)
            {
                // Five equally spaced rings, each marking a further fifth of the peak candela.
                double r = radius * i / rings;
                var ellipse = new System.Windows.Shapes.Ellipse
                {
                    Width = r * 2,
                    Height = r * 2,
                    Stroke = Brushes.Gray,
                    StrokeThickness = 1
                };
                Canvas.SetLeft(ellipse, centerX - r);
                Canvas.SetTop(ellipse, centerY - r);
                PolarPlotCanvas.Children.Add(ellipse);
            }

            // Lines for angles
            for (int spoke = 0; spoke < spokes; spoke++)
            {
                // Twelve spokes at 30-degree steps, starting from the top.
                double radian = spoke * 2 * Math.PI / spokes;
                double x = centerX + radius * Math.Sin(radian);
                double y = centerY - radius * Math.Cos(radian);
                var line = new System.Windows.Shapes.Line
                {
                    X1 = centerX,
                    Y1 = centerY,
                    X2 = x,
                    Y2 = y,
                    Stroke = Brushes.Gray,
                    StrokeThickness = 1
                };
                PolarPlotCanvas.Children.Add(line);
            }
        }
    }
}
