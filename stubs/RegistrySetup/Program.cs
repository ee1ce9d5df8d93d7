// Stand-in for what the engine's setup and an installed Visual Studio 2005 and 2008 leave in the registry.
using System;
using Microsoft.Win32;

namespace RegistrySetup
{
	/// <summary>
	/// Writes the folders that InstallDesigner reads, all pointing at this program's folder, which
	/// holds the built engine, and creates the empty keys it installs under: below
	/// Software\Microsoft\, or Software\Wow6432Node\Microsoft\ with "/xp64".
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			string root = (args.Length > 0 && args[0].ToLower() == "/xp64") ? @"Software\Wow6432Node\Microsoft\" : @"Software\Microsoft\";

			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\VistaDB Software Inc\VistaDB3\Assemblies"))
			{
				foreach (string name in new string[] { "NET20EnginePath", "NET20VS2005DesignerPath", "CF20EnginePath", "DataPath" })
					key.SetValue(name, AppDomain.CurrentDomain.BaseDirectory);
			}

			foreach (string version in new string[] { "8.0", "9.0" })
				foreach (string name in new string[] { "DataProviders", "DataSources", "Packages", "Menus", "Services", "InstalledProducts" })
					Registry.LocalMachine.CreateSubKey(root + @"VisualStudio\" + version + @"\" + name).Close();

			foreach (string platform in new string[] { "PocketPC", "SmartPhone", "WindowsCE" })
				foreach (string name in new string[] { "DataProviders", "AssemblyFoldersEx" })
					Registry.LocalMachine.CreateSubKey(root + @".NETCompactFramework\v2.0.0.0\" + platform + @"\" + name).Close();
		}
	}
}
