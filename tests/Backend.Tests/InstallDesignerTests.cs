using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Backend.Tests
{
	/// <summary>
	/// Runs InstallDesigner.exe and the registry stand-in as programs under Mono, each test with
	/// its own machine hive (MONO_REGISTRY_PATH) and user hive (HOME).
	/// </summary>
	public class InstallDesignerTests : IDisposable
	{
		/// <summary>
		/// Lower case, because Hive lower-cases every entry before the tests compare against this
		/// prefix.
		/// </summary>
		private const string Root = @"software\microsoft\";
		/// <summary>
		/// A new GUID for each test class instance, so tests never share a hive.
		/// </summary>
		private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		private readonly string _bin = AppDomain.CurrentDomain.BaseDirectory;

		public void Dispose()
		{
			Directory.Delete(this._folder, true);
		}

		private int Run(string program, string argument = "")
		{
			// The program path is quoted so that a folder with spaces stays one argument, and an
			// empty argument leaves only a trailing space.
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + program + "\" " + argument);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.EnvironmentVariables["HOME"] = Path.Combine(this._folder, "home");
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(this._folder, "machine");
			// Lets Mono resolve file paths regardless of case and backslashes.
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			using (Process process = Process.Start(start))
			{
				// Reads the output to its end before waiting, so the child never blocks on a full
				// pipe.
				process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		private int Install(string argument = "")
		{
			return this.Run(Path.Combine(this._bin, "InstallDesigner.exe"), argument);
		}

		private void Setup(string argument = "")
		{
			this.Run(Path.Combine(this._bin, "RegistrySetup.exe"), argument);
		}

		/// <summary>
		/// Every key and value below HKLM\Software, lower-cased, after deleting the key given.
		/// A new AppDomain reads the hive afresh, as the registry keeps what it read per domain.
		/// </summary>
		private List<string> Hive(string delete = null)
		{
			// The child domain shares this process's environment, so its registry opens the same
			// machine hive that the programs wrote.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(this._folder, "machine"));
			AppDomain domain = AppDomain.CreateDomain("hive", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				// Domain data carries the key to delete in and the string array of the listing
				// back out.
				domain.SetData("delete", delete);
				domain.DoCallBack(ReadHive);
				return new List<string>((string[])domain.GetData("hive"));
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		private static void ReadHive()
		{
			string delete = (string)AppDomain.CurrentDomain.GetData("delete");
			if (delete != null)
				Registry.LocalMachine.DeleteSubKeyTree(delete);
			List<string> hive = new List<string>();
			ReadKey(Registry.LocalMachine.OpenSubKey("Software"), "software", hive);
			AppDomain.CurrentDomain.SetData("hive", hive.ToArray());
		}

		private static void ReadKey(RegistryKey key, string path, List<string> hive)
		{
			foreach (string value in key.GetValueNames())
				hive.Add((path + "@" + value).ToLowerInvariant());
			foreach (string name in key.GetSubKeyNames())
			{
				hive.Add((path + @"\" + name).ToLowerInvariant());
				using (RegistryKey subKey = key.OpenSubKey(name))
					ReadKey(subKey, path + @"\" + name, hive);
			}
		}

		/// <summary>
		/// Gives six entries per Visual Studio version, then two per compact platform and one
		/// framework entry, so the versions "8.0" and "9.0" yield 12 + 6 + 1 = 19 strings; the
		/// menus line is a value, hence the "@".
		/// </summary>
		private static IEnumerable<string> Entries(string root, params string[] versions)
		{
			foreach (string version in versions)
			{
				string path = root + @"visualstudio\" + version + @"\";
				yield return path + @"dataproviders\{3595fb66-6b40-4b88-9f97-71a252ddf2da}";
				yield return path + @"datasources\{2c90f4e1-dc58-479d-9ae6-2ccf76ffab83}";
				yield return path + @"packages\{f01fb7e1-221a-4b0b-b5c7-b95cec7cdd41}";
				yield return path + @"menus@{f01fb7e1-221a-4b0b-b5c7-b95cec7cdd41}";
				yield return path + @"services\{93328521-8503-4dde-aa03-4e5cdc832047}";
				yield return path + @"installedproducts\vistadb.designer.vs2005";
			}
			foreach (string platform in new string[] { "pocketpc", "smartphone", "windowsce" })
			{
				yield return root + @".netcompactframework\v2.0.0.0\" + platform + @"\dataproviders\{3595fb66-6b40-4b88-9f97-71a252ddf2da}";
				yield return root + @".netcompactframework\v2.0.0.0\" + platform + @"\assemblyfoldersex\vistadb";
			}
			yield return root + @".netframework\v2.0.50727\assemblyfoldersex\vistadb 3.4 provider";
		}

		[Fact]
		public void InstallRegistersUnderEachVisualStudioAndUninstallRemovesIt()
		{
			this.Setup();
			Assert.Equal(0, this.Install());
			List<string> hive = this.Hive();
			// Except leaves only the expected entries that are missing from the hive, so an empty
			// result means all are present; extra keys are allowed.
			Assert.Empty(Entries(Root, "8.0", "9.0").Except(hive));

			Assert.Equal(0, this.Install("/u"));
			Assert.Empty(Entries(Root, "8.0", "9.0").Intersect(this.Hive()));
		}

		[Fact]
		public void Xp64InstallsUnderTheWow6432NodeRoot()
		{
			this.Setup("/xp64");
			this.Install("/xp64");
			List<string> hive = this.Hive();
			Assert.Empty(Entries(@"software\wow6432node\microsoft\", "8.0", "9.0").Except(hive));
			Assert.DoesNotContain(hive, key => key.StartsWith(Root));
		}

		[Fact]
		public void UnknownOptionChangesNothing()
		{
			this.Setup();
			List<string> before = this.Hive();
			this.Install("/x");
			// The whole listing, order included, must be equal; the exit code of the unknown
			// switch is not checked.
			Assert.Equal(before, this.Hive());
		}

		[Fact]
		public void AbsentVisualStudioIsLeftUntouched()
		{
			this.Setup();
			// Deletes the 9.0 tree to imitate a machine without that version; the listing returned
			// is discarded.
			this.Hive(@"Software\Microsoft\VisualStudio\9.0");
			this.Install();
			List<string> hive = this.Hive();
			Assert.Empty(Entries(Root, "8.0").Except(hive));
			Assert.DoesNotContain(hive, key => key.StartsWith(Root + @"visualstudio\9.0"));
		}

		[Fact]
		public void MissingProviderFileInstallsNothingAndFails()
		{
			// The stand-in points the engine folder at its own folder, here one without the engine.
			Directory.CreateDirectory(this._folder);
			// Run from the temporary folder, the copy records that folder, which holds no engine,
			// as every engine path.
			string setup = Path.Combine(this._folder, "RegistrySetup.exe");
			File.Copy(Path.Combine(this._bin, "RegistrySetup.exe"), setup);
			this.Run(setup);
			List<string> before = this.Hive();
			// A failing install must return 1 and leave the machine hive exactly as it was.
			Assert.Equal(1, this.Install());
			Assert.Equal(before, this.Hive());
		}
	}
}
