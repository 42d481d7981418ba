namespace FFVI_Explore.Config
{
	/// <summary>
	/// Marks a class whose public properties ConfigFile reads and writes as settings.
	/// </summary>
	public interface IConfigFormat
	{
	}
}
