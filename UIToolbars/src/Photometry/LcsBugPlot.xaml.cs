/*
 * Splits a candela distribution into ten vertical-angle zones and draws their shares as a polar
 * bug plot. When Data changes, RecalculateZones integrates candela over the solid-angle cell
 * between each pair of neighbouring vertical and horizontal angles. It adds each cell's lumens to
 * the zone that holds the cell's midpoint, then publishes per-zone lumens, percentages of
 * Data.CalculateTotalLumens and the unzoned remainder. UpdatePlot then clears the canvas and
 * rebuilds one sector per zone, sized by its percent relative to MaxPercent. Backward zones go on
 * the left, forward zones on the right and uplight zones on both sides, under a four-ring grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DomainData.Calc;
using Point = System.Windows.Point;

namespace UIToolbars.Photometry;

public partial class LcsBugPlot : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Raised by the private setters of Zones, MaxPercent, TrappedLumens and TrappedPercent; these
    /// are plain properties, so bindings to them depend on this event.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Setting Data, including to null, runs OnDataChanged, which recomputes every zone value and
    /// redraws.
    /// </summary>
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(CandelaData), typeof(LcsBugPlot),
            new PropertyMetadata(null, OnDataChanged));

    /// <summary>
    /// Used by GetZoneFill and GetZoneStroke: the forward and backward fills also colour the right
    /// and left halves of UL, while the uplight pair is used only for UH.
    /// </summary>
    private static readonly Color ForwardFillColor = Color.FromArgb(0xDC, 0xFF, 0x50, 0x50);
    private static readonly Color BackwardFillColor = Color.FromArgb(0xDC, 0x4A, 0x5D, 0xFF);
    private static readonly Color UplightFillColor = Color.FromArgb(0xDC, 0xBA, 0x80, 0xCE);
    private static readonly Color UplightStrokeColor = Color.FromArgb(0xFF, 0x84, 0x54, 0x93);

    /// <summary>
    /// Vertical bands in degrees, start inclusive and end exclusive as ResolveZone tests them. This
    /// order is also the order of Zones and of drawing, and the aliases below pick entries by
    /// index, so reordering means changing them too.
    /// </summary>
    private static readonly LcsZoneDefinition[] LcsZoneDefinitions =
    {
        new("BL", LcsZoneGroup.Backward, 0, 30),
        new("BM", LcsZoneGroup.Backward, 30, 60),
        new("BH", LcsZoneGroup.Backward, 60, 80),
        new("BVH", LcsZoneGroup.Backward, 80, 90),
        new("FL", LcsZoneGroup.Forward, 0, 30),
        new("FM", LcsZoneGroup.Forward, 30, 60),
        new("FH", LcsZoneGroup.Forward, 60, 80),
        new("FVH", LcsZoneGroup.Forward, 80, 90),
        new("UL", LcsZoneGroup.Uplight, 90, 100),
        new("UH", LcsZoneGroup.Uplight, 100, 180),
    };

    /// <summary>
    /// Named handles for ResolveZone; each index must point at the entry with the matching id.
    /// </summary>
    private static readonly LcsZoneDefinition BlZone = LcsZoneDefinitions[0];
    private static readonly LcsZoneDefinition BmZone = LcsZoneDefinitions[1];
    private static readonly LcsZoneDefinition BhZone = LcsZoneDefinitions[2];
    private static readonly LcsZoneDefinition BvhZone = LcsZoneDefinitions[3];
    private static readonly LcsZoneDefinition FlZone = LcsZoneDefinitions[4];
    private static readonly LcsZoneDefinition FmZone = LcsZoneDefinitions[5];
    private static readonly LcsZoneDefinition FhZone = LcsZoneDefinitions[6];
    private static readonly LcsZoneDefinition FvhZone = LcsZoneDefinitions[7];
    private static readonly LcsZoneDefinition UlZone = LcsZoneDefinitions[8];
    private static readonly LcsZoneDefinition UhZone = LcsZoneDefinitions[9];

    /// <summary>
    /// Starts as all ten zones at zero, so bindings and the plot have entries before any Data
    /// arrives.
    /// </summary>
    private IReadOnlyList<LcsZoneData> _zones = CreateZeroedLcsZones();

    /// <summary>
    /// One fixed zone; its vertical angles also become display sector angles in
    /// GetDisplayAnglePairs.
    /// </summary>
    private sealed class LcsZoneDefinition
    {
        public LcsZoneDefinition(string zoneId, LcsZoneGroup group, double startAngle, double endAngle)
        {
            ZoneId = zoneId;
            Group = group;
            StartAngle = startAngle;
            EndAngle = endAngle;
        }

        public string ZoneId { get; }
        public LcsZoneGroup Group { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }
    }

    public LcsBugPlot()
    {
        InitializeComponent();
        // Sector points are absolute canvas positions computed from the current size, so every
        // resize redraws.
        SizeChanged += OnSizeChanged;
    }

    public CandelaData? Data
    {
        get => (CandelaData?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    /// <summary>
    /// Replaced whole, never edited in place; the setter also announces the three group views
    /// because they are filtered from this list on each read.
    /// </summary>
    public IReadOnlyList<LcsZoneData> Zones
    {
        get => _zones;
        private set
        {
            _zones = value;
            OnPropertyChanged(nameof(Zones));
            OnPropertyChanged(nameof(BackwardZones));
            OnPropertyChanged(nameof(ForwardZones));
            OnPropertyChanged(nameof(UplightZones));
        }
    }

    /// <summary>
    /// Filtered again on every enumeration, keeping definition order.
    /// </summary>
    public IEnumerable<LcsZoneData> BackwardZones => Zones.Where(z => z.Group == LcsZoneGroup.Backward);
    public IEnumerable<LcsZoneData> ForwardZones => Zones.Where(z => z.Group == LcsZoneGroup.Forward);
    public IEnumerable<LcsZoneData> UplightZones => Zones.Where(z => z.Group == LcsZoneGroup.Uplight);

    private double _maxPercent = 0;
    public double MaxPercent
    {
        get => _maxPercent;
        private set
        {
            _maxPercent = value;
            OnPropertyChanged(nameof(MaxPercent));
            // ScaleLabel is computed from MaxPercent, so it has to be announced with it.
            OnPropertyChanged(nameof(ScaleLabel));
        }
    }

    private double _trappedLumens = 0;
    public double TrappedLumens
    {
        get => _trappedLumens;
        private set
        {
            _trappedLumens = value;
            OnPropertyChanged(nameof(TrappedLumens));
        }
    }

    private double _trappedPercent = 0;
    public double TrappedPercent
    {
        get => _trappedPercent;
        private set
        {
            _trappedPercent = value;
            OnPropertyChanged(nameof(TrappedPercent));
        }
    }

    /// <summary>
    /// For example, MaxPercent 23.44 shows "Scale = Max LCS % (23.4%)".
    /// </summary>
    public string ScaleLabel => $"Scale = Max LCS % ({MaxPercent:0.0}%)";

    private static IReadOnlyList<LcsZoneData> CreateZeroedLcsZones() =>
        LcsZoneDefinitions
            .Select(def => new LcsZoneData(def.ZoneId, def.Group, def.StartAngle, def.EndAngle, 0, 0))
            .ToList();

    /// <summary>
    /// Recalculation must come first because DrawPlot reads Zones and MaxPercent.
    /// </summary>
    private static void OnDataChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs _)
    {
        if (dependencyObject is LcsBugPlot plot)
        {
            plot.RecalculateZones();
            plot.UpdatePlot();
        }
    }

    /// <summary>
    /// Maps a cell midpoint to a zone. Below 90 the band (L under 30, M under 60, H under 80, VH
    /// under 90) is split forward or backward; 90 up to 100 is UL and 100 through 180 is UH,
    /// whatever the horizontal angle. A vertical angle outside 0–180 returns null and the cell is
    /// skipped.
    /// </summary>
    private static LcsZoneDefinition? ResolveZone(double verticalAngle, double horizontalAngle)
    {
        if (verticalAngle is < 0 or > 180)
        {
            return null;
        }

        // Forward is the half-turn centred on 0: 45 and 300 are forward, while exactly 90 and 270
        // count as backward. The caller passes angles already folded into 0–360.
        var isForward = horizontalAngle < 90 || horizontalAngle > 270;

        if (verticalAngle < 30)
        {
            return isForward ? FlZone : BlZone;
        }

        if (verticalAngle < 60)
        {
            return isForward ? FmZone : BmZone;
        }

        if (verticalAngle < 80)
        {
            return isForward ? FhZone : BhZone;
        }

        if (verticalAngle < 90)
        {
            return isForward ? FvhZone : BvhZone;
        }

        if (verticalAngle < 100)
        {
            return UlZone;
        }

        return UhZone;
    }

    /// <summary>
    /// Folds any angle into [0, 360). The C# remainder keeps the dividend's sign, so -10 stays -10
    /// and is shifted to 350, while 370 gives 10.
    /// </summary>
    private static double NormalizeHorizontal(double degrees)
    {
        var normalized = degrees % 360;
        return normalized < 0 ? normalized + 360 : normalized;
    }

    private void RecalculateZones()
    {
        // Fewer than two vertical angles leaves no band to integrate. In every one of these cases
        // all outputs reset to zero rather than keeping the previous result.
        if (Data is null ||
            Data.HorizontalAngles.Length == 0 ||
            Data.VerticalAngles.Length < 2 ||
            Data.Candelas.GetLength(0) == 0 ||
            Data.Candelas.GetLength(1) == 0)
        {
            Zones = CreateZeroedLcsZones();
            MaxPercent = 0;
            TrappedLumens = 0;
            TrappedPercent = 0;
            return;
        }

        // Every zone id starts at zero, so a zone that gets no cells still appears with 0.
        var zoneTotals = LcsZoneDefinitions.ToDictionary(z => z.ZoneId, _ => 0.0);
        const double degToRad = Math.PI / 180.0;
        var verticalAngles = Data.VerticalAngles;
        var horizontalAngles = Data.HorizontalAngles;
        // These locals may be replaced by the mirrored arrays below; MirrorHorizontal builds new
        // arrays and does not write into Data's arrays.
        var candelas = Data.Candelas;

        // Symmetric photometry gives one horizontal angle (the same all round) or only 0–90 or
        // 0–180. These are mirrored round to a full turn, as CalculateTotalLumens counts them and
        // GenericPhotoData.MirrorHorizontalAnglesAndIntensities mirrors IES files, so each part
        // of the turn lands on its own side. One angle is first taken as two equal planes, 0 and 90.
        if (horizontalAngles.Length == 1)
        {
            (horizontalAngles, candelas) = MirrorHorizontal([0], candelas, 45);
        }

        // The branches chain: a single angle becomes 0, 90, this step makes 0, 90, 180, and the
        // next makes 0, 90, 180, 270, 360. The row-count check keeps MirrorHorizontal from reading
        // past the candela rows.
        if (horizontalAngles[0] == 0 && horizontalAngles[^1] == 90 && candelas.GetLength(0) >= horizontalAngles.Length)
        {
            (horizontalAngles, candelas) = MirrorHorizontal(horizontalAngles, candelas, 90);
        }

        if (horizontalAngles[0] == 0 && horizontalAngles[^1] == 180 && candelas.GetLength(0) >= horizontalAngles.Length)
        {
            (horizontalAngles, candelas) = MirrorHorizontal(horizontalAngles, candelas, 180);
        }

        // Band i spans vertical angles i and i+1. Each cell uses the candela value at its first
        // corner, [hIndex, i], not an average of its corners.
        for (var i = 0; i < verticalAngles.Length - 1; i++)
        {
            var v1 = verticalAngles[i];
            var v2 = verticalAngles[i + 1];

            var dOmega = (v2 - v1) * degToRad;
            // Repeated or descending vertical angles give a zero or negative width and add
            // nothing.
            if (dOmega <= 0)
            {
                continue;
            }

            // The sine is taken at the band midpoint, so a band starting at 0 still adds its
            // share. A midpoint above 180 gives a negative sine and is skipped.
            var sinTheta = Math.Sin((v1 + v2) / 2.0 * degToRad);
            if (sinTheta <= 0)
            {
                continue;
            }

            for (var hIndex = 0; hIndex < horizontalAngles.Length; hIndex++)
            {
                // Cells with no candela entry are skipped when the grid is smaller than the angle
                // lists.
                if (!(hIndex < candelas.GetLength(0) && i < candelas.GetLength(1)))
                {
                    continue;
                }

                var h1 = horizontalAngles[hIndex];
                double dpsi;

                // The last horizontal angle wraps around to the first. For 0..350 in steps of 10,
                // the step is (0 - 350) normalized, which is 10. A set ending at 360 gives a step
                // of 0, so nothing is added.
                if (hIndex == horizontalAngles.Length - 1)
                {
                    dpsi = NormalizeHorizontal(horizontalAngles[0] - h1);
                    if (dpsi == 0)
                    {
                        continue;
                    }
                }
                else
                {
                    dpsi = horizontalAngles[hIndex + 1] - h1;
                    // A decreasing step wraps round: 350 followed by 10 gives -340, then 20.
                    while (dpsi < 0)
                    {
                        dpsi += 360;
                    }

                    if (dpsi == 0)
                    {
                        continue;
                    }
                }

                var dpsiRad = dpsi * degToRad;
                if (dpsiRad <= 0)
                {
                    continue;
                }

                // A whole cell goes to the zone of its centre, even when it straddles a zone edge.
                // For example, vertical 20–40 and horizontal 80–100 give a midpoint of 30 and 90,
                // which is BM.
                var verticalMid = (v1 + v2) / 2.0;
                var horizontalMid = NormalizeHorizontal(h1 + (dpsi / 2.0));
                var zone = ResolveZone(verticalMid, horizontalMid);
                if (zone is null)
                {
                    continue;
                }

                // This is candela times the solid-angle element dθ·dφ·sinθ. For example, 100 cd
                // over a 10°×10° cell with a midpoint of 30 gives 100 · 0.1745 · 0.1745 · 0.5 ≈ 1.52 lm.
                var lumens = candelas[hIndex, i] * dOmega * dpsiRad * sinTheta;
                // NaN, infinite, zero or negative products are dropped, so they cannot poison or
                // lower a zone total.
                if (!double.IsFinite(lumens) || lumens <= 0)
                {
                    continue;
                }

                zoneTotals[zone.ZoneId] += lumens;
            }
        }

        // The total comes from Data's own calculation, not from the cell sum. A non-finite or
        // negative total becomes zero, which makes every percentage zero.
        var total = Data.CalculateTotalLumens();
        if (!double.IsFinite(total) || total < 0)
        {
            total = 0;
        }

        var zoned = zoneTotals.Values.Sum();
        // Trapped is the part of the total that no zone received. For example, 1000 lm with 950
        // zoned gives 50 lm and 5.0%. It is clamped at zero when the zones add up to more than the
        // total.
        var trapped = Math.Max(0, total - zoned);

        var results = new List<LcsZoneData>(LcsZoneDefinitions.Length);
        foreach (var zone in LcsZoneDefinitions)
        {
            var value = zoneTotals[zone.ZoneId];
            // For example, 150 lm out of 1000 gives 15.0%.
            var percent = total > 0 ? value / total * 100.0 : 0;
            if (!double.IsFinite(percent))
            {
                percent = 0;
            }

            // Rounding to one decimal happens only here; the trapped figure is worked out from the
            // unrounded sums.
            results.Add(new LcsZoneData(
                zone.ZoneId,
                zone.Group,
                zone.StartAngle,
                zone.EndAngle,
                Math.Round(value, 1),
                Math.Round(percent, 1)));
        }

        Zones = results;
        // Taken from the rounded percents. results always has ten entries, so Max has values to
        // compare.
        MaxPercent = results.Max(z => z.Percent);
        TrappedLumens = Math.Round(trapped, 1);
        TrappedPercent = total > 0 ? Math.Round(trapped / total * 100.0, 1) : 0;
    }

    /// <summary>
    /// Appends the angles mirrored about the given plane, each with the candela column of the
    /// angle it mirrors. An angle on the plane is kept once: 0, 45, 90 about 90 gives 0, 45, 90,
    /// 135, 180, and 0 about 45 gives 0, 90.
    /// </summary>
    private static (float[] angles, double[,] candelas) MirrorHorizontal(float[] angles, double[,] candelas, float plane)
    {
        var count = angles.Length;
        // An angle already on the plane is shared, not repeated: an input ending on the plane
        // gives 2n−1 entries, otherwise 2n.
        var total = angles[count - 1] == plane ? count * 2 - 1 : count * 2;
        var mirroredAngles = new float[total];
        var mirroredCandelas = new double[total, candelas.GetLength(1)];
        for (var h = 0; h < total; h++)
        {
            // The second half reads its sources in reverse so the mirrored angles keep ascending.
            // For example, with count 3 and total 5, h 3 and 4 take sources 1 and 0.
            var source = h < count ? h : total - 1 - h;
            mirroredAngles[h] = h < count ? angles[h] : 2 * plane - angles[source];
            for (var v = 0; v < candelas.GetLength(1); v++)
            {
                mirroredCandelas[h, v] = candelas[source, v];
            }
        }

        return (mirroredAngles, mirroredCandelas);
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => UpdatePlot();

    private void UpdatePlot()
    {
        // Before layout gives a size there is nothing to draw on; the SizeChanged handler redraws
        // once a size arrives.
        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        DrawPlot();
    }

    private void DrawPlot()
    {
        // Each draw rebuilds every shape from scratch.
        LcsCanvas.Children.Clear();

        var zonesForPlot = Zones
            .Where(z => z.Group == LcsZoneGroup.Backward
                || z.Group == LcsZoneGroup.Forward
                || z.Group == LcsZoneGroup.Uplight)
            .ToList();

        if (zonesForPlot.Count == 0)
        {
            return;
        }

        var centerX = LcsCanvas.ActualWidth / 2;
        var centerY = LcsCanvas.ActualHeight / 2;
        // With r equal to this radius, the 14-unit margin keeps the top ring's label, placed 12
        // above the ring, inside the canvas.
        var maxRadius = Math.Min(centerX, centerY) - 14;
        if (maxRadius <= 0)
        {
            return;
        }

        // The fallback of 1 avoids dividing by zero in DrawZoneFill. When MaxPercent is 0 every
        // percent is 0 as well, so no fills are drawn anyway.
        var maxPercent = MaxPercent > 0 ? MaxPercent : 1;

        foreach (var zone in zonesForPlot)
        {
            foreach (var (startAngle, endAngle) in GetDisplayAnglePairs(zone))
            {
                // Each sector gets a full-radius outline first and its fill on top. The grid is
                // added last, so its rings and labels sit above the fills.
                DrawZoneOutline(startAngle, endAngle, centerX, centerY, maxRadius);

                if (zone.Percent > 0)
                {
                    DrawZoneFill(zone, startAngle, endAngle, centerX, centerY, maxRadius, maxPercent);
                }
            }
        }

        DrawGrid(centerX, centerY, maxRadius, maxPercent);
    }

    private void DrawGrid(double centerX, double centerY, double radius, double maxPercent)
    {
        // Four rings at quarter steps, each labelled with the whole percent it stands for:
        // MaxPercent 40 gives 10%, 20%, 30% and 40%.
        for (var i = 1; i <= 4; i++)
        {
            var r = radius * i / 4;
            var circle = new Ellipse
            {
                Width = r * 2,
                Height = r * 2,
                Stroke = Brushes.Gray,
                StrokeThickness = 1,
                Opacity = 0.6
            };
            Canvas.SetLeft(circle, centerX - r);
            Canvas.SetTop(circle, centerY - r);
            LcsCanvas.Children.Add(circle);

            var textBlock = new TextBlock
            {
                Text = $"{maxPercent * i / 4:0}%",
                FontSize = 10,
                Foreground = Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Canvas.SetLeft(textBlock, centerX);
            Canvas.SetTop(textBlock, centerY - r - 12);
            LcsCanvas.Children.Add(textBlock);
        }

        var horizontalLine = new Line
        {
            X1 = centerX - radius,
            X2 = centerX + radius,
            Y1 = centerY,
            Y2 = centerY,
            Stroke = Brushes.Gray,
            StrokeThickness = 1,
            Opacity = 0.8
        };
        LcsCanvas.Children.Add(horizontalLine);

        var verticalLine = new Line
        {
            X1 = centerX,
            X2 = centerX,
            Y1 = centerY - radius,
            Y2 = centerY + radius,
            Stroke = Brushes.Gray,
            StrokeThickness = 1,
            Opacity = 0.8
        };
        LcsCanvas.Children.Add(verticalLine);
    }

    private void DrawZoneOutline(double startAngle, double endAngle, double centerX, double centerY, double radius)
    {
        var outline = new Polygon
        {
            Stroke = Brushes.Gray,
            Fill = Brushes.Transparent,
            StrokeThickness = 1,
            Opacity = 0.6
        };

        foreach (var point in CreateSectorPoints(centerX, centerY, radius, startAngle, endAngle))
        {
            outline.Points.Add(point);
        }

        LcsCanvas.Children.Add(outline);
    }

    private void DrawZoneFill(
        LcsZoneData zone,
        double startAngle,
        double endAngle,
        double centerX,
        double centerY,
        double radius,
        double maxPercent)
    {
        // The radius is in proportion to the zone's share of the maximum: 20% with a maximum of 40
        // and radius 100 gives 50. It is clamped to the range 0 to radius.
        var normalized = Math.Max(0, Math.Min(radius, radius * (zone.Percent / maxPercent)));
        var stroke = GetZoneStroke(zone, startAngle, endAngle);
        var fill = GetZoneFill(zone, startAngle, endAngle);

        var area = new Polygon
        {
            Stroke = stroke,
            Fill = fill,
            StrokeThickness = 1
        };

        foreach (var point in CreateSectorPoints(centerX, centerY, normalized, startAngle, endAngle))
        {
            area.Points.Add(point);
        }

        LcsCanvas.Children.Add(area);
    }

    private static Brush GetZoneStroke(LcsZoneData zone, double startAngle, double endAngle)
    {
        // UL's two mirrored sectors take the forward colour on the right and the backward colour
        // on the left; every other uplight zone (UH) uses the uplight stroke.
        return zone.Group switch
        {
            LcsZoneGroup.Forward => Brushes.Red,
            LcsZoneGroup.Backward => Brushes.Blue,
            LcsZoneGroup.Uplight when zone.ZoneId == "UL" => IsRightSide(startAngle, endAngle)
                ? Brushes.Red
                : Brushes.Blue,
            _ => new SolidColorBrush(UplightStrokeColor)
        };
    }

    private static Brush GetZoneFill(LcsZoneData zone, double startAngle, double endAngle)
    {
        return zone.Group switch
        {
            LcsZoneGroup.Forward => new SolidColorBrush(ForwardFillColor),
            LcsZoneGroup.Backward => new SolidColorBrush(BackwardFillColor),
            LcsZoneGroup.Uplight when zone.ZoneId == "UL" => IsRightSide(startAngle, endAngle)
                ? new SolidColorBrush(ForwardFillColor)
                : new SolidColorBrush(BackwardFillColor),
            _ => new SolidColorBrush(UplightFillColor)
        };
    }

    /// <summary>
    /// With 0 pointing down, 90 right and 180 up (see CreateSectorPoints), a non-negative sine
    /// means the right half. UL's 90–100 sector is on the right and its 260–270 sector on the left.
    /// </summary>
    private static bool IsRightSide(double startAngle, double endAngle)
    {
        var midpoint = ((startAngle + endAngle) / 2) * Math.PI / 180;
        return Math.Sin(midpoint) >= 0;
    }

    /// <summary>
    /// Backward zones are reflected to the left, so BL 0–30 is drawn at 330–360. Uplight zones are
    /// drawn on both sides, so UH covers 100–180 and 180–260. Forward zones keep their own angles,
    /// on the right.
    /// </summary>
    private static IEnumerable<(double startAngle, double endAngle)> GetDisplayAnglePairs(LcsZoneData zone)
    {
        if (zone.Group == LcsZoneGroup.Backward)
        {
            return new[] { (360 - zone.EndAngle, 360 - zone.StartAngle) };
        }

        if (zone.Group == LcsZoneGroup.Uplight)
        {
            return new[]
            {
                (zone.StartAngle, zone.EndAngle),
                (360 - zone.EndAngle, 360 - zone.StartAngle),
            };
        }

        return new[] { (zone.StartAngle, zone.EndAngle) };
    }

    private static IEnumerable<Point> CreateSectorPoints(
        double centerX,
        double centerY,
        double radius,
        double startAngle,
        double endAngle)
    {
        // The polygon starts at the centre and follows 11 arc points, then closes back to the
        // centre. A zero radius returns two centre points, which draw nothing visible.
        var points = new List<Point> { new Point(centerX, centerY) };

        if (radius <= 0)
        {
            points.Add(new Point(centerX, centerY));
            return points;
        }

        const int steps = 10;
        for (var i = 0; i <= steps; i++)
        {
            var t = (double)i / steps;
            var angle = (startAngle + ((endAngle - startAngle) * t)) * Math.PI / 180;
            // Sine gives x and cosine gives y, and canvas y grows downward, so 0 degrees points
            // straight down and 90 points right.
            points.Add(new Point(
                centerX + radius * Math.Sin(angle),
                centerY + radius * Math.Cos(angle)));
        }

        return points;
    }

    /// <summary>
    /// Every caller here passes the name explicitly, so one setter can announce dependent
    /// properties as well.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
