using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace QuateRo.Launcher.UI
{
	/// <summary>
	/// A desktop notice that <see cref="NotificationService"/> shows in a popup over the taskbar.
	/// Notices of one kind still queued are merged into one ("3 games are ready").
	/// </summary>
	public abstract class Notification
	{
		private int count = 1;

		/// <summary>
		/// The popup's heading.
		/// </summary>
		public object Header { get; private set; }

		/// <summary>
		/// The popup's body.
		/// </summary>
		public object Content { get; private set; }

		/// <summary>
		/// Whether the notice waits while the user doesn't want to be disturbed.
		/// </summary>
		public virtual bool RespectQuietTime
		{
			get { return true; }
		}

		/// <summary>
		/// How long the popup stays; null for the service's default.
		/// </summary>
		public virtual TimeSpan? Timeout
		{
			get { return null; }
		}

		protected abstract string HeaderText { get; }

		/// <summary>
		/// The body for this notice and <paramref name="count"/> - 1 merged into it.
		/// </summary>
		protected abstract string GetContentText(int count);

		/// <summary>
		/// Folds the later notices of this kind in the queue into this one.
		/// </summary>
		public void Collapse(List<Notification> queue)
		{
			int index = queue.IndexOf(this);
			if (index == -1)
				return;
			for (int i = queue.Count - 1; i > index; i--)
			{
				if (queue[i].GetType() == GetType())
				{
					count += queue[i].count;
					Merge(queue[i]);
					queue.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Takes what a later notice of this kind adds.
		/// </summary>
		protected virtual void Merge(Notification later)
		{
		}

		/// <summary>
		/// Makes the popup's content, on the UI thread, just before it shows.
		/// </summary>
		public void EnsureStyle()
		{
			Header = HeaderText;
			Content = new TextBlock { Text = GetContentText(count), TextWrapping = TextWrapping.Wrap, MaxWidth = 260 };
		}

		public event EventHandler Clicked;

		public void HandleClicked(EventArgs e)
		{
			var handler = Clicked;
			if (handler != null)
				handler(this, e);
		}
	}
}
