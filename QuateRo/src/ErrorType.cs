namespace QuateRo
{
	/// <summary>
	/// The kind of an error report (<see cref="Application.SendErrorReport"/>). No report kinds are
	/// defined yet.
	/// </summary>
	public enum ErrorType
	{
	}
}
