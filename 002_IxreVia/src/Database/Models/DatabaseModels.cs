/*
 * Maps SQLite rows to C# objects through reflection. A Table subclass lists Column objects, and
 * each one ties a column name to a model field and converts values between field form and stored
 * form. Table uses these columns to build models from readers or dictionaries, find them by
 * primary key, and save or delete them through Database. A save runs Model.PreUpdate, then
 * DoUpdate, which loads the stored row by key and either inserts the model or copies its fields
 * onto that row, then Model.PostUpdate. Model's virtual hooks let subclasses stamp times and
 * handle related data around these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using System.Reflection;
using IxreVia.Utilities;

namespace IxreVia.Database.Models
{
    /// <summary>
    /// ReadValue reads the named column from the reader's current row and returns a default for
    /// NULL that depends on the column type. ToDbValue and FromDbValue convert between field values
    /// and stored values for Table.ToArray and Table.FromArray.
    /// </summary>
    public abstract class Column
    {
        public string ColumnName { get; set; }
        public string ColumnType { get; set; }
        public string FieldName { get; set; }
        public System.Reflection.FieldInfo FieldInfo { get; set; }
        /// <summary>
        /// PrimaryKey columns, in list order, form the key used by Find, Update and Delete.
        /// DoUpdate drops AutoIncrement columns from inserts.
        /// </summary>
        public bool PrimaryKey { get; set; }
        public bool AutoIncrement { get; set; }

        public abstract object ReadValue(SQLiteDataReader reader);
        public abstract object ToDbValue(object value);
        public abstract object FromDbValue(object value);
    }

    /// <summary>
    /// Stores a DateTime as an INTEGER Unix time through Utils. NULL reads back as
    /// Utils.UTCStartDate, not DateTime.MinValue.
    /// </summary>
    public class ColumnDateTime : Column
    {
        public ColumnDateTime() : base()
        {
            ColumnType = "INTEGER";
        }

        public override object ReadValue(SQLiteDataReader reader)
        {
            int ordinal = reader.GetOrdinal(ColumnName);
            if (!reader.IsDBNull(ordinal))
            {
                return FromDbValue(reader.GetInt64(ordinal));
            }
            return Utils.UTCStartDate;
        }

        /// <summary>
        /// The value must be a boxed long, because unboxing a boxed int to long throws
        /// InvalidCastException. So any dictionary given to Table.FromArray must hold longs for
        /// date columns.
        /// </summary>
        public override object FromDbValue(object value)
        {
            return Utils.UnixTimeToDateTime((long)value);
        }

        public override object ToDbValue(object value)
        {
            return Utils.DateTimeToUnixTime((DateTime)value);
        }
    }

    public class ColumnInteger : Column
    {
        public ColumnInteger() : base()
        {
            ColumnType = "INTEGER";
        }

        /// <summary>
        /// Non-null values come from GetInt64; NULL gives 0.
        /// </summary>
        public override object ReadValue(SQLiteDataReader reader)
        {
            int ordinal = reader.GetOrdinal(ColumnName);
            if (!reader.IsDBNull(ordinal))
            {
                return FromDbValue(reader.GetInt64(ordinal));
            }
            return 0;
        }

        public override object FromDbValue(object value)
        {
            return value;
        }

        public override object ToDbValue(object value)
        {
            return value;
        }
    }

    /// <summary>
    /// Stores a long[] as one TEXT value joined with commas by Utils.LongArrayToString. NULL reads
    /// back as an empty array.
    /// </summary>
    public class ColumnIntegerArray : Column
    {
        public ColumnIntegerArray() : base()
        {
            ColumnType = "TEXT";
        }

        public override object ReadValue(SQLiteDataReader reader)
        {
            int ordinal = reader.GetOrdinal(ColumnName);
            if (!reader.IsDBNull(ordinal))
            {
                return FromDbValue(reader.GetString(ordinal));
            }
            return new long[0];
        }

        public override object FromDbValue(object value)
        {
            return Utils.StringToLongArray((string)value);
        }

        public override object ToDbValue(object value)
        {
            return Utils.LongArrayToString((long[])value, ",");
        }
    }

    public class ColumnReal : Column
    {
        public ColumnReal() : base()
        {
            ColumnType = "REAL";
        }

        /// <summary>
        /// GetFloat reads the value as a float, so a stored value is narrowed to single precision;
        /// NULL gives 0.
        /// </summary>
        public override object ReadValue(SQLiteDataReader reader)
        {
            int ordinal = reader.GetOrdinal(ColumnName);
            if (!reader.IsDBNull(ordinal))
            {
                return FromDbValue(reader.GetFloat(ordinal));
            }
            return 0;
        }

        public override object FromDbValue(object value)
        {
            return value;
        }

        public override object ToDbValue(object value)
        {
            return value;
        }
    }

    public class ColumnText : Column
    {
        public ColumnText() : base()
        {
            ColumnType = "TEXT";
        }

        /// <summary>
        /// NULL reads back as an empty string.
        /// </summary>
        public override object ReadValue(SQLiteDataReader reader)
        {
            int ordinal = reader.GetOrdinal(ColumnName);
            if (!reader.IsDBNull(ordinal))
            {
                return FromDbValue(reader.GetString(ordinal));
            }
            return "";
        }

        public override object FromDbValue(object value)
        {
            return value;
        }

        public override object ToDbValue(object value)
        {
            return value;
        }
    }

    /// <summary>
    /// Holds the Table the model belongs to and forwards persistence to it. RelationsLoaded is true
    /// for models built in code and false for models read from a reader, and PostUpdate calls
    /// UpdateRelations only when it is true.
    /// </summary>
    public abstract class Model
    {
        public DateTime CreatedAt, UpdatedAt;
        public bool RelationsLoaded = true;
        public Table Table { get; }

        /// <summary>
        /// CreatedAt is set to the current time here. When an existing row is updated, the stored
        /// created_at survives, because DoUpdate copies fields onto the loaded row and Override
        /// skips that column.
        /// </summary>
        public Model(Table table)
        {
            CreatedAt = Utils.Now();
            Table = table;
        }

        public virtual Dictionary<string, object> ToArray()
        {
            return Table.ToArray(this);
        }

        public virtual void FromArray(Dictionary<string, object> dictionary)
        {
            Table.FromArray(this, dictionary);
        }

        /// <summary>
        /// Copies every mapped field from model onto this one, skipping created_at. When
        /// preserveColumns is true and columnsToPreserve is not empty, a column whose name appears
        /// anywhere in that string is also skipped. Matching is by substring, so "ean_prefix" keeps
        /// both ean_prefix and prefix.
        /// </summary>
        public virtual void Override(Model model, bool preserveColumns = false, string columnsToPreserve = "")
        {
            foreach (Column column in Table.Columns)
            {
                if (column.ColumnName == "created_at")
                    continue;
                if (preserveColumns && columnsToPreserve.Length > 0 && columnsToPreserve.IndexOf(column.ColumnName) >= 0)
                    continue;
                column.FieldInfo.SetValue(this, column.FieldInfo.GetValue(model));
            }
        }

        /// <summary>
        /// Passes an empty list, so only created_at is kept even when preserveColumns is true.
        /// DoUpdate calls this overload.
        /// </summary>
        public virtual void Override(Model model, bool preserveColumns = false)
        {
            Override(model, preserveColumns, "");
        }

        public virtual void LoadRelations()
        {

        }

        public virtual void UpdateRelations()
        {

        }

        public virtual void DeleteRelations()
        {

        }

        public virtual void PostCreate()
        {

        }

        /// <summary>
        /// Table.Update calls this before the values are gathered, so the new UpdatedAt is written
        /// with the row.
        /// </summary>
        public virtual void PreUpdate()
        {
            UpdatedAt = Utils.Now();
        }

        /// <summary>
        /// Table.Update runs PreUpdate, then the write, then PostUpdate, in that order.
        /// </summary>
        public void Update(bool preserveColumns = false)
        {
            Table.Update(this, preserveColumns);
        }

        public virtual void PostUpdate()
        {
            if (RelationsLoaded) UpdateRelations();
        }

        public virtual void PreDelete()
        {

        }

        public void Delete()
        {
            Table.Delete(this);
        }

        /// <summary>
        /// Runs after the row has been deleted.
        /// </summary>
        public virtual void PostDelete()
        {
            DeleteRelations();
        }
    }

    /// <summary>
    /// Subclass constructors must set Columns and Migrations, whose setters are protected. The
    /// create, key, save, delete and conversion methods all iterate Columns.
    /// </summary>
    public abstract class Table
    {
        public Database Database { get; }
        public string TableName { get; }
        public Type ModelType { get; }
        public List<Column> Columns { get; protected set; }
        public string[] Migrations { get; protected set; }

        public Table(Database database, string tableName, Type modelType)
        {
            Database = database;
            TableName = tableName;
            ModelType = modelType;
        }

        /// <summary>
        /// Keys that match no column are ignored; PostCreate runs after the fields are filled.
        /// </summary>
        public Model Create(Dictionary<string, object> dictionary)
        {
            Model model = DoCreate();
            model.FromArray(dictionary);
            model.PostCreate();
            return model;
        }

        /// <summary>
        /// ModelType needs a public constructor taking the Table, as Account and Version have;
        /// otherwise Activator throws MissingMethodException.
        /// </summary>
        protected virtual Model DoCreate()
        {
            return (Model)Activator.CreateInstance(ModelType, this);
        }

        public Model Create()
        {
            Model model = DoCreate();
            model.PostCreate();
            return model;
        }

        /// <summary>
        /// Every column in Columns must be in the selected row, because ReadValue looks each one up
        /// by name with GetOrdinal.
        /// </summary>
        protected virtual Model DoCreate(SQLiteDataReader reader)
        {
            Model m = DoCreate();
            foreach (Column column in Columns)
            {
                column.FieldInfo.SetValue(m, column.ReadValue(reader));
            }
            return m;
        }

        /// <summary>
        /// RelationsLoaded is cleared after PostCreate. A model read from the database therefore
        /// skips UpdateRelations on its next update unless the flag is set back.
        /// </summary>
        public Model Create(SQLiteDataReader reader)
        {
            Model m = DoCreate(reader);
            m.PostCreate();
            m.RelationsLoaded = false;
            return m;
        }

        /// <summary>
        /// Pairs the given values with the primary-key columns in Columns order and selects one
        /// matching row. Fewer values than key columns throws IndexOutOfRangeException; extra
        /// values are ignored.
        /// </summary>
        protected virtual Model DoFind(object[] pk)
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            int pos = 0;
            foreach (Column column in Columns)
            {
                if (column.PrimaryKey)
                {
                    dictionary.Add(column.ColumnName, pk[pos++]);
                }
            }
            return Database.SelectOne(this, dictionary);
        }

        public Model Find(params object[] pk)
        {
            return DoFind(pk);
        }

        protected virtual Model DoFindOneBy(string columnName, object value)
        {
            return Database.SelectOne(this, new Dictionary<string, object>() {
                {columnName,  value}
            });
        }

        public Model FindOneBy(string columnName, object value)
        {
            return DoFindOneBy(columnName, value);
        }

        protected virtual Model DoFindOneBy(string column1Name, object value1, string column2Name, object value2)
        {
            return Database.SelectOne(this, new Dictionary<string, object>() {
                {column1Name,  value1},
                {column2Name,  value2}
            });
        }

        public Model FindOneBy(string column1Name, object value1, string column2Name, object value2)
        {
            return DoFindOneBy(column1Name, value1, column2Name, value2);
        }

        protected virtual List<Model> DoFindBy(string columnName, object value, string orderBy = "")
        {
            return Database.Select(this, new Dictionary<string, object>() {
                {columnName,  value}
            }, 0, 0, orderBy);
        }

        public List<Model> FindBy(string columnName, object value, string orderBy = "")
        {
            return DoFindBy(columnName, value, orderBy);
        }

        protected virtual List<Model> DoFindBy(string column1Name, object value1, string column2Name, object value2, string orderBy = "")
        {
            return Database.Select(this, new Dictionary<string, object>() {
                {column1Name,  value1},
                {column2Name,  value2}
            }, 0, 0, orderBy);
        }

        public List<Model> FindBy(string column1Name, object value1, string column2Name, object value2, string orderBy = "")
        {
            return DoFindBy(column1Name, value1, column2Name, value2, orderBy);
        }

        public List<Model> Find(Dictionary<string, object> dictionary, long offset = 0, long limit = 0, string orderBy = "")
        {
            return Database.Select(this, dictionary, offset, limit, orderBy);
        }

        public long Count(Dictionary<string, object> dictionary)
        {
            return Database.Count(this, dictionary);
        }

        public List<Model> Find(List<string> where, long offset = 0, long limit = 0, string orderBy = "")
        {
            return Database.Select(this, where, offset, limit, orderBy);
        }

        public long Count(List<string> where)
        {
            return Database.Count(this, where);
        }

        public List<Model> FindAll(long offset = 0, long limit = 0)
        {
            return Find(new Dictionary<string, object>(), offset, limit);
        }

        public long CountAll()
        {
            return Count(new Dictionary<string, object>());
        }

        /// <summary>
        /// Upserts by primary key. It reads the key values from model and looks up the stored row.
        /// If none exists, the model's own values are inserted without AutoIncrement columns, so
        /// the database assigns them. Otherwise the model's fields are copied onto the loaded row
        /// and that row is written. For example, saving an Account whose login already exists
        /// rewrites every column except created_at and leaves the passed model unchanged.
        /// </summary>
        protected virtual int DoUpdate(Model model, bool preserveColumns = false)
        {
            List<Object> pk = new List<object>();
            foreach (Column column in Columns)
            {
                if (column.PrimaryKey)
                {
                    pk.Add(column.FieldInfo.GetValue(model));
                }
            }
            Model old = Find(pk.ToArray());
            bool doInsert = false;
            Dictionary<string, object> dic;
            if (old == null)
            {
                old = model;
                dic = old.ToArray();
                doInsert = true;
                foreach (Column column in Columns)
                {
                    if (column.AutoIncrement && dic.ContainsKey(column.ColumnName))
                    {
                        dic.Remove(column.ColumnName);
                    }
                }
            } else
            {
                old.Override(model, preserveColumns);
                dic = old.ToArray();
            }
            return Database.InsertOrReplace(this, dic, doInsert);
        }

        /// <summary>
        /// PreUpdate runs first so UpdatedAt is among the written values. PostUpdate runs on the
        /// passed model, not on the loaded row.
        /// </summary>
        public int Update(Model model, bool preserveColumns = false)
        {
            model.PreUpdate();
            int result = DoUpdate(model, preserveColumns);
            model.PostUpdate();
            return result;
        }

        /// <summary>
        /// The WHERE condition uses only the model's primary-key values, keyed by column name.
        /// </summary>
        protected virtual int DoDelete(Model model)
        {
            Dictionary<string, object> pk = new Dictionary<string, object>();
            foreach (Column column in Columns)
            {
                if (column.PrimaryKey)
                {
                    pk.Add(column.ColumnName, column.FieldInfo.GetValue(model));
                }
            }
            return Database.Delete(this, pk);
        }

        public int Delete(Model model)
        {
            model.PreDelete();
            int result = DoDelete(model);
            model.PostDelete();
            return result;
        }

        /// <summary>
        /// Deletes every row matching the dictionary and runs no model hooks.
        /// </summary>
        public int Delete(Dictionary<string, object> dictionary)
        {
            return Database.Delete(this, dictionary);
        }

        /// <summary>
        /// Receives a migration number; the default returns true, and PostMigrate does nothing.
        /// </summary>
        public virtual bool PreMigrate(long number)
        {
            return true;
        }

        public virtual void PostMigrate(long number)
        {
            
        }

        /// <summary>
        /// Builds a dictionary from column name to stored value over all Columns, so DateTime
        /// fields become Unix times here. Two columns with the same name would make Add throw.
        /// </summary>
        public virtual Dictionary<string, object> ToArray(Model model)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            foreach (Column column in Columns)
            {
                dict.Add(column.ColumnName, column.ToDbValue(column.FieldInfo.GetValue(model)));
            }
            return dict;
        }

        /// <summary>
        /// For each key, finds the column of that name and sets its field to FromDbValue of the
        /// value. Keys with no column are ignored, and fields whose column is missing from the
        /// dictionary keep their current values.
        /// </summary>
        public virtual void FromArray(Model model, Dictionary<string, object> dictionary)
        {
            foreach (string column in dictionary.Keys)
            {
                foreach (Column c in Columns)
                {
                    if (c.ColumnName == column && dictionary.ContainsKey(column))
                    {
                        c.FieldInfo.SetValue(model, c.FromDbValue(dictionary[column]));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Stores a number under a text name. Name is the only primary key, so Find(name) returns at
    /// most one row.
    /// </summary>
    public class Version : Model
    {
        public string Name;
        public long Number;

        public Version(Table table) : base(table) { }
    }

    public class VersionTable : Table
    {
        public VersionTable(Database database) : base(database, "version", typeof(Version))
        {
            Columns = new List<Column> {
                new ColumnText { ColumnName = "name", FieldInfo = ModelType.GetField("Name"), PrimaryKey = true},
                new ColumnInteger { ColumnName = "number", FieldInfo = ModelType.GetField("Number") },
                new ColumnDateTime { ColumnName = "created_at", FieldInfo = ModelType.GetField("CreatedAt") },
                new ColumnDateTime { ColumnName = "updated_at", FieldInfo = ModelType.GetField("UpdatedAt") }
            };

            Migrations = new string[]
            {
                "CREATE TABLE IF NOT EXISTS version (name TEXT PRIMARY KEY, number INTEGER, created_at INTEGER, updated_at INTEGER)"
            };
        }
    }
}
