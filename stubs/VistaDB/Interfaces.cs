// Stand-in for the embedded database engine: the types and members that aspnet_genvistadb calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace VistaDB
{
	/// <summary>
	/// Text (5), NText (6) and Image (20) are the types that take no length.
	/// </summary>
	public enum VistaDBType
	{
		NVarChar,
		Text = 5,
		NText = 6,
		Int,
		Bit,
		DateTime,
		UniqueIdentifier,
		Image = 20
	}

	public enum VistaDBDatabaseOpenMode
	{
		ExclusiveReadWrite
	}

	public enum VistaDBReferentialIntegrity
	{
		Cascade
	}

	/// <summary>
	/// Hands the progress of a long operation, up to 100, to the callback it was made from.
	/// </summary>
	public class GaugeHookInfo
	{
		private Action<GaugeHookInfo> _hook;
		private int _progress;

		public GaugeHookInfo(Action<GaugeHookInfo> hook)
		{
			this._hook = hook;
		}

		public int Progress { get { return this._progress; } }

		internal void Report(int progress)
		{
			this._progress = progress;
			this._hook(this);
		}
	}
}

namespace VistaDB.DDA
{
	public interface IVistaDBDDA : IDisposable
	{
		IVistaDBDatabase CreateDatabase(string fileName, bool stayExclusive, string password, int pageSize, int lcid, bool caseSensitive);
		IVistaDBDatabase OpenDatabase(string fileName, VistaDBDatabaseOpenMode mode, string password);
		void PackDatabase(string fileName, string password, bool backup, GaugeHookInfo gauge);
	}

	public interface IVistaDBDatabase : IDisposable
	{
		void BeginTransaction();
		void CommitTransaction();
		IVistaDBTableList EnumTablesTyped();
		IVistaDBTableSchema NewTable(string name);
		IVistaDBTable CreateTable(IVistaDBTableSchema schema, bool exclusive, bool readOnly);
		IVistaDBTableSchema TableSchema(string name);
		void AlterTable(string name, IVistaDBTableSchema schema);
		IVistaDBTable OpenTable(string name, bool exclusive, bool readOnly);
	}

	public interface IVistaDBTableList : IEnumerable<string>
	{
		bool Contains(string name);
	}

	public interface IVistaDBTableSchema : IDisposable
	{
		IVistaDBColumnAttributes this[string name] { get; }
		IVistaDBColumnAttributes AddColumn(string name, VistaDBType type, int maxLength);
		IVistaDBColumnAttributes AlterColumnType(string name, VistaDBType type, int maxLength, int codePage);
		void AlterColumnOrder(string name, int position);
		void DropColumn(string name);
		IVistaDBColumnAttributes DefineColumnAttributes(string name, bool allowNull, bool readOnly, bool encrypted, bool packed, string caption, string description);
		void DefineIdentity(string name, string seedExpression, string stepExpression);
		VistaDBKeyedList<IVistaDBIdentityInformation> Identities { get; }
		void DefineDefaultValue(string name, string expression, bool useInUpdate, string description);
		IVistaDBIndexInformation DefineIndex(string name, string keyExpression, bool primary, bool unique);
		VistaDBKeyedList<IVistaDBRelationshipInformation> ForeignKeys { get; }
	}

	public interface IVistaDBColumnAttributes
	{
		VistaDBType Type { get; }
		int MaxLength { get; }
		bool AllowNull { get; }
		bool ReadOnly { get; }
		bool Encrypted { get; }
		bool Packed { get; }
		string Caption { get; }
		string Description { get; }
	}

	public interface IVistaDBIdentityInformation
	{
		string SeedExpression { get; }
	}

	public interface IVistaDBIndexInformation
	{
		string Name { get; }
		string KeyExpression { get; }
		bool Primary { get; }
		bool FKConstraint { get; }
	}

	public interface IVistaDBRelationshipInformation
	{
		string Name { get; }
		string PrimaryTable { get; }
	}

	public interface IVistaDBTable : IDisposable
	{
		void First();
		void Next();
		bool EndOfTable { get; }
		IVistaDBRow CurrentRow { get; set; }
		void Insert();
		void Post();
		VistaDBKeyedList<IVistaDBIndexInformation> RegularIndexes { get; }
		void DropIndex(string name);
		void CreateForeignKey(string name, string foreignKey, string primaryTable, VistaDBReferentialIntegrity updateIntegrity, VistaDBReferentialIntegrity deleteIntegrity, string description);
		void DropForeignKey(string name);
		VistaDBKeyedList<IVistaDBIndexInformation> TemporaryIndexes { get; }
		void CreateTemporaryIndex(string name, string keyExpression, bool unique);
		string ActiveIndex { get; set; }
		IVistaDBRow CurrentKey { get; }
		bool Find(IVistaDBRow key, string indexName, bool partialMatching, bool softPosition);
		bool IsClosed { get; }
		void Close();
	}

	public interface IVistaDBRow
	{
		IVistaDBColumn this[string name] { get; }
		IVistaDBColumn this[int index] { get; }
		int Count { get; }
		void InitTop();
	}

	public interface IVistaDBColumn
	{
		string Name { get; }
		object Value { get; set; }
		bool IsNull { get; }
	}

	/// <summary>
	/// Items by name, null when a name is absent, enumerated in the order they were added.
	/// </summary>
	public class VistaDBKeyedList<T> : IEnumerable<T> where T : class
	{
		private IDictionary<string, T> _items;

		internal VistaDBKeyedList(IDictionary<string, T> items)
		{
			this._items = items;
		}

		public T this[string name]
		{
			get
			{
				T item;
				this._items.TryGetValue(name, out item);
				return item;
			}
		}

		public ICollection<T> Values { get { return this._items.Values; } }

		public IEnumerator<T> GetEnumerator()
		{
			return this._items.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
	}
}
