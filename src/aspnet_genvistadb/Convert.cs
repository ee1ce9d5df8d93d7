/*
 * Declares contracts that describe a database schema as tables with columns, indexes and
 * relationships, each able to create or alter its own structure in a VistaDB database through the
 * DDA interfaces. Per-table steps share two delegate signatures taking a schema table and the
 * target database, and an enum names progress display states.
 */
using System;
using System.Windows.Forms;
using VistaDB;
using VistaDB.DDA;

namespace aspnet_genvistadb
{
    /// <summary>
    /// The meaning of the returned int is left to each method bound to this delegate.
    /// </summary>
    internal delegate int ConvertTableMethod(ISchemaTable table, IVistaDBDatabase database);
    /// <summary>
    /// Same inputs as ConvertTableMethod but yields a bool, matching the shape of HasValidSchema on
    /// ISchemaTable.
    /// </summary>
    internal delegate bool ConvertTableTestMethod(ISchemaTable table, IVistaDBDatabase database);

    internal interface ISchemaTable
    {
        void AlterTable(IVistaDBDatabase database, bool includeConstraints);
        System.Collections.Generic.List<ISchemaColumn> Columns { get; }
        /// <summary>
        /// Returns an IVistaDBTable, the type that ISchemaRelationship.CreateRelationship takes, so
        /// the two signatures fit together.
        /// </summary>
        IVistaDBTable CreateRelationships(IVistaDBDatabase database);
        IVistaDBTableSchema GenerateNewTable(IVistaDBDatabase database);
        bool HasValidSchema(IVistaDBDatabase database);
        System.Collections.Generic.List<ISchemaIndex> Indexes { get; }
        string Name { get; }
        System.Collections.Generic.List<ISchemaRelationship> Relationships { get; }
    }

    internal interface ISchemaColumn
    {
        bool AllowNull { get; }
        IVistaDBColumnAttributes CreateColumn(IVistaDBTableSchema tableSchema);
        string DefaultExpression { get; }
        string Description { get; }
        bool HasDefault { get; }
        bool HasValidSchema(IVistaDBTableSchema schema);
        /// <summary>
        /// Identity seed and step are strings, and UpdateIdentitySeed also takes the new seed as a
        /// string.
        /// </summary>
        string IdentitySeed { get; }
        string IdentityStep { get; }
        bool IsIdentity { get; }
        int MaxLength { get; }
        string Name { get; }
        VistaDBType Type { get; }
        bool UseDefaultInUpdate { get; }
        void AlterColumn(IVistaDBTableSchema schema, bool includeConstraints);
        void UpdateIdentitySeed(string newSeed);
    }

    internal interface ISchemaIndex
    {
        IVistaDBIndexInformation CreateIndex(IVistaDBTableSchema tableSchema);
        string Expression { get; }
        bool IsPrimary { get; }
        bool IsUnique { get; }
        string Name { get; }
    }

    internal interface ISchemaRelationship
    {
        System.Collections.Generic.List<string> Columns { get; }
        void CreateRelationship(IVistaDBTable table);
        string Description { get; }
        string Name { get; }
        ISchemaTable PrimaryTable { get; }
    }

    public enum ProgressDisplayState
    {
        None,
        Closed,
        Open,
        /// <summary>
        /// A step that has sub-steps and has not been opened: only their count is shown.
        /// </summary>
        CountOnly
    }
}
