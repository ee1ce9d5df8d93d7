/*
 * Builds an in-memory model of a typed DataSet XML schema and applies it to a VistaDB database
 * file. DoWizard reads tables, columns, identities, indexes, unique constraints and key references
 * from the schema. It opens the file if it exists, otherwise creates it, and decides which tables
 * to create and which to convert. Converted tables lose their incoming foreign keys and plain
 * indexes, are altered without constraints, get their data converted, and are then altered again
 * with constraints. Relationships are created last, and the file is packed when anything was
 * converted. Progress reaches the caller as event-args objects that can update a grouped ListView.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Xml;
using System.Windows.Forms;
using VistaDB;
using VistaDB.DDA;

namespace aspnet_genvistadb
{
	internal static class VistaDBWizard
	{
		/// <summary>
		/// Base of all progress events: Key names the ListView item to touch, and the percentage
		/// kept by ProgressChangedEventArgs is copied into that item's "P" sub-item.
		/// </summary>
		public class StepChangedEventArgs : ProgressChangedEventArgs
		{
			private string _key;
			private string _title;

			protected StepChangedEventArgs(string key, string title, int progressPercentage, object userState)
				: base(progressPercentage, userState)
			{
				this._key = key;
				this._title = title;
			}

			/// <summary>
			/// Plain progress updates carry an empty title; the title only reaches the list through
			/// CreateItem, so only the New* events show one.
			/// </summary>
			public StepChangedEventArgs(string key, int progressPercentage)
				: this(key, string.Empty, progressPercentage, null)
			{
			}

			public string Key { get { return this._key; } }

			public string Title { get { return this._title; } }

			public virtual void UpdateListView(ListView list)
			{
				// This looks the item up by its Name, which CreateItem set to Key. An item that
				// was never added through a New* event is not found here, and a sub-step's item
				// is looked up in its parent's group instead, as the list shows it only when open.
				this.UpdateItem(list.Items[Key]);
			}

			/// <summary>
			/// Builds an item whose Name is the key, so later events can find it with
			/// list.Items[Key] or Group.Items[Key].
			/// </summary>
			protected virtual ListViewItem CreateItem()
			{
				ListViewItem item = new ListViewItem();
				item.Name = Key;
				// The Tag holds how the item's sub-steps are shown; NewSubStepEventArgs moves it
				// from None to CountOnly and only inserts sub-step rows into the list when it is
				// Open.
				item.Tag = ProgressDisplayState.None;
				item.Checked = false;
				ListViewItem.ListViewSubItem subItem = new ListViewItem.ListViewSubItem();
				subItem.Name = "T";
				subItem.Text = this.Title;
				item.SubItems.Add(subItem);
				subItem = new ListViewItem.ListViewSubItem();
				subItem.Name = "P";
				// The percentage is kept as a boxed int in the Tag, not in Text;
				// SubStepChangedEventArgs casts it back to int when averaging, so it must stay an
				// int.
				subItem.Tag = this.ProgressPercentage;
				item.SubItems.Add(subItem);
				subItem = new ListViewItem.ListViewSubItem();
				subItem.Name = "C";
				item.SubItems.Add(subItem);
				return item;
			}

			/// <summary>
			/// Only the stored percentage changes; title and checked state are left as they are
			/// unless a subclass adds to this.
			/// </summary>
			protected virtual void UpdateItem(ListViewItem item)
			{
				item.SubItems["P"].Tag = this.ProgressPercentage;
			}
		}

		/// <summary>
		/// Announces a top-level step at 0 percent with a title, which creates the step's row and
		/// group.
		/// </summary>
		public class NewStepEventArgs : StepChangedEventArgs
		{
			protected NewStepEventArgs(string key, string title, int progressPercentage, object userState)
				: base(key, title, progressPercentage, userState)
			{
			}

			public NewStepEventArgs(string key, string title)
				: this(key, title, 0, null)
			{
			}

			public override void UpdateListView(ListView list)
			{
				// Each step gets its own group whose Tag points back to the step's item, and that
				// item is the group's first member.
				ListViewGroup group = new ListViewGroup();
				ListViewItem item = this.CreateItem();
				// The step item is added to its group before any sub-step, so it is always at
				// index 0 of the group; SubStepChangedEventArgs relies on this when it skips index
				// 0.
				group.Items.Add(item);
				group.Tag = item;
				list.Groups.Add(group);
				list.Items.Add(item);
			}
		}

		/// <summary>
		/// Marks a top-level step done: 100 percent and checked.
		/// </summary>
		private class StepCompletedEventArgs : StepChangedEventArgs
		{
			protected StepCompletedEventArgs(string key, int progressPercentage, object userState)
				: base(key, string.Empty, progressPercentage, userState)
			{
			}

			public StepCompletedEventArgs(string key)
				: this(key, 100, null)
			{
			}

			protected override void UpdateItem(ListViewItem item)
			{
				base.UpdateItem(item);
				item.Checked = true;
			}
		}

		/// <summary>
		/// Progress for one sub-step inside a parent step's group; the parent's row shows the
		/// aggregate of all its sub-steps.
		/// </summary>
		public class SubStepChangedEventArgs : StepChangedEventArgs
		{
			private string _parent;

			/// <summary>
			/// The item key joins parent and child keys, so "DBInit" and "Orders" give
			/// "DBInit.Orders"; the same child key under two parents therefore never collides.
			/// </summary>
			protected SubStepChangedEventArgs(string parentKey, string key, string title, int progressPercentage, object userState)
				: base(parentKey + "." + key, title, progressPercentage, userState)
			{
				this._parent = parentKey;
			}

			public SubStepChangedEventArgs(string parentKey, string key, int progressPercentage)
				: this(parentKey, key, string.Empty, progressPercentage, null)
			{
			}

			public string ParentKey { get { return this._parent; } }

			/// <summary>
			/// Updates the sub-step's own item found in the parent's group, then recomputes the
			/// parent's percentage and checked state from all its sub-steps.
			/// </summary>
			public override void UpdateListView(ListView list)
			{
				ListViewItem parent = list.Items[this.ParentKey];
				this.UpdateItem(parent.Group.Items[this.Key]);

				// The loop starts at 1 because index 0 of the group is the parent item itself.
				long subTotal = 0;
				bool subFinal = true;
				for (int index = 1; index < parent.Group.Items.Count; index++)
				{
					ListViewItem item = parent.Group.Items[index];
					subTotal += (int)item.SubItems["P"].Tag;
					subFinal = subFinal && item.Checked;
				}

				// Since the sub-step was found in the group, the group holds at least two items
				// and the divisor is at least one. With sub-steps at 100, 0, 0 and 100, the group
				// has five items, so 200 / 4 gives 50.
				parent.SubItems["P"].Tag = (int)(subTotal / (parent.Group.Items.Count - 1));
				// The parent counts as done only when every sub-step is checked; one unchecked
				// sub-step clears it again.
				parent.Checked = subFinal;
			}
		}

		/// <summary>
		/// Announces a sub-step at 0 percent with a title, added to the parent step's group.
		/// </summary>
		public class NewSubStepEventArgs : SubStepChangedEventArgs
		{
			protected NewSubStepEventArgs(string parentKey, string key, string title, int progressPercentage, object userState)
				: base(parentKey, key, title, progressPercentage, userState)
			{
			}

			public NewSubStepEventArgs(string parentKey, string key, string title)
				: this(parentKey, key, title, 0, null)
			{
			}

			public override void UpdateListView(ListView list)
			{
				ListViewItem parent = list.Items[this.ParentKey];

				ListViewItem item = this.CreateItem();
				// The new item goes to the end of the parent's group, after the parent and any
				// earlier sub-steps.
				parent.Group.Items.Add(item);

				// The first sub-step turns a parent in state None into CountOnly; it never opens
				// the parent by itself.
				ProgressDisplayState display = (ProgressDisplayState)parent.Tag;
				if (display == ProgressDisplayState.None)
					parent.Tag = display = ProgressDisplayState.CountOnly;

				// Only an open parent shows its sub-steps as rows: the item is inserted into the
				// list just after the previous group member. For the first sub-step that is the
				// parent row; otherwise it is the sub-step added before it.
				if (display == ProgressDisplayState.Open)
					list.Items.Insert(item.Group.Items[item.Group.Items.IndexOf(item) - 1].Index + 1, item);
			}
		}

		/// <summary>
		/// Marks a sub-step done: 100 percent and checked. The inherited UpdateListView then checks
		/// the parent once all its sub-steps are done.
		/// </summary>
		public class SubStepCompletedEventArgs : SubStepChangedEventArgs
		{
			protected SubStepCompletedEventArgs(string parentKey, string key, int progressPercentage, object userState)
				: base(parentKey, key, string.Empty, progressPercentage, userState)
			{
			}

			public SubStepCompletedEventArgs(string parentKey, string key)
				: this(parentKey, key, 100, null)
			{
			}

			protected override void UpdateItem(ListViewItem item)
			{
				base.UpdateItem(item);
				item.Checked = true;
			}
		}

		/// <summary>
		/// Every call in DoWizard passes 0 as the percentage and puts the real progress in the
		/// event-args object given as userState.
		/// </summary>
		public delegate void ProgressReporter(int progressPercentage, object userState);

		/// <summary>
		/// One column read from a table element of the schema, able to create itself in a new table
		/// schema, compare itself with an existing column, or alter that column.
		/// </summary>
		private class SchemaColumn : ISchemaColumn
		{
			private string _name;
			private VistaDBType _type;
			private string _desc;
			private int _length;
			private bool _nullable;

			private string _seed;
			private string _step;

			private string _default;
			private bool _defUpdate;

			/// <summary>
			/// Reads a column from an xs:element node; the name, msprop:vdbType and
			/// msprop:description attributes must be present. Identities come from the separate
			/// identity document parsed from the table's msprop:identities attribute.
			/// </summary>
			public SchemaColumn(XmlNode columnNode, XmlDocument identityDom, XmlNamespaceManager namespaces)
			{
				// Grab column attributes
				this._name = columnNode.Attributes["name"].Value;
				string vdbType = columnNode.Attributes["msprop:vdbType"].Value;
				// The type attribute must hold the exact name of a VistaDBType member; Enum.Parse
				// throws on any other text.
				this._type = (VistaDBType)Enum.Parse(typeof(VistaDBType), vdbType);
				this._desc = columnNode.Attributes["msprop:description"].Value;

				// Get the maximum length
				this._length = 0;
				XmlNode node = columnNode.SelectSingleNode("xs:simpleType/xs:restriction/xs:maxLength", namespaces);
				if (node != null)
					this._length = int.Parse(node.Attributes["value"].Value);

				// Blob-like types ignore any maxLength restriction and use length 0.
				if (this._type == VistaDBType.NText || this._type == VistaDBType.Text
					|| this._type == VistaDBType.Image)
					this._length = 0;

				// Get the allow nulls setting
				this._nullable = false;
				// A column allows nulls only when minOccurs is present and equals 0; a missing
				// attribute means the column is required.
				if (columnNode.Attributes["minOccurs"] != null)
					this._nullable = (int.Parse(columnNode.Attributes["minOccurs"].Value) == 0);

				// Check for an identity
				this._seed = null;
				this._step = null;
				// The column is an identity only if the identity schema has an element with the
				// same name and both seed and step expressions on it.
				if (identityDom != null)
				{
					node = identityDom.DocumentElement.SelectSingleNode(
						"xs:element[@name='identities' and @msdata:IsDataSet='true']"
						+ "/xs:complexType/xs:choice"
						+ "/xs:element/xs:complexType/xs:sequence"
						+ "/xs:element[@name='" + this._name + "']"
						, namespaces);

					if (node != null)
					{
						this._seed = node.Attributes["msprop:seedExpression"].Value;
						this._step = node.Attributes["msprop:stepExpression"].Value;
					}
				}
			}

			public string Name { get { return this._name; } }

			public VistaDBType Type { get { return this._type; } }

			public string Description { get { return this._desc; } }

			public int MaxLength { get { return this._length; } }

			public bool AllowNull { get { return this._nullable; } }

			/// <summary>
			/// Both expressions must be non-empty; a seed without a step does not count as an
			/// identity.
			/// </summary>
			public bool IsIdentity { get { return (!string.IsNullOrEmpty(this._seed) && !string.IsNullOrEmpty(this._step)); } }

			public string IdentityStep { get { return (this._step ?? string.Empty); } }

			public string IdentitySeed { get { return (this._seed ?? string.Empty); } }

			public bool HasDefault { get { return !string.IsNullOrEmpty(this._default); } }

			public string DefaultExpression { get { return this._default; } }

			public bool UseDefaultInUpdate { get { return this._defUpdate; } }

			/// <summary>
			/// Adds the column, then its identity and default, and sets nullability and description
			/// last. Read-only, encrypted and packed are all set to false.
			/// </summary>
			public IVistaDBColumnAttributes CreateColumn(IVistaDBTableSchema tableSchema)
			{
				tableSchema.AddColumn(this.Name, this.Type, this.MaxLength);
				if (this.IsIdentity)
					tableSchema.DefineIdentity(this.Name, this.IdentitySeed, this.IdentityStep);
				if (this.HasDefault)
					tableSchema.DefineDefaultValue(this.Name, this.DefaultExpression, this.UseDefaultInUpdate, null);
				return tableSchema.DefineColumnAttributes(this.Name, this.AllowNull, false, false, false, null, this.Description);
			}

			/// <summary>
			/// Compares only what the model knows: existence, identity presence, nullability, type,
			/// and length when MaxLength is above 0. Columns of types forced to length 0 skip the
			/// length test.
			/// </summary>
			public bool HasValidSchema(IVistaDBTableSchema schema)
			{
				IVistaDBColumnAttributes column = schema[this.Name];
				if (column == null)
					return false;
				if (this.IsIdentity && schema.Identities[Name] == null)
					return false;
				if (!column.AllowNull.Equals(this.AllowNull))
					return false;
				if (!column.Type.Equals(this.Type))
					return false;
				if (this.MaxLength > 0)
				{
					if (!column.MaxLength.Equals(this.MaxLength))
						return false;
				}
				return true;
			}

			/// <summary>
			/// Alters the live schema toward this column. With includeConstraints false, a new
			/// column gets no nullability or identity rules and a nullability change is skipped;
			/// the later pass with true applies them.
			/// </summary>
			public void AlterColumn(IVistaDBTableSchema schema, bool includeConstraints)
			{
				IVistaDBColumnAttributes column = schema[this.Name];
				if (column == null)
				{
					column = schema.AddColumn(this.Name, this.Type, this.MaxLength);
					if (includeConstraints)
						schema.DefineColumnAttributes(this.Name, this.AllowNull, false, false, false, null, this.Description);
					// A newly added identity column is moved to position 0 of the table.
					if (this.IsIdentity)
						schema.AlterColumnOrder(this.Name, 0);
				}
				else if (!column.AllowNull.Equals(this.AllowNull))
				{
					// Only nullability is replaced here; read-only, encrypted, packed, caption and
					// description are copied from the existing column.
					if (includeConstraints)
						column = schema.DefineColumnAttributes(this.Name, this.AllowNull, column.ReadOnly, column.Encrypted, column.Packed, column.Caption, column.Description);
				}

				// A type change or a length mismatch, checked only when MaxLength is above 0,
				// rewrites the column's type with AlterColumnType.
				if (!column.Type.Equals(this.Type) || ((this.MaxLength > 0) && !column.MaxLength.Equals(this.MaxLength)))
				{
					column = schema.AlterColumnType(this.Name, this.Type, this.MaxLength, 0);
				}

				// An identity is defined only in the pass with constraints, and only if the table
				// has none on this column yet.
				if (includeConstraints && this.IsIdentity && schema.Identities[this.Name] == null)
					schema.DefineIdentity(this.Name, this.IdentitySeed, this.IdentityStep);
			}

			/// <summary>
			/// Replaces the seed only for a column that is already an identity, so it never turns a
			/// plain column into one.
			/// </summary>
			public void UpdateIdentitySeed(string newSeed)
			{
				if (IsIdentity)
					this._seed = newSeed;
			}
		}

		/// <summary>
		/// An index or key constraint read from the schema. Its expression comes from the
		/// msprop:key attribute, so that attribute must be present on the node.
		/// </summary>
		public class SchemaIndex : ISchemaIndex
		{
			private string _name;
			private string _expression;
			private bool _primary;
			private bool _unique;

			protected SchemaIndex(XmlNode indexNode, bool isPrimary, bool isUnique)
			{
				this._name = indexNode.Attributes["name"].Value;
				this._expression = indexNode.Attributes["msprop:key"].Value;
				this._primary = isPrimary;
				this._unique = isUnique;
			}

			/// <summary>
			/// Entries from a table's msprop:indexes document are plain indexes: neither primary
			/// nor unique.
			/// </summary>
			public SchemaIndex(XmlNode indexNode, XmlNamespaceManager namespaces)
				: this(indexNode, false, false)
				{ }

			public string Name { get { return this._name; } }

			public string Expression { get { return this._expression; } }

			public bool IsPrimary { get { return this._primary; } }

			public bool IsUnique { get { return this._unique; } }

			public IVistaDBIndexInformation CreateIndex(IVistaDBTableSchema tableSchema)
			{
				return tableSchema.DefineIndex(this.Name, this.Expression, this.IsPrimary, this.IsUnique);
			}
		}

		/// <summary>
		/// Built from an xs:unique node whose msdata:PrimaryKey attribute is "true"; it is both
		/// primary and unique.
		/// </summary>
		public class SchemaPrimaryIndex : SchemaIndex
		{
			public SchemaPrimaryIndex(XmlNode indexNode, XmlNamespaceManager namespaces)
				: base(indexNode, true, true)
				{ }
		}

		/// <summary>
		/// Built from any other xs:unique node: unique but not primary.
		/// </summary>
		public class SchemaUniqueIndex : SchemaIndex
		{
			public SchemaUniqueIndex(XmlNode indexNode, XmlNamespaceManager namespaces)
				: base(indexNode, false, true)
				{ }
		}

		/// <summary>
		/// A foreign key read from an xs:keyref node. The table that owns it is the one named in
		/// the keyref's selector, and PrimaryTable is the table it points at.
		/// </summary>
		public class SchemaRelationship : ISchemaRelationship
		{
			private string _name;
			private string _desc;
			private List<string> _cols;
			private ISchemaTable _table;

			public SchemaRelationship(XmlNode relNode, List<ISchemaTable> tables, XmlNamespaceManager namespaces)
			{
				this._name = relNode.Attributes["name"].Value;
				this._desc = relNode.Attributes["msprop:fk_description"].Value;
				// The refer attribute holds the name of the referenced unique or primary
				// constraint, not of a table.
				string primaryKey = relNode.Attributes["refer"].Value;

				Predicate<ISchemaIndex> matchIndex = delegate(ISchemaIndex match)
				{
					return match.Name.Equals(primaryKey);
				};

				// The referenced table is whichever table has an index with that constraint name.
				// Unique and primary indexes are only added by GetUniqueIndexesFromXml, so that
				// must run before this constructor. If no table matches, PrimaryTable stays null.
				this._table = tables.Find(delegate(ISchemaTable match)
				{
					if (match.Indexes.Find(matchIndex) != null)
						return true;
					return false;
				});

				this._cols = GetRelationColumnsFromXml(relNode, namespaces);
			}

			public string Name { get { return this._name; } }

			public string Description { get { return this._desc; } }

			public ISchemaTable PrimaryTable { get { return this._table; } }

			public List<string> Columns { get { return this._cols; } }

			/// <summary>
			/// If the table already has an index with this relationship's name, the foreign key of
			/// that name is dropped first, then created again.
			/// </summary>
			public void CreateRelationship(IVistaDBTable table)
			{
				if (table.RegularIndexes[this.Name] != null)
					table.DropForeignKey(this.Name);
				// Key columns are joined with semicolons, so ["OrderId", "LineNo"] becomes
				// "OrderId;LineNo". Cascade is passed for both referential-integrity arguments.
				table.CreateForeignKey(this.Name, string.Join(";",this.Columns.ToArray()), this.PrimaryTable.Name, VistaDBReferentialIntegrity.Cascade, VistaDBReferentialIntegrity.Cascade, this.Description);
			}
		}

		/// <summary>
		/// One table from the schema with its columns, its indexes and the relationships it owns.
		/// It builds a new table, checks an existing one, or alters it.
		/// </summary>
		public class SchemaTable : ISchemaTable
		{
			private string _name;
			private List<ISchemaColumn> _cols;
			private List<ISchemaIndex> _indexes;
			private List<ISchemaRelationship> _rels;

			public SchemaTable(XmlNode tableNode, XmlNamespaceManager namespaces)
			{
				this._name = tableNode.Attributes["name"].Value;
				XmlDocument identityDom = null;
				// The msprop:identities and msprop:indexes attributes hold whole XML schemas as
				// text. Each is parsed into its own document, with external resolution turned off.
				if (tableNode.Attributes["msprop:identities"] != null)
				{
					// The embedded documents share the main document's name table, and the same
					// namespace manager is used to query them.
					identityDom = new XmlDocument(tableNode.OwnerDocument.NameTable);
					identityDom.XmlResolver = null;
					identityDom.LoadXml(tableNode.Attributes["msprop:identities"].Value);
				}
				this._cols = GetColumnsFromXML(tableNode, identityDom, namespaces);
				XmlDocument indexDom = null;
				if (tableNode.Attributes["msprop:indexes"] != null)
				{
					indexDom = new XmlDocument(tableNode.OwnerDocument.NameTable);
					indexDom.XmlResolver = null;
					indexDom.LoadXml(tableNode.Attributes["msprop:indexes"].Value);
				}
				// At this point the list holds only the plain indexes from msprop:indexes;
				// GetUniqueIndexesFromXml adds unique and primary ones to this same list later.
				this._indexes = GetIndexesFromXml(tableNode, indexDom, namespaces);
				// Starts empty; GetRelationshipsFromXml fills it after all tables are loaded.
				this._rels = new List<ISchemaRelationship>();
			}

			public string Name { get { return this._name; } }

			public List<ISchemaColumn> Columns { get { return this._cols; } }

			public List<ISchemaIndex> Indexes { get { return this._indexes; } }

			public List<ISchemaRelationship> Relationships { get { return this._rels; } }

			/// <summary>
			/// Returns an unsaved table schema with columns and indexes but no foreign keys. The
			/// caller creates the table from it and disposes it.
			/// </summary>
			public IVistaDBTableSchema GenerateNewTable(IVistaDBDatabase database)
			{
				IVistaDBTableSchema table = database.NewTable(this.Name);

				foreach (ISchemaColumn col in this.Columns)
				{
					col.CreateColumn(table);
				}

				foreach (ISchemaIndex index in this.Indexes)
				{
					index.CreateIndex(table);
				}

				return table;
			}

			/// <summary>
			/// Opens the table, adds each owned relationship, and returns the open table; the
			/// caller must dispose it.
			/// </summary>
			public IVistaDBTable CreateRelationships(IVistaDBDatabase database)
			{
				IVistaDBTable table = database.OpenTable(this.Name, true, false);
				foreach (ISchemaRelationship rel in this.Relationships)
				{
					rel.CreateRelationship(table);
				}
				return table;
			}

			/// <summary>
			/// True only when every modelled column matches; columns that exist only in the
			/// database are not checked.
			/// </summary>
			public bool HasValidSchema(IVistaDBDatabase database)
			{
				using (IVistaDBTableSchema schema = database.TableSchema(this.Name))
				{
					foreach (ISchemaColumn col in this.Columns)
					{
						if (!col.HasValidSchema(schema))
							return false;
					}
				}
				return true;
			}

			/// <summary>
			/// Alters each column in one schema object, then writes it with database.AlterTable.
			/// With constraints, the columns are written first, then the indexes are defined on the
			/// same schema and it is written a second time.
			/// </summary>
			public void AlterTable(IVistaDBDatabase database, bool includeConstraints)
			{
				using (IVistaDBTableSchema schema = database.TableSchema(this.Name))
				{
					for (int index = 0; index < this.Columns.Count; index++)
					{
						this.Columns[index].AlterColumn(schema, includeConstraints);
					}
					if (includeConstraints)
					{
						database.AlterTable(this.Name, schema);
						foreach (ISchemaIndex index in this.Indexes)
							index.CreateIndex(schema);
					}
					database.AlterTable(this.Name, schema);
				}
			}
		}

		/// <summary>
		/// Registers every xmlns: declaration found on the document element's first child, taking
		/// the prefix after the six-character "xmlns:", so "xmlns:msprop" gives "msprop".
		/// Declarations anywhere else are not registered.
		/// </summary>
		private static XmlNamespaceManager CreateNSMgr(XmlDocument dom, params string[] namespacePrefixes)
		{
			// Create a name space manager, one with the XmlDocument's name table
			XmlNamespaceManager namespaces = new XmlNamespaceManager(dom.NameTable);
			XmlNode schemaNode = dom.DocumentElement.FirstChild;
			if (schemaNode != null)
			{
				foreach (XmlAttribute atr in schemaNode.Attributes)
				{
					if (atr.Name.StartsWith("xmlns:"))
					{
						// Strip out the namespace and add it to my namespace manager.
						string prefix = atr.Name.Substring(6);
						namespaces.AddNamespace(prefix, atr.Value);
					}
				}
			}

			return namespaces;
		}

		/// <summary>
		/// Each xs:element in the table's complexType sequence becomes a column, in document order.
		/// </summary>
		private static List<ISchemaColumn> GetColumnsFromXML(XmlNode parentNode, XmlDocument identityDom, XmlNamespaceManager namespaces)
		{
			List<ISchemaColumn> columns = new List<ISchemaColumn>();

			XmlNodeList columnNodes = parentNode.SelectNodes("xs:complexType/xs:sequence/xs:element", namespaces);
			foreach (XmlNode columnNode in columnNodes)
			{
				columns.Add(new SchemaColumn(columnNode, identityDom, namespaces));
			}

			return columns;
		}

		/// <summary>
		/// Plain indexes come only from the embedded indexes document. A table without
		/// msprop:indexes gets an empty list.
		/// </summary>
		private static List<ISchemaIndex> GetIndexesFromXml(XmlNode parentNode, XmlDocument indexDom, XmlNamespaceManager namespaces)
		{
			List<ISchemaIndex> indexes = new List<ISchemaIndex>();
			XmlNodeList indexNodes = null;

			if (indexDom != null)
			{
				indexNodes = indexDom.DocumentElement.SelectNodes(
					"xs:element[@name='indexes' and @msdata:IsDataSet='true']"
					+ "/xs:complexType/xs:choice"
					+ "/xs:element/xs:complexType/xs:sequence"
					+ "/xs:element"
					, namespaces);
			}

			if (indexNodes != null)
			{
				foreach (XmlNode indexNode in indexNodes)
				{
					indexes.Add(new SchemaIndex(indexNode, namespaces));
				}
			}

			return indexes;
		}

		/// <summary>
		/// Adds each xs:unique constraint of the dataset element to the table its selector names.
		/// Constraints whose table is not found are skipped.
		/// </summary>
		private static void GetUniqueIndexesFromXml(XmlNode parentNode, List<ISchemaTable> tables, XmlNamespaceManager namespaces)
		{
			XmlNodeList constraintNodes = parentNode.SelectNodes("xs:schema/xs:element[@msdata:IsDataSet='true']/xs:unique", namespaces);
			bool primary;
			XmlNode selectorNode;
			foreach (XmlNode constraintNode in constraintNodes)
			{
				primary = false;
				// Only the exact text "true" makes a primary key; any other value or a missing
				// attribute gives a unique index.
				if (constraintNode.Attributes["msdata:PrimaryKey"] != null)
					primary = constraintNode.Attributes["msdata:PrimaryKey"].Value.Equals("true");

				selectorNode = constraintNode.SelectSingleNode("xs:selector", namespaces);
				if (selectorNode != null)
				{
					string tableName = selectorNode.Attributes["xpath"].Value;
					// A selector such as ".//mstns:Orders" loses its nine-character prefix and
					// gives "Orders"; any other xpath is compared as written.
					if (tableName.StartsWith(".//mstns:"))
						tableName = tableName.Substring(9);
					Predicate<ISchemaTable> match = delegate(ISchemaTable table)
					{
						return table.Name.Equals(tableName);
					};

					ISchemaTable matchTable = tables.Find(match);
					if (matchTable != null)
					{
						if (primary)
							matchTable.Indexes.Add(new SchemaPrimaryIndex(constraintNode, namespaces));
						else
							matchTable.Indexes.Add(new SchemaUniqueIndex(constraintNode, namespaces));
					}
				}
			}
		}

		/// <summary>
		/// Reads the key columns in document order; "mstns:CustomerId" becomes "CustomerId", and
		/// other xpaths are kept unchanged.
		/// </summary>
		private static List<string> GetRelationColumnsFromXml(XmlNode relNode, XmlNamespaceManager namespaces)
		{
			List<string> columns = new List<string>();
			XmlNodeList fieldNodes = relNode.SelectNodes("xs:field", namespaces);
			string fieldName;

			foreach (XmlNode fieldNode in fieldNodes)
			{
				fieldName = fieldNode.Attributes["xpath"].Value;
				if (fieldName.StartsWith("mstns:"))
					columns.Add(fieldName.Substring(6));
				else
					columns.Add(fieldName);
			}

			return columns;
		}

		/// <summary>
		/// Attaches each xs:keyref to the table named in its selector. Unique constraints must
		/// already be loaded so the referenced table can be found.
		/// </summary>
		private static void GetRelationshipsFromXml(XmlNode parentNode, List<ISchemaTable> tables, XmlNamespaceManager namespaces)
		{
			XmlNodeList relNodes = parentNode.SelectNodes("xs:schema/xs:element[@msdata:IsDataSet='true']/xs:keyref", namespaces);

			SchemaRelationship schemaRel;
			XmlNode selectorNode;
			foreach (XmlNode relNode in relNodes)
			{
				// The relationship is built before its selector is checked, so a keyref whose
				// selector matches no table is read and then dropped.
				schemaRel = new SchemaRelationship(relNode, tables, namespaces);
				selectorNode = relNode.SelectSingleNode("xs:selector", namespaces);
				if (selectorNode != null)
				{
					string tableName = selectorNode.Attributes["xpath"].Value;
					if (tableName.StartsWith(".//mstns:"))
						tableName = tableName.Substring(9);
					Predicate<ISchemaTable> match = delegate(ISchemaTable table)
					{
						return table.Name.Equals(tableName);
					};
					ISchemaTable matchTable = tables.Find(match);
					if (matchTable != null)
					{
						matchTable.Relationships.Add(schemaRel);
					}
				}
			}
		}

		/// <summary>
		/// Tables are the elements inside the choice of the element marked msdata:IsDataSet.
		/// </summary>
		private static List<ISchemaTable> GetTablesFromXml(XmlNode parentNode, XmlNamespaceManager namespaces)
		{
			List<ISchemaTable> tables = new List<ISchemaTable>();
			XmlNodeList tableNodes = parentNode.SelectNodes("xs:schema/xs:element[@msdata:IsDataSet='true']/xs:complexType/xs:choice/xs:element", namespaces);
			foreach (XmlNode tableNode in tableNodes)
				tables.Add(new SchemaTable(tableNode, namespaces));
			return tables;
		}

		/// <summary>
		/// Entry point: loads the schema model, then opens or creates the database and applies the
		/// model in one transaction. It packs the file afterwards if any table was converted.
		/// </summary>
		public static void DoWizard(string destinationFileName, XmlDocument schemaDom, ProgressReporter reportProgress)
		{
			// The four Init sub-steps are all registered first and then completed one by one as
			// each load finishes.
			reportProgress(0, new NewStepEventArgs("Init", "Prepearing schema"));
			reportProgress(0, new NewSubStepEventArgs("Init", "Load", "Loading data"));
			reportProgress(0, new NewSubStepEventArgs("Init", "Table", "Loading tables"));
			reportProgress(0, new NewSubStepEventArgs("Init", "Unique", "Loading constraints"));
			reportProgress(0, new NewSubStepEventArgs("Init", "Rel", "Loading relationships"));

			XmlNamespaceManager namespaces = CreateNSMgr(schemaDom, new string[] { "xs", "msdata", "msprop" });
			reportProgress(0, new SubStepCompletedEventArgs("Init", "Load"));

			List<ISchemaTable> tables = GetTablesFromXml(schemaDom.DocumentElement, namespaces);
			reportProgress(0, new SubStepCompletedEventArgs("Init", "Table"));

			GetUniqueIndexesFromXml(schemaDom.DocumentElement, tables, namespaces);
			reportProgress(0, new SubStepCompletedEventArgs("Init", "Unique"));

			GetRelationshipsFromXml(schemaDom.DocumentElement, tables, namespaces);
			// Sorting happens after relationships are loaded because it ranks tables by them.
			// createTables and alterTables keep this order, and so do creation and relationship
			// building.
			SortTablesByRelationships(tables);
			reportProgress(0, new SubStepCompletedEventArgs("Init", "Rel"));

			using (IVistaDBDDA dda = VistaDBEngine.Connections.OpenDDA())
			{

				reportProgress(0, new NewStepEventArgs("DBInit", "Prepearing database"));
				IVistaDBDatabase database;
				// An existing file is opened exclusively for read-write; a missing file is
				// created.
				if (System.IO.File.Exists(destinationFileName))
					database = dda.OpenDatabase(destinationFileName, VistaDBDatabaseOpenMode.ExclusiveReadWrite, null);
				else
					database = dda.CreateDatabase(destinationFileName, true, null, 4, 0, false);
				// Set only when some table was converted; packing then runs after the database is
				// closed, working on the file by name.
				bool needPack = false;
				using (database)
				{
					// start the migration
					database.BeginTransaction();

					List<ISchemaTable> createTables;
					List<ISchemaTable> alterTables;
					// Every schema table gets exactly one DBInit sub-step here: Converting,
					// Scanning or Creating.
					SeparateTablesIntoToCreateAndToAlter(tables, database, reportProgress, out createTables, out alterTables);

					// remove all the FK and dependant indexes up-front for all the tables
					// we need to alter. Then add changes to the tables
					AlterTableStructuresPreMigrate(alterTables, database);

					// slide all the data around in the tables that were migrated
					MigrateTableData(alterTables, database);

					// restore all the removed FK and dependant indexes
					AlterTableStructuresPostMigrate(alterTables, database);

					// create any missing tables
					CreateNewTables(createTables, database, reportProgress);

					// With nothing to convert or create, the DBInit step is checked directly and
					// relationships are left untouched. Otherwise CreateRelationships completes
					// each table's sub-step, which checks DBInit once all are done.
					if (alterTables.Count == 0 && createTables.Count == 0)
						reportProgress(0, new StepCompletedEventArgs("DBInit"));
					else
					{
						// finally create all the relationships between all the tables
						CreateRelationships(tables, database, reportProgress);
						if (alterTables.Count > 0)
							needPack = true;
					}

					database.CommitTransaction();
				}

				// pack the database to clear out all the deleted columns and indices
				if (needPack)
				{
					reportProgress(0, new NewStepEventArgs("Pack", "Finalizing database."));
					// Pack progress from the gauge callback is reported as plain updates of the
					// Pack step.
					dda.PackDatabase(destinationFileName, null, true, new GaugeHookInfo((info) =>
					{
						reportProgress(0, new StepChangedEventArgs("Pack", info.Progress));
					}));
					reportProgress(0, new StepCompletedEventArgs("Pack"));
				}
			}
		}

		/// <summary>
		/// Ranks each table by how many tables depend on it, directly or through others, and sorts
		/// the highest rank first.
		/// </summary>
		private static void SortTablesByRelationships(List<ISchemaTable> tables)
		{
			// Maps each referenced table to the tables whose relationships point at it; a table
			// with two keys to the same target is listed twice.
			Dictionary<ISchemaTable, List<ISchemaTable>> tableDeps = new Dictionary<ISchemaTable, List<ISchemaTable>>();

			foreach (ISchemaTable table in tables)
			{
				foreach(ISchemaRelationship rel in table.Relationships)
				{
					List<ISchemaTable> deps;
					if (tableDeps.ContainsKey(rel.PrimaryTable))
						deps = tableDeps[rel.PrimaryTable];
					else
					{
						deps = new List<ISchemaTable>();
						tableDeps.Add(rel.PrimaryTable, deps);
					}

					deps.Add(table);
				}
			}

			// Each table counts itself and every table that depends on it, directly or through
			// others, once.
			Dictionary<ISchemaTable, int> ranks = new Dictionary<ISchemaTable, int>();
			foreach (ISchemaTable table in tables)
			{
				// The list doubles as a work queue and a visited set. Contains keeps cycles and
				// self-references from looping forever. For Customers, Orders referencing
				// Customers, and OrderLines referencing Orders, the ranks are 3, 2 and 1, giving
				// that order.
				List<ISchemaTable> deps = new List<ISchemaTable>(new ISchemaTable[] { table });
				for (int index = 0; index < deps.Count; index++)
				{
					if (tableDeps.ContainsKey(deps[index]))
						foreach (ISchemaTable dep in tableDeps[deps[index]])
							if (!deps.Contains(dep))
								deps.Add(dep);
				}
				ranks.Add(table, deps.Count);
			}

			// List.Sort is not stable, so tables with equal ranks may change their relative order.
			tables.Sort(delegate(ISchemaTable a, ISchemaTable b)
			{
				// A table that another table references counts more than that table, and more than
				// any table that nothing else references, so it sorts before both. Equal counts
				// compare as equal.
				return ranks[b].CompareTo(ranks[a]);
			});
		}

		/// <summary>
		/// Splits schema tables into missing ones, which are created, and existing ones whose
		/// conversion test says yes, which are altered. Other existing tables are left unchanged.
		/// </summary>
		private static void SeparateTablesIntoToCreateAndToAlter(List<ISchemaTable> schemaTables, IVistaDBDatabase database, ProgressReporter reportProgress, out List<ISchemaTable> createTables, out List<ISchemaTable> alterTables)
		{
			createTables = new List<ISchemaTable>();
			alterTables = new List<ISchemaTable>();

			// cache the list of tables, check for conversion need, etc.
			IVistaDBTableList currentTables = database.EnumTablesTyped();
			string table;
			foreach (ISchemaTable tableSchema in schemaTables)
			{
				if (currentTables.Contains(tableSchema.Name))
				{
					table = tableSchema.Name.ToLowerInvariant();
					// Conversion tests are looked up by the lower-cased table name, so "Orders"
					// uses the entry "orders"; a table without an entry is never converted.
					if (ConvertTableWizards.ConversionTest.ContainsKey(table) && ConvertTableWizards.ConversionTest[table].Invoke(tableSchema, database))
					{
						reportProgress(0, new NewSubStepEventArgs("DBInit", tableSchema.Name, "Converting " + tableSchema.Name));
						alterTables.Add(tableSchema);
					}
					// An existing table that is not converted gets a Scanning sub-step instead, so
					// it still has a sub-step for CreateRelationships to complete.
					if (!alterTables.Contains(tableSchema))
						reportProgress(0, new NewSubStepEventArgs("DBInit", tableSchema.Name, "Scanning " + tableSchema.Name));
				}
				else
				{
					reportProgress(0, new NewSubStepEventArgs("DBInit", tableSchema.Name, "Creating " + tableSchema.Name));
					createTables.Add(tableSchema);
				}
			}
		}

		/// <summary>
		/// Before converting, drops every foreign key in the database that points at a table being
		/// converted, then drops that table's regular indexes that do not back a foreign key.
		/// </summary>
		private static void AlterTableStructuresPreMigrate(List<ISchemaTable> tables, IVistaDBDatabase database)
		{
			// Maps a referenced table name to the tables owning keys to it, and each of those to
			// its key names. Lookups use the table name exactly as written, with case-sensitive
			// matching.
			Dictionary<string, Dictionary<string, List<string>>> keyRefs = new Dictionary<string, Dictionary<string, List<string>>>();

			// With no tables to convert, the database's tables are not enumerated at all.
			if (tables.Count > 0)
			{
				foreach (string databaseTable in database.EnumTablesTyped())
				{
					using (IVistaDBTableSchema schema = database.TableSchema(databaseTable))
					{
						foreach (IVistaDBRelationshipInformation relInfo in schema.ForeignKeys.Values)
						{
							Dictionary<string, List<string>> fkPointedTables;
							if (!keyRefs.ContainsKey(relInfo.PrimaryTable))
							{
								fkPointedTables = new Dictionary<string, List<string>>();
								keyRefs.Add(relInfo.PrimaryTable, fkPointedTables);
							}
							else
								fkPointedTables = keyRefs[relInfo.PrimaryTable];

							List<string> fkNames;
							if (!fkPointedTables.ContainsKey(databaseTable))
							{
								fkNames = new List<string>();
								fkPointedTables.Add(databaseTable, fkNames);
							}
							else
								fkNames = fkPointedTables[databaseTable];

							fkNames.Add(relInfo.Name);
						}
					}
				}
			}

			// Foreign keys that a converted table owns toward other tables are dropped only if
			// those other tables are also being converted.
			foreach (ISchemaTable table in tables)
			{
				if (keyRefs.ContainsKey(table.Name))
				{
					foreach (string ownerTable in keyRefs[table.Name].Keys)
					{
						using (IVistaDBTable tableInstance = database.OpenTable(ownerTable, true, false))
						{
							foreach (string fkName in keyRefs[table.Name][ownerTable])
							{
								tableInstance.DropForeignKey(fkName);
							}
						}
					}
				}
			}

			foreach (ISchemaTable table in tables)
			{
				using (IVistaDBTable tableInstance = database.OpenTable(table.Name, true, false))
				{
					// Names are collected before dropping so the index collection is not changed
					// while it is being enumerated.
					List<string> names = new List<string>();
					foreach (IVistaDBIndexInformation index in tableInstance.RegularIndexes)
					{
						if (!index.FKConstraint)
							names.Add(index.Name);
					}
					foreach (string name in names)
					{
						tableInstance.DropIndex(name);
					}
				}
			}
		}

		/// <summary>
		/// All converted tables get their new columns and types first. Conversion methods, also
		/// looked up by lower-cased name, run only after every table has been altered.
		/// </summary>
		private static void MigrateTableData(List<ISchemaTable> tables, IVistaDBDatabase database)
		{
			foreach (ISchemaTable table in tables)
			{
				table.AlterTable(database, false);
			}
			string currTable;
			foreach (ISchemaTable table in tables)
			{
				currTable = table.Name.ToLowerInvariant();
				if (ConvertTableWizards.ConversionMethod.ContainsKey(currTable))
					ConvertTableWizards.ConversionMethod[currTable].Invoke(table, database);
			}
		}

		/// <summary>
		/// The second alteration adds nullability, identities and indexes. Foreign keys dropped
		/// earlier come back only through CreateRelationships.
		/// </summary>
		private static void AlterTableStructuresPostMigrate(List<ISchemaTable> tables, IVistaDBDatabase database)
		{
			foreach (ISchemaTable table in tables)
			{
				table.AlterTable(database, true);
			}
		}

		/// <summary>
		/// Each new table is created from its generated schema; the returned table is disposed at
		/// once, and the table stays in the database.
		/// </summary>
		private static void CreateNewTables(List<ISchemaTable> tables, IVistaDBDatabase database, ProgressReporter reportProgress)
		{
			foreach (ISchemaTable table in tables)
			{
				using (IVistaDBTableSchema tableSchema = table.GenerateNewTable(database))
				{
					using (IVistaDBTable tableInstance = database.CreateTable(tableSchema, true, false))
					{
					}
				}
			}
		}

		/// <summary>
		/// Runs over all schema tables, not only the changed ones, and completes each table's
		/// DBInit sub-step even when it owns no relationships.
		/// </summary>
		private static void CreateRelationships(List<ISchemaTable> tables, IVistaDBDatabase database, ProgressReporter reportProgress)
		{
			foreach (ISchemaTable table in tables)
			{
				// The table that CreateRelationships opens is disposed at once.
				if (table.Relationships.Count > 0)
					table.CreateRelationships(database).Dispose();
				reportProgress(0, new SubStepCompletedEventArgs("DBInit", table.Name));
			}
		}
	}
}
