using System;

namespace QuateRo
{
	/// <summary>
	/// Tells which profile a <see cref="SignInState"/> had signed in before and which it has now
	/// (null when signed out).
	/// </summary>
	public class ProfileChangedEventArgs : EventArgs
	{
		public Profile OldValue { get; private set; }

		public Profile NewValue { get; private set; }

		public ProfileChangedEventArgs(Profile oldValue, Profile newValue)
		{
			OldValue = oldValue;
			NewValue = newValue;
		}
	}
}
