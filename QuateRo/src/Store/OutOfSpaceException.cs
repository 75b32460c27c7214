using System;

namespace QuateRo.Store
{
	/// <summary>
	/// The drive of a product's install folder lacks room for its new data.
	/// </summary>
	[Serializable]
	public class OutOfSpaceException : Exception
	{
		public OutOfSpaceException(string message)
			: base(message)
		{
		}
	}
}
