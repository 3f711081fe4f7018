/*
 * Holds one package-tracking entry for a form and converts carrier identifiers into display names.
 * A name is looked up by its text key first and then, for numeric ids, by position in the name
 * table; unknown ids give "(nieznany)". A separate table maps shipment ids to numeric operator
 * values, with -1 for ids it does not know. The table class below keys entries on form, operator
 * and package together and migrates older integer columns to text.
 */
using System;
using IxreVia.Utilities;
using System.Collections.Generic;
using System.Linq;

namespace IxreVia.Database.Models.Allegro
{
    public class FormShipmentTracking : Model
    {
        public string FormId;
        /// <summary>
        /// Passed to GetOperatorNameForId, which accepts either a text key such as "DHL" or a
        /// numeric string.
        /// </summary>
        public string OperatorId;
        public string PackageId;
        public string PackageStatus;
        public string OperatorName;

        public FormShipmentTracking(Table table) : base(table)
        {
        }

        /// <summary>
        /// Display name for this entry's OperatorId, resolved the same way as the static lookup.
        /// </summary>
        public string GetOperatorName()
        {
            return GetOperatorNameForId(OperatorId);
        }

        /// <summary>
        /// Builds a new dictionary on every call; keys are operator codes and values are display
        /// names, with DPD, DPD2 and DPD3 all shown as "DPD".
        /// </summary>
        public static Dictionary<string, string> GetOperatorNames()
        {
            return new Dictionary<string, string>
            {
                ["OTHER"] = "Inny",
                ["UPS"] = "UPS",
                ["GLS"] = "GLS",
                ["RUCH"] = "Ruch",
                ["DHL"] = "DHL",
                ["INPOST"] = "InPost",
                ["POCZTA_POLSKA"] = "Poczta Polska",
                ["DPD"] = "DPD",
                ["DPD2"] = "DPD",
                ["DPD3"] = "DPD",
                ["FEDEX"] = "FedEX",
                ["TNT_EXPRESS"] = "TNT Express",
                ["DB_SCHENKER"] = "DB Schenker",
                ["RABEN"] = "Raben",
                ["GEIS"] = "GEIS",
                ["POCZTEX"] = "Pocztex",
                ["DTS"] = "DTS",
                ["PEKAES"] = "PEKAES",
                ["PATRON"] = "Patron Service",
                ["X_PRESS_COURIERS"] = "X-PressCouriers",
                ["RHENUS_LOGISTICS"] = "Rhenus Logistics",
                ["YUN_EXPRESS"] = "Yun Express",
                ["CHINA_POST"] = "China Post"
            };
        }

        /// <summary>
        /// Tries the id as a dictionary key first, so "UPS" returns "UPS"; only if that fails is it
        /// read as a number. A null id makes ContainsKey throw ArgumentNullException.
        /// </summary>
        public static string GetOperatorNameForId(string id)
        {
            Dictionary<string, string> names = GetOperatorNames();

            if (names.ContainsKey(id))
            {
                return names[id];
            }

            if (int.TryParse(id, out int index))
            {
                // With 23 entries valid numbers are 0 to 22, e.g. "0" gives "Inny" and "4" gives
                // "DHL".
                if (index < 0 || index >= names.Count)
                {
                    return "(nieznany)";
                }

                // The number is used as a position in the dictionary's Values, not as a key.
                return names.Values.ElementAt(index);
            }

            // Reached for text that is neither a known key nor an integer, e.g. "ABC".
            return "(nieznany)";
        }

        /// <summary>
        /// Returns the numeric operator value listed for a shipment id, e.g. "73" gives 1 and
        /// "10022" gives 5; an id not in the map gives -1, which is also the value listed for "10",
        /// "12" and "13", so callers cannot tell those apart from an unknown id.
        /// </summary>
        public static long MapShipmentToOperatorId(string shipmentId)
        {
            // The table is rebuilt on every call; keys are compared as exact strings, so "073"
            // does not match "73".
            Dictionary<string, long> map = new Dictionary<string, long>
            {
                ["1"] = 6,
                ["2"] = 6,
                ["3"] = 6,
                ["4"] = 6,
                ["5"] = 6,
                ["6"] = 6,
                ["7"] = 6,
                ["8"] = 6,
                ["9"] = 0,
                ["10"] = -1,
                ["11"] = 0,
                ["12"] = -1,
                ["13"] = -1,
                ["16"] = 5,
                ["17"] = 5,
                ["18"] = 5,
                ["21"] = 14,
                ["22"] = 14,
                ["24"] = 14,
                ["25"] = 14,
                ["30"] = 6,
                ["31"] = 6,
                ["73"] = 1,
                ["74"] = 1,
                ["75"] = 2,
                ["76"] = 2,
                ["77"] = 4,
                ["78"] = 4,
                ["79"] = 8,
                ["80"] = 8,
                ["81"] = 9,
                ["82"] = 9,
                ["83"] = 12,
                ["84"] = 12,
                ["85"] = 0,
                ["86"] = 0,
                ["98"] = 0,
                ["99"] = 0,
                ["10006"] = 3,
                ["10007"] = 3,
                ["10012"] = 1,
                ["10022"] = 5,
                ["10023"] = 5,
                ["10060"] = 6,
                ["10061"] = 6,
                ["10062"] = 6,
                ["20006"] = 3,
                ["20007"] = 3,
                ["20012"] = 1,
                ["20022"] = 5,
                ["20023"] = 5,
                ["20060"] = 6,
                ["20061"] = 6,
                ["20062"] = 6
            };

            if (!map.ContainsKey(shipmentId))
            {
                return -1;
            }

            return map[shipmentId];
        }

        /// <summary>
        /// Joins operator name, package id and status with " / ", e.g. "DHL / 123 / delivered"; a
        /// null package id or status adds nothing between the separators.
        /// </summary>
        public override string ToString()
        {
            return GetOperatorName() + " / " + PackageId + " / " + PackageStatus;
        }
    }

    public class FormShipmentTrackingTable : Table
    {
        /// <summary>
        /// Binds the tracking columns to FormShipmentTracking fields; form_id, operator_id and
        /// package_id together make the key, so the same package can be stored once per form and
        /// operator.
        /// </summary>
        public FormShipmentTrackingTable(Database database) : base(database, "form_shipment_tracking", typeof(FormShipmentTracking))
        {
            Columns = new List<Column>
            {
                new ColumnText
                {
                    ColumnName = "form_id",
                    FieldInfo = ModelType.GetField("FormId"),
                    PrimaryKey = true
                },
                new ColumnText
                {
                    ColumnName = "operator_id",
                    FieldInfo = ModelType.GetField("OperatorId"),
                    PrimaryKey = true
                },
                new ColumnText
                {
                    ColumnName = "package_id",
                    FieldInfo = ModelType.GetField("PackageId"),
                    PrimaryKey = true
                },
                new ColumnText
                {
                    ColumnName = "package_status",
                    FieldInfo = ModelType.GetField("PackageStatus"),
                },
                new ColumnText
                {
                    ColumnName = "operator_name",
                    FieldInfo = ModelType.GetField("OperatorName")
                },
                new ColumnDateTime
                {
                    ColumnName = "created_at",
                    FieldInfo = ModelType.GetField("CreatedAt")
                },
                new ColumnDateTime
                {
                    ColumnName = "updated_at",
                    FieldInfo = ModelType.GetField("UpdatedAt")
                }
            };

            // Order matters: the original table has integer form_id and operator_id, operator_name
            // is added next so that the later INSERT can read it, then a text-typed copy is
            // created, filled, and swapped in by renaming the old table to
            // form_shipment_tracking_old.
            Migrations = new string[]
            {
                "CREATE TABLE IF NOT EXISTS form_shipment_tracking (" +
                    "form_id INTEGER, " +
                    "operator_id INTEGER, " +
                    "package_id TEXT, " +
                    "package_status TEXT, " +
                    "created_at INTEGER, " +
                    "updated_at INTEGER, " +
                    "PRIMARY KEY (form_id, operator_id, package_id)" +
                ")",
                "ALTER TABLE form_shipment_tracking ADD COLUMN operator_name TEXT",
                "CREATE TABLE IF NOT EXISTS form_shipment_tracking_new (" +
                    "form_id TEXT, " +
                    "operator_id TEXT, " +
                    "operator_name TEXT, " +
                    "package_id TEXT, " +
                    "package_status TEXT, " +
                    "created_at INTEGER, " +
                    "updated_at INTEGER, " +
                    "PRIMARY KEY (form_id, operator_id, package_id)" +
                ")",
                "INSERT INTO form_shipment_tracking_new (form_id, operator_id, operator_name, package_id, package_status, created_at, updated_at) SELECT form_id, operator_id, operator_name, package_id, package_status, created_at, updated_at FROM form_shipment_tracking",
                "ALTER TABLE form_shipment_tracking RENAME TO form_shipment_tracking_old",
                "ALTER TABLE form_shipment_tracking_new RENAME TO form_shipment_tracking"
            };
        }
    }
}
