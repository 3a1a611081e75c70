using Newtonsoft.Json.Linq;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TaltaTo.WinForms
{
    /// <summary>
    /// One image card of a render task: the picture, a spinner until it is there, and a toolbar to
    /// set it as reference image or delete it. Tag holds the artwork's JObject.
    /// </summary>
    public partial class ImagePanel : UserControl
    {
        private LoginScreen screen;
        private string _image_url;
        private double _spinnerRatio = 0.5;

        public ImagePanel()
        {
            InitializeComponent();
        }

        public void AttatchLoginWindow(LoginScreen window)
        {
            screen = window;
        }

        public event RoutedEventHandler DeleteButtonClick
        {
            add { this.buttonDelete.Click += value; }
            remove { this.buttonDelete.Click -= value; }
        }

        public event RoutedEventHandler SetAsReferImageButtonClick
        {
            add { this.buttonSetRefer.Click += value; }
            remove { this.buttonSetRefer.Click -= value; }
        }

        /// <summary>
        /// Raised with this card as sender when its picture is clicked.
        /// </summary>
        public event MouseButtonEventHandler ImageMouseDown;

        public bool IsPublic { get; set; }

        public Bitmap Image { get; private set; }

        public bool WithToolbar
        {
            get { return this.panelToolbar.Visibility == Visibility.Visible; }
            set { this.panelToolbar.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// The spinner's diameter as a share of the card's width.
        /// </summary>
        public double SpinnerRatio
        {
            get { return _spinnerRatio; }
            set
            {
                _spinnerRatio = value;
                this.spinner.SpinnerRadius = this.ActualWidth * value;
            }
        }

        /// <summary>
        /// Setting it downloads the picture and shows it in place of the spinner.
        /// </summary>
        public string ImageUrl
        {
            get { return _image_url; }
            set
            {
                _image_url = value;
                this.Image = RequestUtils.GetBitmapFromUrl(value);
                this.imageMain.Source = RequestUtils.BitmapToBitmapImage(this.Image);
                this.spinner.Visibility = Visibility.Collapsed;
            }
        }

        public void Fail(string message)
        {
            this.spinner.Visibility = Visibility.Collapsed;
            this.textFail.Text = message;
            this.textFail.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Deletes this card's artwork on the back-end.
        /// </summary>
        public void Delete()
        {
            RequestUtils.DeleteArtwork((string)((JObject)this.Tag)["id"], screen.userAccessToken);
        }

        private void imageMain_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MouseButtonEventHandler h = this.ImageMouseDown;
            if (h != null)
            {
                h(this, e);
            }
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.spinner.SpinnerRadius = e.NewSize.Width * _spinnerRatio;
        }
    }
}
