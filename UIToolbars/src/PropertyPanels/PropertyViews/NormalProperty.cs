/*
 * Shows a vector property as text rounded to two decimals, with a button that requests a flip of
 * the normal. SetPropertyInfo caches the vector and binds the view to itself, so FieldValue is
 * read through data binding.
 */
using System.Windows;
using System.Windows.Controls;
using DomainData.DrawingEntity;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews
{
    /// <summary>
    /// Interaction logic for NormalProperty.xaml
    /// </summary>
    public partial class NormalProperty : BasePropertyView
    {
        private XYZ fieldValue;

        public NormalProperty()
        {
            this.InitializeComponent();
        }

        public override void SetPropertyInfo(PropertyInfo PropertyInfo)
        {
            base.SetPropertyInfo(PropertyInfo);

            if (PropertyInfo == null)
                return;

            if (PropertyInfo.OriginalValue is XYZ vec)
                fieldValue = vec;

            DataContext = this;
        }

        public string FieldValue
        {
            get
            {
                // Example: X=0.5, Y=-1, Z=0.12345 formats as (0.5, -1, 0.12), using the current
                // culture's decimal separator. Mixed selections show placeholders instead.
                if (PropertyInfo != null && PropertyInfo.HasMixedValues())
                    return "(..., ..., ...)";
                else
                    return string.Format("({0:0.##}, {1:0.##}, {2:0.##})", fieldValue.X, fieldValue.Y, fieldValue.Z);
            }
            // Incoming text is discarded; fieldValue is set only in SetPropertyInfo.
            set
            { }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {            
            // Sends a FlipNormal marker rather than a new vector. Nothing happens when no property
            // is set.
            PropertyInfo?.UpdateValue(new FlipNormal());
        }

	    internal class FlipNormal
	    {
	        public bool Flip { get; set; } = true;
	    }
	}
}
