/*
 * Fills an observable list from the licensed product's extra keys for display, lets a command copy
 * a key's text to the clipboard, and can show a start button that closes the dialog with a true
 * result.
 */
#region Using Directives

using System.Collections.ObjectModel;

using System.Windows;
using System.Windows.Input;

using QuateRo.Launcher.Tasks;

#endregion // Using Directives

namespace QuateRo.Launcher.UI.Dialogs
{
	/// <summary>
	/// Interaction logic for KeyDialog.xaml
	/// </summary>
	public partial class KeyDialog : Window
	{
		public ObservableCollection<GameKey> Keys { get; private set; }

		public KeyDialog( LicensedProductInfo info, bool launch )
		{
			this.Keys = new ObservableCollection<GameKey>();

			foreach ( var key in info.ExtraKeys )
				this.Keys.Add( new GameKey( key.Key, key.Value ) );

			InitializeComponent();

			// StartButton exists only after InitializeComponent, so its visibility is set after
			// that call.
			if ( launch )
				this.StartButton.Visibility = Visibility.Visible;
			else
				this.StartButton.Visibility = Visibility.Collapsed;
		}

		public void CanCopyToClipboard( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute = true;
			e.Handled = true;
		}

		public void CopyToClipboard( object sender, ExecutedRoutedEventArgs e )
		{
			// The command parameter must be a string, because the cast throws on any other type.
			Clipboard.SetData( DataFormats.Text, (string)e.Parameter );
		}

		public void Launch( object sender, RoutedEventArgs e )
		{
			// Setting DialogResult closes a window opened with ShowDialog, which then returns
			// true.
			this.DialogResult = true;
		}
	}

	public class GameKey
	{
		public string Name { get; private set; }
		public string Value	 { get; private set; }

		public GameKey( string name, string value )
		{
			this.Name = name;
			this.Value = value;
		}
	}
}
