/*
 * A window that shows the image it is given, uses the given title, and closes when the image is
 * clicked.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace UIToolbars.ProductSchedule
{
    /// <summary>
    /// Interaction logic for ImagePreview.xaml
    /// </summary>
    public partial class ImagePreview : Window
    {
        public ImagePreview(ImageSource imagePath, string title)
        {
            InitializeComponent();
            Title = title;
            LoadImage(imagePath);
        }
        void LoadImage(ImageSource imagePath)
        {
            FullImage.Source = imagePath;
        }

        /// <summary>
        /// Any mouse button pressed on the image closes the window.
        /// </summary>
        private void FullImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
    }
}
