/*
 * Polyline3 that also carries a category id. Its overridden Color is hidden from the property
 * grid.
 */
using System.Drawing;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using DeepCopy;
using DomainData.Display;

namespace DomainData.DrawingEntity;

[DisplayName("Polyline")]
public class RevitPolyline3 : Polyline3, IRevitCategory {
    public RevitPolyline3(IList<XYZ> points, Guid drawingId) : base(points, drawingId) { }

    private RevitPolyline3() { }

    [Browsable(false)]
    [Display(Name = "Color", Order = 3)]
    public override Color Color { get; set; }

    /// <summary>
    /// The category id is shown only under the DEBUG category.
    /// </summary>
    [DisplayName("Category")]
    [Category("DEBUG")]
    public Guid RevitCategoryId { get; set; }
}
