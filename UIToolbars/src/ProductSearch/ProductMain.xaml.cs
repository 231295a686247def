/*
 * Code-behind for the main product view, which feeds IES files into the bound ProductMainViewModel
 * and lets a thumb resize the left column. Files can come from a file dialog or from drag and
 * drop, and both paths pass an array of file paths to ImportLocalFiles. Neither path does anything
 * when the DataContext is another type.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using UIToolbars.ProductSearch.Main;

namespace UIToolbars.ProductSearch
{
    /// <summary>
    /// Interaction logic for ProductMain.xaml
    /// </summary>
    public partial class ProductMain : UserControl
    {
        public ProductMain()
        {
            InitializeComponent();
        }

        private void LocalFileBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ProductMainViewModel model)
            {
                var dialog = new OpenFileDialog
                {
                    Filter = "IES Files (*.ies)|*.ies",
                    Multiselect = true
                };

                if (!string.IsNullOrEmpty(model.Settings.LastIesFolder))
                {
                    // The dialog starts in the directory portion of the stored LastIesFolder path.
                    dialog.InitialDirectory = Path.GetDirectoryName(model.Settings.LastIesFolder);
                }

                if (dialog.ShowDialog() == true)
                {
                    model.ImportLocalFiles(dialog.FileNames);
                }
            }
        }

        private void UserControl_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                if (DataContext is ProductMainViewModel model)
                {
                    // FileDrop data is an array of full paths, one per dropped item.
                    var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    model.ImportLocalFiles(files);
                }
            }
        }

        private void UserControl_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Signals a copy so the cursor shows that dropped files are accepted.
                e.Effects = DragDropEffects.Copy;
            }
        }

        private void ResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Example: a width of 250 dragged by +80 gives 330, which becomes 300 if MaxWidth is
            // 300. SetCurrentValue then changes the width without removing any binding or style on
            // it.
            double newWidth = LeftColumn.ActualWidth + e.HorizontalChange;

            // Clamp between min and max width
            newWidth = Math.Clamp(newWidth, LeftColumn.MinWidth, LeftColumn.MaxWidth);

            // Apply new width
            LeftColumn.SetCurrentValue(ColumnDefinition.WidthProperty, new GridLength(newWidth));
        }
    }
}
