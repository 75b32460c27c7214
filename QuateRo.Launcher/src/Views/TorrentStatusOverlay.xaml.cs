/*
 * A plain user control whose constructor only loads its XAML layout, with no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using QuateRo.Store;

namespace QuateRo.Launcher.UI.Views {
    /// <summary>
    /// Interaction logic for TorrentStatusOverlay.xaml
    /// </summary>
    public partial class TorrentStatusOverlay : UserControl {
        public TorrentStatusOverlay()
        {
            InitializeComponent();
        }
    }
}
