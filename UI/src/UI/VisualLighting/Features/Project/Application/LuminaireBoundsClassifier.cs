using Autodesk.Revit.DB;

namespace UI.VisualLighting.Features.Project.Application
{
    /// <summary>Whether a lighting fixture stands inside a view's section box.</summary>
    public static class LuminaireBoundsClassifier
    {
        /// <summary>
        /// False when the fixture has no location point (it cannot be placed, so it counts neither
        /// way); otherwise true, with <paramref name="isInside"/> telling whether the point lies in
        /// the box (its transform applied). Without a box every placed fixture is inside.
        /// </summary>
        public static bool TryIsInside(FamilyInstance fixture, BoundingBoxXYZ? sectionBox, out bool isInside)
        {
            isInside = false;
            if (fixture?.Location is not LocationPoint location || location.Point == null)
                return false;

            if (sectionBox == null)
            {
                isInside = true;
                return true;
            }

            var local = (sectionBox.Transform ?? Transform.Identity).Inverse.OfPoint(location.Point);
            isInside = local.X >= sectionBox.Min.X && local.X <= sectionBox.Max.X
                && local.Y >= sectionBox.Min.Y && local.Y <= sectionBox.Max.Y
                && local.Z >= sectionBox.Min.Z && local.Z <= sectionBox.Max.Z;
            return true;
        }
    }
}
