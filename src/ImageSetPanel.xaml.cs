/*
 * Shows one image of an ImageSetPanel at a time as the background of mainBorder, with left and
 * right buttons stepping the index by one. The set and the index are stored on each call, and the
 * panel list is read live from gridImageSet, so deletions there change what the next step shows.
 * The arrows are hidden at either end.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Rhino;
using System;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TaltaTo.WinForms
{
    /// <summary>
    /// ImageViewer.xaml 的交互逻辑
    /// </summary>
    public partial class ImageViewer : UserControl
    {
        private ImageSetPanel imageSetPanel;
        private int currentIndex;
        public ImageViewer()
        {
            InitializeComponent();
        }

        public void ShowImageSetPanelContent(ImageSetPanel panel, int Index)
        {
            currentIndex = Index;
            imageSetPanel = panel;
            mainBorder.Background = Brushes.Transparent;
            if (imageSetPanel != null)
            {

                int c = imageSetPanel.gridImageSet.Children.Count;
                // An out-of-range index leaves the background transparent and the arrow visibility
                // as it was. With four images, index 0 hides the left arrow and index 3 hides the
                // right.
                if (c > 0 && currentIndex >= 0 && currentIndex < c)
                {
                    ImageBrush ib = new ImageBrush(RequestUtils.BitmapToBitmapImage(((ImagePanel)imageSetPanel.gridImageSet.Children[currentIndex]).Image));
                    
                    // UniformToFill fills the border while keeping the aspect ratio, cropping
                    // whatever overflows.
                    ib.Stretch = Stretch.UniformToFill;
                    
                    mainBorder.Background = ib;
                    buttonLeft.Visibility = (currentIndex > 0) ? Visibility.Visible : Visibility.Hidden;
                    buttonRight.Visibility = (currentIndex < c - 1) ? Visibility.Visible : Visibility.Hidden;
                }
            }
        }

        public event RoutedEventHandler ButtonCloseClick
        {
            add
            {
                this.buttonClose.Click += value;
            }
            remove
            {
                this.buttonClose.Click -= value;
            }
        }

        public void ClearContent()
        {
            mainBorder.Background = Brushes.Transparent;
            // Resets both arrows to visible, undoing any hiding from the last shown index.
            buttonRight.Visibility = Visibility.Visible;
            buttonLeft.Visibility = Visibility.Visible;

        }

        private void buttonRight_Click(object sender, RoutedEventArgs e)
        {
            // No bounds check here; an out-of-range index is caught by the range test in
            // ShowImageSetPanelContent.
            this.ShowImageSetPanelContent(this.imageSetPanel, this.currentIndex + 1);
        }

        private void buttonLeft_Click(object sender, RoutedEventArgs e)
        {
            this.ShowImageSetPanelContent(this.imageSetPanel, this.currentIndex - 1);
        }
    }
}
