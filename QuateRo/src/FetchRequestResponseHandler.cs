using System.Net;

namespace QuateRo
{
	/// <summary>
	/// Reads a <see cref="FetchRequest"/>'s response on a worker thread; an exception thrown here
	/// fails the attempt.
	/// </summary>
	public delegate void FetchRequestResponseHandler(FetchRequest request, WebResponse response);
}
