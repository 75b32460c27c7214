/*
 * Shows build log entries for the running version in the reverse of the order BuildLog returns
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using static QuateRo.BuildLog;

namespace QuateRo.Launcher.UI.Overlays
{
    /// <summary>
    /// Interaction logic for BuildLogOverlay.xaml
    /// </summary>
    public partial class BuildLogOverlay : UserControl
    {
        public List<Entry> LogEntries { get; private set; }

        public BuildLogOverlay()
        {
            LogEntries = new List<Entry>();
            LogEntries.AddRange(App.Current.BuildLog.GetEntries(null, App.Current.Version));
            LogEntries.Reverse();

            // Entries are filled before InitializeComponent so XAML bindings find them at load.
            InitializeComponent();
        }
    }
}
