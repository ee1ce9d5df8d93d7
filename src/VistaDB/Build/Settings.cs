/*
 * Holds version parts and edition labels as compile-time constants, which Version joins into
 * display strings and the installer uses for its PID.
 */
namespace VistaDB.Build
{
	public sealed class Settings
	{
		public const string MajorVersion = "3";
		public const string MajorBuildVersion = "4";
		public const string MinorBuildVersion = "73";
		public const string ReleaseMode = "3";
		public const string Edition = "Trial";
		public const string Configuration = "Trial";
	}
}
