/*
 * Code-behind for the BuildLog view; the constructor only loads its markup.
 */
namespace QuateRo.Launcher.UI
{
	public partial class BuildLog
	{
		public BuildLog()
		{
			InitializeComponent();
		}
	}
}
