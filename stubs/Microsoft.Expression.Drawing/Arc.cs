// Stand-in for the Blend SDK's drawing shapes (Microsoft.Expression.Drawing), which are not served
// on NuGet: only the Arc that src/LoadingSpinner.xaml uses, drawing a ring segment inside its box.
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/expression/2010/drawing", "Microsoft.Expression.Shapes")]

namespace Microsoft.Expression.Shapes
{
    public class Arc : Shape
    {
        private const FrameworkPropertyMetadataOptions Redraw =
            FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender;

        /// <summary>Degrees, clockwise from 12 o'clock.</summary>
        public static readonly DependencyProperty StartAngleProperty = DependencyProperty.Register(
            "StartAngle", typeof(double), typeof(Arc), new FrameworkPropertyMetadata(0.0, Redraw));
        public static readonly DependencyProperty EndAngleProperty = DependencyProperty.Register(
            "EndAngle", typeof(double), typeof(Arc), new FrameworkPropertyMetadata(90.0, Redraw));
        public static readonly DependencyProperty ArcThicknessProperty = DependencyProperty.Register(
            "ArcThickness", typeof(double), typeof(Arc), new FrameworkPropertyMetadata(0.0, Redraw));

        public double StartAngle
        {
            get { return (double)GetValue(StartAngleProperty); }
            set { SetValue(StartAngleProperty, value); }
        }

        public double EndAngle
        {
            get { return (double)GetValue(EndAngleProperty); }
            set { SetValue(EndAngleProperty, value); }
        }

        public double ArcThickness
        {
            get { return (double)GetValue(ArcThicknessProperty); }
            set { SetValue(ArcThicknessProperty, value); }
        }

        protected override Geometry DefiningGeometry
        {
            get
            {
                double width = double.IsNaN(Width) ? ActualWidth : Width;
                double height = double.IsNaN(Height) ? ActualHeight : Height;
                Point center = new Point(width / 2, height / 2);
                Size outer = new Size(width / 2, height / 2);
                Size inner = new Size(Math.Max(0, outer.Width - ArcThickness), Math.Max(0, outer.Height - ArcThickness));
                // A whole ring would start and end on one point, which draws nothing.
                double sweep = Math.Min(EndAngle - StartAngle, 359.99);
                double end = StartAngle + sweep;
                bool large = sweep > 180;

                StreamGeometry geometry = new StreamGeometry();
                using (StreamGeometryContext context = geometry.Open())
                {
                    context.BeginFigure(PointAt(center, outer, StartAngle), true, true);
                    context.ArcTo(PointAt(center, outer, end), outer, 0, large, SweepDirection.Clockwise, true, false);
                    context.LineTo(PointAt(center, inner, end), true, false);
                    context.ArcTo(PointAt(center, inner, StartAngle), inner, 0, large, SweepDirection.Counterclockwise, true, false);
                }
                geometry.Freeze();
                return geometry;
            }
        }

        private static Point PointAt(Point center, Size radius, double degrees)
        {
            double radians = degrees * Math.PI / 180;
            return new Point(center.X + radius.Width * Math.Sin(radians), center.Y - radius.Height * Math.Cos(radians));
        }
    }
}
