using QuateRo.CachedData;

namespace QuateRo.Store
{
	/// <summary>
	/// One way to start a product (an element of its <c>RunCommands</c> metadata): a program in
	/// its working folder and the arguments it gets. The first is the default launch.
	/// </summary>
	public class RunCommand : CacheObject
	{
		[LiveMetadata("Name", typeof(string))]
		public string Name
		{
			get { return GetValue("Name") as string; }
		}

		/// <summary>
		/// Relative to the product's working folder.
		/// </summary>
		[LiveMetadata("Executable", typeof(string))]
		public string Executable
		{
			get { return GetValue("Executable") as string; }
		}

		[LiveMetadata("Arguments", typeof(string))]
		public string Arguments
		{
			get { return GetValue("Arguments") as string ?? string.Empty; }
		}
	}
}
