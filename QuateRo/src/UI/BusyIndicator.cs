using System.Windows;
using System.Windows.Controls;

namespace QuateRo.UI
{
    /// <summary>
    /// Provides a rotating control to use as a busy indicator.
    /// </summary>
    public class BusyIndicator : ContentControl
    {
        #region Construction / Initialization

        /// <summary>
        /// Initializes this control and any related resources.
        /// </summary>
        static BusyIndicator()
        {
            // Without this, WPF applies ContentControl's style and the theme style keyed by
            // BusyIndicator's type is never picked up.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(BusyIndicator), new FrameworkPropertyMetadata(typeof(BusyIndicator)));
        }

        #endregion
    }
}
