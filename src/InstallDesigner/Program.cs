/*
 * Registers or removes the VistaDB data provider and designer in the registry for Visual Studio
 * 2005 and 2008 and for three .NET Compact Framework platforms, running from the console. Main
 * reads one optional switch and hands the install flag to the constructor. The constructor picks
 * the registry prefix from the OS architecture check, then takes either the install path or the
 * uninstall path. On install, SetupRegPathInfo first loads the folder fields from the current
 * user's registry; AddConfig and Install then write those folders into keys under
 * HKEY_LOCAL_MACHINE, so they must run after it. Uninstall deletes the keys AddConfig and Install
 * create, checking each one first with IsSubKeyExist.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Management;
using VistaDB.Build;

namespace InstallDesigner
{
	class Program
	{
#region Static API

		/// <summary>
		/// Set by /xp64; when true, Is64Bit returns true without querying WMI.
		/// </summary>
		private static bool Override64BitXP = false;
		/// <summary>
		/// Version subkeys under the VisualStudio key; Install and Uninstall each run once for each
		/// of them.
		/// </summary>
		private static string RegistryRootVS2008 = "9.0";
		private static string RegistryRootVS2005 = "8.0";
		private static string[] CompactFrameworks = new string[] { "PocketPC", "SmartPhone", "WindowsCE" };
		/// <summary>
		/// Written in braces form by ToString("B") and used as the key names the provider and the
		/// data source are registered under.
		/// </summary>
		private static Guid StandardDataProviderGuid = new Guid("{3595FB66-6B40-4b88-9F97-71A252DDF2DA}");
		private static Guid StandardDataSourcesGuid = new Guid("{2C90F4E1-DC58-479d-9AE6-2CCF76FFAB83}");
		/// <summary>
		/// Names the Packages subkey and the Menus value, and is the default value of the Services
		/// entry, which ties the factory service to this package.
		/// </summary>
		private static Guid VistaDBDDEXProviderPackageGuid = new Guid("{F01FB7E1-221A-4B0B-B5C7-B95CEC7CDD41}");
		/// <summary>
		/// Written as FactoryService in the provider key and used as the Services subkey name.
		/// </summary>
		private static Guid VistaDBDDEXProviderFactoryPGuid = new Guid("{93328521-8503-4dde-AA03-4E5CDC832047}");

		/// <summary>
		/// Its name without extension is also the InstalledProducts subkey name, which Uninstall
		/// derives with GetFileNameWithoutExtension.
		/// </summary>
		private static string DesignerFileName = @"VistaDB.Designer.VS2005.dll";
		private static string ProviderFileName = @"VistaDB.NET20.dll";
		private static string ProviderCFFileName = @"VistaDB.CF20.dll"; 

		private static string[] Frameworks = new string[] { "Framework", "Framework64" };
		/// <summary>
		/// Value names read from the VistaDB3\Assemblies key by SetupRegPathInfo.
		/// </summary>
		private static string ProviderPathKey = "NET20EnginePath";
		private static string DataPathKey = "DataPath";
		private static string CompactProviderPathKey = "CF20EnginePath";
		private static string DesignerPathKey = "NET20VS2005DesignerPath";

		private static string Prefix32 = @"Software\Microsoft\";
		/// <summary>
		/// The Wow6432Node view of the same tree, used when Is64Bit reports a 64-bit OS.
		/// </summary>
		private static string Prefix64 = @"Software\Wow6432Node\Microsoft\";

#endregion

		/// <summary>
		/// Filled only on install by SetupRegPathInfo; each is either null or ends in a backslash,
		/// and Uninstall uses none of them.
		/// </summary>
		string providerPath;
		string compactProviderPath;
		string designerPath;
		string dataPath;

		string factoryType;
		string memberShipType;

		static void Main(string[] args)
		{
			bool install = false;

			Console.WriteLine("Install GUI Designer VistaDB 3.x for Visual Studio 2005");

			// With no arguments the default is install; only args[0] is read and any later
			// argument is ignored, so /u cannot be combined with /xp64.
			if (args.Length == 0)
				install = true;

			if (args.Length > 0)
			{
				// ToLower makes the switches case-insensitive, so /U also uninstalls.
				switch (args[0].ToLower())
				{
					case "/u":
						install = false;
						break;
					case "/xp64":
						install = true;
						Override64BitXP = true;
						break;
					// An unknown switch prints the usage and returns before any registry work,
					// leaving the exit code at 0.
					default:
						Console.WriteLine("Unknown command line option");
						Console.WriteLine("Valid options are:");
						Console.WriteLine("blank - (default install) detects 64 bit Vista and Server 2003");
						Console.WriteLine("/u  - Uninstall");
						Console.WriteLine("/xp64  - Force 64 bit XP since it fails to detect within Dot Net Framework");
						return;
				}
			}

			// The object is built only for the work its constructor does and is not kept.
			new Program(install);
		}

		/// <summary>
		/// All work runs in the constructor. An exception stops it, is printed and sets the exit
		/// code to 1, so a failed install or uninstall is reported.
		/// </summary>
		private Program(bool install)
		{
			try
			{
				string Prefix = String.Empty;

				// The prefix is fixed once and passed to every later step, so all keys of one run
				// land in the same registry view.
				if (Is64Bit())
					Prefix = Prefix64;
				else
					Prefix = Prefix32;

				if (install)
				{
					// Must run first: the assembly load below and the CodeBase values written by
					// Install use the folder fields it sets. If providerPath stays null, the
					// concatenation below yields just the bare file name.
					SetupRegPathInfo();

                    System.Reflection.Assembly ass = System.Reflection.Assembly.LoadFrom(providerPath + ProviderFileName);

                    // GetName().FullName includes name, version, culture and public key token,
                    // which makes this an assembly-qualified type name.
                    factoryType = "VistaDB.Provider.VistaDBProviderFactory, " + ass.GetName().FullName;
                    
                    AddConfig(Prefix);

					// Both roots are tried, and Install skips each section whose parent key is
					// missing, so a machine with one Visual Studio version gets entries under that
					// one only. The compact framework entries are written by both calls; the
					// second call overwrites the same values.
					Install(Prefix, "VisualStudio", StandardDataProviderGuid, StandardDataSourcesGuid, RegistryRootVS2005);
					Install(Prefix, "VisualStudio", StandardDataProviderGuid, StandardDataSourcesGuid, RegistryRootVS2008);
				}
				else
				{
					Uninstall(Prefix, "VisualStudio", StandardDataProviderGuid, StandardDataSourcesGuid, RegistryRootVS2005);
					Uninstall(Prefix, "VisualStudio", StandardDataProviderGuid, StandardDataSourcesGuid, RegistryRootVS2008);
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Error: " + e.Message);
				Environment.ExitCode = 1;
			}
		}

		/// <summary>
		/// Reads the engine, compact engine, designer and data folders from the current user's
		/// registry and gives each a trailing backslash, so file names can be appended directly. A
		/// value that is absent stays null; a missing key or an empty value throws, naming the key.
		/// </summary>
		private void SetupRegPathInfo()
		{
			string regPath = @"Software\VistaDB Software Inc\VistaDB3\Assemblies";

			try
			{
				using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(regPath))
				{
					// A value stored as a non-string type fails the cast and also ends in the
					// catch below. Example: C:\VistaDB\Engine becomes C:\VistaDB\Engine\.
					providerPath = (string)regKey.GetValue(ProviderPathKey);

					// ensure that the path ends in a "\"
					if (providerPath != null)
						if (providerPath[providerPath.Length - 1] != '\\')
							providerPath += "\\";

					compactProviderPath = (string)regKey.GetValue(CompactProviderPathKey);

					// ensure that the path ends in a "\"
					if (compactProviderPath != null)
						if (compactProviderPath[compactProviderPath.Length - 1] != '\\')
							compactProviderPath += "\\";

					designerPath = (string)regKey.GetValue(DesignerPathKey);

					// ensure that the path ends in a "\"
					if (designerPath != null)
						if (designerPath[designerPath.Length - 1] != '\\')
							designerPath += "\\";

					dataPath = (string)regKey.GetValue(DataPathKey);

					// Unlike the checks above, EndsWith returns false on an empty string, so an
					// empty data path becomes a lone backslash instead of throwing.
					if (dataPath != null)
						if (!dataPath.EndsWith("\\"))
							dataPath += "\\";
				}
			}
			catch (Exception e)
			{
				// The caught exception is kept as InnerException, but the constructor prints only
				// this message.
				throw new InvalidOperationException("The engine folders could not be read from HKEY_CURRENT_USER\\" + regPath, e);
			}
		}

		private bool Is64Bit()
		{
			if (Override64BitXP)
				return true;

			try
			{
				// Each returned instance's OSArchitecture text is tested for the substring 64.
				ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");

				foreach (ManagementObject obj in searcher.Get())
				{
					string architecture = obj["OSArchitecture"].ToString();

					if (architecture.Contains("64"))
					{
						Console.WriteLine("64 Bit OS Architecture detected - installing the provider driver for 32 bit VS 2005"); 
						return true;
					}
				}
			}
			catch
			{
			}

			// Reached when no instance reports 64, or when the query, the property read or
			// ToString throws and the empty catch swallows it; the caller then uses Prefix32.
			Console.WriteLine("32 Bit OS Architecture detected - installing the provider driver for 32 bit VS 2005"); 
			return false;
		}

		private void Install(string Prefix, string keyname, Guid provider, Guid source, string RegRoot)
		{
			// Example: Prefix32, "VisualStudio" and "8.0" give
			// Software\Microsoft\VisualStudio\8.0\DataProviders.
			string regPath = String.Format("{0}{1}\\{2}\\DataProviders", Prefix, keyname, RegRoot);

			// Opened writable but never created, so this section is skipped when Visual Studio's
			// key is absent. Errors here and in the DataSources and Menus sections are not caught;
			// they stop Install and reach the constructor's catch.
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath, true))
			{
				if (key != null)
				{
					// CreateSubKey opens the key if it already exists, so a repeated install
					// overwrites the values in place.
					using (RegistryKey prKey = key.CreateSubKey(provider.ToString("B"), RegistryKeyPermissionCheck.ReadWriteSubTree))
					{
						prKey.SetValue(null, ".NET Framework Data Provider for VistaDB");
						prKey.SetValue("InvariantName", "VistaDB.NET20");
						// designerPath is null when its registry value is absent, and the
						// concatenation then stores just the file name.
						prKey.SetValue("CodeBase", designerPath + DesignerFileName);
						// Points at the Services entry written further down, which maps this GUID
						// to the package.
						prKey.SetValue("FactoryService", VistaDBDDEXProviderFactoryPGuid.ToString("B"));
						prKey.SetValue("Technology", "{77AB9A9D-78B9-4ba7-91AC-873F5338F1D2}");

						// The default value of each subkey is a VistaDB class name for that
						// supported object.
						using (RegistryKey ssKey = prKey.CreateSubKey("SupportedObjects", RegistryKeyPermissionCheck.ReadWriteSubTree))
						{
							using (RegistryKey objKey = ssKey.CreateSubKey("DataConnectionProperties", RegistryKeyPermissionCheck.ReadWriteSubTree))
							{
								objKey.SetValue(null, "VistaDB.VistaDBConnectionProperties");
							}
							using (RegistryKey objKey = ssKey.CreateSubKey("DataConnectionSupport", RegistryKeyPermissionCheck.ReadWriteSubTree))
							{
								objKey.SetValue(null, "VistaDB.VistaDBDataConnectionSupport");
							}
							using (RegistryKey objKey = ssKey.CreateSubKey("DataConnectionUIControl", RegistryKeyPermissionCheck.ReadWriteSubTree))
							{
								objKey.SetValue(null, "VistaDB.VistaDBDataConnectionUIControl");
							}
							using (RegistryKey objKey = ssKey.CreateSubKey("DataObjectIdentifierConverter", RegistryKeyPermissionCheck.ReadWriteSubTree))
							{
								objKey.SetValue(null, "VistaDB.VistaDBDataObjectIdentifierConverter");
							}
							using (RegistryKey objKey = ssKey.CreateSubKey("DataObjectIdentifierResolver", RegistryKeyPermissionCheck.ReadWriteSubTree))
							{
								objKey.SetValue(null, "VistaDB.VistaDBDataObjectIdentifierResolver");
							}
							using (RegistryKey objKey = ssKey.CreateSubKey("DataObjectSupport", RegistryKeyPermissionCheck.ReadWriteSubTree))
							{
								objKey.SetValue(null, "VistaDB.VistaDBDataObjectSupport");
							}
							using (RegistryKey objKey = ssKey.CreateSubKey("DataSourceInformation", RegistryKeyPermissionCheck.ReadWriteSubTree))
							{
								objKey.SetValue(null, "VistaDB.VistaDBDataSourceInformation");
							}
							using (RegistryKey objKey = ssKey.CreateSubKey("DataViewSupport", RegistryKeyPermissionCheck.ReadWriteSubTree))
							{
								objKey.SetValue(null, "VistaDB.VistaDBDataViewSupport");
							}

						}
					}
				}
			}

			regPath = String.Format("{0}{1}\\{2}\\DataSources", Prefix, keyname, RegRoot);

			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath, true))
			{
				if (key != null)
				{
					// The data source refers back to the provider twice: through DefaultProvider
					// and through an empty subkey under SupportingProviders named with the
					// provider GUID.
					using (RegistryKey srKey = key.CreateSubKey(source.ToString("B"), RegistryKeyPermissionCheck.ReadWriteSubTree))
					{
						srKey.SetValue(null, "VistaDB 3 Database File");
						srKey.SetValue("DefaultProvider", provider.ToString("B"));

						using (RegistryKey spKey = srKey.CreateSubKey("SupportingProviders", RegistryKeyPermissionCheck.ReadWriteSubTree))
						{
							// Only the key's existence matters, so the handle is closed at once.
							spKey.CreateSubKey(provider.ToString("B")).Close();
						}
					}
				}
			}

            regPath = String.Format("{0}{1}\\{2}\\Packages", Prefix, keyname, RegRoot);

			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath, true))
			{
				if (key != null)
				{
					// From here on each section swallows its own exceptions, so a failure leaves
					// that section incomplete while the rest still runs.
					try
					{
						using (RegistryKey sKey = key.CreateSubKey(VistaDBDDEXProviderPackageGuid.ToString("B"), RegistryKeyPermissionCheck.ReadWriteSubTree))
						{
							sKey.SetValue(null, "VistaDB.VisualStudio.Data.VSPackageBasedProvider.VistaDBDataProviderPackage");
							sKey.SetValue("Class", "VistaDB.VisualStudio.Data.VSPackageBasedProvider.VistaDBDataProviderPackage");
							sKey.SetValue("CodeBase", designerPath + DesignerFileName);
							// Full path to mscoree.dll in the system folder, for example
							// C:\Windows\system32\mscoree.dll.
							sKey.SetValue("InprocServer32", System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "\\" + "mscoree.dll");
							sKey.SetValue("CompanyName", "VistaDB Software, Inc.");
                            sKey.SetValue("ProductName", "VistaDB 3");
                            sKey.SetValue("MinEdition", "Standard");
							sKey.SetValue("ProductVersion", "3.4");
							// Stored as a DWORD, unlike the string values above.
							sKey.SetValue("ID", 1, RegistryValueKind.DWord);
						}
					}
					catch (Exception)
					{
					}
				}
			}

			regPath = String.Format("{0}{1}\\{2}\\Menus", Prefix, keyname, RegRoot);

			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath, true))
			{
				// A value rather than a subkey, named by the package GUID; Uninstall removes it
				// with DeleteValue.
				if (key != null)
					key.SetValue(VistaDBDDEXProviderPackageGuid.ToString("B"), ", 1000, 1");
			}

			regPath = String.Format("{0}{1}\\{2}\\Services", Prefix, keyname, RegRoot);

			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath, true))
			{
				if (key != null)
				{
					try
					{
						using (RegistryKey sKey = key.CreateSubKey(VistaDBDDEXProviderFactoryPGuid.ToString("B"), RegistryKeyPermissionCheck.ReadWriteSubTree))
						{
							sKey.SetValue(null, VistaDBDDEXProviderPackageGuid.ToString("B"));
							sKey.SetValue("Name", "VistaDB DDEX Provider Object Factory");
						}
					}
					catch (Exception)
					{
					}
				}
			}

			regPath = String.Format("{0}{1}\\{2}\\InstalledProducts", Prefix, keyname, RegRoot);

			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath, true))
			{
				if (key != null)
				{
					try
					{
						using (RegistryKey pKey = key.CreateSubKey("VistaDB.Designer.VS2005", RegistryKeyPermissionCheck.ReadWriteSubTree))
						{
							pKey.SetValue(null, "#100");
							pKey.SetValue("LogoID", "#400");
							pKey.SetValue("Package", VistaDBDDEXProviderPackageGuid.ToString("B"));
							pKey.SetValue("PID", Settings.MajorVersion + "." + Settings.MajorBuildVersion + ".1." + Settings.MinorBuildVersion);
							pKey.SetValue("ProductDetails", "#102");
						}
					}
					catch (Exception)
					{
					}
				}
			}


			for(int i = 0; i < CompactFrameworks.Length; ++i)
			{ 
				// The platform key must already exist, and missing platforms are skipped.
				// OpenSubKey sits outside the try, so only errors after the key is opened are
				// swallowed.
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(String.Format("{0}.NETCompactFramework\\v2.0.0.0\\{1}\\DataProviders",Prefix,CompactFrameworks[i]),true))
				{
					try
					{
						if (key != null)
						{
							using (RegistryKey prKey = key.CreateSubKey(StandardDataProviderGuid.ToString("B"), RegistryKeyPermissionCheck.ReadWriteSubTree))
							{
								prKey.SetValue(null, ".NET Framework Data Provider for VistaDB");
								prKey.SetValue("InvariantName", "VistaDB.NET20");
								// Only the file name is stored; AddConfig registers the folder
								// separately under AssemblyFoldersEx.
								prKey.SetValue("RuntimeAssembly", ProviderCFFileName);
							}
						}
					}
					catch (Exception)
					{
					}
				}
			}
		}

		private void AddConfig(string Prefix)
    	{
			// Unlike the other keys, this one is created if missing, so it is written even without
			// Visual Studio. Its name must match the subKey that Uninstall deletes.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Prefix + @".NETFramework\v2.0.50727\AssemblyFoldersEx\VistaDB 3.4 Provider", RegistryKeyPermissionCheck.ReadWriteSubTree))
			{
				try
				{
					// If providerPath is null, SetValue throws ArgumentNullException and the catch
					// leaves the key without a default value.
					key.SetValue(null, providerPath);
				}
				catch (Exception)
				{
				}
			}

			// Compact folders are registered only when the CF20EnginePath value was found.
			if (compactProviderPath != null)
			{
                for (int i = 0; i < CompactFrameworks.Length; ++i)
                { 
					using (RegistryKey key = Registry.LocalMachine.OpenSubKey(String.Format("{0}.NETCompactFramework\\v2.0.0.0\\{1}\\AssemblyFoldersEx",Prefix,CompactFrameworks[i]), true))
					{
						try
						{
							if (key != null)
							{
								using (RegistryKey acKey = key.CreateSubKey("VistaDB", RegistryKeyPermissionCheck.ReadWriteSubTree))
								{
									acKey.SetValue(null, compactProviderPath);
								}
							}
						}
						catch (Exception)
						{
						}
					}
				}
			}

        }


		/// <summary>
		/// A name match that ignores case, as registry key names do; a registry may give the names
		/// back in another case than they were created in.
		/// </summary>
		private bool IsSubKeyExist(RegistryKey key, string subKey)
		{
			// Lets Uninstall check before DeleteSubKeyTree, which throws when the subkey is
			// missing.
			string [] subKeyNames = key.GetSubKeyNames();

			if (subKeyNames != null)
			{
				foreach(string subKeyName in subKeyNames)
				{	
					if (string.Compare(subKeyName, subKey, true) == 0)
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Mirrors Install, removing each entry only when it exists. The first exception stops all
		/// later removals for this root, is printed and sets the exit code to 1, and the caller's
		/// second call, for the other root, still runs.
		/// </summary>
		private void Uninstall(string Prefix,string keyname, Guid provider, Guid source, string RegRoot)
		{
			try
			{
				string regPath;
				string subKey;

				// Built from the same Prefix as Install, so the Is64Bit result must match the one
				// from the install run for these paths to find the entries.
				regPath = String.Format("{0}{1}\\{2}\\DataProviders",Prefix, keyname, RegRoot);
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath, true))
				{
					subKey = provider.ToString("B");
					if ((key != null) && IsSubKeyExist(key, subKey))
						key.DeleteSubKeyTree(subKey);
				}

				regPath = String.Format("{0}{1}\\{2}\\DataSources", Prefix, keyname, RegRoot);
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath, true))
				{
					subKey = source.ToString("B");
					if ((key != null) && IsSubKeyExist(key, subKey))
						key.DeleteSubKeyTree(subKey);
				}

				regPath = String.Format("{0}{1}\\{2}\\Packages", Prefix, keyname, RegRoot);
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath, true))
				{
					subKey = VistaDBDDEXProviderPackageGuid.ToString("B");
					if ((key != null) && IsSubKeyExist(key, subKey))
						key.DeleteSubKeyTree(subKey);
				}

				regPath = String.Format("{0}{1}\\{2}\\Services", Prefix, keyname, RegRoot);
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath, true))
				{
					subKey = VistaDBDDEXProviderFactoryPGuid.ToString("B");
					// DeleteSubKey is enough here because Install gives this key values but no
					// subkeys.
					if ((key != null) && IsSubKeyExist(key, subKey))
						key.DeleteSubKey(subKey);
				}

				regPath = String.Format("{0}{1}\\{2}\\Menus", Prefix, keyname, RegRoot);
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath, true))
				{
					subKey = VistaDBDDEXProviderPackageGuid.ToString("B");
					if (key != null)
						key.DeleteValue(subKey, false);
				}

				regPath = String.Format("{0}{1}\\{2}\\InstalledProducts", Prefix, keyname, RegRoot);
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath, true))
				{
					// Gives "VistaDB.Designer.VS2005", the name Install used under
					// InstalledProducts.
					subKey = System.IO.Path.GetFileNameWithoutExtension(DesignerFileName);
					if ((key != null) && IsSubKeyExist(key, subKey))
						key.DeleteSubKeyTree(subKey);
				}

				for(int i = 0; i < CompactFrameworks.Length; ++i)
				{ 
					regPath = String.Format("{0}.NETCompactFramework\\v2.0.0.0\\{1}\\DataProviders",Prefix,CompactFrameworks[i]);
					using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath, true))
					{
						subKey = StandardDataProviderGuid.ToString("B");
						if ((key != null) && IsSubKeyExist(key, subKey))
							key.DeleteSubKeyTree(subKey);
					}
				}

				// Removes the folder entry that AddConfig created; the parent AssemblyFoldersEx
				// key itself is kept.
				regPath = Prefix + @".NETFramework\v2.0.50727\AssemblyFoldersEx";
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath, true))
				{
					subKey = "VistaDB 3.4 Provider";
					if ((key != null) && IsSubKeyExist(key, subKey))
						key.DeleteSubKeyTree(subKey);
				}

				for(int i = 0; i < CompactFrameworks.Length; ++i)
				{
					regPath = String.Format("{0}.NETCompactFramework\\v2.0.0.0\\{1}\\AssemblyFoldersEx", Prefix , CompactFrameworks[i]);
					using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath, true))
					{
						subKey = "VistaDB";
						if ((key != null) && IsSubKeyExist(key, subKey))
							key.DeleteSubKeyTree(subKey);
					}
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Error: " + e.Message);
				Environment.ExitCode = 1;
			}
		}

	}
}
