// Stand-in for the embedded database engine: the whole database in memory, kept in its one file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace VistaDB.DDA
{
	public class VistaDBEngine
	{
		public static readonly VistaDBEngine Connections = new VistaDBEngine();

		public IVistaDBDDA OpenDDA()
		{
			return new DDA();
		}
	}

	internal class DDA : IVistaDBDDA
	{
		/// <summary>
		/// This stub ignores the password, page size, locale and case-sensitivity arguments, and
		/// the file it writes at once is a serialized table dictionary, not the engine's own file
		/// format.
		/// </summary>
		public IVistaDBDatabase CreateDatabase(string fileName, bool stayExclusive, string password, int pageSize, int lcid, bool caseSensitive)
		{
			Database database = new Database(fileName, new Dictionary<string, TableData>());
			database.CommitTransaction();
			return database;
		}

		/// <summary>
		/// Mode and password are ignored here, so nothing locks the file or checks a password,
		/// unlike the engine.
		/// </summary>
		public IVistaDBDatabase OpenDatabase(string fileName, VistaDBDatabaseOpenMode mode, string password)
		{
			return new Database(fileName, Storage.Read<Dictionary<string, TableData>>(fileName));
		}

		/// <summary>
		/// Rewrites the file, a table at a time as far as the gauge tells, keeping the previous
		/// file beside it as "name.bak" when a backup is asked for.
		/// </summary>
		public void PackDatabase(string fileName, string password, bool backup, GaugeHookInfo gauge)
		{
			// Unlike the engine's pack, which compacts the file, this reads the tables and writes
			// them back unchanged; for example, 3 tables report 25, 50 and 75, then 100.
			Dictionary<string, TableData> tables = Storage.Read<Dictionary<string, TableData>>(fileName);
			if (backup)
				File.Copy(fileName, fileName + ".bak", true);
			int done = 0;
			foreach (TableData table in tables.Values)
				gauge.Report(++done * 100 / (tables.Count + 1));
			Storage.Write(fileName, tables);
			gauge.Report(100);
		}

		public void Dispose()
		{
		}
	}

	internal static class Storage
	{
		public static T Read<T>(string fileName)
		{
			using (FileStream stream = File.OpenRead(fileName))
				return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
		}

		public static void Write<T>(string fileName, T value)
		{
			using (FileStream stream = File.Create(fileName))
				new DataContractSerializer(typeof(T)).WriteObject(stream, value);
		}

		public static T Copy<T>(T value)
		{
			DataContractSerializer serializer = new DataContractSerializer(typeof(T));
			using (MemoryStream stream = new MemoryStream())
			{
				serializer.WriteObject(stream, value);
				stream.Position = 0;
				return (T)serializer.ReadObject(stream);
			}
		}

		/// <summary>
		/// Gives a value as the .NET type of the column type, so a long set on an Int column is
		/// kept as an int.
		/// </summary>
		public static object Convert(object value, VistaDBType type)
		{
			if (value == null)
				return null;
			switch (type)
			{
				case VistaDBType.Int:
					return System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
				case VistaDBType.Bit:
					return System.Convert.ToBoolean(value, CultureInfo.InvariantCulture);
				case VistaDBType.DateTime:
					return System.Convert.ToDateTime(value, CultureInfo.InvariantCulture);
				case VistaDBType.UniqueIdentifier:
					return (value is Guid) ? value : new Guid(value.ToString());
				case VistaDBType.Image:
					return (byte[])value;
				default:
					return System.Convert.ToString(value, CultureInfo.InvariantCulture);
			}
		}
	}

	[Serializable]
	internal class TableData
	{
		public TableStructure Schema;
		public List<object[]> Rows = new List<object[]>();
	}

	/// <summary>
	/// Changes stay in memory until CommitTransaction writes the whole database to its file.
	/// </summary>
	internal class Database : IVistaDBDatabase
	{
		private string _fileName;
		private Dictionary<string, TableData> _tables;

		public Database(string fileName, Dictionary<string, TableData> tables)
		{
			this._fileName = fileName;
			this._tables = tables;
		}

		/// <summary>
		/// Empty in this stub, so nothing can be rolled back: changes sit in the shared dictionary
		/// until CommitTransaction writes them all, whereas the engine opens a real transaction.
		/// </summary>
		public void BeginTransaction()
		{
		}

		public void CommitTransaction()
		{
			Storage.Write(this._fileName, this._tables);
		}

		public IVistaDBTableList EnumTablesTyped()
		{
			return new TableList(this._tables.Keys);
		}

		public IVistaDBTableSchema NewTable(string name)
		{
			return new TableStructure(name);
		}

		public IVistaDBTable CreateTable(IVistaDBTableSchema schema, bool exclusive, bool readOnly)
		{
			TableData data = new TableData();
			data.Schema = Storage.Copy((TableStructure)schema);
			this._tables.Add(data.Schema.Name, data);
			return new Table(data);
		}

		public IVistaDBTableSchema TableSchema(string name)
		{
			return Storage.Copy(this._tables[name].Schema);
		}

		/// <summary>
		/// Rows keep their values by column name: an added column starts null, a dropped one goes
		/// and a changed type converts the values.
		/// </summary>
		public void AlterTable(string name, IVistaDBTableSchema schema)
		{
			TableData data = this._tables[name];
			TableStructure altered = Storage.Copy((TableStructure)schema);
			int[] previous = altered.Columns.Select(column => data.Schema.IndexOf(column.Name)).ToArray();
			List<object[]> rows = new List<object[]>();
			foreach (object[] row in data.Rows)
			{
				object[] values = new object[previous.Length];
				for (int index = 0; index < values.Length; index++)
				{
					if (previous[index] >= 0)
						values[index] = Storage.Convert(row[previous[index]], altered.Columns[index].Type);
				}
				rows.Add(values);
			}
			data.Schema = altered;
			data.Rows = rows;
		}

		public IVistaDBTable OpenTable(string name, bool exclusive, bool readOnly)
		{
			return new Table(this._tables[name]);
		}

		public void Dispose()
		{
		}
	}

	internal class TableList : List<string>, IVistaDBTableList
	{
		public TableList(IEnumerable<string> names)
			: base(names)
		{
		}
	}

	[Serializable]
	internal class TableStructure : IVistaDBTableSchema
	{
		public string Name;
		public List<ColumnAttributes> Columns = new List<ColumnAttributes>();
		public Dictionary<string, IdentityInformation> IdentityColumns = new Dictionary<string, IdentityInformation>();
		public Dictionary<string, IndexInformation> Indexes = new Dictionary<string, IndexInformation>();
		public Dictionary<string, RelationshipInformation> Relationships = new Dictionary<string, RelationshipInformation>();

		public TableStructure(string name)
		{
			this.Name = name;
		}

		public int IndexOf(string name)
		{
			return this.Columns.FindIndex(delegate(ColumnAttributes column) { return column.Name == name; });
		}

		public IVistaDBColumnAttributes this[string name]
		{
			get
			{
				int index = this.IndexOf(name);
				return (index >= 0) ? this.Columns[index] : null;
			}
		}

		/// <summary>
		/// A new column allows nulls until DefineColumnAttributes says otherwise.
		/// </summary>
		public IVistaDBColumnAttributes AddColumn(string name, VistaDBType type, int maxLength)
		{
			ColumnAttributes column = new ColumnAttributes();
			column.Name = name;
			column.Type = type;
			column.MaxLength = maxLength;
			column.AllowNull = true;
			this.Columns.Add(column);
			return column;
		}

		public IVistaDBColumnAttributes AlterColumnType(string name, VistaDBType type, int maxLength, int codePage)
		{
			ColumnAttributes column = (ColumnAttributes)this[name];
			column.Type = type;
			column.MaxLength = maxLength;
			return column;
		}

		public void AlterColumnOrder(string name, int position)
		{
			ColumnAttributes column = (ColumnAttributes)this[name];
			this.Columns.Remove(column);
			this.Columns.Insert(position, column);
		}

		public void DropColumn(string name)
		{
			this.Columns.RemoveAt(this.IndexOf(name));
			this.IdentityColumns.Remove(name);
		}

		public IVistaDBColumnAttributes DefineColumnAttributes(string name, bool allowNull, bool readOnly, bool encrypted, bool packed, string caption, string description)
		{
			ColumnAttributes column = (ColumnAttributes)this[name];
			column.AllowNull = allowNull;
			column.ReadOnly = readOnly;
			column.Encrypted = encrypted;
			column.Packed = packed;
			column.Caption = caption;
			column.Description = description;
			return column;
		}

		public void DefineIdentity(string name, string seedExpression, string stepExpression)
		{
			IdentityInformation identity = new IdentityInformation();
			identity.SeedExpression = seedExpression;
			identity.StepExpression = stepExpression;
			this.IdentityColumns[name] = identity;
		}

		public VistaDBKeyedList<IVistaDBIdentityInformation> Identities
		{
			get { return new VistaDBKeyedList<IVistaDBIdentityInformation>(this.IdentityColumns.ToDictionary(pair => pair.Key, pair => (IVistaDBIdentityInformation)pair.Value)); }
		}

		public void DefineDefaultValue(string name, string expression, bool useInUpdate, string description)
		{
			ColumnAttributes column = (ColumnAttributes)this[name];
			column.DefaultExpression = expression;
			column.UseDefaultInUpdate = useInUpdate;
		}

		/// <summary>
		/// The unique flag is ignored here, so no uniqueness is checked, unlike the engine's unique
		/// indexes.
		/// </summary>
		public IVistaDBIndexInformation DefineIndex(string name, string keyExpression, bool primary, bool unique)
		{
			return this.Indexes[name] = new IndexInformation(name, keyExpression, primary);
		}

		public VistaDBKeyedList<IVistaDBRelationshipInformation> ForeignKeys
		{
			get { return new VistaDBKeyedList<IVistaDBRelationshipInformation>(this.Relationships.ToDictionary(pair => pair.Key, pair => (IVistaDBRelationshipInformation)pair.Value)); }
		}

		/// <summary>
		/// Indexes by name, regular ones first and then the foreign keys, or the temporary ones
		/// given.
		/// </summary>
		public IVistaDBIndexInformation FindIndex(string name, IDictionary<string, IndexInformation> temporary)
		{
			IndexInformation index;
			if (this.Indexes.TryGetValue(name, out index) || temporary.TryGetValue(name, out index))
				return index;
			return this.Relationships[name];
		}

		public void Dispose()
		{
		}
	}

	[Serializable]
	internal class ColumnAttributes : IVistaDBColumnAttributes
	{
		public string Name;
		public string DefaultExpression;
		public bool UseDefaultInUpdate;

		public VistaDBType Type { get; set; }
		public int MaxLength { get; set; }
		public bool AllowNull { get; set; }
		public bool ReadOnly { get; set; }
		public bool Encrypted { get; set; }
		public bool Packed { get; set; }
		public string Caption { get; set; }
		public string Description { get; set; }
	}

	[Serializable]
	internal class IdentityInformation : IVistaDBIdentityInformation
	{
		public string SeedExpression { get; set; }
		public string StepExpression { get; set; }
	}

	[Serializable]
	internal class IndexInformation : IVistaDBIndexInformation
	{
		public IndexInformation(string name, string keyExpression, bool primary)
		{
			this.Name = name;
			this.KeyExpression = keyExpression;
			this.Primary = primary;
		}

		public string Name { get; private set; }
		public string KeyExpression { get; private set; }
		public bool Primary { get; private set; }
		public bool FKConstraint { get { return false; } }
	}

	/// <summary>
	/// A foreign key, listed among the table's regular indexes as well.
	/// </summary>
	[Serializable]
	internal class RelationshipInformation : IVistaDBRelationshipInformation, IVistaDBIndexInformation
	{
		public RelationshipInformation(string name, string foreignKey, string primaryTable, string description)
		{
			this.Name = name;
			this.KeyExpression = foreignKey;
			this.PrimaryTable = primaryTable;
			this.Description = description;
		}

		public string Name { get; private set; }
		public string KeyExpression { get; private set; }
		public string PrimaryTable { get; private set; }
		public string Description { get; private set; }
		public bool Primary { get { return false; } }
		public bool FKConstraint { get { return true; } }
	}

	/// <summary>
	/// An open table: a position in the table's rows, the row being edited and the temporary
	/// indexes made through it.
	/// </summary>
	internal class Table : IVistaDBTable
	{
		private TableData _data;
		private int _position;
		private bool _inserting;
		private IVistaDBRow _edited;
		private string _activeIndex;
		private bool _closed;
		private Dictionary<string, IndexInformation> _temporary = new Dictionary<string, IndexInformation>();

		public Table(TableData data)
		{
			this._data = data;
		}

		public void First()
		{
			this._position = 0;
			this._inserting = false;
		}

		public void Next()
		{
			this._position++;
		}

		public bool EndOfTable { get { return this._position >= this._data.Rows.Count; } }

		/// <summary>
		/// A copy of the current row, or an empty row after Insert; setting it keeps the row for
		/// Post.
		/// </summary>
		public IVistaDBRow CurrentRow
		{
			get
			{
				object[] values = (this._inserting || this.EndOfTable) ? new object[this._data.Schema.Columns.Count] : (object[])this._data.Rows[this._position].Clone();
				return new Row(this._data.Schema.Columns.Select(column => column.Name), values);
			}
			set { this._edited = value; }
		}

		public void Insert()
		{
			this._inserting = true;
		}

		/// <summary>
		/// Writes the row set as CurrentRow back over the current row, or adds it after Insert.
		/// </summary>
		public void Post()
		{
			List<ColumnAttributes> columns = this._data.Schema.Columns;
			object[] values = new object[columns.Count];
			for (int index = 0; index < values.Length; index++)
				values[index] = Storage.Convert(this._edited[columns[index].Name].Value, columns[index].Type);
			if (this._inserting)
			{
				this._data.Rows.Add(values);
				this._position = this._data.Rows.Count - 1;
				this._inserting = false;
			}
			else
				this._data.Rows[this._position] = values;
		}

		public VistaDBKeyedList<IVistaDBIndexInformation> RegularIndexes
		{
			get { return new VistaDBKeyedList<IVistaDBIndexInformation>(this._data.Schema.Indexes.Values.Cast<IVistaDBIndexInformation>().Concat(this._data.Schema.Relationships.Values).ToDictionary(index => index.Name)); }
		}

		public void DropIndex(string name)
		{
			this._data.Schema.Indexes.Remove(name);
		}

		/// <summary>
		/// The update and delete rules are ignored, and no row is checked against the primary
		/// table, unlike the engine's foreign-key constraints.
		/// </summary>
		public void CreateForeignKey(string name, string foreignKey, string primaryTable, VistaDBReferentialIntegrity updateIntegrity, VistaDBReferentialIntegrity deleteIntegrity, string description)
		{
			this._data.Schema.Relationships[name] = new RelationshipInformation(name, foreignKey, primaryTable, description);
		}

		public void DropForeignKey(string name)
		{
			this._data.Schema.Relationships.Remove(name);
		}

		public VistaDBKeyedList<IVistaDBIndexInformation> TemporaryIndexes
		{
			get { return new VistaDBKeyedList<IVistaDBIndexInformation>(this._temporary.ToDictionary(pair => pair.Key, pair => (IVistaDBIndexInformation)pair.Value)); }
		}

		public void CreateTemporaryIndex(string name, string keyExpression, bool unique)
		{
			this._temporary[name] = new IndexInformation(name, keyExpression, false);
		}

		public string ActiveIndex { get { return this._activeIndex; } set { this._activeIndex = value; } }

		private string[] KeyColumns(string indexName)
		{
			return this._data.Schema.FindIndex(indexName, this._temporary).KeyExpression.Split(';');
		}

		/// <summary>
		/// An empty row of the active index's key columns.
		/// </summary>
		public IVistaDBRow CurrentKey
		{
			get
			{
				string[] names = this.KeyColumns(this._activeIndex);
				return new Row(names, new object[names.Length]);
			}
		}

		/// <summary>
		/// Moves to the first row whose key columns equal the key's values.
		/// </summary>
		public bool Find(IVistaDBRow key, string indexName, bool partialMatching, bool softPosition)
		{
			string[] names = this.KeyColumns(indexName);
			int[] columns = names.Select(name => this._data.Schema.IndexOf(name)).ToArray();
			for (int row = 0; row < this._data.Rows.Count; row++)
			{
				bool match = true;
				for (int index = 0; index < names.Length; index++)
					match = match && object.Equals(this._data.Rows[row][columns[index]], key[names[index]].Value);
				if (match)
				{
					this._position = row;
					return true;
				}
			}
			return false;
		}

		public bool IsClosed { get { return this._closed; } }

		/// <summary>
		/// Only a flag is set here; the stub still reads and posts after Close.
		/// </summary>
		public void Close()
		{
			this._closed = true;
		}

		public void Dispose()
		{
			this.Close();
		}
	}

	internal class Row : IVistaDBRow
	{
		private List<Column> _columns;

		public Row(IEnumerable<string> names, object[] values)
		{
			this._columns = names.Select((name, index) => new Column(name, values[index])).ToList();
		}

		public IVistaDBColumn this[string name]
		{
			get { return this._columns.Find(delegate(Column column) { return column.Name == name; }); }
		}

		public IVistaDBColumn this[int index] { get { return this._columns[index]; } }

		public int Count { get { return this._columns.Count; } }

		public void InitTop()
		{
			foreach (Column column in this._columns)
				column.Value = null;
		}
	}

	internal class Column : IVistaDBColumn
	{
		private string _name;
		private object _value;

		public Column(string name, object value)
		{
			this._name = name;
			this._value = value;
		}

		public string Name { get { return this._name; } }
		public object Value { get { return this._value; } set { this._value = value; } }
		public bool IsNull { get { return this._value == null; } }
	}
}
