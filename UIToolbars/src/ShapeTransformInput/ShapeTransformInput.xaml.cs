/*
 * Code-behind for a user control; the constructor only loads the XAML-defined content and holds no
 * other logic.
 */
using System.Windows;
using System.Windows.Controls;
using DomainData.Entity.Products;

namespace UIToolbars.ShapeTransformInput
{
  /// <summary>
  /// Interaction logic for ShapeTransformInput.xaml
  /// </summary>
  public partial class ShapeTransformInput : UserControl
  {
    public ShapeTransformInput()
    {
      InitializeComponent();
    }
  }
}
