/*
 * A WPF button that opens its assigned context menu right below itself when a context menu is
 * requested.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace QuateRo.UI
{
    public class SplitButton : ButtonBase
    {
        static SplitButton()
        {
            // Makes WPF look for a default style keyed to this type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SplitButton), new FrameworkPropertyMetadata(typeof(SplitButton)));
        }

        protected override void OnContextMenuOpening(ContextMenuEventArgs e)
        {
            var contextMenu = this.ContextMenu;
            if (contextMenu != null)
            {
                contextMenu.PlacementTarget = this;
                contextMenu.Placement = PlacementMode.Bottom;
                contextMenu.IsOpen = true;

                // Marking the event handled stops WPF's default opening at the pointer.
                e.Handled = true;
            }
        }
    }
}
