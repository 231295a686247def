/*
 * Tracks a bounding box of added points and keeps a fixed-size random sample of them, from which
 * it derives an outlier-filtered average, radius, center and corners. Reading Average filters the
 * sample and caches the results. Center, Radius and GetBoxCorners use those results only after
 * Average has run and the point count exceeds the sample size.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainData.DrawingEntity
{
    public class BoundingBoxCentriod : BoundingBox
    {
        private readonly List<XYZ> sampledPoints = new();

        private readonly Random random = new Random();

        private const int ReservoirSize = 4096;

        private bool DoSampling => pointCount > ReservoirSize;

        private XYZ? _average = null;

        private double? _radius = null;

        private BoundingBox _nintyFivePercent;

        /// <summary>
        /// Once the sample is full, each new point replaces a random slot with probability
        /// ReservoirSize / pointCount, so the sample never grows past 4096.
        /// </summary>
        public override void Add(XYZ vec)
        {
            base.Add(vec);
            // Clears the cached average and radius so the next read of Average recomputes them.
            if (_average != null)
            {
                _average = null;
                _radius = null;
            }
            if (sampledPoints.Count < ReservoirSize)
            {
                sampledPoints.Add(vec);
            }
            else
            {
                int j = random.Next(pointCount);
                if (j < ReservoirSize)
                {
                    sampledPoints[j] = vec;
                }
            }
        }

        public override XYZ Average { 
            get 
            {
                // Below 10 samples, the base average is returned and nothing is cached or
                // filtered.
                if (sampledPoints.Count < 10) 
                {
                    return base.Average;
                }
                if (_average != null)
                {
                    return _average.Value;
                }
                // The filter measures distances from the unfiltered base average, and the
                // surviving points stay sorted by that distance.
                var points = Filter_StandardDeviation(sampledPoints, base.Average);
                _nintyFivePercent = new (points);
                _average = new XYZ(
                    points.Average(p => p.X),
                    points.Average(p => p.Y),
                    points.Average(p => p.Z));
                // points[^1] is the kept point farthest from the base average, so the radius is
                // measured from the filtered average to it.
                _radius = XYZ.Distance(_average.Value, points[^1]);
                return _average.Value;
            } 
        }

        public override XYZ Center 
        {
            get 
            {
                if (_nintyFivePercent == null || !DoSampling)
                {
                    return base.Center;
                }
                return _nintyFivePercent.Center;
            }
        }

        public override double Radius 
        {
            get
            {
                if (_radius != null && DoSampling)
                {
                    return _radius.Value;
                }
                return base.Radius;
            }
        }

        public override List<XYZ> GetBoxCorners()
        {
            return _nintyFivePercent == null || !DoSampling ? base.GetBoxCorners() : _nintyFivePercent.GetBoxCorners();
        }

        /// <summary>
        /// Keeps the nearest fraction of points, truncating the count; for example, 100 points at
        /// 0.95 keep the 95 nearest.
        /// </summary>
        static XYZ[] Filter_Threshold(List<XYZ> points, XYZ center, double threshold = 0.95)
        {
            var pd = points
                .Select(p => new PointDistance(p, XYZ.Distance(p, center)))
                .OrderBy(pd => pd.Distance)
                .ToList();
            int count = (int)(pd.Count * threshold);
            var good = pd.Take(count).Select(pd => pd.Point).ToArray();
            return good;
        }

        /// <summary>
        /// With 8 points, the quartiles are the sorted distances at index 2 and 6. Points beyond
        /// the upper quartile plus 1.5 times the gap between the quartiles are dropped. There is no
        /// lower cut.
        /// </summary>
        static XYZ[] Filter_IQR(List<XYZ> points, XYZ center)
        {
            var pd = points
                .Select(p => new PointDistance(p, XYZ.Distance(p, center)))
                .OrderBy(pd => pd.Distance)
                .ToList();
            var distence = pd.Select(pd => pd.Distance).OrderBy(d => d).ToArray();
            var count = distence.Length;
            var lowerIndex = count / 4;
            var upperIndex = count * 3 / 4;
            var lowerBound = distence[lowerIndex];
            var upperBound = distence[upperIndex];
            var IQR = upperBound - lowerBound;
            var threshold = upperBound + 1.5 * IQR;
            var good = pd.Where(pd => pd.Distance <= threshold).Select(pd => pd.Point).ToArray();

            return good;
        }

        /// <summary>
        /// Keeps points whose distance lies within 2.5 population standard deviations of the mean
        /// distance; for example, a mean of 10 and sigma of 2 keep distances from 5 to 15.
        /// </summary>
        static XYZ[] Filter_StandardDeviation(List<XYZ> points, XYZ center)
        {
            var pd = points
                .Select(p => new PointDistance(p, XYZ.Distance(p, center)))
                .OrderBy(pd => pd.Distance)
                .ToList();
            var distence = pd.Select(pd => pd.Distance).ToArray();
            var mean = distence.Average();
            var sigma = Math.Sqrt(distence.Average(d => Math.Pow(d - mean, 2)));
            var threshold = mean + 2.5 * sigma;
            var minThreshold = mean - 2.5 * sigma;
            var good = pd.Where(pd => pd.Distance <= threshold && pd.Distance >= minThreshold).Select(pd => pd.Point).ToArray();

            return good;
        }

        private readonly record struct PointDistance(XYZ Point, double Distance);
    }
}
