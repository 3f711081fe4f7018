/*
 * Wraps one SQLite connection and builds SQL for registered Table objects. Select, Count,
 * InsertOrReplace and Delete turn a column-to-value dictionary into clauses with @key parameters,
 * while the List<string> overloads join caller-written conditions verbatim. Rows become models
 * through the table's Create(reader), and single-column results through Column.ReadValue. The
 * constructor registers the version table, other tables are added with RegisterTable, and Open
 * must run before any query. Migrate walks every registered table and uses the version table to
 * record how many of each table's migration scripts have been applied.
 */
using IxreVia.Database.Models;
using IxreVia.Utilities;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Version = IxreVia.Database.Models.Version;

namespace IxreVia.Database
{
    public class Database
    {
        /// <summary>
        /// Every command in this class is created on this connection. It is built in the
        /// constructor but only opened by Open.
        /// </summary>
        public SQLiteConnection Connection { get; }

        /// <summary>
        /// Each instance keeps its own registrations; registering the same table name twice
        /// throws from Dictionary.Add.
        /// </summary>
        public Dictionary<string, Table> Tables { get; } = new Dictionary<string, Table>();

        /// <summary>
        /// Raised only by InsertOrReplace when its insert flag is true, with the Table as sender.
        /// Exceptions from handlers are logged and not passed on to the caller.
        /// </summary>
        public event EventHandler OnInserted;

        public Database(string path)
        {
            try
            {
                Logger.Debug(GetType().Name, "Inicjalizacja połączenia do bazy danych");

                Connection = new SQLiteConnection("Data Source=" + path + ";Version=3;");

                // Registering the version table here is what lets Migrate's GetTable("version")
                // succeed for every other table. A failure is logged and rethrown.
                RegisterTable(new VersionTable(this));
            }
            catch (Exception e)
            {
                Logger.Error(GetType().Name, e);
                throw e;
            }
        }

        public void RegisterTable(Table table)
        {
            Logger.Debug(GetType().Name, "Rejestracja tabeli " + table.TableName);
            Tables.Add(table.TableName, table);
        }

        public void Open()
        {
            try
            {
                Logger.Debug(GetType().Name, "Otwieranie połączenia do bazy danych");
                Connection.Open();
            }
            catch (Exception e)
            {
                Logger.Error(GetType().Name, e);
                throw e;
            }
        }

        public void Close()
        {
            try
            {
                Logger.Debug(GetType().Name, "Zamykanie połączenia do bazy danych");
                Connection.Close();
            }
            catch (Exception e)
            {
                Logger.Error(GetType().Name, e);
                throw e;
            }
        }

        /// <summary>
        /// Asks Select for offset 0 and limit 1, so the SQL ends in LIMIT 0,1. Returns null rather
        /// than throwing when no row matches.
        /// </summary>
        public Model SelectOne(Table table, Dictionary<string, object> dictionary)
        {
            List<Model> result = Select(table, dictionary, 0, 1);
            if (result.Count > 0)
                return result[0];
            return null;
        }

        public long Count(Table table, Dictionary<string, object> dictionary)
        {
            using (SQLiteCommand command = Connection.CreateCommand())
            {
                // Each key fills exactly one slot, so where.Length is zero only for an empty
                // dictionary. In that case no WHERE clause is added and every row is counted.
                string[] where = new string[dictionary.Keys.Count];
                int whereIndex = 0;

                foreach (string key in dictionary.Keys)
                {
                    bool isTypeStringReplace = false;

                    // A key naming a TEXT column of this table is compared with LIKE, so % and _
                    // in the value act as wildcards; any other key, including one not in
                    // table.Columns, uses =. Example: {name:"a%", number:3}, where name is TEXT,
                    // gives "name LIKE @name AND number = @number".
                    foreach (Column column in table.Columns)
                    {
                        if (column.ColumnName == key && column.ColumnType == "TEXT")
                        {
                            where[whereIndex++] = key + " LIKE @" + key;
                            isTypeStringReplace = true;
                            break;
                        }
                    }

                    if (!isTypeStringReplace)
                        where[whereIndex++] = key + " = @" + key;
                }

                // Keys go into the SQL text as column and parameter names; only the values are
                // bound as parameters.
                command.CommandText = "SELECT COUNT(1) FROM " + table.TableName;
                if (where.Length > 0)
                {
                    command.CommandText += " WHERE " + string.Join(" AND ", where);
                }

                command.Prepare();

                foreach (string key in dictionary.Keys)
                {
                    command.Parameters.AddWithValue(key, dictionary[key]);
                }

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    long count = 0;
                    // COUNT(1) without GROUP BY yields a single row, so the loop reads it once.
                    // The count stays 0 only if no row comes back.
                    while (reader.Read())
                    {
                        count = reader.GetInt64(0);
                    }

                    reader.Close();
                    command.Dispose();

                    return count;
                }
            }
        }

        /// <summary>
        /// The where strings are raw SQL conditions joined with AND, and nothing is bound, so any
        /// values must already be written into the condition text.
        /// </summary>
        public long Count(Table table, List<string> where)
        {
            using (SQLiteCommand command = Connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(1) FROM " + table.TableName;
                if (where.Count > 0)
                {
                    command.CommandText += " WHERE " + string.Join(" AND ", where.ToArray());
                }

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    long count = 0;
                    while (reader.Read())
                    {
                        count = reader.GetInt64(0);
                    }

                    reader.Close();
                    command.Dispose();

                    return count;
                }
            }
        }

        /// <summary>
        /// With the defaults offset 0 and limit 0, no LIMIT clause is added and every matching row
        /// is returned. orderBy is appended verbatim after ORDER BY.
        /// </summary>
        public List<Model> Select(Table table, Dictionary<string, object> dictionary, long offset = 0, long limit = 0, string orderBy = "")
        {
            using (SQLiteCommand command = Connection.CreateCommand())
            {
                string[] where = new string[dictionary.Keys.Count];
                int whereIndex = 0;

                foreach (string key in dictionary.Keys)
                {
                    bool isTypeStringReplace = false;

                    foreach (Column column in table.Columns)
                    {
                        if (column.ColumnName == key && column.ColumnType == "TEXT")
                        {
                            where[whereIndex++] = key + " LIKE @" + key;
                            isTypeStringReplace = true;
                            break;
                        }
                    }

                    if (!isTypeStringReplace)
                        where[whereIndex++] = key + " = @" + key;
                }

                command.CommandText = "SELECT * FROM " + table.TableName;
                if (where.Length > 0)
                {
                    command.CommandText += " WHERE " + string.Join(" AND ", where);
                }

                if (!string.IsNullOrEmpty(orderBy))
                {
                    command.CommandText += " ORDER BY " + orderBy;
                }

                if (offset > 0 || limit > 0)
                {
                    // Uses SQLite's "LIMIT offset,count" form, where -1 means no upper bound.
                    // Example: offset 20 and limit 0 give "LIMIT 20,-1", all rows after the first
                    // 20; offset 0 and limit 1 give "LIMIT 0,1".
                    command.CommandText += " LIMIT " + offset + "," + (limit > 0 ? limit.ToString() : "-1");
                }

                Logger.Sql(GetType().Name, command.CommandText);

                command.Prepare();

                foreach (string key in dictionary.Keys)
                {
                    command.Parameters.AddWithValue(key, dictionary[key]);
                }

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    List<Model> result = new List<Model>();
                    while (reader.Read())
                    {
                        // The table decides how a row becomes a Model. Each row read adds one
                        // entry, in the order the query returns them.
                        result.Add(table.Create(reader));
                    }

                    reader.Close();
                    command.Dispose();

                    return result;
                }
            }
        }

        public List<Model> Select(Table table, List<string> where, long offset = 0, long limit = 0, string orderBy = "")
        {
            using (SQLiteCommand command = Connection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM " + table.TableName;
                if (where.Count > 0)
                {
                    command.CommandText += " WHERE " + string.Join(" AND ", where.ToArray());
                }

                if (!string.IsNullOrEmpty(orderBy))
                {
                    command.CommandText += " ORDER BY " + orderBy;
                }

                if (offset > 0 || limit > 0)
                {
                    command.CommandText += " LIMIT " + offset + "," + (limit > 0 ? limit.ToString() : "-1");
                }

                Logger.Sql(GetType().Name, command.CommandText);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    List<Model> result = new List<Model>();
                    while (reader.Read())
                    {
                        result.Add(table.Create(reader));
                    }

                    reader.Close();
                    command.Dispose();

                    return result;
                }
            }
        }

        public int InsertOrReplace(Table table, Dictionary<string, object> dictionary, bool insert = false)
        {
            using (SQLiteCommand command = Connection.CreateCommand())
            {
                string[] values = new string[dictionary.Keys.Count];
                int valuesIndex = 0;
                foreach (string key in dictionary.Keys)
                {
                    values[valuesIndex++] = "@" + key;
                }

                command.CommandText = "INSERT OR REPLACE INTO " + table.TableName + " (" + string.Join(", ", dictionary.Keys) + ") VALUES (" + string.Join(", ", values) + ")";

                Logger.Sql(GetType().Name, command.CommandText);

                command.Prepare();

                foreach (string key in dictionary.Keys)
                {
                    command.Parameters.AddWithValue(key, dictionary[key]);
                }

                int result = command.ExecuteNonQuery();

                command.Dispose();

                // The event is raised only after the statement has run. A failing handler is
                // logged, so the row count is still returned.
                if (insert)
                {
                    try
                    {
                        OnInserted?.Invoke(table, new EventArgs());
                    }
                    catch (Exception e)
                    {
                        Logger.Error(GetType().Name, e);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Every key is compared with =, even for TEXT columns, unlike Select and Count. An empty
        /// dictionary adds no WHERE clause and deletes every row of the table.
        /// </summary>
        public int Delete(Table table, Dictionary<string, object> dictionary)
        {
            using (SQLiteCommand command = Connection.CreateCommand())
            {
                string[] where = new string[dictionary.Keys.Count];
                int whereIndex = 0;
                foreach (string key in dictionary.Keys)
                {
                    where[whereIndex++] = key + " = @" + key;
                }

                command.CommandText = "DELETE FROM " + table.TableName;
                if (where.Length > 0)
                {
                    command.CommandText += " WHERE " + string.Join(" AND ", where);
                }

                Logger.Sql(GetType().Name, command.CommandText);

                command.Prepare();

                foreach (string key in dictionary.Keys)
                {
                    command.Parameters.AddWithValue(key, dictionary[key]);
                }

                int result = command.ExecuteNonQuery();

                command.Dispose();

                return result;
            }
        }

        /// <summary>
        /// Runs sql as given, with no parameters, and discards the affected-row count. Migrate uses
        /// it for each migration script.
        /// </summary>
        public void ExecuteNonQuery(string sql)
        {
            using (SQLiteCommand command = Connection.CreateCommand())
            {
                command.CommandText = sql;

                Logger.Sql(GetType().Name, command.CommandText);

                command.ExecuteNonQuery();

                command.Dispose();
            }
        }

        /// <summary>
        /// Reads one value per row through column.ReadValue and casts it to T. A value that is not
        /// a T makes the cast throw.
        /// </summary>
        public List<T> ExecuteScalarQuery<T>(string sql, Column column)
        {
            using (SQLiteCommand command = Connection.CreateCommand())
            {
                command.CommandText = sql;

                Logger.Sql(GetType().Name, command.CommandText);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    List<T> result = new List<T>();
                    while (reader.Read())
                    {
                        result.Add((T)column.ReadValue(reader));
                    }

                    reader.Close();
                    command.Dispose();

                    return result;
                }
            }
        }

        public Dictionary<K, V> ExecuteDoubleScalarQuery<K, V>(string sql, Column column1, Column column2)
        {
            using (SQLiteCommand command = Connection.CreateCommand())
            {
                command.CommandText = sql;

                Logger.Sql(GetType().Name, command.CommandText);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    Dictionary<K, V> result = new Dictionary<K, V>();
                    while (reader.Read())
                    {
                        // Dictionary.Add throws when two rows yield the same column1 value, so the
                        // query must return distinct keys.
                        result.Add((K)column1.ReadValue(reader), (V)column2.ReadValue(reader));
                    }

                    reader.Close();
                    command.Dispose();

                    return result;
                }
            }
        }

        /// <summary>
        /// Every script of the table named "version" runs on each call, so those scripts must
        /// tolerate running again. For any other table, its stored number counts the scripts
        /// already applied, and the scripts from that index onward run in order.
        /// </summary>
        public void Migrate()
        {
            Logger.Debug(GetType().Name, "Sprawdzanie wersji tabel");
            using (SQLiteCommand command = Connection.CreateCommand())
            {
                foreach (Table table in Tables.Values)
                {
                    string[] migrations = table.Migrations;
                    if (table.TableName == "version")
                    {
                        foreach (string migration in migrations)
                        {
                            this.ExecuteNonQuery(migration);
                        }
                    }
                    else
                    {
                        VersionTable versions = (VersionTable)this.GetTable("version");
                        // Looks up the saved row by the table's name. When none exists, a new
                        // Version with number 0 is made, so every script runs from the first.
                        Version version = (Version)versions.Find(new string[] { table.TableName });
                        if (version == null)
                        {
                            version = (Version)versions.Create();
                            version.FromArray(new Dictionary<string, object>() {
                                { "name", table.TableName },
                                { "number", 0 }
                            });
                        }

                        // Example: with three scripts and a stored number of 1, the scripts at
                        // index 1 and 2 run and the number ends at 3.
                        while (version.Number < migrations.Length)
                        {
                            // When PreMigrate returns false, the script is skipped but the number
                            // still advances, so that step counts as done and is not tried again.
                            if (table.PreMigrate(version.Number))
                            {
                                Logger.Info(GetType().Name, "Migracja tabeli " + table.TableName + " do wersji " + version.Number);
                                this.ExecuteNonQuery(migrations[version.Number]);
                                table.PostMigrate(version.Number);
                            }

                            version.Number++;
                            // Saved after every step, so a failing script runs again next start
                            // and the steps before it do not.
                            versions.Update(version, false);
                        }

                        // When the stored number already equals the script count, this is the only
                        // save.
                        versions.Update(version, false);
                    }
                }
            }
        }

        /// <summary>
        /// Throws a plain Exception naming the table instead of returning null.
        /// </summary>
        public Table GetTable(string tableName)
        {
            if (Tables.ContainsKey(tableName))
                return Tables[tableName];
            throw new Exception("Table \"" + tableName + "\" not found");
        }
    }
}
