/*
 * Serves as the launcher's main shell window. It publishes the window, product manager and sort
 * string as inherited dependency properties so descendant views can read them. It keeps a history
 * stack of views for back navigation, plus a single modal overlay slot that every navigation must
 * clear first. Routed command handlers take a Product from the command parameter, check the
 * subtype of its Status, and start install, download, launch, upgrade, uninstall or purchase
 * flows. Flows that need an answer show an overlay or dialog and run a nested dispatcher loop
 * until it resolves. Closing the window hides it or defers shutdown, unless Close() was called on
 * this class.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using QuateRo.Launcher.Tasks;
using QuateRo.Launcher.UI.Dialogs;
using QuateRo.Launcher.UI.Overlays;
using QuateRo.Launcher.UI.Views;
using QuateRo.Storage;
using QuateRo.Store;
using QuateRo.UI;

using MessageBox = System.Windows.MessageBox;

namespace QuateRo.Launcher.UI {
	public partial class MainWindow : BeamWindow {
		/// <summary>
		/// Binds ShowKeyDialogCommand once at class level, so every MainWindow instance handles it.
		/// The parameter is read as a Product and the dialog opens with showStart false.
		/// </summary>
		static MainWindow() {
			// Register command handlers for our custom commands
			CommandManager.RegisterClassCommandBinding(typeof(MainWindow), new CommandBinding(ShowKeyDialogCommand, (s, e) => (s as MainWindow).OpenShowKeyDialog(e.Parameter as Product, false)));
		}

		/// <summary>
		/// Routed commands owned by this window. The handlers further down receive their target,
		/// usually a Product, through the Parameter of the routed event args.
		/// </summary>
		public static readonly RoutedCommand DefaultProductActionCommand = new RoutedCommand("DefaultProductAction", typeof(MainWindow));
		public static readonly RoutedCommand NavigateBackCommand = new RoutedCommand("NavigateBack", typeof(MainWindow));
		public static readonly RoutedCommand CloseOverlayCommand = new RoutedCommand("CloseOverlay", typeof(MainWindow));
		public static readonly RoutedCommand NavigateToPageCommand = new RoutedCommand("NavigateToPage", typeof(MainWindow));
		public static readonly RoutedCommand InstallProductCommand = new RoutedCommand("InstallProduct", typeof(MainWindow));
		public static readonly RoutedCommand StartStopDownloadCommand = new RoutedCommand("StartStopDownload", typeof(MainWindow));
		public static readonly RoutedCommand ClearDownloadedDataCommand = new RoutedCommand("ClearDownloadedData", typeof(MainWindow));
		public static readonly RoutedCommand LaunchProductCommand = new RoutedCommand("LaunchProduct", typeof(MainWindow));
		public static readonly RoutedCommand CreateProductShortcutCommand = new RoutedCommand("CreateProductShortcut", typeof(MainWindow));
		public static readonly RoutedCommand UpgradeProductCommand = new RoutedCommand("UpgradeProduct", typeof(MainWindow));
		public static readonly RoutedCommand PurchaseProductCommand = new RoutedCommand("PurchaseProduct", typeof(MainWindow));
		public static readonly RoutedCommand UninstallProductCommand = new RoutedCommand("UninstallProduct", typeof(MainWindow));
		public static readonly RoutedCommand ViewMyGamesDetailsCommand = new RoutedCommand("ViewMyGamesDetails", typeof(MainWindow));
		public static readonly RoutedCommand ViewGameDetailsCommand = new RoutedCommand("ViewGameDetails", typeof(MainWindow));
		public static readonly RoutedCommand OpenProductFolderCommand = new RoutedCommand("OpenProductFolder", typeof(MainWindow));
		public static readonly RoutedCommand OpenTorrentStatusOverlayCommand = new RoutedCommand("OpenTorrentStatusOverlay", typeof(MainWindow));
		public static readonly RoutedCommand ApplyUpdateCommand = new RoutedCommand("ApplyUpdate", typeof(MainWindow));
		public static readonly RoutedCommand OpenAccountUrlCommand = new RoutedCommand("OpenAccountUrl", typeof(MainWindow));
		public static readonly RoutedCommand ShowKeyDialogCommand = new RoutedCommand("OpenShowKeyDialog", typeof(MainWindow));

		/// <summary>
		/// Inherits flag: any element in the window's tree can call GetAppWindow and get this
		/// window back without walking up the tree. The key is internal, so only this assembly can
		/// set it.
		/// </summary>
		internal static readonly DependencyPropertyKey AppWindowPropertyKey = DependencyProperty.RegisterAttachedReadOnly("AppWindow", typeof(MainWindow), typeof(MainWindow), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
		public static readonly DependencyProperty AppWindowProperty = AppWindowPropertyKey.DependencyProperty;
		/// <summary>
		/// Inherited like AppWindow, so views and controls reach the shared StoreProductManager
		/// through GetProductManager(this).
		/// </summary>
		internal static readonly DependencyPropertyKey ProductManagerPropertyKey = DependencyProperty.RegisterAttachedReadOnly("ProductManager", typeof(StoreProductManager), typeof(MainWindow), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
		public static readonly DependencyProperty ProductManagerProperty = ProductManagerPropertyKey.DependencyProperty;
		/// <summary>
		/// Inherited string, so a value set on the window flows to every descendant that reads
		/// SortString.
		/// </summary>
		public static readonly DependencyProperty SortStringProperty = DependencyProperty.RegisterAttached("SortString", typeof(string), typeof(MainWindow), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.Inherits, null, CoerceSortString));
		
		/// <summary>
		/// Coercion turns a null assignment into string.Empty, so readers never see null. For
		/// example, SortString = null stores "".
		/// </summary>
		private static object CoerceSortString(DependencyObject d, object v) {
			return v ?? string.Empty;
		}
		
		/// <summary>
		/// No Inherits flag here, so GetProfile on a descendant returns null unless that element
		/// has its own value. Only the window holds the profile.
		/// </summary>
		private static readonly DependencyPropertyKey ProfilePropertyKey = DependencyProperty.RegisterAttachedReadOnly("Profile", typeof(Profile), typeof(MainWindow), new FrameworkPropertyMetadata(null));
		public static readonly DependencyProperty ProfileProperty = ProfilePropertyKey.DependencyProperty;
		/// <summary>
		/// Also not inherited. Products is read from the window itself.
		/// </summary>
		private static readonly DependencyPropertyKey ProductsPropertyKey = DependencyProperty.RegisterAttachedReadOnly("Products", typeof(ProductList), typeof(MainWindow), new FrameworkPropertyMetadata(null));
		public static readonly DependencyProperty ProductsProperty = ProductsPropertyKey.DependencyProperty;

		/// <summary>
		/// Read-only outside the class. The change callback keeps the tab radio buttons in step
		/// with the current view.
		/// </summary>
		private static readonly DependencyPropertyKey ActiveViewPropertyKey = DependencyProperty.RegisterReadOnly("ActiveView", typeof(object), typeof(MainWindow), new UIPropertyMetadata(null, (sender, e) => (sender as MainWindow).OnActiveViewChanged(e)));
		public static readonly DependencyProperty ActiveViewProperty = ActiveViewPropertyKey.DependencyProperty;
		/// <summary>
		/// The change callback moves the CanCloseChanged subscription from the old overlay to the
		/// new one.
		/// </summary>
		private static readonly DependencyPropertyKey ActiveOverlayPropertyKey = DependencyProperty.RegisterReadOnly("ActiveOverlay", typeof(object), typeof(MainWindow), new UIPropertyMetadata(null, (sender, e) => (sender as MainWindow).OnActiveOverlayChanged(e)));
		public static readonly DependencyProperty ActiveOverlayProperty = ActiveOverlayPropertyKey.DependencyProperty;
		/// <summary>
		/// Defaults to true so CloseOverlay is enabled when no overlay, or a non-modal one, is
		/// shown.
		/// </summary>
		private static readonly DependencyPropertyKey CanOverlayClosePropertyKey = DependencyProperty.RegisterReadOnly("CanOverlayClose", typeof(bool), typeof(MainWindow), new UIPropertyMetadata(true));
		public static readonly DependencyProperty CanOverlayCloseProperty = CanOverlayClosePropertyKey.DependencyProperty;

		/// <summary>
		/// Use this with overlay markup to show a specific header.
		/// </summary>
		public static readonly DependencyProperty OverlayHeaderProperty = DependencyProperty.RegisterAttached("OverlayHeader", typeof(object), typeof(MainWindow), new UIPropertyMetadata(null));
		/// <summary>
		/// Use this with overlay markup to position the overlay properly.
		/// </summary>
		public static readonly DependencyProperty OverlayHorizontalAlignmentProperty = DependencyProperty.RegisterAttached("OverlayHorizontalAlignment", typeof(HorizontalAlignment), typeof(MainWindow), new UIPropertyMetadata(HorizontalAlignment.Center));
		/// <summary>
		/// Use this with overlay markup to position the overlay properly.
		/// </summary>
		public static readonly DependencyProperty OverlayVerticalAlignmentProperty = DependencyProperty.RegisterAttached("OverlayVerticalAlignment", typeof(VerticalAlignment), typeof(MainWindow), new UIPropertyMetadata(VerticalAlignment.Center));

		/// <summary>
		/// The change callback asks WPF to requery commands, so controls bound to NavigateBack
		/// update their enabled state.
		/// </summary>
		private static readonly DependencyPropertyKey CanNavigateBackPropertyKey = DependencyProperty.RegisterReadOnly("CanNavigateBack", typeof(bool), typeof(MainWindow), new UIPropertyMetadata(default(bool), OnCanNavigateChanged));
		public static readonly DependencyProperty CanNavigateBackProperty = CanNavigateBackPropertyKey.DependencyProperty;

		/// <summary>
		/// Logical parent for views that have no other parent, such as GameDetails pages. Joining
		/// the logical tree lets inherited values reach them.
		/// </summary>
		private QuateRo.UI.LogicalContainer navObjectBin;
		/// <summary>
		/// Views the user came from, oldest first. The last entry is where NavigateBack returns.
		/// ActiveView itself is never in this list.
		/// </summary>
		List<object> navigationHistory = new List<object>();

		private static readonly DependencyPropertyKey IsUpdateAvailablePropertyKey = DependencyProperty.RegisterReadOnly("IsUpdateAvailable", typeof(bool), typeof(MainWindow), new UIPropertyMetadata(false));
		public static readonly DependencyProperty IsUpdateAvailableProperty = IsUpdateAvailablePropertyKey.DependencyProperty;

		/// <summary>
		/// Set by NotifyOfUpdate and handed to each UpdateDialog that is shown.
		/// </summary>
		private UpdateDescription updateDescription;
		/// <summary>
		/// Set only by Close(). While it is false, Self_Closing cancels every close request.
		/// </summary>
		private bool closeForReal = false;      // flag to prevent window close from closing the store

		/// <summary>
		/// The inherited values and the permanent views are set up before InitializeComponent, so
		/// markup elements can read them as soon as they join the tree. SwitchToBlank leaves no
		/// active view until Self_Loaded picks the first page.
		/// </summary>
		public MainWindow(StoreProductManager productManager) {
			AppWindow = this;
			ProductManager = productManager;
			this.Profile = productManager.Profile;
			Products = productManager.Products;
			InitNavigation();
			InitializeComponent();
			SwitchToBlank();
		}

		/// <summary>
		/// Static reader usable from any descendant, because AppWindow inherits down the tree.
		/// </summary>
		public static MainWindow GetAppWindow(DependencyObject obj) { return (MainWindow)obj.GetValue(AppWindowProperty); }

		public MainWindow AppWindow {
			get { return (MainWindow)GetValue(AppWindowProperty); }
			private set { SetValue(AppWindowPropertyKey, value); }
		}

		public static StoreProductManager GetProductManager(DependencyObject obj) { return (StoreProductManager)obj.GetValue(ProductManagerProperty); }

		/// <summary>
		/// Reads through the static accessor, so it returns the same value a descendant would see.
		/// </summary>
		public StoreProductManager ProductManager {
			get { return GetProductManager(this); }
			private set { SetValue(ProductManagerPropertyKey, value); }
		}

		public string SortString {
			get { return (string)GetValue(SortStringProperty); }
			set { SetValue(SortStringProperty, value); }
		}

		public static Profile GetProfile(DependencyObject target) { return (Profile)target.GetValue(ProfileProperty); }

		public Profile Profile {
			get { return (Profile)GetValue(ProfileProperty); }
			private set { SetValue(ProfilePropertyKey, value); }
		}

		public static ProductList GetProducts(DependencyObject target) { return (ProductList)target.GetValue(ProductsProperty); }

		public ProductList Products {
			get { return GetProducts(this); }
			private set { SetValue(ProductsPropertyKey, value); }
		}

		// Properties for getting at our navigation state.
		/// <summary>
		/// The currently active view object. Typically data-bound in XAML.
		/// </summary>
		public object ActiveView {
			get { return GetValue(ActiveViewProperty); }
			private set { SetValue(ActiveViewPropertyKey, value); }
		}

		/// <summary>
		/// ViewButtons is created by InitializeComponent, so a change that happens before the
		/// markup exists only updates the property.
		/// </summary>
		private void OnActiveViewChanged(DependencyPropertyChangedEventArgs e) {
			if (ViewButtons == null) return;

			var activeView = e.NewValue;

			// Gross hack to highlight the playerview even when we might have subordinate views above it in the history.
			if (activeView is PlayerView && (activeView as PlayerView).IsSubordinateView) {
				// Walks the history from newest to oldest to find the nearest non-subordinate
				// PlayerView. For example, with history [Store, PlayerA] and active subordinate
				// PlayerB, PlayerA's tab is highlighted. If none is found, activeView stays
				// subordinate and no tab matches.
				for (int i = navigationHistory.Count - 1; i >= 0; i--) {
					var play = navigationHistory[i] as PlayerView;
					if (play != null && !play.IsSubordinateView) {
						activeView = play;
						break;
					}
				}
			}

			// Tag is compared to the view by reference, and non-RadioButton children are skipped.
			// Only buttons that are currently checked get unchecked, which avoids needless
			// IsChecked changes.
			foreach (UIElement child in ViewButtons.Children) {
				var rb = child as RadioButton;
				if (rb != null) {
					if (rb.Tag == activeView)
						rb.IsChecked = true;
					else if (rb.IsChecked == true)
						rb.IsChecked = false;
				}
			}
		}

		/// <summary>
		/// The currently active modal overlay object, intended to take focus away from the main UI.
		/// </summary>
		public object ActiveOverlay {
			get { return GetValue(ActiveOverlayProperty); }
			private set { SetValue(ActiveOverlayPropertyKey, value); }
		}

		/// <summary>
		/// Only the current overlay may drive CanOverlayClose. Dropping the old handler stops a
		/// replaced overlay from changing it later.
		/// </summary>
		private void OnActiveOverlayChanged(DependencyPropertyChangedEventArgs e) {
			var oldItem = e.OldValue as IModalOverlay;
			if (oldItem != null)
				oldItem.CanCloseChanged -= modalOverlay_CanCloseChanged;

			var newItem = e.NewValue as IModalOverlay;
			if (newItem != null) {
				CanOverlayClose = newItem.CanClose;
				newItem.CanCloseChanged += modalOverlay_CanCloseChanged;
			}
			else
				CanOverlayClose = true;
		}

		/// <summary>
		/// Re-reads CanClose from the overlay that raised the event, so the CloseOverlay command
		/// and DisplayOverlay see the current answer.
		/// </summary>
		void modalOverlay_CanCloseChanged(object sender, EventArgs e) {
			CanOverlayClose = (sender as IModalOverlay).CanClose;
		}

		public bool CanOverlayClose {
			get { return (bool)GetValue(CanOverlayCloseProperty); }
			private set { SetValue(CanOverlayClosePropertyKey, value); }
		}

		public static object GetOverlayHeader(DependencyObject obj) { return obj.GetValue(OverlayHeaderProperty); }

		public static void SetOverlayHeader(DependencyObject obj, object value) {
			obj.SetValue(OverlayHeaderProperty, value);
		}

		public static HorizontalAlignment GetOverlayHorizontalAlignment(DependencyObject obj) {
			return (HorizontalAlignment)obj.GetValue(OverlayHorizontalAlignmentProperty);
		}

		public static void SetOverlayHorizontalAlignment(DependencyObject obj, HorizontalAlignment value) {
			obj.SetValue(OverlayHorizontalAlignmentProperty, value);
		}

		public static VerticalAlignment GetOverlayVerticalAlignment(DependencyObject obj) {
			return (VerticalAlignment)obj.GetValue(OverlayVerticalAlignmentProperty);
		}

		public static void SetOverlayVerticalAlignment(DependencyObject obj, VerticalAlignment value) {
			obj.SetValue(OverlayVerticalAlignmentProperty, value);
		}

		public bool CanNavigateBack {
			get { return (bool)GetValue(CanNavigateBackProperty); }
			private set { SetValue(CanNavigateBackPropertyKey, value); }
		}

		/// <summary>
		/// Static because WPF property callbacks are static. It forces NavigateBack_CanExecute to
		/// run again.
		/// </summary>
		static void OnCanNavigateChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
			CommandManager.InvalidateRequerySuggested();
		}

		void NavigateBack_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
			e.CanExecute = CanNavigateBack;
		}

		void NavigateBack_Executed(object sender, ExecutedRoutedEventArgs e) {
			NavigateBack();
		}
#region View handlers
		/// <summary>
		/// The permanent views are created once in InitNavigation and reused on every visit.
		/// Navigating to them with clearHistory true empties the history.
		/// </summary>
		public MyGames MyGamesView { get; private set; }

		public Views.Store StoreView { get; private set; }

		public TopTen TopTenView { get; private set; }

		public Featured FeaturedView { get; private set; }

		public Settings SettingsView { get; private set; }

		public Search SearchView { get; private set; }

		public OnSale OnSaleView { get; private set; }

		/// <summary>
		/// Each permanent view becomes a logical child of the window, so it inherits values and
		/// resources even while it is not displayed. The bin for transient views is added first.
		/// </summary>
		void InitNavigation() {
			navObjectBin = new LogicalContainer();
			AddLogicalChild(navObjectBin);

			MyGamesView = new MyGames();
			AddLogicalChild(MyGamesView);
			StoreView = new Views.Store();
			AddLogicalChild(StoreView);
			TopTenView = new TopTen();
			AddLogicalChild(TopTenView);
			FeaturedView = new Featured();
			AddLogicalChild(FeaturedView);
			SettingsView = new Settings();
			AddLogicalChild(SettingsView);
			SearchView = new Search();
			AddLogicalChild(SearchView);
			OnSaleView = new OnSale();
			AddLogicalChild(OnSaleView);
		}

		/// <summary>
		/// Undoes InitNavigation in reverse order and empties the bin of any transient views still
		/// attached. After this runs, the view properties are null.
		/// </summary>
		void ShutdownNavigation() {
			RemoveLogicalChild(OnSaleView);
			OnSaleView = null;
			RemoveLogicalChild(SearchView);
			SearchView = null;
			RemoveLogicalChild(SettingsView);
			SettingsView = null;
			RemoveLogicalChild(FeaturedView);
			FeaturedView = null;
			RemoveLogicalChild(TopTenView);
			TopTenView = null;
			RemoveLogicalChild(StoreView);
			StoreView = null;
			RemoveLogicalChild(MyGamesView);
			MyGamesView = null;

			navObjectBin.Children.Clear();
			RemoveLogicalChild(navObjectBin);
		}

		/// <summary>
		/// A tab's Tag holds its target view, and tab navigation always clears the history. A tab
		/// with no Tag shows the blank state.
		/// </summary>
		void ActiveTab_Click(object sender, RoutedEventArgs e) {
			var toggle = sender as ToggleButton;
			if (toggle == null)
				return;
			if (toggle.Tag != null)
				NavigateTo(toggle.Tag, true);
			else
				SwitchToBlank();
		}

		/// <summary>
		/// Views that already have a logical parent, such as the permanent ones, are left alone.
		/// Only parentless views, such as a new GameDetails, go into the bin.
		/// </summary>
		void EnsureViewInLogicalTree(object view) {
			var depView = view as DependencyObject;
			if (depView == null)
				return;
			if (LogicalTreeHelper.GetParent(depView) == null) {
				navObjectBin.Children.Add(view);
			}
		}

		/// <summary>
		/// Removes the view only when the bin is its parent, so the permanent views stay attached
		/// to the window.
		/// </summary>
		void UnlinkTransientViewFromLogicalTree(object view) {
			var depView = view as DependencyObject;
			if (depView == null)
				return;
			if (LogicalTreeHelper.GetParent(depView) == navObjectBin) {
				navObjectBin.Children.Remove(view);
			}
		}

		/// <summary>
		/// Throws rather than navigating under an overlay that refuses to close. Navigating to the
		/// current view does nothing. Example: history [Store], active A, NavigateTo(B, false)
		/// gives history [Store, A] and CanNavigateBack true.
		/// </summary>
		internal void NavigateTo(object view, bool clearHistory) {
			if (!DisplayOverlay(null))
				throw new InvalidOperationException("Can't switch away from modal overlay.");

			if (ActiveView == view)
				return;

			if (ActiveView != null) {
				navigationHistory.Add(ActiveView);
				if (!clearHistory)
					CanNavigateBack = true;
			}
			// The outgoing view is pushed first so that it is unlinked along with the rest. A
			// transient view being re-entered is put back by EnsureViewInLogicalTree on the next
			// line.
			if (clearHistory) {
				navigationHistory.ForEach(o => UnlinkTransientViewFromLogicalTree(o));
				navigationHistory.Clear();
				CanNavigateBack = false;
			}
			EnsureViewInLogicalTree(view);
			ActiveView = view;

			var elem = view as FrameworkElement;
			if (elem != null) {
				// whenever we navigate to a FrameworkElement with stuff in it, it probably wants focus.
				elem.Loaded += elem_FocusOnLoaded;
			}
		}

		/// <summary>
		/// Unlike NavigateTo, this returns silently when the overlay can't close. It pushes the
		/// current view so it is unlinked with the whole history.
		/// </summary>
		void SwitchToBlank() {
			if (!DisplayOverlay(null))
				return;

			if (ActiveView != null)
				navigationHistory.Add(ActiveView);
			navigationHistory.ForEach(o => UnlinkTransientViewFromLogicalTree(o));
			navigationHistory.Clear();
			CanNavigateBack = false;
			ActiveView = null;
		}

		/// <summary>
		/// Returns false without changing anything if the history is empty or the overlay blocks.
		/// Example: history [MyGames], active GameDetails: MyGames becomes active, GameDetails
		/// leaves the bin, and CanNavigateBack becomes false.
		/// </summary>
		public bool NavigateBack() {
			if (navigationHistory.Count == 0)
				return false;
			if (!DisplayOverlay(null))
				return false;
			var oldView = ActiveView;
			var newView = navigationHistory[navigationHistory.Count - 1];
			navigationHistory.RemoveAt(navigationHistory.Count - 1);

			ActiveView = newView;
			// Unlinking happens after the switch, so the view being left is detached only once it
			// is no longer active.
			UnlinkTransientViewFromLogicalTree(oldView);
			CanNavigateBack = navigationHistory.Count > 0;
			return true;
		}

		public void SwitchToMyGames() {
			NavigateTo(MyGamesView, true);
		}

		public void SwitchToStore() {
			NavigateTo(StoreView, true);
		}

		/// <summary>
		/// Each call builds a new GameDetails. It enters the bin on navigation and leaves it when
		/// the user goes back or the history is cleared.
		/// </summary>
		public void SwitchToGameDetails(Product product) {
			NavigateTo(new GameDetails { DetailProduct = product }, false);
		}

		void ViewGameDetails_Executed(object sender, ExecutedRoutedEventArgs e) {
			var product = e.Parameter as Product;
			if (product == null) return;

			SwitchToGameDetails(product);
		}

		/// <summary>
		/// The first call resets the history with the library as its base, so going back from the
		/// details returns to My Games. If My Games is already active, that call returns early and
		/// keeps the existing history.
		/// </summary>
		public void SwitchToMyGamesDetails(Product product) {
			NavigateTo(MyGamesView, true);
			NavigateTo(new GameDetails { DetailProduct = product }, false);
		}

		void ViewMyGamesDetails_Executed(object sender, ExecutedRoutedEventArgs e) {
			var product = e.Parameter as Product;
			if (product == null) return;

			SwitchToMyGamesDetails(product);
		}

		/// <summary>
		/// Returns true when the requested overlay is already shown, and false when the current
		/// modal overlay refuses to close. Overlays that are not IModalOverlay can always be
		/// replaced. Passing null closes the overlay if that is allowed.
		/// </summary>
		public bool DisplayOverlay(object overlay) {
			var oldOverlay = ActiveOverlay;
			if (oldOverlay == overlay) return true;

			var oldmodal = oldOverlay as IModalOverlay;
			if (oldmodal != null && !oldmodal.CanClose)
				return false;

			ActiveOverlay = overlay;

			if (overlay != null) {
				// Shows the backdrop and disables the main view plane, so input only reaches the
				// overlay.
				OverlayBorder.Visibility = Visibility.Visible;
				ViewPlane.IsEnabled = false;

				var elem = overlay as FrameworkElement;
				if (elem != null) {
					// whenever we attempt to show an overlay with stuff in it, it probably wants focus.
					elem.Loaded += elem_FocusOnLoaded;
				}
			}
			else {
				OverlayBorder.Visibility = Visibility.Collapsed;
				ViewPlane.IsEnabled = true;
			}
			return true;
		}

		/// <summary>
		/// Blocks the caller in a nested dispatcher loop while the UI keeps running. The loop ends
		/// when any code sets ActiveOverlay to null; replacing the overlay with another one keeps
		/// it waiting.
		/// </summary>
		public bool DisplayAndWaitForOverlay(object overlay) {
			if (!DisplayOverlay(overlay)) return false;

			DispatcherHelpers.RunModalLoopWhile(() => ActiveOverlay != null);

			return true;
		}

		/// <summary>
		/// Runs once per subscription because it removes itself first. If the element refuses
		/// focus, the element its focus scope records as focused gets focus instead, when there is
		/// one.
		/// </summary>
		void elem_FocusOnLoaded(object sender, RoutedEventArgs e) {
			// unsub from event
			var fe = sender as FrameworkElement;
			fe.Loaded -= elem_FocusOnLoaded;

			// now set focus
			var ient = sender as IInputElement;
			if (ient == null) return;
			if (ient.Focus()) return;

			// If we get here, then we weren't able to set focus, but maybe we could fix that by focusing something else within our visual tree.
			var scope = FocusManager.GetFocusScope(ient as DependencyObject);
			if (scope != null)
				ient = FocusManager.GetFocusedElement(scope);
			if (ient != null)
				ient.Focus();
		}

		/// <summary>
		/// Only clicks on the backdrop itself, not inside the overlay content, close it. The event
		/// is marked handled even if DisplayOverlay refuses.
		/// </summary>
		void OverlayBorder_MouseUp(object sender, MouseButtonEventArgs e) {
			if (e.OriginalSource == OverlayBorder) {
				DisplayOverlay(null);
				e.Handled = true;
			}
		}

		/// <summary>
		/// Escape closes the overlay under the same CanClose rule as a click on the backdrop.
		/// </summary>
		void OverlayBorder_KeyDown(object sender, KeyEventArgs e) {
			if (e.Key == Key.Escape) {
				DisplayOverlay(null);
				e.Handled = true;
			}
		}

		/// <summary>
		/// The command parameter itself becomes the view, and the history is kept so Back returns
		/// here.
		/// </summary>
		void NavigateToPage_Executed(object sender, ExecutedRoutedEventArgs e) {
			NavigateTo(e.Parameter, false);
		}

		/// <summary>
		/// Mirrors the active overlay's CanClose, so close buttons grey out while an overlay is
		/// busy.
		/// </summary>
		void CloseOverlay_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
			e.CanExecute = CanOverlayClose;
		}

		void CloseOverlay_Executed(object sender, ExecutedRoutedEventArgs e) {
			DisplayOverlay(null);
		}

		/// <summary>
		/// Same action for plain EventArgs events that are not routed commands.
		/// </summary>
		void CloseOverlay_Executed(object sender, EventArgs e) {
			DisplayOverlay(null);
		}
#endregion

		public bool IsUpdateAvailable {
			get { return (bool)GetValue(IsUpdateAvailableProperty); }
			private set { SetValue(IsUpdateAvailablePropertyKey, value); }
		}

		/// <summary>
		/// Records the update. It prompts right away only when the window is visible; otherwise
		/// Self_Loaded prompts once the window loads.
		/// </summary>
		public void NotifyOfUpdate(UpdateDescription description) {
			IsUpdateAvailable = true;
			updateDescription = description;
			if (IsVisible)
				PromptToUpdate();
		}

		/// <summary>
		/// Scans every application window for an open UpdateDialog, so only one prompt exists at a
		/// time. Confirming the dialog applies the update.
		/// </summary>
		void PromptToUpdate() {
			foreach (Window win in App.Current.Windows) {
				if (win is UpdateDialog)
					return;
			}
			var update = new UpdateDialog(updateDescription) { Owner = this };
			if (update.ShowDialog() == true)
				ApplyUpdate();
		}

		/// <summary>
		/// Enabled only after NotifyOfUpdate has run.
		/// </summary>
		void ApplyUpdate_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
			e.CanExecute = IsUpdateAvailable;
		}

		void ApplyUpdate_Executed(object sender, ExecutedRoutedEventArgs e) {
			var update = new Dialogs.UpdateDialog(updateDescription);
			if (update.ShowDialog() == true)
				ApplyUpdate();
		}

		/// <summary>
		/// Does nothing until an update has been announced. When App.Current.ApplyUpdate reports
		/// failure, the user is told to retry from settings.
		/// </summary>
		public void ApplyUpdate() {
			if (!IsUpdateAvailable)
				return;

			if (!App.Current.ApplyUpdate())
				MessageBox.Show("The update failed to install. Click 'Update' in the settings page to try again later.", "QuateRo Updater", MessageBoxButton.OK, MessageBoxImage.Exclamation);
		}

		/// <summary>
		/// Buys a product. The product will typically be a specific IPropertyStore of the source product overload. If the product already has a license, we just open its folder or do nothing. Prompts the user for confirmation, and displays any error/info.
		/// </summary>
		/// <param name="product">Product to purchase.</param>
		/// <returns>True if the product has been licensed/is already licensed, false otherwise.</returns>
		public bool DoPurchaseProduct(Product product) {
			// Fails fast on a null product or on a status that isn't purchasable, so callers must
			// check the status first.
			if (product == null)
				throw new ArgumentNullException();

			var purchasable = product.Status as PurchasableStatus;
			if (purchasable == null)
				throw new InvalidOperationException();

			// Every parent found in the catalogue must already be licensed; parent IDs missing
			// from the catalogue are ignored. For example, an expansion whose base game is
			// unlicensed opens the prerequisite dialog and returns false.
			bool installedAllParents = true;
			foreach (var par in product.GetParents()) {
				Product pro;
				if (ProductManager.Products.TryGetValue(par, out pro) && !pro.IsLicensedToUser)
					installedAllParents = false;
			}
			if (!installedAllParents) {
				OpenPrereqNeededDialog(product);
				return false;
			}

			var task = new ConfirmPurchaseTask { Profile = Profile, Product = product };
			var overlay = new ConfirmPurchaseOverlay(task);
			DisplayAndWaitForOverlay(overlay);	// this will stay here until the purchasing step is done (or the user cancels?)
			// No Result status means the purchase produced no licenses. Otherwise, each license
			// entry that maps to a catalogue product is queued for automatic download.
			var res = task.Status as ConfirmPurchaseTask.Result;
			if (res == null) // cancelled at confirm step
				return false;

			foreach (LicensedProductInfo lpi in res.LicenseData) {
				Product pro;
				if (ProductManager.Products.TryGetValue(lpi.ProductID, out pro))
					ProductManager.AutoDownloadProduct(pro);
			}

			return true;
		}

		/// <summary>
		/// UpdateDialog.ShowDialog is modal, so the first page is chosen only after the update
		/// prompt closes. A null Profile falls through to the store.
		/// </summary>
		void Self_Loaded(object sender, RoutedEventArgs e) {
			if (IsUpdateAvailable)
				PromptToUpdate();

			// Switch to the game library when offline or owning games, otherwise to the store.
			if (Profile != null && (Profile.IsOfflineProfile || Profile.LicensedProducts.Count > 0))
				SwitchToMyGames();
			else
				SwitchToStore();
		}

		/// <summary>
		/// Detaches every view when the window unloads.
		/// </summary>
		void Self_Unloaded(object sender, RoutedEventArgs e) {
			ShutdownNavigation();
		}

		// Routed Command handlers

		void InstallProduct_Executed(object sender, ExecutedRoutedEventArgs e) {
			var product = e.Parameter as Product; // may have originated from GameActionButton in library panel (DataContext) or store panel (DataContext.Source), fallback to Source.
			if (product == null) return;
			// Only products in an installable state go ahead.
			var status = product.Status as InstallableStatus;
			if (status == null)
				return;
			// The location is picked from the product's data size. A null result means no single
			// storage location has room, as the message tells the user.
			var loc = ProductManager.StorageManager.GetDefaultInstallLocation(product.GetProductDataSize());
			if (loc == null) {
				MessageBox.Show(this, "None of the storage locations on your machine that QuateRo is set up to use have enough free space to install this game (even if the total free space between them is enough). Add another storage location or uninstall some old games and then try again.", "No Space", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}
			// For products with dependents, the dependents found in the catalogue are offered in
			// the expansion dialog before installing the base product.
			if (product.GetDependents().HasValues()) {
				// Load all potential expansions into a list, then open this dialog.
				Collection<Product> expList = new Collection<Product>();
				Product p;
				foreach (var id in product.GetDependents()) {
					if (Products.TryGetValue(id, out p))
						expList.Add(p);
				}
				// None of the expansions is in the catalogue: nothing to ask about.
				if (expList.Count == 0) {
					status.Install(loc);
					return;
				}
				// A false result also comes back when an expansion dialog is already open. Either
				// way, the user is taken to the first expansion's details and nothing is
				// installed.
				var pressedInstall = OpenExpansionInstalledDialog(expList);
				if (pressedInstall)
					status.Install(loc);
				else
					SwitchToGameDetails(expList[0]);
				return;
			}
			status.Install(loc);
		}

		// A button can user-stop a game download if it's in the DownloadingStatus or user-resume the download/upgrade if it's in UpgradeAvailStatus or DownloadPausedStatus
		void StartStopDownloadCanExecute(object sender, CanExecuteRoutedEventArgs e) {
			// A null parameter, a paused download or an active download enables the button. A
			// preloaded product needs an upgrade pending. Any other status leaves CanExecute at
			// its default of false.
			var product = e.Parameter as Product;
			if (product == null || product.Status is DownloadPausedStatus || product.Status is DownloadingStatus) {
				e.CanExecute = true;
				return;
			}
			var preloaded = product.Status as PreloadedStatus;
			if (preloaded != null)
				e.CanExecute = preloaded.HasUpgrade;
		}

		/// <summary>
		/// Acts as a toggle: a paused download resumes, an active one pauses, and a preloaded
		/// product with an upgrade starts the upgrade.
		/// </summary>
		void StartStopDownloadExecuted(object sender, ExecutedRoutedEventArgs e) {
			var product = e.Parameter as Product;
			if (product == null)
				return;
			var paused = product.Status as DownloadPausedStatus;
			if (paused != null) {
				paused.BeginDownload();
				return;
			}
			var downloading = product.Status as DownloadingStatus;
			if (downloading != null) {
				downloading.PauseDownload();
				return;
			}

			var preloaded = product.Status as PreloadedStatus;
			if (preloaded != null && preloaded.HasUpgrade) {
				preloaded.Upgrade();
				return;
			}
		}

		/// <summary>
		/// Accepts either a bare Product, which launches with no RunCommand, or an object[2] of
		/// {Product, RunCommand}. Any other parameter shape ends the handler.
		/// </summary>
		void LaunchProduct_Executed(object sender, ExecutedRoutedEventArgs e) {
			var product = e.Parameter as Product;
			RunCommand command;
			if (product == null) {
				// The parameter came from launching from the properties dialog, which uses product, product.Launch object pair
				var pair = e.Parameter as object[];
				if (pair != null && pair.Length == 2) {
					product = pair[0] as Product;
					command = pair[1] as RunCommand;
				}
				else {
					product = null;
					command = null;
				}
			}
			else {
				command = null;
			}
			if (product == null)
				return;
			var launch = product.Status as LaunchableStatus;
			if (launch == null)
				return;

			// Prerequisites are checked before the key dialog, so a cancelled prerequisite step
			// never shows keys.
			if (!CheckPrerequisites(product))
				return;

			var licensedProduct = Profile.LicensedProducts[product.ID];
			// Keys are shown only when the license has keys and the profile's show-keys flag is
			// set. OpenShowKeyDialog clears that flag, so this automatic display happens once per
			// product.
			if (licensedProduct.HasKeys && Profile.GetShowKeys(product.ID) && !OpenShowKeyDialog(product, true))
				return; // don't launch the product, because the user hit cancel.

			// Launch failures are written to the trace log; the user sees no message.
			try {
				launch.Launch(command);
			}
			catch (Exception ex) {
				Trace.Error(Trace.Launch, ex, "Failed to launch product {0} ({1})", product.Name, product.ID);
			}
		}

		/// <summary>
		/// Returns true when the launch may go ahead. Each overlay stage runs a nested dispatcher
		/// loop that also ends if the overlay unloads, which counts as abandoning the launch.
		/// </summary>
		bool CheckPrerequisites(Product product) {
			if (product.Prerequisites.Length == 0)
				return true;

			// If the prerequisite list is still downloading, show a waiting dialog until it's ready.
			if (!ProductManager.PrerequisitesAreLoaded) {
				// Waits until the list loads, the user skips, or the overlay is closed. Skipping
				// returns true without checking any prerequisite.
				var waitOverlay = new WaitingForPrereqsOverlay();
				waitOverlay.CanClose = true;

				DisplayOverlay(waitOverlay);
				DispatcherHelpers.RunModalLoopUntil(() => !waitOverlay.IsLoaded || ProductManager.PrerequisitesAreLoaded || waitOverlay.RequestedSkip);
				if (!waitOverlay.IsLoaded) return false;
				if (waitOverlay.RequestedSkip) {
					DisplayOverlay(null);
					return true;
				}
			}

			// Nothing to install: closes whatever overlay this method opened and allows the
			// launch.
			var needsInstall = ProductManager.GetNotYetInstalledPrerequisites(product);
			if (needsInstall.Count == 0) {
				DisplayOverlay(null);
				return true;
			}

			var prereqsOverlay = new RequiresPrereqsOverlay(needsInstall);
			prereqsOverlay.CanClose = true;
			DisplayOverlay(prereqsOverlay);
			// Waits for the user's choice. Cancelled returns false. A status other than Installing
			// or Cancelled goes straight to the done overlay.
			DispatcherHelpers.RunModalLoopUntil(() => !prereqsOverlay.IsLoaded || prereqsOverlay.Status != RequiresPrereqsOverlay.UiStatus.Waiting);

			if (!prereqsOverlay.IsLoaded) return false;
			if (Dispatcher.HasShutdownStarted) return false;

			if (prereqsOverlay.Status == RequiresPrereqsOverlay.UiStatus.Cancelled) {
				DisplayOverlay(null);
				return false;
			}
			if (prereqsOverlay.Status == RequiresPrereqsOverlay.UiStatus.Installing) {
				prereqsOverlay.BeginDownloadingUi();
				// Every missing installer is downloaded, then the loop waits until none is left
				// undownloaded or the user changes the status. A change ends the flow, and only
				// Skipped allows the launch.
				needsInstall.ForEach(prereq => prereq.Download());
				DispatcherHelpers.RunModalLoopUntil(() => !prereqsOverlay.IsLoaded || prereqsOverlay.Status != RequiresPrereqsOverlay.UiStatus.Installing || needsInstall.Count(prereq => !prereq.IsInstallerDownloaded) == 0);
				if (!prereqsOverlay.IsLoaded) return false;
				if (Dispatcher.HasShutdownStarted) return false;
				if (prereqsOverlay.Status != RequiresPrereqsOverlay.UiStatus.Installing) {
					DisplayOverlay(null);
					return prereqsOverlay.Status == RequiresPrereqsOverlay.UiStatus.Skipped;
				}

				// The overlay can't be dismissed while installers run.
				prereqsOverlay.CanClose = false;
				prereqsOverlay.BeginInstallUi();
				ProductManager.InstallPrerequisites(needsInstall);
				// An installer that needs a restart asks the user, and the machine restarts on
				// consent.
				if (needsInstall.Any(prereq => prereq.RequiresReboot) && OpenConfirmRebootDialog()) {
					// Restarts the machine at once with no delay, and the launch is abandoned. If
					// the user declines, the flow goes on to the done overlay.
					Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0") { UseShellExecute = false, CreateNoWindow = true });
					return false;
				}
			}
			// Must come before showing the done overlay: DisplayOverlay refuses to replace an
			// overlay whose CanClose is false.
			prereqsOverlay.CanClose = true;

			var doneOverlay = new PrerequisitesInstalledOverlay();
			DisplayOverlay(doneOverlay);
			// Cancel on the done overlay stops the launch; any other answer allows it.
			DispatcherHelpers.RunModalLoopUntil(() => !doneOverlay.IsLoaded || doneOverlay.Status != PrerequisitesInstalledOverlay.UiStatus.Waiting);

			if (!doneOverlay.IsLoaded) return false;
			if (Dispatcher.HasShutdownStarted) return false;

			if (doneOverlay.Status == PrerequisitesInstalledOverlay.UiStatus.Cancel) {
				DisplayOverlay(null);
				return false;
			}

			DisplayOverlay(null);
			return true;
		}

		void CreateProductShortcut_Executed(object sender, ExecutedRoutedEventArgs e) {
			var product = e.Parameter as Product;
			if (product == null)
				return;

			var launchable = product.Status as LaunchableStatus;
			if (launchable == null)
				return;

			try {
				string name = product.Name;
				// Invalid path and file-name characters become underscores. For example, "Foo:
				// Bar?" gives "Foo_ Bar_.lnk" on the desktop. Any failure while building the path
				// or creating the shortcut is swallowed.
				Array.ForEach(Path.GetInvalidPathChars(), ch => name = name.Replace(ch, '_'));
				Array.ForEach(Path.GetInvalidFileNameChars(), ch => name = name.Replace(ch, '_'));
				var linkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".lnk");

				launchable.CreateShortcut(linkPath);
			}
			catch {
			}
		}

		void UpgradeProduct_Executed(object sender, ExecutedRoutedEventArgs e) {
			var product = e.Parameter as Product;
			if (product == null)
				return;

			var launchable = product.Status as LaunchableStatus;
			// Only launchable products that report CanUpgrade are upgraded, and only after the
			// user answers Yes.
			if (launchable == null || !launchable.CanUpgrade)
				return;

			// Notify of files that will be overwritten or removed during the upgrade process.
			var message = "This will update to the latest version. Any files added or changed in the game's installation folder will be deleted. Do you wish to continue?";
			if (MessageBox.Show(this, message, Title, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
				return;

			// Begin the upgrade process
			try {
				launchable.Upgrade();
			}
			catch (OutOfSpaceException) {
				MessageBox.Show(this, "The drive you've installed this game on doesn't have enough space for the update.", "No Space", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
			catch (Exception error) {
				// Any other failure is shown too, so the update isn't taken for started.
				MessageBox.Show(this, error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		void PurchaseProductCanExecute(object sender, CanExecuteRoutedEventArgs e) {
			var product = e.Parameter as Product;
			// A null parameter enables the command. Otherwise it is enabled only for purchasable
			// products.
			e.CanExecute = product == null || product.Status is PurchasableStatus;
		}

		void PurchaseProductExecuted(object sender, ExecutedRoutedEventArgs e) {
			var product = e.Parameter as Product;
			if (product == null)
				return;
			// Re-checks the status because DoPurchaseProduct throws for anything else.
			if (product.Status is PurchasableStatus)
				DoPurchaseProduct(product);
		}

		void UninstallProductCanExecute(object sender, CanExecuteRoutedEventArgs e) {
			var product = e.Parameter as Product;
			e.CanExecute = false;
			if (product == null)
				return;
			// Enabled for installed, downloading, paused, stopping and preloaded products.
			if (product.Status is LaunchableStatus || product.Status is DownloadingStatus || product.Status is DownloadPausedStatus || product.Status is StoppingDownloadStatus || product.Status is PreloadedStatus)
				e.CanExecute = true;
		}

		void UninstallProductExecuted(object sender, ExecutedRoutedEventArgs e) {
			var product = e.Parameter as Product;
			if (product == null)
				return;
			// The product manager builds the uninstall task, and the overlay blocks here until it
			// is dismissed.
			var task = ProductManager.CreateUninstaller(product);
			var overlay = new UninstallProductOverlay(task);
			DisplayAndWaitForOverlay(overlay);
		}

		void DefaultProductAction_Executed(object sender, ExecutedRoutedEventArgs e) {
			var product = e.Parameter as Product;
			if (product == null)
				return;
			// Launchable products launch directly, with no prerequisite or key step and with
			// errors swallowed. Any other product opens its details page.
			var launch = product.Status as LaunchableStatus;
			if (launch != null) {
				try {
					launch.Launch();
				}
				catch {
				}
				return;
			}
			SwitchToGameDetails(product);
		}

		void OpenProductFolder_Executed(object sender, ExecutedRoutedEventArgs e) {
			var product = e.Parameter as Product;
			if (product == null)
				return;
			var loc = ProductManager.GetProductLocation(product.ID);
			if (loc == null)
				return;

			// Joins the install location with the product's Cwd value and normalises slashes. For
			// example, "D:\Games\X" plus "bin/win" gives "D:\Games\X\bin\win". Explorer then opens
			// with that path selected.
			string path = Path.Combine(loc.Path, (string)product["Cwd"]).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
			try {
				Process.Start("explorer.exe", string.Format("/select,\"{0}\"", path));
			}
			catch {
			}
		}

		void OpenTorrentStatusOverlay_Executed(object sender, ExecutedRoutedEventArgs e) {
			var monitor = e.Parameter as TorrentMonitor;
			if (monitor == null)
				return;
			// Shown without waiting, so the command returns at once.
			DisplayOverlay(new Views.TorrentStatusOverlay { DataContext = monitor });
		}

		void signInFromOffline_Click(object sender, RoutedEventArgs e) {
			App.Current.TrySigningInFromOfflineMode();
		}

		void signOut_Click(object sender, RoutedEventArgs e) {
			App.Current.ReturnToLoginScreen(false);
		}

		void signOutAndForget_Click(object sender, RoutedEventArgs e) {
			// Credentials must be destroyed before signing out. On failure, a message loaded from
			// resources is shown and the user stays signed in.
			if (!SignInState.DestroyLoginCredentials()) {
				// Failed to destroy credentials, so show a dialog and don't continue.
				var message = (string)FindResource("Msg_FailedToForgetLoginCredentials");
				MessageBox.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}

			// hide main window.
			App.Current.ReturnToLoginScreen(true);
		}

		// Commands!
		void OpenAccountUrl_Executed(object sender, ExecutedRoutedEventArgs e) {
			// Links that ParseBeamLink can't read are ignored. Valid ones open with the profile's
			// ID.
			var url = UiHelpers.ParseBeamLink(e.Parameter as string);
			if (url == null)
				return;
			UiHelpers.OpenAccountUrl(url, Profile.ID);
		}

		// Host-communicable method to let us show the dialog
		public bool OpenExpansionInstalledDialog(Collection<Product> expansions) {
			foreach (Window win in App.Current.Windows) {
				if (win is ExpansionInstalledDialog) return false;
			}
			var newDialog = new ExpansionInstalledDialog(expansions) { Owner = this };
			var dlgRes = newDialog.ShowDialog();
			if (dlgRes.HasValue)
				if (dlgRes == true)
					return true;
			return false;
		}

		// Host-communicable method to let us show a message dialog
		public bool OpenPrereqNeededDialog(Product prod) {
			foreach (Window win in App.Current.Windows) {
				if (win is PrereqNeededDialog) return false;
			}
			Product required;
			if (ProductManager.Products.TryGetValue(prod.GetParent(), out required)) {
				var newDialog = new PrereqNeededDialog { Owner = this };
				var dlgRes = newDialog.ShowDialog();
				if (!dlgRes.HasValue) return false;	// window closed/killed
				if (dlgRes == false) return false;
				SwitchToGameDetails(required);
				return true;
			}
			return false;
		}

		// Hostcommunicable method to prompt the user to reboot
		public bool OpenConfirmRebootDialog() {
			Trace.Verbose(Trace.Install, "Prompting user to reboot after prerequisite install");
			foreach (Window win in App.Current.Windows) {
				if (win is ConfirmReboot) return false;
			}
			var newDialog = new ConfirmReboot();
			var dlgRes = newDialog.ShowDialog();
			if (!dlgRes.HasValue) {
				Trace.Info(Trace.Install, "User cancelled system reboot");
				return false;
			}
			if (dlgRes == false) {
				Trace.Info(Trace.Install, "User cancelled system reboot");
				return false;
			}
			Trace.Info(Trace.Install, "Restarting system");
			return true;
		}

		// Host-communicable method telling us to open the show key dialog so we can show the keys
		public bool OpenShowKeyDialog(Product prod, bool showStart) {
			foreach (Window win in App.Current.Windows) {
				if (win is KeyDialog) return false;
			}
			var newDialog = new KeyDialog(Profile.LicensedProducts[prod.ID], showStart) { Owner = this };
			Profile.SetShowKeys(prod.ID, false);
			var dlgRes = newDialog.ShowDialog();
			if (!dlgRes.HasValue) return false;	// window closed/killed
			if (dlgRes == false) return false;
			return true;
		}

#region Overridden framework methods
		void Self_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
			// CloseToNotificationArea defaults to true when the local config has no value.
			var closeToNotificationArea = Profile.LocalConfig.GetValueOrDefault("Interface", "CloseToNotificationArea", true);

			// Unless Close() on this class started the close, it is cancelled. The window either
			// hides or queues App.CloseMainUI through the dispatcher rather than calling it inside
			// the Closing handler.
			if (!closeForReal) {
				e.Cancel = true;
				if (!closeToNotificationArea)
					DispatcherHelpers.DeferredInvoke(Dispatcher, App.Current.CloseMainUI);
				else
					Hide();
			}
		}

		/// <summary>
		/// Hides Window.Close rather than overriding it. A call made through a Window-typed
		/// reference skips this method, so the close is cancelled like a title-bar close.
		/// </summary>
		public new void Close() {
			closeForReal = true;
			base.Close();
		}
#endregion
		/// <summary>
		/// The exit menu goes through the application's main UI shutdown rather than closing this
		/// window directly.
		/// </summary>
		void exit_Click(object sender, RoutedEventArgs e) {
			App.Current.CloseMainUI();
		}
	}
}
