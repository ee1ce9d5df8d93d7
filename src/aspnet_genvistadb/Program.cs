using System;
using System.Windows.Forms;
using System.Xml;

namespace aspnet_genvistadb
{
	internal static class Program
	{
		/// <summary>
		/// Builds the database file named by the one argument, or upgrades it in place when it
		/// exists, from the schema document shipped inside the program.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.WriteLine("Usage: aspnet_genvistadb <database file>");
				return 1;
			}

			Application.Run(new WizardForm(args[0], LoadSchema()));
			return 0;
		}

		/// <summary>
		/// The schema document of the provider tables, shipped inside the program.
		/// </summary>
		internal static XmlDocument LoadSchema()
		{
			XmlDocument schemaDom = new XmlDocument();
			using (System.IO.Stream stream = typeof(Program).Assembly.GetManifestResourceStream("AspNetSchema.xml"))
				schemaDom.Load(stream);
			return schemaDom;
		}
	}
}
