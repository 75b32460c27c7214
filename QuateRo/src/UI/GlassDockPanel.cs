/*
 * Lays out children in order along the panel's edges, the way a dock panel does, and hands the
 * space left over to the glass of the enclosing root. MeasureOverride gives each child whatever
 * earlier siblings have not taken. ArrangeOverride replays the same order but arranges each child
 * only when the next one is reached, so the last child can be given the whole remaining rectangle.
 * After arranging, the band outside the remaining area becomes the margins set on the root
 * returned by Glass.GetGlassedRoot, when there is one.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuateRo.UI
{
    public class GlassDockPanel : Panel
    {
        /// <summary>
        /// Reuses DockPanel's attached Dock property with Left as the default, so a child with no
        /// Dock set docks left. A change re-measures the parent panel through
        /// OnDockPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty DockProperty =
            DockPanel.DockProperty.AddOwner(typeof(GlassDockPanel),
            new FrameworkPropertyMetadata(Dock.Left, OnDockPropertyChanged));

        /// <summary>
        /// A change only triggers a new arrange, because measuring ignores this flag: the last
        /// child takes its share in MeasureOverride either way.
        /// </summary>
        public static readonly DependencyProperty LastChildFillProperty =
            DockPanel.LastChildFillProperty.AddOwner(typeof(GlassDockPanel),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// Set at the end of each arrange to the rectangle left free inside the docked children.
        /// </summary>
        private Rect centerRect;

        public static void SetDock(UIElement element, Dock dock)
        {
            if (element == null) {
                throw new ArgumentNullException("element");
            }
            element.SetValue(DockProperty, dock);
        }

        [AttachedPropertyBrowsableForChildren]
        public static Dock GetDock(UIElement element)
        {
            if (element == null) {
                throw new ArgumentNullException("element");
            }
            return (Dock)element.GetValue(DockProperty);
        }

        private static void OnDockPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            var element = sender as UIElement;
            if (element == null) {
                return;
            }

            // Only a child whose visual parent is a GlassDockPanel causes a new measure; anywhere
            // else the change is ignored.
            var dp = VisualTreeHelper.GetParent(element) as GlassDockPanel;
            if (dp != null)
            {
                dp.InvalidateMeasure();
            }
        }

        public bool LastChildFill
        {
            get { return (bool)GetValue(LastChildFillProperty); }
            set { SetValue(LastChildFillProperty, value); }
        }

        protected override Size MeasureOverride(Size constraint) {
            var totalConstraintLostToSiblings = new Size();
            var totalDesiredSize = new Size();

            var children = InternalChildren;
            for (int i = 0; i < children.Count; i++)
            {
                var element = children[i];
                if (element == null) {
                    continue;
                }

                // This is the amount of space not used by our other "local" siblings
                var remainingConstraint = new Size(Math.Max(0.0, constraint.Width - totalConstraintLostToSiblings.Width),
                                                  Math.Max(0.0, constraint.Height - totalConstraintLostToSiblings.Height));
                // Both remaining dimensions are clamped at zero, so children after an overflow are
                // measured with 0 rather than a negative size.
                element.Measure(remainingConstraint);

                var childDesiredSize = element.DesiredSize;

                switch (GetDock(element))
                {
                    case Dock.Left:
                    case Dock.Right:
                        // Left and Right children take width from later siblings. The height they
                        // need is what earlier Top and Bottom children took plus this child's own
                        // height.
                        totalDesiredSize.Height = Math.Max(totalDesiredSize.Height, totalConstraintLostToSiblings.Height + childDesiredSize.Height);
                        totalConstraintLostToSiblings.Width += childDesiredSize.Width;
                        break;

                    case Dock.Top:
                    case Dock.Bottom:

                        // Mirror of the Left/Right case: width needed is the width already lost to
                        // the sides plus this child's width, and the child's height is taken from
                        // later siblings.
                        totalDesiredSize.Width = Math.Max(totalDesiredSize.Width, totalConstraintLostToSiblings.Width + childDesiredSize.Width);
                        totalConstraintLostToSiblings.Height += childDesiredSize.Height;
                        break;

                    default:
                        break;
                }
            }

            // Covers both the tallest or widest single stack and the sum of everything docked.
            // With a 400x300 constraint, a Left child of 100x80 and then a Top child of 200x50
            // lose 100 by 50 and desire 300 by 80, so the panel asks for 300x80.
            return new Size(Math.Max(totalDesiredSize.Width, totalConstraintLostToSiblings.Width), Math.Max(totalDesiredSize.Height, totalConstraintLostToSiblings.Height));
        }

        /// <summary>
        /// Trace for 400x300 with a Left child 100 wide, a Top child 50 high and a last filling
        /// child: the Left child gets (0,0,100,300), the Top child (100,0,300,50), and the last
        /// child (100,50,300,250).
        /// </summary>
        protected override Size ArrangeOverride(Size arrangeSize) {
            var remainingRect = new Rect(0, 0, arrangeSize.Width, arrangeSize.Height);
            double accumulatedLeft = 0.0;
            double accumulatedTop = 0.0;
            double accumulatedRight = 0.0;
            double accumulatedBottom = 0.0;

            // Looked up once before the loop; a null result skips the margin update at the end.
            var glassedParent = Glass.GetGlassedRoot(this);

            UIElement prevChild = null;

            var centerRect = remainingRect;

            var children = InternalChildren;
            for (int i = 0; i < children.Count; i++) {
                var element = children[i];
                if (element == null) {
                    continue;
                }

                // A child is arranged on the next iteration, once it is known not to be last. Null
                // children are skipped without breaking this chain.
                if (prevChild != null)
                {
                    prevChild.Arrange(centerRect);
                }

                prevChild = element;
                var childDesiredSize = prevChild.DesiredSize;
                // This is the space still free before this child docks; if the child turns out to
                // be last, it is the rectangle a filling child gets.
                remainingRect = new Rect(accumulatedLeft, accumulatedTop,
                                         Math.Max(0.0, arrangeSize.Width - (accumulatedLeft + accumulatedRight)),
                                         Math.Max(0.0, arrangeSize.Height - (accumulatedTop + accumulatedBottom)));
                centerRect = remainingRect;

                switch (GetDock(prevChild))
                {
                    case Dock.Left:
                        accumulatedLeft += childDesiredSize.Width;
                        centerRect.Width = childDesiredSize.Width;
                        break;

                    case Dock.Top:
                        accumulatedTop += childDesiredSize.Height;
                        centerRect.Height = childDesiredSize.Height;
                        break;

                    case Dock.Right:
                        accumulatedRight += childDesiredSize.Width;
                        // Right and Bottom children sit against the far edge, placed back from the
                        // arrange size by everything docked on that side so far.
                        centerRect.X = Math.Max(0.0, arrangeSize.Width - accumulatedRight);
                        centerRect.Width = childDesiredSize.Width;
                        break;

                    case Dock.Bottom:
                        accumulatedBottom += childDesiredSize.Height;
                        centerRect.Y = Math.Max(0.0, arrangeSize.Height - accumulatedBottom);
                        centerRect.Height = childDesiredSize.Height;
                        break;

                    default:
                        break;
                }
            }

            if (prevChild != null)
            {
                if (LastChildFill)
                {
                    // Filling: the last child gets the whole area that was free before it docked,
                    // so it is not counted in the glass margins.
                    centerRect = remainingRect;
                }
                else
                {
                    // Not filling: the last child keeps its docked slot, and the free area is
                    // recomputed after its share, so the glass margins include it.
                    remainingRect = new Rect(accumulatedLeft, accumulatedTop,
                                             Math.Max(0.0, arrangeSize.Width - (accumulatedLeft + accumulatedRight)),
                                             Math.Max(0.0, arrangeSize.Height - (accumulatedTop + accumulatedBottom)));
                }
                prevChild.Arrange(centerRect);
            }

            if (glassedParent != null)
            {
                // Each margin is the distance from an edge to the free area; in the 400x300 trace
                // they are 100, 50, 0 and 0.
                Glass.SetMargins(glassedParent, new Thickness(remainingRect.X, remainingRect.Y,
                                                              arrangeSize.Width - remainingRect.Right,
                                                              arrangeSize.Height - remainingRect.Bottom));
            }

            this.centerRect = remainingRect;
            return arrangeSize;
        }
    }
}
