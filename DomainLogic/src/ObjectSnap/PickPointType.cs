/*
 * Lists the snap kinds a picked point can have, each with a fixed integer value and a label read
 * through the DataAnnotations Display attribute.
 */
using System.ComponentModel.DataAnnotations;

namespace DomainLogic.ObjectSnap
{
    public enum PickPointType
    {
        [Display(Name = "Absolute")]
        ABS = 0,
        [Display(Name = "End Point")]
        END = 1,
        [Display(Name = "Midpoint")]
        MIDDLE = 2,
        [Display(Name = "Basepoint")]
        CENTER = 3,
        [Display(Name = "On Object")]
        ON = 4,
        [Display(Name = "Quadrant")]
        QUADRANT = 5,
        [Display(Name = "Intersection")]
        INTERSECTION = 6,
        [Display(Name = "Perpendicular")]
        PERPENDICULAR = 7,
        [Display(Name = "On Line")]
        ON_LINE = 8,
        [Display(Name = "Ortho")]
        ORTHO = 9,
        [Display(Name = "Increment")]
        INCREMENT = 10,
        [Display(Name = "Set Distance")]
        DISTANCE = 11,
        [Display(Name = "Grid")]
        GRID = 12,
        [Display(Name = "Ceiling Grid")]
        CEILINGGRID = 13,
        [Display(Name = "On Edge")]
        EDGE = 14,
        [Display(Name = "On Surface")]
        ON_SURFACE = 15,
        [Display(Name = "Fixed")]
        FIXED = 16,
        // Names other commands use for the same values: no snap is an absolute point, and the
        // rounded and fixed lengths of the increment snap.
        NONE = ABS,
        /// <summary>
        /// Aliases share values, so None, NONE, NOPOINT and ABS are all 0, and CUSTOM is 10;
        /// ToString on such a value may return any of the shared names, and only the first-listed
        /// members carry a Display label.
        /// </summary>
        None = ABS,
        NOPOINT = ABS,
        CUSTOM = INCREMENT,
        CUSTOM_DIST = DISTANCE
    }
}
