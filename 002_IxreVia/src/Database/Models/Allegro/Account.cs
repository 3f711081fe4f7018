/*
 * Maps the account table to Account objects and runs raw SQL lookups keyed by an account's login.
 * AccountTable's constructor ties each column to an Account field through reflection, with login
 * as the only primary key, and lists the schema statements. Account adds queries against the form
 * table, where rows belong to an account through account_login. The login is passed through
 * EscapeSql and concatenated into the SQL, and each list returned by Database.ExecuteScalarQuery
 * is reduced to one value, or to a default when it is empty.
 */
using IxreVia.Database.Models;
using IxreVia.Utilities;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace IxreVia.Database.Models.Allegro
{
    /// <summary>
    /// A public field is saved and loaded only if AccountTable.Columns has an entry whose FieldInfo
    /// names it.
    /// </summary>
    public class Account : Model
    {
        public string Login;
        public string Password;
        public string Key;
        public long ForceInvoice;
        public long AddFreeShipment;
        /// <summary>
        /// These defaults apply to accounts built in code. A row read from the database overwrites
        /// them, and a NULL country_code reads back as an empty string, not "1".
        /// </summary>
        public string CountryCode = "1";
        public long Enabled = 1;
        public string Directory;
        public string Prefix;
        public string FetchBy;
        public string FetchFrom;
        public string EanPrefix;
        public string ContractorCode;
        public string TransportCode;
        /// <summary>
        /// Stored as an INTEGER Unix time by ColumnDateTime; a NULL column reads back as
        /// Utils.UTCStartDate.
        /// </summary>
        public DateTime LastFetchAt;
        public long FetchOnlyPaid;
        public long SendPackageInfo;
        public string UserId;
        public string LastEventId;
        public string LastEventAt;
        public long RemoveOldItems;

        public Account(Table table) : base(table) { }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a single-quoted SQL literal, e.g.
        /// a'b becomes a''b. A null Login stays null and concatenates as nothing, giving
        /// account_login = ''.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// MAX without GROUP BY returns one row even when no form row matches, so LIMIT 1 changes
        /// nothing. The UTCStartDate fallback covers an empty result list.
        /// </summary>
        public DateTime GetLastFetchDateTime()
        {
            string query = "SELECT MAX(date_init) as date_init FROM form WHERE account_login = '" + EscapeSql(Login) + "' LIMIT 1";
            List<DateTime> result = Table.Database.ExecuteScalarQuery<DateTime>(query, new ColumnDateTime { ColumnName = "date_init" });
            if (result.Count > 0)
            {
                return result[0];
            }
            return Utils.UTCStartDate;
        }

        /// <summary>
        /// Uses the same filter that GetTransIdsToUpdate pages through, without the id bound, so it
        /// counts all rows those pages cover. These are this account's form rows where date_recv or
        /// date_cancel is 0, pay_type is not collect_on_delivery, and pay_status is neither
        /// excluded value.
        /// </summary>
        public long GetTransIdsToUpdateCount()
        {
            string query = "SELECT COUNT(1) as counter FROM form WHERE account_login = '" + EscapeSql(Login) + "' AND (date_recv = 0 OR date_cancel = 0) AND pay_type != 'collect_on_delivery' AND pay_status != 'Anulowana' AND pay_status != 'Zakończona' ";
            List<long> result = Table.Database.ExecuteScalarQuery<long>(query, new ColumnInteger { ColumnName = "counter" });
            if (result.Count > 0)
            {
                return result[0];
            }
            return 0;
        }

        /// <summary>
        /// Pages by id as a cursor: only rows with id above lastTransIds, in ascending id order, at
        /// most pageSize of them. With pageSize 25, start with 0 and then pass the last id of each
        /// page; a page of fewer than 25 ids ends the run.
        /// </summary>
        public List<string> GetTransIdsToUpdate(long lastTransIds = 0, long pageSize = 25)
        {
            List<string> result = Table.Database.ExecuteScalarQuery<string>("SELECT id FROM form WHERE account_login = '" + EscapeSql(Login) + "' AND id > " + lastTransIds + " AND (date_recv = 0 OR date_cancel = 0) AND pay_type != 'collect_on_delivery' AND pay_status != 'Anulowana' AND pay_status != 'Zakończona' ORDER BY id LIMIT " + pageSize, new ColumnInteger { ColumnName = "id" });
            return result;
        }
    }

    public class AccountTable : Table
    {
        public AccountTable(Database database) : base(database, "account", typeof(Account))
        {
            // GetField returns null for a name Account does not declare, so a misspelt field name
            // breaks every read or write of that column. CreatedAt and UpdatedAt are inherited
            // from Model.
            Columns = new List<Column> {
                new ColumnText { ColumnName = "login", FieldInfo = ModelType.GetField("Login"), PrimaryKey = true},
                new ColumnText { ColumnName = "password", FieldInfo = ModelType.GetField("Password") },
                new ColumnText { ColumnName = "key", FieldInfo = ModelType.GetField("Key") },
                new ColumnInteger { ColumnName = "force_invoice", FieldInfo = ModelType.GetField("ForceInvoice") },
                new ColumnInteger { ColumnName = "add_free_shipment", FieldInfo = ModelType.GetField("AddFreeShipment") },
                new ColumnText { ColumnName = "country_code", FieldInfo = ModelType.GetField("CountryCode") },
                new ColumnInteger { ColumnName = "enabled", FieldInfo = ModelType.GetField("Enabled") },
                new ColumnInteger { ColumnName = "send_package_info", FieldInfo = ModelType.GetField("SendPackageInfo") },
                new ColumnText { ColumnName = "directory", FieldInfo = ModelType.GetField("Directory") },
                new ColumnText { ColumnName = "prefix", FieldInfo = ModelType.GetField("Prefix") },
                new ColumnText { ColumnName = "fetch_by", FieldInfo = ModelType.GetField("FetchBy") },
                new ColumnText { ColumnName = "fetch_from", FieldInfo = ModelType.GetField("FetchFrom") },
                new ColumnText { ColumnName = "ean_prefix", FieldInfo = ModelType.GetField("EanPrefix") },
                new ColumnText { ColumnName = "contractor_code", FieldInfo = ModelType.GetField("ContractorCode") },
                new ColumnText { ColumnName = "transport_code", FieldInfo = ModelType.GetField("TransportCode") },
                new ColumnInteger { ColumnName = "fetch_only_paid", FieldInfo = ModelType.GetField("FetchOnlyPaid") },
                new ColumnDateTime { ColumnName = "last_fetch_at", FieldInfo = ModelType.GetField("LastFetchAt") },
                new ColumnText { ColumnName = "user_id", FieldInfo = ModelType.GetField("UserId") },
                new ColumnInteger { ColumnName = "remove_old_items", FieldInfo = ModelType.GetField("RemoveOldItems") },
                new ColumnText { ColumnName = "last_event_id", FieldInfo = ModelType.GetField("LastEventId") },
                new ColumnText { ColumnName = "last_event_at", FieldInfo = ModelType.GetField("LastEventAt") },
                new ColumnDateTime { ColumnName = "created_at", FieldInfo = ModelType.GetField("CreatedAt") },
                new ColumnDateTime { ColumnName = "updated_at", FieldInfo = ModelType.GetField("UpdatedAt") }
            };

            // The CREATE statement holds only the first columns; the ALTER entries add the rest
            // and need the table to exist first. In SQLite, existing rows get 0 in the INTEGER
            // columns added with DEFAULT 0.
            Migrations = new string[] {
                "CREATE TABLE IF NOT EXISTS account (login TEXT PRIMARY KEY, password TEXT, key TEXT, force_invoice INTEGER, country_code TEXT, enabled INTEGER, directory TEXT, prefix TEXT, fetch_by TEXT, fetch_from TEXT, ean_prefix TEXT, contractor_code TEXT, transport_code TEXT, last_fetch_at INTEGER, created_at INTEGER, updated_at INTEGER)",
                "ALTER TABLE account ADD COLUMN add_free_shipment INTEGER DEFAULT 0",
                "ALTER TABLE account ADD COLUMN fetch_only_paid INTEGER DEFAULT 0",
                "ALTER TABLE account ADD COLUMN send_package_info INTEGER DEFAULT 0",
                "ALTER TABLE account ADD COLUMN user_id TEXT",
                "ALTER TABLE account ADD COLUMN last_event_id TEXT",
                "ALTER TABLE account ADD COLUMN last_event_at TEXT",
                "ALTER TABLE account ADD COLUMN remove_old_items INTEGER DEFAULT 0"
            };
        }

        /// <summary>
        /// Returns 0 when the query yields no row.
        /// </summary>
        public long GetAccountCount()
        {
            List<long> account = Database.ExecuteScalarQuery<long>("SELECT COUNT(1) as cnt FROM account",
                new ColumnInteger
                {
                    ColumnName = "cnt"
                });

            if (account.Count > 0)
            {
                return account[0];
            }
            return 0;
        }

        /// <summary>
        /// There is no ORDER BY, so logins come back in whatever order SQLite returns them.
        /// </summary>
        public List<string> GetNames()
        {
            List <string> list = Database.ExecuteScalarQuery<string>("SELECT login FROM account",
                new ColumnText
                {
                    ColumnName = "login"
                });
            return list;
        }
    }
}
