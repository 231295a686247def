/*
 * Wraps one or more XYZ points in an array, either a single point or a copy of a list's items;
 * IsPerpendicular is true whenever that array holds at least one point.
 */
using DomainData.DrawingEntity;
using System.Collections.Generic;
using System.Linq;

namespace DomainLogic.ObjectSnap
{
    public class AlignmentPoint
    {
        public AlignmentPoint(XYZ point)
        {
            this.Points = [point];
        }

        public AlignmentPoint(IList<XYZ> points)
        {
            this.Points = points.ToArray();
        }

        public bool IsPerpendicular => this.Points.Length != 0;

        public XYZ[] Points { get; set; }
    }
}
