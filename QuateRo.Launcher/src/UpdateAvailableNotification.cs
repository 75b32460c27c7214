/*
 * Announces that a program update is ready to install. When notices merge, the later description
 * replaces the earlier one, so the popup names the newest version and never shows a count.
 */
namespace QuateRo.Launcher.UI
{
	public class UpdateAvailableNotification : Notification
	{
		private UpdateDescription description;

		public UpdateAvailableNotification(UpdateDescription description)
		{
			this.description = description;
		}

		protected override string HeaderText
		{
			get { return "Update available"; }
		}

		protected override string GetContentText(int count)
		{
			return description.Version != null
				? string.Format("Version {0} of QuateRo is ready to install.", description.Version)
				: "A new version of QuateRo is ready to install.";
		}

		protected override void Merge(Notification later)
		{
			// The earlier notice keeps its place in the queue but takes the later notice's
			// description.
			description = ((UpdateAvailableNotification)later).description;
		}
	}
}
