/*
 * Shows photometry: builds a two-entry colour legend in code and starts with a PhotometryViewModel
 * made with null. When a PhotometryViewModel becomes the data context, it is kept and asked to
 * load its candela data. Image buttons open the target in their Tag through the shell.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DomainData.Entity.Products;

namespace UIToolbars.Photometry;

public partial class PhotometryView : UserControl
{
    public PhotometryView()
    {
        InitializeComponent();
        CreateLegend();

        DataContext = new PhotometryViewModel(null);

    }
    /// <summary>
    /// Holds the last PhotometryViewModel seen in DataContextChanged; any other kind of value
    /// leaves it unchanged.
    /// </summary>
    private PhotometryViewModel model;

    private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is PhotometryViewModel newValue)
        {
            model = newValue;
            model.GetCandelaData();
        }
    }

    private void CreateLegend()
    {
        // Blue is labelled 0° and red 90°.
        AddLegendItem("0°", Brushes.Blue);
        AddLegendItem("90°", Brushes.Red);
    }



    // Helper method to add a legend item
    private void AddLegendItem(string text, Brush color)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(5) };
        var rectangle = new Rectangle { Width = 20, Height = 20, Fill = color, Margin = new Thickness(0, 0, 5, 0) };
        var textBlock = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };

        panel.Children.Add(rectangle);
        panel.Children.Add(textBlock);

        LegendPanel.Children.Add(panel);
    }

    private void OnImageButtonClick(object sender, RoutedEventArgs e)
    {
        // Tag must hold a non-blank string. UseShellExecute passes it to whatever the system
        // associates with it, and any exception is caught and dropped, so a failure leaves no
        // message.
        if (sender is Button button)
        {
            // Get the URI from the Tag property
            var uriString = button.Tag as string;

            if (!string.IsNullOrWhiteSpace(uriString))
            {
                try
                {
                    // Open the PDF/file with the default associated application
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = uriString,
                        UseShellExecute = true
                    });
                }
                catch
                {
                }
            }
        }
    }
}
