/*
 * Body shapes for products; the first seven carry a display name and an IsSelectable attribute,
 * with RevitGeometry marked not selectable. Later names alias those values.
 */
using System.ComponentModel.DataAnnotations;

namespace DomainData.Entity.Products
{
	public enum ProductShape
	{
		[Display(Name = "Rectangular Box")]
		[IsSelectable]
		RectangularBox,
		[Display(Name = "Cylinder Along Length")]
		[IsSelectable]
		CylinderLength,
		[Display(Name = "Cylinder Along Width")]
		[IsSelectable]
		CylinderWidth,
		[Display(Name = "Vertical Cylinder")]
		[IsSelectable]
		CylinderHeight,
		[Display(Name = "Spherical")]
		[IsSelectable]
		Spherical,
		[Display(Name = "Other")]
		[IsSelectable]
		Other,
		[Display(Name = "Revit Geometry")]
		[IsSelectable(false)]
		RevitGeometry,
		// Names other parts use for the same shapes.
		Box = RectangularBox,
		Rectangular = RectangularBox,
		XCylinder = CylinderLength,
		YCylinder = CylinderWidth,
		ZCylinder = CylinderHeight,
		Cylinder = CylinderHeight,
		Spheroid = Spherical,
		Revit = RevitGeometry,
		/// <summary>
		/// From here on, members take new values following RevitGeometry and carry no attributes.
		/// </summary>
		Rectangle,
		Cone,
		InvertedCone,
		Cube,
		Ellipsoid,
		Grid,
		Linear,
		Plane,
		Pole,
		Round,
		Square,
		Unspecified
	}
}
