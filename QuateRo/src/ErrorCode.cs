namespace QuateRo
{
	/// <summary>
	/// The code of an error report (<see cref="Application.SendErrorReport"/>). No codes are defined
	/// yet.
	/// </summary>
	public enum ErrorCode
	{
	}
}
