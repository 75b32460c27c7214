/*
 * Builds a pie-slice geometry from the start angle, sweep angle, sweep unit, radius and center
 * dependency properties and exposes it through the read-only Geometry property. Each defining
 * property registers DefiningPropertyChanged, which rebuilds the geometry with CreateGeometry on
 * every change. WPF does not run that callback for default values, so Geometry stays
 * Geometry.Empty until one of them is first set. The double-valued properties reject NaN and
 * infinities through IsValidDouble.
 */
namespace QuateRo.UI {
  using System.Windows;
  using System.Windows.Media;
  public class PieGeometryProvider : FrameworkElement {
    public double StartAngle {
      get { return (double)GetValue(StartAngleProperty); }
      set { SetValue(StartAngleProperty, value); }
    }

    public double SweepAngle {
      get { return (double)GetValue(SweepAngleProperty); }
      set { SetValue(SweepAngleProperty, value); }
    }

    public SweepAngleUnit SweepAngleUnit {
      get { return (SweepAngleUnit)GetValue(SweepAngleUnitProperty); }
      set { SetValue(SweepAngleUnitProperty, value); }
    }

    public double Radius {
      get { return (double)GetValue(RadiusProperty); }
      set { SetValue(RadiusProperty, value); }
    }

    public Point Center {
      get { return (Point)GetValue(CenterProperty); }
      set { SetValue(CenterProperty, value); }
    }

    /// <summary>
    /// Receives the boxed value WPF is about to store; returning false makes the assignment throw
    /// instead of storing it.
    /// </summary>
    private static bool IsValidDouble(object o) {
      double d = (double)o;
      return !(double.IsInfinity(d) || double.IsNaN(d));
    }

    private static void DefiningPropertyChanged(object sender,
        DependencyPropertyChangedEventArgs e) {
      PieGeometryProvider provider = sender as PieGeometryProvider;
      provider.Geometry = provider.CreateGeometry();
    }

    private Geometry CreateGeometry() {
      double fullTurn, conversionFactor;
      // StartAngle is always read in degrees; this unit applies only to SweepAngle.
      switch (SweepAngleUnit) {
      case SweepAngleUnit.Degree:
        fullTurn = 360;
        conversionFactor = System.Math.PI / 180;
        break;
      case SweepAngleUnit.Radian:
        fullTurn = 2 * System.Math.PI;
        conversionFactor = 1;
        break;
      case SweepAngleUnit.Fraction:
        fullTurn = 1;
        conversionFactor = 2 * System.Math.PI;
        break;
      // An undefined enum value reaches this branch, since SweepAngleUnit has no validation
      // callback.
      default:
        return Geometry.Empty;
      }
      Point center = Center;
      double radius = Radius;
      // Negated so that a positive SweepAngle turns clockwise on screen, matching the Clockwise
      // direction chosen for negative values below.
      double sweepAngle = -Helpers.Mod(SweepAngle, fullTurn) * conversionFactor;
      // A nonzero sweep that reduces to zero, such as 360 degrees, or one within 0.001 radians of
      // a full turn, draws a whole circle. An arc whose start and end points coincide would draw
      // nothing. A SweepAngle of exactly 0 falls through and gives a slice with no area.
      if (sweepAngle == 0 && SweepAngle != 0 ||
          System.Math.Abs(sweepAngle) >= 2 * System.Math.PI - 0.001) {
        return new EllipseGeometry(center, radius, radius);
      }
      // Y is subtracted because the WPF y axis points down. For example, StartAngle 90 with the
      // default Center (0.5, 0.5) and Radius 0.5 gives a start point of (0.5, 0), the top of the
      // circle.
      double startAngle = Helpers.Mod(StartAngle, 360) * System.Math.PI / 180;
      Point startPoint = new Point(
          center.X + System.Math.Cos(startAngle) * radius,
          center.Y - System.Math.Sin(startAngle) * radius);
      Point endPoint = new Point(
          center.X + System.Math.Cos(startAngle + sweepAngle) * radius,
          center.Y - System.Math.Sin(startAngle + sweepAngle) * radius);

      StreamGeometry sg = new StreamGeometry();
      using (StreamGeometryContext ctx = sg.Open()) {
        // The figure is filled and closed, so the arc's end joins back to the center and forms the
        // wedge.
        ctx.BeginFigure(center, true, true);
        ctx.LineTo(startPoint, true, true);
        // The large-arc flag picks the longer of the two arcs between the points whenever the
        // sweep exceeds half a turn.
        ctx.ArcTo(endPoint,
            new Size(radius, radius),
            0,
            System.Math.Abs(sweepAngle) > System.Math.PI,
            sweepAngle >= 0 ? SweepDirection.Counterclockwise :
                              SweepDirection.Clockwise,
            true,
            true);
      }

      return sg;
    }

    public static readonly DependencyProperty StartAngleProperty =
        DependencyProperty.Register("StartAngle", typeof(double),
            typeof(PieGeometryProvider),
            new FrameworkPropertyMetadata(/** default value */0.0,
                new PropertyChangedCallback(DefiningPropertyChanged)),
            new ValidateValueCallback(IsValidDouble));

    public static readonly DependencyProperty SweepAngleProperty =
        DependencyProperty.Register("SweepAngle", typeof(double),
            typeof(PieGeometryProvider),
            new FrameworkPropertyMetadata(/** default value */0.0,
                new PropertyChangedCallback(DefiningPropertyChanged)),
            new ValidateValueCallback(IsValidDouble));

    /// <summary>
    /// Together with the default Center, this describes a circle filling the square from (0, 0) to
    /// (1, 1).
    /// </summary>
    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.Register("Radius", typeof(double),
            typeof(PieGeometryProvider),
            new FrameworkPropertyMetadata(/** default value */0.5,
                new PropertyChangedCallback(DefiningPropertyChanged)),
            new ValidateValueCallback(IsValidDouble));

    public static readonly DependencyProperty SweepAngleUnitProperty =
        DependencyProperty.Register("SweepAngleUnit", typeof(SweepAngleUnit),
            typeof(PieGeometryProvider),
            new FrameworkPropertyMetadata(/** default value */SweepAngleUnit.Degree,
                new PropertyChangedCallback(DefiningPropertyChanged)));

    public static readonly DependencyProperty CenterProperty =
        DependencyProperty.Register("Center", typeof(Point),
            typeof(PieGeometryProvider),
            new FrameworkPropertyMetadata(/** default value */new Point(0.5, 0.5),
                new PropertyChangedCallback(DefiningPropertyChanged)));

    /// <summary>
    /// Keeping the key private means only this class's private setter can change Geometry.
    /// </summary>
    private static readonly DependencyPropertyKey GeometryPropertyKey =
        DependencyProperty.RegisterReadOnly("Geometry", typeof(Geometry),
            typeof(PieGeometryProvider),
            new UIPropertyMetadata(/** default value */Geometry.Empty));

    public static readonly DependencyProperty GeometryProperty =
        GeometryPropertyKey.DependencyProperty;

    public Geometry Geometry {
      get { return (Geometry)GetValue(GeometryProperty); }
      private set { SetValue(GeometryPropertyKey, value); }
    }
  }

}
