namespace Brivonix.Hooking
{
	/// <summary>
	/// Launcher error codes passed to the hub; the member names are the wire values.
	/// </summary>
	public enum ErrorCode
	{
		None = 0
	}
}
