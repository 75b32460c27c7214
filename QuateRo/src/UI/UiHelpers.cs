using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuateRo.UI
{
	/// <summary>
	/// Helpers the controls and windows share: coordinates, bindings, commands, links and icons.
	/// </summary>
	public static class UiHelpers
	{
		/// <summary>
		/// A device (pixel) point of a window in logical units.
		/// </summary>
		public static Point ToLogicalCoords(HwndSource source, Point devicePoint)
		{
			return source.CompositionTarget.TransformFromDevice.Transform(devicePoint);
		}

		/// <summary>
		/// Binds the target's dependency property of that name one way to the source's.
		/// </summary>
		public static void BindProperties(DependencyObject target, DependencyObject source, string propertyName)
		{
			var descriptor = System.ComponentModel.DependencyPropertyDescriptor.FromName(propertyName, target.GetType(), target.GetType());
			if (descriptor == null)
				throw new ArgumentException("No such dependency property.", "propertyName");
			BindingOperations.SetBinding(target, descriptor.DependencyProperty,
				new Binding(propertyName) { Source = source, Mode = BindingMode.OneWay });
		}

		#region Commands

		public static bool CanExecuteCommandSource(ICommandSource commandSource)
		{
			var command = commandSource.Command;
			if (command == null)
				return false;
			var routed = command as RoutedCommand;
			if (routed != null)
				return routed.CanExecute(commandSource.CommandParameter, commandSource.CommandTarget ?? commandSource as IInputElement);
			return command.CanExecute(commandSource.CommandParameter);
		}

		public static void ExecuteCommandSource(ICommandSource commandSource)
		{
			if (!CanExecuteCommandSource(commandSource))
				return;
			var routed = commandSource.Command as RoutedCommand;
			if (routed != null)
				routed.Execute(commandSource.CommandParameter, commandSource.CommandTarget ?? commandSource as IInputElement);
			else
				commandSource.Command.Execute(commandSource.CommandParameter);
		}

		/// <summary>
		/// Runs a command on a target when it can run there.
		/// </summary>
		public static void ExecuteCommand(ICommand command, object parameter, IInputElement target)
		{
			var routed = command as RoutedCommand;
			if (routed != null)
			{
				if (routed.CanExecute(parameter, target))
					routed.Execute(parameter, target);
			}
			else if (command.CanExecute(parameter))
				command.Execute(parameter);
		}

		/// <summary>
		/// Opens its parameter (a URL or a link <see cref="ParseBeamLink"/> reads) in the browser.
		/// </summary>
		public static readonly ICommand OpenUrlCommand = new OpenUrl();

		private sealed class OpenUrl : ICommand
		{
			public event EventHandler CanExecuteChanged { add { } remove { } }

			public bool CanExecute(object parameter)
			{
				return ParseBeamLink(parameter as string) != null;
			}

			public void Execute(object parameter)
			{
				var url = ParseBeamLink(parameter as string);
				if (url != null)
					OpenInBrowser(url);
			}
		}
		#endregion

		#region Links

		/// <summary>
		/// A link to one of the configured servers (<c>:site/path</c>, <c>:site-sec/path</c>,
		/// <c>:cdn/path</c>) or an absolute http(s) URL; null when the text is neither.
		/// </summary>
		public static Uri ParseBeamLink(string link)
		{
			if (string.IsNullOrEmpty(link))
				return null;
			if (link[0] == ':')
			{
				int slash = link.IndexOf('/');
				var path = slash == -1 ? string.Empty : link.Substring(slash + 1);
				switch (slash == -1 ? link.Substring(1) : link.Substring(1, slash - 1))
				{
					case "site": return NetHelpers.GetResourceUri(path, TargetServer.Store);
					case "site-sec": return NetHelpers.GetResourceUri(path, TargetServer.SecureStore);
					case "cdn": return NetHelpers.GetResourceUri(path, TargetServer.ContentDeliveryNetwork);
					default: return null;
				}
			}
			Uri url;
			if (Uri.TryCreate(link, UriKind.Absolute, out url) && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps))
				return url;
			return null;
		}

		/// <summary>
		/// Opens a page of the user's account, naming the customer it is for.
		/// </summary>
		public static void OpenAccountUrl(Uri url, CustomerID customer)
		{
			var builder = new UriBuilder(url);
			var customerQuery = "user_id=" + NetHelpers.EscapeUrlString(customer.ToString());
			builder.Query = string.IsNullOrEmpty(builder.Query) ? customerQuery : builder.Query.Substring(1) + "&" + customerQuery;
			OpenInBrowser(builder.Uri);
		}

		private static void OpenInBrowser(Uri url)
		{
			try
			{
				Process.Start(url.AbsoluteUri);
			}
			catch (Exception ex)
			{
				Trace.Error(Trace.Run, ex, "Couldn't open {0}.", url);
			}
		}
		#endregion

		/// <summary>
		/// An icon resource of a module (such as "#32512", the program icon the compiler embeds).
		/// </summary>
		public static ImageSource LoadWin32Icon(Module module, string resourceName)
		{
			var icon = Native.LoadImage(Marshal.GetHINSTANCE(module), resourceName, Native.IMAGE_ICON, 0, 0, Native.LR_DEFAULTSIZE);
			if (icon == IntPtr.Zero)
				return null;
			try
			{
				var image = Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
				image.Freeze();
				return image;
			}
			finally
			{
				Native.DestroyIcon(icon);
			}
		}
	}
}
