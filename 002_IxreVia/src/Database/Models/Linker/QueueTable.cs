/*
 * Maps the queue table onto Queue fields, with an auto-increment integer id assigned by the
 * database.
 */
using System.Collections.Generic;
using IxreVia.Database;

namespace IxreVia.Database.Models.Linker
{
    public class QueueTable : Table
    {
        public QueueTable(IxreVia.Database.Database database) : base(database, "queue", typeof(Queue))
        {
            // parameters holds the JSON text written by Queue.PreUpdate, and status holds raw
            // codes such as new, proceed or error.
            this.Columns = new List<Column>
            {
                new ColumnInteger {ColumnName = "id", FieldInfo = this.ModelType.GetField("Id"), PrimaryKey = true, AutoIncrement = true },
                new ColumnText {ColumnName = "object1_id", FieldInfo = this.ModelType.GetField("Object1Id")},
                new ColumnText {ColumnName = "object2_id", FieldInfo = this.ModelType.GetField("Object2Id")},
                new ColumnText {ColumnName = "action", FieldInfo = this.ModelType.GetField("Action")},
                new ColumnText {ColumnName = "status", FieldInfo = this.ModelType.GetField("Status")},
                new ColumnText {ColumnName = "message", FieldInfo = this.ModelType.GetField("Message")},
                new ColumnText {ColumnName = "parameters", FieldInfo = this.ModelType.GetField("Parameters")},
                new ColumnDateTime {ColumnName = "next_run_at", FieldInfo = this.ModelType.GetField("NextRunAt")},
                new ColumnDateTime {ColumnName = "created_at", FieldInfo = this.ModelType.GetField("CreatedAt")},
                new ColumnDateTime {ColumnName = "updated_at", FieldInfo = this.ModelType.GetField("UpdatedAt")}
            };
            // next_run_at was added later with DEFAULT 0, so rows stored before that change hold 0
            // rather than null.
            this.Migrations = new string[] {
                "CREATE TABLE IF NOT EXISTS queue (id INTEGER PRIMARY KEY AUTOINCREMENT, object1_id TEXT, object2_id TEXT, action TEXT, status TEXT, message TEXT, parameters TEXT, created_at INTEGER, updated_at INTEGER)",
                "ALTER TABLE queue ADD COLUMN next_run_at INTEGER DEFAULT 0"
            };
        }
    }
}
