/*
 * Carries a found update's description to event handlers; it is set once.
 */
using System;

namespace QuateRo
{
	public class UpdateFoundEventArgs : EventArgs
	{
		public UpdateFoundEventArgs(UpdateDescription description)
		{
			Description = description;
		}

		public UpdateDescription Description { get; private set; }
	}
}
