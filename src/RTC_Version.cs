/// <summary>
/// Exposes a fixed version string as a compile-time constant.
/// </summary>
public class RTC_Version
{
	/// <summary>
	/// Being const, this value is built into any code that reads it.
	/// </summary>
	public const string version = "V1.70";
}
