using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuateRo.UI
{
    /// <summary>
    /// Canvas is broken.  Use this instead as a workaround.
    /// </summary>
    public class SimpleCanvas : Panel
    {
        #region Layout
        /// <summary>
        /// Measures the child elements of a <see cref="T:System.Windows.Controls.Canvas"/> in anticipation of arranging them during the <see cref="M:System.Windows.Controls.Canvas.ArrangeOverride(System.Windows.Size)"/> pass.
        /// </summary>
        /// <returns>
        /// The size that this <see cref="T:System.Windows.Controls.Canvas"/> determines it needs during layout, based on its calculations of child object allotted sizes.
        /// </returns>
        /// <param name="availableSize">The available size that parent elements can give to child elements.</param>
        protected override Size MeasureOverride(Size availableSize)
        {
            // Children are measured with unbounded space so each reports its natural size,
            // independent of the panel's own constraint.
            Size canvasDesiredSize = new Size( double.PositiveInfinity, double.PositiveInfinity );
            Size resultSize = new Size();
            
            // The panel asks for the bounding box of all children from the origin; a child at Left
            // 10 with width 50 and another at Left 0 with width 30 give a desired width of 60.
            foreach( UIElement element in InternalChildren ) {
                element.Measure( canvasDesiredSize );
                Point location = GetLocation( element );
                // Negative positions do not shrink the result, since the width and height start at
                // zero.
                resultSize.Width = System.Math.Max( resultSize.Width,
                                                    location.X + element.DesiredSize.Width );
                resultSize.Height = System.Math.Max( resultSize.Height,
                                                     location.Y + element.DesiredSize.Height );
            }
            return resultSize;
        }

        /// <summary>
        /// When overridden in a derived class, positions child elements and determines a size for a <see cref="T:System.Windows.FrameworkElement"/> derived class. 
        /// </summary>
        /// <returns>
        /// The actual size that is used after the element is arranged in layout.
        /// </returns>
        /// <param name="finalSize">The final area within the parent that this object should use to arrange itself and its children.</param>
        protected override Size ArrangeOverride(Size finalSize)
        {
            // Each child gets exactly its desired size at its position; finalSize is ignored for
            // placement, so children are not stretched or clipped by the panel.
            foreach( UIElement element in InternalChildren ) {
                Point location = GetLocation( element );
                element.Arrange( new Rect( location, element.DesiredSize ) );
            }

            return finalSize;
        }

        /// <summary>
        /// An unset Left or Top is NaN and counts as 0; unlike Canvas, Right and Bottom are not
        /// consulted.
        /// </summary>
        private static Point GetLocation( DependencyObject elem )
        {
            Point location = new Point();
            double x = GetLeft( elem );
            if( !double.IsNaN( x ) ) {
                location.X = x;
            }

            double y = GetTop( elem );
            if( !double.IsNaN( y ) ) {
                location.Y = y;
            }

            return location;
        }
        #endregion

        #region Positioning
        /// <summary>
        /// Identifies the Left attached property.
        /// </summary>
        /// <returns>
        /// The identifier for the Left attached property.
        /// </returns>
        public static readonly DependencyProperty LeftProperty = Canvas.LeftProperty.AddOwner( typeof( SimpleCanvas ),
                                                                                               new FrameworkPropertyMetadata(
                                                                                                   double.NaN,
                                                                                                   OnPositionChanged ) );
        /// <summary>
        /// Gets the value of the Left attached property from a specified <see cref="T:System.Windows.Controls.Canvas"/> element.
        /// </summary>
        /// <returns>
        /// The value of the Left attached property for the specified <see cref="T:System.Windows.Controls.Canvas"/> element. If not set, return <see cref="F:System.Double.NaN"/>.
        /// </returns>
        /// <param name="obj">The element from which the property value is read.</param>
        public static double GetLeft( DependencyObject obj ) { return ( double )obj.GetValue( LeftProperty ); }

        /// <summary>
        /// Sets the value of the Left attached property to a specified <see cref="T:System.Windows.Controls.Canvas"/> element.
        /// </summary>
        /// <param name="obj">The element to which the attached property is written.</param>
        /// <param name="value">The needed Left value.</param>
        public static void SetLeft( DependencyObject obj, double value ) { obj.SetValue( LeftProperty, value ); }

        /// <summary>
        /// Identifies the Top attached property.
        /// </summary>
        /// <returns>
        /// The identifier for the Top XAML attached property.
        /// </returns>
        public static readonly DependencyProperty TopProperty = Canvas.TopProperty.AddOwner( typeof( SimpleCanvas ),
                                                                                             new FrameworkPropertyMetadata(
                                                                                                 double.NaN,
                                                                                                 OnPositionChanged ) );
        /// <summary>
        /// Gets the value of the Top attached property from a specified <see cref="T:System.Windows.Controls.Canvas"/> element.
        /// </summary>
        /// <returns>
        /// The value of the Top attached property. If the attached property is not set, the return value is <see cref="F:System.Double.NaN"/>.
        /// </returns>
        /// <param name="obj">The element from which the property value is read.</param>
        public static double GetTop( DependencyObject obj ) { return ( double )obj.GetValue( TopProperty ); }

        /// <summary>
        /// Sets the value of the Top attached property to a specified <see cref="T:System.Windows.Controls.Canvas"/> element.
        /// </summary>
        /// <param name="obj">The element to which the attached property is written.</param>
        /// <param name="value">The needed Top value.</param>
        public static void SetTop( DependencyObject obj, double value ) { obj.SetValue( TopProperty, value ); }

        /// <summary>
        /// Only a direct visual child of a SimpleCanvas triggers a re-arrange; a change on any
        /// other element is ignored.
        /// </summary>
        private static void OnPositionChanged( DependencyObject sender, DependencyPropertyChangedEventArgs e )
        {
            var elem = sender as UIElement;
            if( elem == null ) return;

            var canvas = VisualTreeHelper.GetParent( elem ) as SimpleCanvas;
            if( canvas != null ) {
                // The panel's desired size depends on its children's positions, so it is measured
                // again, and then arranged.
                canvas.InvalidateMeasure();
            }
        }
        #endregion
    }
}
