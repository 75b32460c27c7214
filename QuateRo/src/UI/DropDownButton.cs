using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace QuateRo.UI
{
    /// <summary>
    /// This control displays a drop down button with an options icon.
    /// </summary>
    public class DropDownButton : ToggleButton
    {
        /// <summary>
        /// Instantiates the control with its default style.
        /// </summary>
        static DropDownButton()
        {
            // Subclasses the ToggleButton so that its checked state mirrors whether the menu is
            // open.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DropDownButton),
                new FrameworkPropertyMetadata(typeof(DropDownButton)));
            // Overrides the ContextMenu metadata so this button learns when the menu is replaced
            // and can move its Closed handler.
            ContextMenuProperty.OverrideMetadata(typeof(DropDownButton),
                new FrameworkPropertyMetadata((s, e) => (s as DropDownButton).OnContextMenuChanged(e)));
        }

        private void OnContextMenuChanged(DependencyPropertyChangedEventArgs e)
        {
            ContextMenu oldMenu = e.OldValue as ContextMenu;
            if(oldMenu != null)
            {
                // Detaching from the old menu stops its Closing from unchecking this button
                // afterwards.
                oldMenu.Closed -= menu_Closed;
            }
            ContextMenu newMenu = e.NewValue as ContextMenu;
            if(newMenu != null)
            {
                newMenu.Closed += menu_Closed;
            }

            // If the new menu is not open, the button is unchecked so it does not stay pressed
            // with nothing showing.
            if(IsChecked != false && (newMenu == null || !newMenu.IsOpen))
            {
                IsChecked = false;
            }
        }

        private void menu_Closed(object sender, RoutedEventArgs e)
        {
            // Closing the menu in any way, including clicking elsewhere, pops the button back up.
            IsChecked = false;
        }

        /// <summary>
        /// Opens the context menu below the button when the button is checked.
        /// </summary>
        /// <param name="e">Args of the event.</param>
        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);
            // A handler that marks Checked as handled stops the menu from opening.
            if (!e.Handled)
            {
                var menu = ContextMenu;
                if (menu != null)
                {
                    // The menu is anchored below this button instead of at the mouse pointer.
                    menu.PlacementTarget = this;
                    menu.Placement = PlacementMode.Bottom;
                    menu.IsOpen = true;
                }
            }
        }

        /// <summary>
        /// Invoked when an unhandled ContextMenuOpening routed event reaches this
        /// element	in its route.
        /// </summary>
        /// <param name="e">Args of the event.</param>
        protected override void OnContextMenuOpening(ContextMenuEventArgs e)
        {
            var menu = ContextMenu;
            if (menu != null)
            {
                menu.PlacementTarget = this;
                menu.Placement = PlacementMode.Bottom;
                menu.IsOpen = true;
                // A right-click opens the same menu and checks the button so the two stay in step;
                // marking the event handled stops WPF from opening the menu a second time at the
                // pointer.
                IsChecked = true;
                e.Handled = true;
            }
        }
    }
}
