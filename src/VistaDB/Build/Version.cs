using System;

namespace VistaDB.Build
{
	public sealed class Version
	{
		public const string BuildString = Settings.MajorVersion + "." + Settings.MajorBuildVersion + "." + Settings.ReleaseMode + "." + Settings.MinorBuildVersion;
        /// <summary>
        /// The leading space lets this be appended directly after a product name, giving " Trial".
        /// </summary>
        public const string EditionString = " " + VistaDB.Build.Settings.Edition;
    }
}
