/*
 * Builds its look in code: a bold header above a body, in a bordered box with system tooltip
 * colours and a hand cursor. Both presenters bind to the popup's own Header and Content dependency
 * properties. Those properties can be set directly or bound to a notification's properties with
 * BindContentProperties, and what shows follows either way. A left-button release on the box
 * raises Clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace QuateRo.Launcher.UI
{
	/// <summary>
	/// The popup that shows a notification's Header and Content; a click on it raises Clicked.
	/// Its look beyond that comes from the application style "NotifyWindow".
	/// </summary>
	public class NotificationPopup : Popup
	{
		public static readonly DependencyProperty HeaderProperty =
			DependencyProperty.Register("Header", typeof(object), typeof(NotificationPopup), new UIPropertyMetadata(null));

		public static readonly DependencyProperty ContentProperty =
			DependencyProperty.Register("Content", typeof(object), typeof(NotificationPopup), new UIPropertyMetadata(null));

		public NotificationPopup()
		{
			var header = new ContentPresenter { Margin = new Thickness(0, 0, 0, 4) };
			// The binding's source is the popup itself, not its DataContext, so the presenter
			// follows the Header property whatever DataContext the popup inherits.
			header.SetBinding(ContentPresenter.ContentProperty, new Binding("Header") { Source = this });
			TextElement.SetFontWeight(header, FontWeights.Bold);
			var content = new ContentPresenter();
			content.SetBinding(ContentPresenter.ContentProperty, new Binding("Content") { Source = this });
			var panel = new StackPanel();
			panel.Children.Add(header);
			panel.Children.Add(content);
			var border = new Border
			{
				Child = panel,
				Padding = new Thickness(10),
				MinWidth = 200,
				Background = SystemColors.InfoBrush,
				BorderBrush = SystemColors.ActiveBorderBrush,
				BorderThickness = new Thickness(1),
				Cursor = Cursors.Hand,
			};
			// The click is taken on the button's release over the box, so a press alone raises
			// nothing.
			border.MouseLeftButtonUp += (s, e) => OnClicked(EventArgs.Empty);
			Child = border;
		}

		public object Header
		{
			get { return GetValue(HeaderProperty); }
			set { SetValue(HeaderProperty, value); }
		}

		public object Content
		{
			get { return GetValue(ContentProperty); }
			set { SetValue(ContentProperty, value); }
		}

		/// <summary>
		/// Shows the source's property of that name (Header or Content) in this popup.
		/// </summary>
		public void BindContentProperties(object source, string propertyName)
		{
			// Any name other than "Header" binds to Content, so "Content" and every other string
			// land in the body.
			var property = propertyName == "Header" ? HeaderProperty : ContentProperty;
			SetBinding(property, new Binding(propertyName) { Source = source, Mode = BindingMode.OneWay });
		}

		public event EventHandler Clicked;

		protected virtual void OnClicked(EventArgs e)
		{
			var handler = Clicked;
			if (handler != null)
				handler(this, e);
		}
	}
}
