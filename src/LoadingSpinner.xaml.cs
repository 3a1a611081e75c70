/*
 * Turns two arc shapes, a background arc and a foreground arc drawn on mainCanvas, into a spinner
 * whose properties write straight onto the shapes. Thickness and size are applied to both arcs
 * together, so they stay equal; the colours are set separately.
 */
using Microsoft.Expression.Shapes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TaltaTo.WinForms
{
    /// <summary>
    /// LoadingSpinner.xaml 的交互逻辑
    /// </summary>
    public partial class LoadingSpinner : UserControl
    {
        public LoadingSpinner()
        {
            InitializeComponent();
        }

        public Brush SpinnerBackground
        {
            get
            {
                return this.arcBackground.Fill;
            }

            set {
                this.arcBackground.Fill = value;
            }
        }
        public Brush SpinnerForeground
        {
            get
            {
                return this.arcForeground.Fill;
            }
            set
            {
                this.arcForeground.Fill = value;
            }
        }
        public double SpinnerThickness
        {
            get
            {
                // The getter reads only the foreground arc, which is correct because the setter
                // always sets both arcs to the same value.
                return this.arcForeground.ArcThickness;
            }
            set
            {
                this.arcForeground.ArcThickness = value;
                this.arcBackground.ArcThickness = value;
            }
        }

        public double SpinnerRadius
        {
            get
            {
                // The value becomes the full width and height of the canvas and both arcs, and the
                // getter returns the canvas width.
                return this.mainCanvas.Width;
            }
            set
            {
                this.mainCanvas.Width = value;
                this.mainCanvas.Height = value;
                this.arcForeground.Width = value;
                this.arcForeground.Height = value;
                this.arcBackground.Height = value;
                this.arcBackground.Width = value;
            }
        }
    }
}
