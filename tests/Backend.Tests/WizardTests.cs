/*
 * Tests run VistaDBWizard.DoWizard against a temporary database file, either absent or pre-built
 * in an older GUID-keyed layout. Each progress event goes to a WizardForm, whose ListView is then
 * checked for steps, checks and counts. Afterwards the file is reopened through DDA to check
 * tables, identities, keys, column types and row values. CreateOldFile must run before Run, and
 * DDA is opened only after the wizard has returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using aspnet_genvistadb;
using VistaDB;
using VistaDB.DDA;
using Xunit;

namespace Backend.Tests
{
	/// <summary>
	/// Runs the wizard with the program's own schema document, its reports shown by the window.
	/// </summary>
	public class WizardTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test case, so every test gets its own file and no
		/// two tests touch the same database.
		/// </summary>
		private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".vdb3");

		/// <summary>
		/// File.Delete does not throw for a missing file, so cleanup also works when no backup or
		/// no database was written.
		/// </summary>
		public void Dispose()
		{
			File.Delete(this._file);
			File.Delete(this._file + ".bak");
		}

		private ListView Run()
		{
			// The form is built before the wizard starts so it can take every event. Only the
			// state argument is forwarded; the progress argument is ignored.
			WizardForm form = new WizardForm(this._file, null);
			VistaDBWizard.DoWizard(this._file, Program.LoadSchema(), (progress, state) => form.ShowProgress(state));
			return form.List;
		}

		private static IEnumerable<ListViewItem> Items(ListView list)
		{
			// Items are collected group by group, so their order follows the groups, and an item
			// outside any group would not be seen.
			return list.Groups.Cast<ListViewGroup>().SelectMany(group => group.Items.Cast<ListViewItem>());
		}

		private IVistaDBDatabase Open(IVistaDBDDA dda)
		{
			return dda.OpenDatabase(this._file, VistaDBDatabaseOpenMode.ExclusiveReadWrite, null);
		}

		private static List<object[]> Rows(IVistaDBDatabase database, string table, params string[] columns)
		{
			List<object[]> rows = new List<object[]>();
			using (IVistaDBTable instance = database.OpenTable(table, false, true))
			{
				// Rows are read in the table's own order from First until EndOfTable, with each
				// value taken from the named column.
				for (instance.First(); !instance.EndOfTable; instance.Next())
				{
					IVistaDBRow row = instance.CurrentRow;
					rows.Add(columns.Select(column => row[column].Value).ToArray());
				}
			}
			return rows;
		}

		[Fact]
		public void NewFileGetsTheSixTablesAndEveryStepEndsChecked()
		{
			ListView list = this.Run();

			// Each group's Tag is the ListViewItem of its step, so this checks the step order:
			// Init, then DBInit.
			Assert.Equal(new string[] { "Init", "DBInit" }, list.Groups.Cast<ListViewGroup>().Select(group => ((ListViewItem)group.Tag).Name));
			Assert.All(Items(list), item => Assert.True(item.Checked, item.Name));
			// The C column reads completed/total sub-steps. Here there is one sub-step per table
			// in the six-table schema.
			Assert.Equal("6/6", list.Items["DBInit"].SubItems["C"].Text);

			// table, its identity, primary key and parents
			string[][] expected = new string[][]
			{
				new string[] { "AspNet_Applications", "ApplicationRowId", "ApplicationRowId" },
				new string[] { "AspNet_Users", "UserRowId", "UserRowId", "AspNet_Applications" },
				new string[] { "AspNet_Roles", "RoleRowId", "RoleRowId", "AspNet_Applications" },
				new string[] { "AspNet_UsersInRoles", null, "UserRowId;RoleRowId", "AspNet_Users", "AspNet_Roles" },
				new string[] { "AspNet_Membership", null, "UserRowId", "AspNet_Applications", "AspNet_Users" },
				new string[] { "AspNet_Profile", null, "UserRowId;PropertyName", "AspNet_Users" },
			};
			using (IVistaDBDDA dda = VistaDBEngine.Connections.OpenDDA())
			using (IVistaDBDatabase database = this.Open(dda))
			{
				Assert.Equal(expected.Select(table => table[0]), database.EnumTablesTyped());
				foreach (string[] table in expected)
				{
					using (IVistaDBTableSchema schema = database.TableSchema(table[0]))
					using (IVistaDBTable instance = database.OpenTable(table[0], false, true))
					{
						// A null identity name means the table must have no identity at all. A
						// fresh table's identity seed is "1", unlike the upgraded file later.
						if (table[1] != null)
							Assert.Equal("1", schema.Identities[table[1]].SeedExpression);
						Assert.Equal(table[1] == null ? 0 : 1, schema.Identities.Count());
						// A composite key expression joins its columns with ';', as in
						// "UserRowId;RoleRowId".
						Assert.Equal(table[2], instance.RegularIndexes.Single(index => index.Primary).KeyExpression);
						// Entries from index 3 on list the parent tables in the order of the
						// schema's foreign keys.
						Assert.Equal(table.Skip(3), schema.ForeignKeys.Values.Select(key => key.PrimaryTable));
					}
				}
				using (IVistaDBTableSchema schema = database.TableSchema("AspNet_Profile"))
				{
					Assert.Equal(VistaDBType.NText, schema["PropertyValueString"].Type);
					Assert.Equal(VistaDBType.Image, schema["PropertyValueBinary"].Type);
					Assert.Equal(256, schema["PropertyName"].MaxLength);
					Assert.False(schema["PropertyName"].AllowNull);
					Assert.True(schema["PropertyValueString"].AllowNull);
				}
			}
		}

		[Fact]
		public void TablesAreCreatedAfterTheTablesTheyReference()
		{
			// Twenty tables listed last first, each referencing the one before it, one itself too.
			string tables = "", keys = "";
			// The loop counts down, so T19 is declared first. Each Ti references T(i-1), and T5
			// also references itself. Expecting T0..T19 in creation order means parents must come
			// first and a self-reference must not block a table.
			for (int index = 19; index >= 0; index--)
			{
				tables += "<xs:element name='T" + index + "'><xs:complexType><xs:sequence><xs:element name='Id' msprop:vdbType='Int' msprop:description='' /></xs:sequence></xs:complexType></xs:element>";
				keys += "<xs:unique name='PK_T" + index + "' msdata:PrimaryKey='true' msprop:key='Id'><xs:selector xpath='.//mstns:T" + index + "' /><xs:field xpath='mstns:Id' /></xs:unique>";
				foreach (int parent in (index == 5) ? new int[] { 4, 5 } : (index > 0) ? new int[] { index - 1 } : new int[0])
					keys += "<xs:keyref name='FK_T" + index + "_T" + parent + "' refer='PK_T" + parent + "' msprop:fk_description=''><xs:selector xpath='.//mstns:T" + index + "' /><xs:field xpath='mstns:Id' /></xs:keyref>";
			}
			XmlDocument schemaDom = new XmlDocument();
			// The root DB element wraps xs:schema and declares the prefixes used by the generated
			// elements, keys and keyrefs.
			schemaDom.LoadXml("<DB><xs:schema xmlns:mstns='urn:db' xmlns:xs='http://www.w3.org/2001/XMLSchema' xmlns:msdata='urn:schemas-microsoft-com:xml-msdata' xmlns:msprop='urn:schemas-microsoft-com:xml-msprop'>"
				+ "<xs:element name='DB' msdata:IsDataSet='true'><xs:complexType><xs:choice>" + tables + "</xs:choice></xs:complexType>" + keys + "</xs:element></xs:schema></DB>");

			VistaDBWizard.DoWizard(this._file, schemaDom, (progress, state) => { });

			using (IVistaDBDDA dda = VistaDBEngine.Connections.OpenDDA())
			using (IVistaDBDatabase database = this.Open(dda))
				Assert.Equal(Enumerable.Range(0, 20).Select(index => "T" + index), database.EnumTablesTyped());
		}

		/// <summary>
		/// User1 belongs to App2 and User2 to App1, so the expected row ids show that links are
		/// resolved by GUID, not by row position.
		/// </summary>
		private static readonly Guid App1 = Guid.NewGuid(), App2 = Guid.NewGuid(), User1 = Guid.NewGuid(), User2 = Guid.NewGuid(), Role1 = Guid.NewGuid();

		/// <summary>
		/// Columns are given as "Name:Type;Name:Type", and each type name is parsed as a
		/// VistaDBType member. Row values are set by column position, and CurrentRow is reassigned
		/// before Post so the edits are stored.
		/// </summary>
		private static void OldTable(IVistaDBDatabase database, string name, string columns, params object[][] rows)
		{
			using (IVistaDBTableSchema schema = database.NewTable(name))
			{
				foreach (string column in columns.Split(';'))
					schema.AddColumn(column.Split(':')[0], (VistaDBType)Enum.Parse(typeof(VistaDBType), column.Split(':')[1]), 0);
				using (IVistaDBTable table = database.CreateTable(schema, true, false))
				{
					foreach (object[] values in rows)
					{
						table.Insert();
						IVistaDBRow row = table.CurrentRow;
						for (int index = 0; index < values.Length; index++)
							row[index].Value = values[index];
						table.CurrentRow = row;
						table.Post();
					}
				}
			}
		}

		/// <summary>
		/// An older file: the same tables keyed only by GUID, with the profile packed.
		/// </summary>
		private void CreateOldFile()
		{
			using (IVistaDBDDA dda = VistaDBEngine.Connections.OpenDDA())
			using (IVistaDBDatabase database = dda.CreateDatabase(this._file, true, null, 4, 0, false))
			{
				OldTable(database, "AspNet_Applications", "ApplicationId:UniqueIdentifier;ApplicationName:NVarChar", new object[] { App1, "one" }, new object[] { App2, "two" });
				OldTable(database, "AspNet_Users", "UserId:UniqueIdentifier;ApplicationId:UniqueIdentifier", new object[] { User1, App2 }, new object[] { User2, App1 });
				OldTable(database, "AspNet_Roles", "RoleId:UniqueIdentifier;ApplicationId:UniqueIdentifier", new object[] { Role1, App2 });
				OldTable(database, "AspNet_UsersInRoles", "UserId:UniqueIdentifier;RoleId:UniqueIdentifier", new object[] { User2, Role1 });
				OldTable(database, "AspNet_Membership", "UserId:UniqueIdentifier;ApplicationId:UniqueIdentifier", new object[] { User2, App1 });
				// Each packed name entry is name:kind:start:length. Going by the expected split,
				// A:S:0:3 gives "abc" from the string values and B:B:0:2 gives bytes 7,8 from the
				// binary values.
				OldTable(database, "AspNet_Profile", "UserId:UniqueIdentifier;PropertyNames:NText;PropertyValuesString:NText;PropertyValuesBinary:Image",
					new object[] { User2, "A:S:0:3:B:B:0:2:", "abc", new byte[] { 7, 8 } });
				// Commit before the using blocks close, so the old tables and rows are in the file
				// when the wizard opens it.
				database.CommitTransaction();
			}
		}

		[Fact]
		public void UpgradeNumbersRowsLinksThemByGuidAndSplitsTheProfile()
		{
			this.CreateOldFile();
			ListView list = this.Run();

			Assert.All(Items(list), item => Assert.True(item.Checked, item.Name));
			// The Pack step appears only when there is an old layout to convert. The second run in
			// UpgradingAgainChangesNothing finds no such item.
			Assert.True(list.Items["Pack"].Checked);
			Assert.True(File.Exists(this._file + ".bak"));
			using (IVistaDBDDA dda = VistaDBEngine.Connections.OpenDDA())
			using (IVistaDBDatabase database = this.Open(dda))
			{
				// Row ids follow the existing row order, so App1 gets 1 and App2 gets 2. The
				// identity seed becomes 3, one past the two rows already numbered.
				Assert.Equal(new object[][] { new object[] { 1, App1 }, new object[] { 2, App2 } }, Rows(database, "AspNet_Applications", "ApplicationRowId", "ApplicationId"));
				using (IVistaDBTableSchema schema = database.TableSchema("AspNet_Applications"))
					Assert.Equal("3", schema.Identities["ApplicationRowId"].SeedExpression);
				// User1 points at App2, so its ApplicationRowId is 2, and User2 points at App1,
				// giving 1. The link tables below map User2 to row 2 and Role1 to row 1.
				Assert.Equal(new object[][] { new object[] { 1, 2 }, new object[] { 2, 1 } }, Rows(database, "AspNet_Users", "UserRowId", "ApplicationRowId"));
				Assert.Equal(new object[][] { new object[] { 1, 2 } }, Rows(database, "AspNet_Roles", "RoleRowId", "ApplicationRowId"));
				Assert.Equal(new object[][] { new object[] { 2, 1 } }, Rows(database, "AspNet_UsersInRoles", "UserRowId", "RoleRowId"));
				Assert.Equal(new object[][] { new object[] { 2, 1 } }, Rows(database, "AspNet_Membership", "UserRowId", "ApplicationRowId"));
				// The packed profile becomes one row per property. The value column the property
				// does not use is null, and the packed columns are dropped.
				Assert.Equal(new object[][] { new object[] { 2, "A", "abc", null }, new object[] { 2, "B", null, new byte[] { 7, 8 } } },
					Rows(database, "AspNet_Profile", "UserRowId", "PropertyName", "PropertyValueString", "PropertyValueBinary"));
				using (IVistaDBTableSchema schema = database.TableSchema("AspNet_Profile"))
					Assert.True(schema["PropertyNames"] == null && schema["PropertyValuesString"] == null && schema["PropertyValuesBinary"] == null);
			}
		}

		[Fact]
		public void UpgradingAgainChangesNothing()
		{
			this.CreateOldFile();
			this.Run();
			byte[] upgraded = File.ReadAllBytes(this._file);

			ListView list = this.Run();

			// A byte-for-byte match shows the second run wrote nothing to the already upgraded
			// file.
			Assert.Equal(upgraded, File.ReadAllBytes(this._file));
			Assert.Null(list.Items["Pack"]);
			// Every DBInit item after the first must report "Scanning", meaning the tables were
			// only checked.
			Assert.All(list.Items["DBInit"].Group.Items.Cast<ListViewItem>().Skip(1), item => Assert.StartsWith("Scanning ", item.SubItems["T"].Text));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void SubStepProgressAveragesIntoItsStepCheckedWhenAllAre(bool open)
		{
			// The theory runs once with the step expanded and once with it collapsed, to check
			// that the totals do not depend on what is shown.
			WizardForm form = new WizardForm(this._file, null);
			form.ShowProgress(new VistaDBWizard.NewStepEventArgs("Step", "Step"));
			form.ShowProgress(new VistaDBWizard.NewSubStepEventArgs("Step", "A", "A"));
			form.ShowProgress(new VistaDBWizard.NewSubStepEventArgs("Step", "B", "B"));
			ListViewItem step = form.List.Items["Step"];
			// A new step starts as CountOnly and shows only its own row. Opening it adds both
			// sub-step rows, for three items.
			Assert.Equal(ProgressDisplayState.CountOnly, step.Tag);
			if (open)
				form.ToggleStep(step);
			Assert.Equal(open ? 3 : 1, form.List.Items.Count);

			form.ShowProgress(new VistaDBWizard.SubStepChangedEventArgs("Step", "A", 50));
			// Step progress is the mean of its sub-steps: A at 50 and B at 0 gives 25. A completed
			// A counts as 100, so (100 + 0) / 2 = 50.
			Assert.Equal(25, step.SubItems["P"].Tag);
			form.ShowProgress(new VistaDBWizard.SubStepCompletedEventArgs("Step", "A"));
			Assert.Equal(50, step.SubItems["P"].Tag);
			Assert.False(step.Checked);
			Assert.Equal("1/2", step.SubItems["C"].Text);

			form.ShowProgress(new VistaDBWizard.SubStepCompletedEventArgs("Step", "B"));
			// With both sub-steps done the mean is 100, and only then is the step checked.
			Assert.Equal(100, step.SubItems["P"].Tag);
			Assert.True(step.Checked);
			Assert.Equal("100%", step.SubItems["P"].Text);

			form.ToggleStep(step);
			// A CountOnly step opens on its first toggle. An already open step closes, which
			// removes its sub-step rows.
			Assert.Equal(open ? ProgressDisplayState.Closed : ProgressDisplayState.Open, step.Tag);
			Assert.Equal(open ? 1 : 3, form.List.Items.Count);
		}
	}
}
