/*
 * Converts ASP.NET provider tables in a VistaDB database, pairing each table's conversion routine
 * with a check that says whether it needs one. Both sets are stored under the lowercase routine
 * name, so a caller can look up the check and the conversion for the same table. Each conversion
 * opens its table, walks every row from First to EndOfTable and renumbers identity values and/or
 * refreshes key columns from related tables. It posts each changed row and returns how many rows
 * it changed or inserted. A per-run context dictionary caches the identity column, the related
 * tables opened during the scan and the profile column names; related tables are closed in a
 * finally block. The profile conversion also splits packed property data into one row per
 * property, inserts the extra rows after the scan, and then drops the old packed columns.
 */
using System;
using System.Collections.Generic;
using VistaDB.DDA;

namespace aspnet_genvistadb
{
    /// <summary>
    /// Both registries are filled once by the static constructor and read-only afterwards; a
    /// conversion's key and its check's key are the same string, for example "aspnet_users", which
    /// is what lets the two be paired.
    /// </summary>
    internal static class ConvertTableWizards
    {
        /// <summary>
        /// Dictionary of all conversion methods 
        /// </summary>
        public static readonly Dictionary<string, ConvertTableMethod> ConversionMethod;

        /// <summary>
        /// Dictionary of all conversion checks 
        /// </summary>
        public static readonly Dictionary<string, ConvertTableTestMethod> ConversionTest;

        /// <summary>
        /// static methods to intialize the dictionary
        /// </summary>
        static ConvertTableWizards()
        {
            #region Convert Method initialize
            // Each registration below keys the dictionary by the delegate's method name, so
            // renaming one of these methods changes the lookup key callers must use.
            ConversionMethod = new Dictionary<string, ConvertTableMethod>();

            //all conversion method wizards always returns numebr of changed records/rows.

            AddConversionMethod(AspNet_Applications);
            AddConversionMethod(AspNet_Users);
            AddConversionMethod(AspNet_Roles);
            AddConversionMethod(AspNet_UsersInRoles);
            AddConversionMethod(AspNet_Membership);
            AddConversionMethod(AspNet_Profile);
            #endregion
            #region Convert Test Method initialize
            // Test registrations must produce the same keys as the conversions above, which
            // AddConversionTest achieves by removing the "test_" prefix.
            ConversionTest = new Dictionary<string, ConvertTableTestMethod>();
            
            AddConversionTest(Test_AspNet_Applications);
            AddConversionTest(Test_AspNet_Users);
            AddConversionTest(Test_AspNet_Roles);
            AddConversionTest(Test_AspNet_UsersInRoles);
            AddConversionTest(Test_AspNet_Membership);
            AddConversionTest(Test_AspNet_Profile);
            #endregion
        }

        /// <summary>
        /// Adds the conversion method.
        /// </summary>
        /// <param name="method">The method.</param>
        private static void AddConversionMethod(ConvertTableMethod method)
        {
            // Example: AspNet_Users becomes the key "aspnet_users". Dictionary.Add throws if two
            // methods lowercase to the same name.
            ConversionMethod.Add(method.Method.Name.ToLowerInvariant(),method);
        }

        /// <summary>
        /// Adds the conversion tests.
        /// </summary>
        /// <param name="method">The method.</param>
        private static void AddConversionTest(ConvertTableTestMethod method)
        {
            //Adding test method will strip the test_ starting from the method name
            string methodName = method.Method.Name.ToLowerInvariant();
            // Example: Test_AspNet_Users lowercases to "test_aspnet_users" and, after dropping the
            // 5-character prefix, becomes "aspnet_users", matching its conversion's key.
            if (methodName.StartsWith("test_"))
            {
                methodName = methodName.Substring(5);
            }
            
            ConversionTest.Add(methodName,method);
        }

        #region AspNet stuff

        /*
         * All table update wizards should be named 
         * forward as in 
         * AspNet_Applications 
         * AspNet_Users 
         * AspNet_Roles 
         * AspNet_UsersinRoles 
         * AspNet_Membership 
         * AspNet_Profile 
         * 
         * will match only those
         */
        #region Abstract Support Methods

        private static bool IdentifyRow(ISchemaTable table, IVistaDBRow row,IVistaDBDatabase database,IDictionary<string, object> context)
        {
            ISchemaColumn dbColumn = null;
            // The identity column is searched for only on the first row of a run and then reused
            // from the context for every later row.
            if (!context.ContainsKey(table.Name + "_identity"))
            {
                //Look for identity column
                foreach (ISchemaColumn c in table.Columns)
                {
                    if (c.IsIdentity)
                    {
                        dbColumn = c;
                        break;
                    }
                }
                // A null is cached as well, so a table without an identity column is not searched
                // again, and every row then returns false.
                context.Add(table.Name + "_identity", dbColumn);
            }
            else
            {
                dbColumn = (ISchemaColumn)context[table.Name + "_identity"];
            }
            //update the row
            if (dbColumn != null)
            {
                // The seed and step are stored as strings and parsed as 64-bit integers; a
                // non-numeric value makes Parse throw and stops the conversion.
                Int64 inew = Int64.Parse(dbColumn.IdentitySeed);
                Int64 step = Int64.Parse(dbColumn.IdentityStep);

                // The row takes the current seed, and the seed is then advanced by the step.
                // Example: seed "1", step "1" gives rows 1, 2, 3 in scan order, and after three
                // rows the stored seed is "4".
                row[dbColumn.Name].Value = inew;
                inew = inew + step;

                dbColumn.UpdateIdentitySeed(inew.ToString());
                return true; //we need to update
            }
            return false; //No Changes made
        }

        /// <summary>
        /// Refreshes this row's key columns from related rows. It uses each relationship's "Id"
        /// column values in this row to find the matching row in the primary table, then copies
        /// that row's values back into this row's original relationship columns.
        /// </summary>
        private static bool SyncReltationshipByGuid(ISchemaTable table, IVistaDBRow row, IVistaDBDatabase database, IDictionary<string, object> context)
        {
            bool hasChanges = false;
            foreach (ISchemaRelationship rship in table.Relationships)
            {
                IVistaDBTable relTable = null;
                // One open instance of each primary table is kept per owning table and reused for
                // every row. CleanupRelationshipSyncContext closes these tables at the end of the
                // run.
                if (!context.ContainsKey(table.Name + "_relTable_" + rship.PrimaryTable.Name))
                {
                    //open the table here
                    relTable = database.OpenTable(rship.PrimaryTable.Name, true, true); //read only table
                    context.Add(table.Name + "_relTable_" + rship.PrimaryTable.Name, relTable); 
                }
                else
                {
                    relTable = (IVistaDBTable)context[table.Name + "_relTable_" + rship.PrimaryTable.Name];
                }
                //now update the fields
                //first locate the index in this table.
                IVistaDBColumn[] myColumns = new IVistaDBColumn[rship.Columns.Count];
                IVistaDBColumn[] relColumns = new IVistaDBColumn[rship.Columns.Count];
                string[] names = new string[rship.Columns.Count];
                for (int j = 0; j < myColumns.Length; j++)
                {
                    // Example: a relationship column "UserRowId" pairs with "UserId"; a column
                    // without "RowId" in its name pairs with itself.
                    string rcol = rship.Columns[j].Replace("RowId","Id");
                    names[j] = rcol;
                    myColumns[j] = row[rship.Columns[j]];
                    // Both arrays read from the current row: myColumns are the columns to be
                    // overwritten, relColumns supply the lookup values.
                    relColumns[j] = row[rcol];
                }
                //find in the rel table
                //Create An SCK if the index did not previously exists
                string indexName = table.Name + "_Lookup_" + String.Join("_", names);
                // The temporary index is created only the first time; later rows find it by name
                // and reuse it.
                if (relTable.TemporaryIndexes[indexName] == null)
                {
                    relTable.CreateTemporaryIndex(indexName, String.Join(";", names), false);
                }
                relTable.ActiveIndex = indexName;
                // The table's key row is used as the search buffer: InitTop resets it, and then
                // this row's lookup values are copied in before Find.
                IVistaDBRow relRow = relTable.CurrentKey;
                relRow.InitTop();
                
                for (int j = 0; j < relColumns.Length; j++)
                {
                    relRow[relColumns[j].Name].Value = relColumns[j].Value;
                }
                // When no related row matches, this row's columns are left untouched and the
                // relationship does not mark the row as changed.
                if (relTable.Find(relRow, indexName, false, false))
                {
                    for (int j = 0; j < myColumns.Length; j++)
                    {
                        myColumns[j].Value = relTable.CurrentRow[myColumns[j].Name].Value;
                    }
                    hasChanges = true;
                }
            }
            // True when at least one relationship found a match, even if the copied values equal
            // the old ones.
            return hasChanges;
        }

        /// <summary>
        /// we need to make sure to close any opened tables
        /// </summary>
        /// <param name="context"></param>
        private static void CleanupRelationshipSyncContext(IDictionary<string, object> context)
        {
            // Every table value in the context is closed, which covers all tables opened by
            // SyncReltationshipByGuid; other cached values such as columns or lists are ignored.
            foreach (object o in context.Values)
            {
                if (o is IVistaDBTable)
                {
                    if (!((IVistaDBTable)o).IsClosed)
                    {
                        ((IVistaDBTable)o).Close();
                    }
                }
            }
        }

        /// <summary>
        /// Holds one property split out of a packed profile row, plus a copy of that row's
        /// remaining column values. It is queued during the scan and inserted as a new row
        /// afterwards by createNormalizedProperties.
        /// </summary>
        private class ProfileProperty
        {
            string _name;
            string _value;
            byte[] _data;
            IDictionary<string, object> _cols;

            public ProfileProperty(string name,string value,byte[] data,IDictionary<string,object> otherColumns)
            {
                _name = name;
                _value = value;
                _data = data;
                _cols = otherColumns;
            }

            /// <summary>
            /// Gets the name.
            /// </summary>
            /// <value>The name.</value>
            public string Name
            {
                get
                {
                    return _name;
                }
            }

            /// <summary>
            /// Gets the value.
            /// </summary>
            /// <value>The value.</value>
            public string Value
            {
                get
                {
                    return _value;
                }
            }

            /// <summary>
            /// Gets the data.
            /// </summary>
            /// <value>The data.</value>
            public byte[] Data
            {
                get
                {
                    return _data;
                }
            }

            /// <summary>
            /// Gets the other columns.
            /// </summary>
            /// <value>The other columns.</value>
            public IDictionary<string, object> OtherColumns
            {
                get
                {
                    return _cols;
                }
            }
        }

        /// <summary>
        /// Unpacks one profile row whose old columns hold several properties. The names column is
        /// colon-separated groups of name, type ("S" or "B"), start and length that index into the
        /// string or binary column. The first property stays in this row, and each further property
        /// is queued as a new row.
        /// </summary>
        private static bool NormalizeSqlProperty(ISchemaTable table, IVistaDBRow row, IVistaDBDatabase database, IDictionary<string, object> context)
        {
            bool hasChanges = false;

            // Requires "SqlNames" to be put in the context by AspNet_Profile before the scan; it
            // maps an old packed column name to the new single-property column.
            IDictionary<string, ISchemaColumn> properties = (IDictionary<string, ISchemaColumn>)context["SqlNames"];

            IList<ProfileProperty> newProps;
            // The queue is created on the first row and shared by every row of the run, so it
            // collects properties from the whole table.
            if (!context.ContainsKey("NewProperties"))
            {
                newProps = new List<ProfileProperty>();
                context["NewProperties"] = newProps;
            }
            else
            {
                newProps = (IList<ProfileProperty>)context["NewProperties"];
            }

            string propName = null;
            // The three old column names are found by suffix once and cached, even when null; with
            // the mapping built by AspNet_Profile_GetConvertColumns these are, for example,
            // "PropertyNames", "PropertyValuesString" and "PropertyValuesBinary".
            if (!context.ContainsKey("PropertyName"))
            {
                //ok identifay proeprty name
                foreach (string s in properties.Keys)
                {
                    if (s.EndsWith("Names"))
                    {
                        propName = s;
                        break;
                    }
                }
                context["PropertyName"] = propName;
            }
            else
            {
                propName = (string)context["PropertyName"];
            }

            string stringName = null;
            if (!context.ContainsKey("StringName"))
            {
                //ok identifay proeprty name
                foreach (string s in properties.Keys)
                {
                    if (s.EndsWith("sString"))
                    {
                        stringName = s;
                        break;
                    }
                }
                context["StringName"] = stringName;
            }
            else
            {
                stringName = (string)context["StringName"];
            }

            string binName = null;
            if (!context.ContainsKey("BinaryName"))
            {
                //ok identifay proeprty name
                foreach (string s in properties.Keys)
                {
                    if (s.EndsWith("sBinary"))
                    {
                        binName = s;
                        break;
                    }
                }
                context["BinaryName"] = binName;
            }
            else
            {
                binName = (string)context["BinaryName"];
            }


            //do we need to do further process ?
            if (String.IsNullOrEmpty(propName) || String.IsNullOrEmpty(stringName) || String.IsNullOrEmpty(binName))
            {
                return hasChanges;
            }
            IVistaDBColumn colProp = row[propName];
            IVistaDBColumn colString = row[stringName];
            IVistaDBColumn colBin = row[binName];

            // A row that lacks any of the old columns, or whose names column is null, is not
            // changed.
            if (colProp == null || colString == null || colBin == null)
            {
                return hasChanges;
            }
            if (colProp.IsNull)
            {
                return hasChanges;
            }
            // Example: names "FirstName:S:0:4:Age:S:4:2:" with string "Anna42" split into nine
            // parts (the last is empty). The loop runs at i=0 and i=4 and stops at i=8 because 11
            // is not below 9, giving FirstName="Anna" and Age="42".
            string[] propNames = ((string)colProp.Value).Split(new char[] { ':' });
            string strNames = (string)colString.Value;
            byte[] binData = (byte[])colBin.Value;

            //first reset current properties in the current row
            colProp.Value = null;
            colString.Value = null;
            colBin.Value = null;
            hasChanges = true;
            
            //now create new properties

            for (int i = 0; i + 3 < propNames.Length; i += 4)
            {
                string name = propNames[i];
                int start = Int32.Parse(propNames[i + 2]);
                int length = Int32.Parse(propNames[i + 3]);
                string value = null;
                byte[] data = null;

                // An "S" group takes a substring of the string column and a "B" group copies bytes
                // out of the binary column; any other type, a negative start or a zero length
                // leaves both value and data null.
                if (propNames[i + 1].Equals("S") && start >= 0 && length > 0)
                {
                    value = strNames.Substring(start, length);
                }
                else if (propNames[i + 1].Equals("B") && start >= 0 && length > 0)
                {
                    data = new byte[length];
                    Buffer.BlockCopy(binData, start, data, 0, length);
                }

                //since the lengths are set up in the convert wizard(when the db is missing the columns, 
                //lets just use default values there...

                //ok we found a new row..
                if (i > 0)
                {
                    //Let's Prepare for insert on the profile table, we cannot insert it now
                    //because that will mess up our conversion.
                    Dictionary<string, object> cols = new Dictionary<string, object>();
                    // Only later groups are queued. The copy skips the old packed columns and the
                    // new property columns, and takes every other column's value as it is now,
                    // after SyncReltationshipByGuid has already updated this row in
                    // AspNet_Profile.
                    for (int j = 0; j < row.Count; j++)
                    {
                        IVistaDBColumn col = row[j];
                        if (!col.Name.Equals(propName) && !col.Name.Equals(properties[propName].Name)
                            && !col.Name.Equals(stringName) && !col.Name.Equals(properties[stringName].Name)
                            && !col.Name.Equals(binName) && !col.Name.Equals(properties[binName].Name))
                        {
                            cols.Add(col.Name, col.Value);
                        }
                    }
                    // Queued rather than inserted here, so the table being scanned does not gain
                    // rows during the scan.
                    newProps.Add(new ProfileProperty(name, value, data, cols));
                }
                else
                {
                    //Set the relevent vaule inside the current row
                    row[properties[propName].Name].Value = name;
                    // The first group's name and its string or binary value go into the new
                    // columns of the current row itself.
                    row[properties[stringName].Name].Value = value;
                    row[properties[binName].Name].Value = data;
                }
            }

            return hasChanges;
        }

        /// <summary>
        /// Runs after the row scan and inserts one row per queued property into the same open
        /// table. It returns the number of inserted rows, or 0 when no row ever reached
        /// NormalizeSqlProperty.
        /// </summary>
        private static int createNormalizedProperties(ISchemaTable table, IVistaDBTable dbTable, IVistaDBDatabase database, IDictionary<string, object> context)
        {
            int updateCount = 0;

            IDictionary<string, ISchemaColumn> properties = (IDictionary<string, ISchemaColumn>)context["SqlNames"];
            //get temporary column names.
            string propName = null;
            if (context.ContainsKey("PropertyName"))
            {
                propName = (string)context["PropertyName"];
            }

            string stringName = null;
            if (context.ContainsKey("StringName"))
            {
                stringName = (string)context["StringName"];
            }

            string binName = null;
            if (context.ContainsKey("BinaryName"))
            {
                binName = (string)context["BinaryName"];
            }

            //Do we need to add new properties ?
            if (context.ContainsKey("NewProperties"))
            {
                IList<ProfileProperty> newProps = (IList<ProfileProperty>)context["NewProperties"];

                foreach (ProfileProperty prop in newProps)
                {
                    // Each property becomes a fresh row: the three new columns get its name,
                    // string and bytes, and the other columns get the values copied from the
                    // source row.
                    dbTable.Insert();
                    IVistaDBRow row = dbTable.CurrentRow;
                    
                    row[properties[propName].Name].Value = prop.Name;
                    row[properties[stringName].Name].Value = prop.Value;
                    row[properties[binName].Name].Value = prop.Data;
                    
                    foreach (string key in prop.OtherColumns.Keys)
                    {
                        row[key].Value = prop.OtherColumns[key];
                    }
                    
                    dbTable.CurrentRow = row;
                    dbTable.Post();
                    updateCount++;
                }
            }
            return updateCount;
        }
        #endregion
        #region Identity Only Tables (None of them need any additional conversion or update.

        /// <summary>
        /// True means the table's schema in the database does not match the expected one, so the
        /// conversion is needed.
        /// </summary>
        private static bool Test_AspNet_Applications(ISchemaTable table, IVistaDBDatabase database)
        {
            // if the table will NOT have a valid schema that means we need to convert
            return !(table.HasValidSchema(database));
        }

        /// <summary>
        /// Only renumbers identity values; rows are posted only when the table has an identity
        /// column.
        /// </summary>
        private static int AspNet_Applications(ISchemaTable table, IVistaDBDatabase database)
        {
            int updateCount = 0;
            Dictionary<string, object> context = new Dictionary<string, object>();
            using (IVistaDBTable dbTable = database.OpenTable(table.Name, true, false))
            {
                dbTable.First();
                while (!dbTable.EndOfTable)
                {
                    IVistaDBRow row = dbTable.CurrentRow; 
                    if (IdentifyRow(table, row, database, context))
                    {
                        // The edited row is assigned back to the table before Post so the changes
                        // are written.
                        dbTable.CurrentRow = row;
                        dbTable.Post();
                        updateCount++;
                    }
                    dbTable.Next();
                }
            }
            return updateCount;
        }

        private static bool Test_AspNet_Users(ISchemaTable table, IVistaDBDatabase database)
        {
            // if the table will NOT have a valid schema that means we need to convert
            return !(table.HasValidSchema(database));
        }

        /// <summary>
        /// Renumbers identity values and refreshes relationship key columns for each row, then
        /// posts the rows that changed.
        /// </summary>
        private static int AspNet_Users(ISchemaTable table, IVistaDBDatabase database)
        {
            int updateCount = 0;
            Dictionary<string, object> context = new Dictionary<string, object>();
            using (IVistaDBTable dbTable = database.OpenTable(table.Name, true, false))
            {
                try
                {
                    dbTable.First();
                    while (!dbTable.EndOfTable)
                    {
                        IVistaDBRow row = dbTable.CurrentRow;
                        // SyncReltationshipByGuid is placed on the left of the || below so it runs
                        // for every row, even when the identity step already reported a change.
                        bool hasChnages = IdentifyRow(table, row, database, context);
                        //SyncReltationshipByGuid
                        hasChnages = SyncReltationshipByGuid(table, row, database, context) || hasChnages;

                        if (hasChnages)
                        {
                            dbTable.CurrentRow = row;
                            dbTable.Post();
                            updateCount++;
                        }
                        dbTable.Next();
                    }
                }
                finally
                {
                    // Closes the related tables opened during the scan, including when a row fails
                    // and an exception leaves the loop.
                    CleanupRelationshipSyncContext(context);
                }
            }
            return updateCount;
        }

        private static bool Test_AspNet_Roles(ISchemaTable table, IVistaDBDatabase database)
        {
            // if the table will NOT have a valid schema that means we need to convert
            return !(table.HasValidSchema(database));
        }

        /// <summary>
        /// Same row handling as AspNet_Users: identity renumbering followed by the relationship
        /// refresh.
        /// </summary>
        private static int AspNet_Roles(ISchemaTable table, IVistaDBDatabase database)
        {
            int updateCount = 0;
            Dictionary<string, object> context = new Dictionary<string, object>();
            using (IVistaDBTable dbTable = database.OpenTable(table.Name, true, false))
            {
                try
                {
                    dbTable.First();
                    while (!dbTable.EndOfTable)
                    {
                        IVistaDBRow row = dbTable.CurrentRow;
                        bool hasChnages = IdentifyRow(table, row, database, context);
                        //SyncReltationshipByGuid
                        hasChnages = SyncReltationshipByGuid(table, row, database, context) || hasChnages;

                        if (hasChnages)
                        {
                            dbTable.CurrentRow = row;
                            dbTable.Post();
                            updateCount++;
                        }
                        dbTable.Next();
                    }
                }
                finally
                {
                    CleanupRelationshipSyncContext(context);
                }
            }
            return updateCount;
        }

        private static bool Test_AspNet_UsersInRoles(ISchemaTable table, IVistaDBDatabase database)
        {
            // if the table will NOT have a valid schema that means we need to convert
            return !(table.HasValidSchema(database));
        }

        /// <summary>
        /// Same row handling as AspNet_Users; the relationship refresh is what rewrites its key
        /// columns from the related tables.
        /// </summary>
        private static int AspNet_UsersInRoles(ISchemaTable table, IVistaDBDatabase database)
        {
            int updateCount = 0;
            Dictionary<string, object> context = new Dictionary<string, object>();
            using (IVistaDBTable dbTable = database.OpenTable(table.Name, true, false))
            {
                try
                {
                    dbTable.First();
                    while (!dbTable.EndOfTable)
                    {
                        IVistaDBRow row = dbTable.CurrentRow;
                        bool hasChnages = IdentifyRow(table, row, database, context);
                        //SyncReltationshipByGuid
                        hasChnages = SyncReltationshipByGuid(table, row, database, context) || hasChnages;

                        if (hasChnages)
                        {
                            dbTable.CurrentRow = row;
                            dbTable.Post();
                            updateCount++;
                        }
                        dbTable.Next();
                    }
                }
                finally
                {
                    CleanupRelationshipSyncContext(context);
                }
            }
            return updateCount;
        }

        private static bool Test_AspNet_Membership(ISchemaTable table, IVistaDBDatabase database)
        {
            // if the table will NOT have a valid schema that means we need to convert
            return !(table.HasValidSchema(database));
        }

        /// <summary>
        /// Same row handling as AspNet_Users, applied to the membership table.
        /// </summary>
        private static int AspNet_Membership(ISchemaTable table, IVistaDBDatabase database)
        {
            int updateCount = 0;
            Dictionary<string, object> context = new Dictionary<string, object>();
            using (IVistaDBTable dbTable = database.OpenTable(table.Name, true, false))
            {
                try
                {
                    dbTable.First();
                    while (!dbTable.EndOfTable)
                    {
                        IVistaDBRow row = dbTable.CurrentRow;
                        bool hasChnages = IdentifyRow(table, row, database, context);
                        //SyncReltationshipByGuid
                        hasChnages = SyncReltationshipByGuid(table, row, database, context) || hasChnages;

                        if (hasChnages)
                        {
                            dbTable.CurrentRow = row;
                            dbTable.Post();
                            updateCount++;
                        }
                        dbTable.Next();
                    }
                }
                finally
                {
                    CleanupRelationshipSyncContext(context);
                }
            }
            return updateCount;
        }
        #endregion

        #region Profile Table

        /// <summary>
        /// Conversion is also needed when the schema is valid but the old packed property columns
        /// still exist in the stored table.
        /// </summary>
        private static bool Test_AspNet_Profile(ISchemaTable table, IVistaDBDatabase database)
        {
            // if the table will NOT have a valid schema that means we need to convert
            return !(table.HasValidSchema(database)) || Test_AspNet_Profile_NeedsSqlConvert(table, database);
        }

        //this should be match aspnet_PropertyValues
        private static IDictionary<string, ISchemaColumn> AspNet_Profile_GetConvertColumns(ISchemaTable table)
        {
            // Maps each expected column that starts with "Property" to its old packed name.
            // Example: "PropertyName" becomes "PropertyNames" and "PropertyValueString" becomes
            // "PropertyValuesString".
            Dictionary<string, ISchemaColumn> dic = new Dictionary<string, ISchemaColumn>();
            foreach (ISchemaColumn col in table.Columns)
            {
                if (col.Name.StartsWith("Property"))
                {
                    string name = col.Name;
                    
                    if (name.Contains("Value"))
                    {
                        name = name.Replace("Value", "Values");
                    }
                    else
                    {
                        name = name + 's';
                    }
                    
                    dic.Add(name, col);
                }
            }
            return dic;
        }
        private static bool Test_AspNet_Profile_NeedsSqlConvert(ISchemaTable table, IVistaDBDatabase database)
        {
            return Test_AspNet_Profile_NeedsSqlConvert(table, database, AspNet_Profile_GetConvertColumns(table));
        }
        
        /// <summary>
        /// Returns true as soon as any old packed column name exists in the table's current schema;
        /// the schema object is disposed by the using block.
        /// </summary>
        private static bool Test_AspNet_Profile_NeedsSqlConvert(ISchemaTable table, IVistaDBDatabase database, IDictionary<string,ISchemaColumn> sqlNames)
        {
            using(IVistaDBTableSchema schema = database.TableSchema(table.Name))
            {
                foreach (string key in sqlNames.Keys)
                {
                    if (schema[key] != null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The profile table gets no identity renumbering. The packed-column check is made once
        /// before the scan, so every row is treated the same way.
        /// </summary>
        private static int AspNet_Profile(ISchemaTable table, IVistaDBDatabase database)
        {
            int updateCount = 0;

            IDictionary<string, ISchemaColumn> sqlNames = AspNet_Profile_GetConvertColumns(table);
            bool needSqlStreaming = Test_AspNet_Profile_NeedsSqlConvert(table, database, sqlNames);

            Dictionary<string, object> context = new Dictionary<string, object>();
            // NormalizeSqlProperty reads this mapping from the context for every row.
            context.Add("SqlNames", sqlNames);

            using (IVistaDBTable dbTable = database.OpenTable(table.Name, true, false))
            {
                try
                {
                    dbTable.First();
                    while (!dbTable.EndOfTable)
                    {
                        IVistaDBRow row = dbTable.CurrentRow;
                        // The relationship refresh runs before normalization, so queued extra
                        // properties copy the already refreshed key values.
                        bool hasChnages = SyncReltationshipByGuid(table, row, database, context); 

                        if (needSqlStreaming)
                        {
                            hasChnages = NormalizeSqlProperty(table, row, database, context) || hasChnages;
                        }

                        if (hasChnages)
                        {
                            dbTable.CurrentRow = row;
                            dbTable.Post();
                            updateCount++;
                        }
                        dbTable.Next();
                    }
                }
                finally
                {
                    CleanupRelationshipSyncContext(context);
                }

                //do any insert if needed
                if (needSqlStreaming)
                {
                    // Inserts happen after the scan loop has finished and its related tables are
                    // closed, while this table is still open.
                    updateCount += createNormalizedProperties(table, dbTable, database, context);
                }
            }
            //fix any sqlstream issues
            if (needSqlStreaming)
            {
                // Runs after the using block above has disposed the data table; every old packed
                // column from the mapping is dropped and AlterTable applies the changed schema.
                using (IVistaDBTableSchema schema = database.TableSchema(table.Name))
                {
                    foreach (string key in sqlNames.Keys)
                    {
                        schema.DropColumn(key);
                    }
                    database.AlterTable(table.Name, schema);
                }
            }
            return updateCount;
        }
        #endregion

        #endregion
    }
}
