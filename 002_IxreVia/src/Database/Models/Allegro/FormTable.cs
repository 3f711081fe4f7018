/*
 * Maps Form rows onto the form table and offers counting queries used for monthly figures. Each
 * month count has a parameterless overload that passes Utils.Now(), and the dated overload counts
 * rows whose timestamp column falls between the month's start and end from Utils.GetMonthStart and
 * Utils.GetMonthEnd. Other queries count forms that are not yet exported and return forms that
 * need refreshing, chosen by status. The migrations rebuild the table so that ids and several
 * reference columns become text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxreVia.Utilities;
using System.Diagnostics.CodeAnalysis;

namespace IxreVia.Database.Models.Allegro
{
    public class FormTable : Table
    {
        /// <summary>
        /// Every mapped field is looked up on the Form type by reflection.
        /// </summary>
        public FormTable(Database database) : base(database, "form", typeof(Form))
        {
            // Date columns use ColumnDateTime and are stored as INTEGER; surcharges_list uses
            // ColumnIntegerArray but is stored in a TEXT column; waybill_number and
            // waybill_operator are mapped here although the first migration statement does not
            // create them.
            Columns = new List<Column>
            {
                new ColumnText
                {
                    // The text id is the table's single key.
                    ColumnName = "id",
                    FieldInfo = ModelType.GetField("Id"),
                    PrimaryKey = true
                },
                new ColumnText
                {
                    ColumnName = "buyer_id",
                    FieldInfo = ModelType.GetField("BuyerId"),
                },
                new ColumnReal
                {
                    ColumnName = "amount",
                    FieldInfo = ModelType.GetField("Amount")
                },
                new ColumnReal
                {
                    ColumnName = "postage_amount",
                    FieldInfo = ModelType.GetField("PostageAmount")
                },
                new ColumnInteger
                {
                    ColumnName = "invoice_option",
                    FieldInfo = ModelType.GetField("InvoiceOption"),
                },
                new ColumnText
                {
                    ColumnName = "msg_to_seller",
                    FieldInfo = ModelType.GetField("MsgToSeller"),
                },
                new ColumnText
                {
                    ColumnName = "pay_type",
                    FieldInfo = ModelType.GetField("PayType"),
                },
                new ColumnText
                {
                    ColumnName = "pay_id",
                    FieldInfo = ModelType.GetField("PayId")
                },
                new ColumnText
                {
                    ColumnName = "pay_status",
                    FieldInfo = ModelType.GetField("PayStatus"),
                },
                new ColumnDateTime
                {
                    ColumnName = "date_init",
                    FieldInfo = ModelType.GetField("DateInit")
                },
                new ColumnDateTime
                {
                    ColumnName = "date_recv",
                    FieldInfo = ModelType.GetField("DateRecv")
                },
                new ColumnDateTime
                {
                    ColumnName = "date_cancel",
                    FieldInfo = ModelType.GetField("DateCancel")
                },
                new ColumnText
                {
                    ColumnName = "shipment_id",
                    FieldInfo = ModelType.GetField("ShipmentId"),
                },
                new ColumnIntegerArray
                {
                    ColumnName = "surcharges_list",
                    FieldInfo = ModelType.GetField("SurchargesList"),
                },
                new ColumnText
                {
                    ColumnName = "gd_additional_info",
                    FieldInfo = ModelType.GetField("GdAdditionalInfo"),
                },
                new ColumnReal
                {
                    ColumnName = "payment_amount",
                    FieldInfo = ModelType.GetField("PaymentAmount")
                },
                new ColumnInteger
                {
                    ColumnName = "sent_by_seller",
                    FieldInfo = ModelType.GetField("SentBySeller")
                },
                new ColumnText
                {
                    ColumnName = "buyer_login",
                    FieldInfo = ModelType.GetField("BuyerLogin"),
                },
                new ColumnText
                {
                    ColumnName = "buyer_email",
                    FieldInfo = ModelType.GetField("BuyerEmail"),
                },
                new ColumnReal
                {
                    ColumnName = "additional_services_amount",
                    FieldInfo = ModelType.GetField("AdditionalServicesAmount")
                },
                new ColumnText
                {
                    ColumnName = "account_login",
                    FieldInfo = ModelType.GetField("AccountLogin"),
                },
                new ColumnText
                {
                    ColumnName = "notice",
                    FieldInfo = ModelType.GetField("Notice"),
                },
                new ColumnText
                {
                    ColumnName = "status",
                    FieldInfo = ModelType.GetField("Status"),
                },
                new ColumnText
                {
                    ColumnName = "message",
                    FieldInfo = ModelType.GetField("Message"),
                },
                new ColumnText
                {
                    ColumnName = "order_code",
                    FieldInfo = ModelType.GetField("OrderCode"),
                },
                new ColumnText
                {
                    ColumnName = "order_number",
                    FieldInfo = ModelType.GetField("OrderNumber"),
                },
                new ColumnText
                {
                    ColumnName = "invoice_number",
                    FieldInfo = ModelType.GetField("InvoiceNumber"),
                },
                new ColumnText
                {
                    ColumnName = "waybill_number",
                    FieldInfo = ModelType.GetField("WaybillNumber"),
                },
                new ColumnText
                {
                    ColumnName = "waybill_operator",
                    FieldInfo = ModelType.GetField("WaybillOperator"),
                },
                new ColumnDateTime
                {
                    ColumnName = "exported_at",
                    FieldInfo = ModelType.GetField("ExportedAt")
                },
                new ColumnDateTime
                {
                    ColumnName = "finished_at",
                    FieldInfo = ModelType.GetField("FinishedAt")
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

            // The statements run in order: create the original table, add the two waybill columns,
            // create form_new with id, buyer_id, pay_id, shipment_id and waybill_operator as TEXT,
            // copy every column from form, then rename form to form_old and form_new to form. The
            // INSERT names waybill_number and waybill_operator, so it needs the two ALTER
            // statements before it.
            Migrations = new string[]
            {
                "CREATE TABLE IF NOT EXISTS form (" +
                    "id INTEGER PRIMARY KEY, " +
                    "buyer_id INTEGER, " +
                    "amount REAL, " +
                    "postage_amount REAL, " +
                    "invoice_option INTEGER, " +
                    "msg_to_seller TEXT, " +
                    "pay_type TEXT, " +
                    "pay_id INTEGER, " +
                    "pay_status TEXT, " +
                    "date_init INTEGER, " +
                    "date_recv INTEGER, " +
                    "date_cancel INTEGER, " +
                    "shipment_id INTEGER, " +
                    "surcharges_list TEXT, " +
                    "gd_additional_info TEXT, " +
                    "payment_amount REAL, " +
                    "sent_by_seller INTEGER, " +
                    "buyer_login TEXT, " +
                    "buyer_email TEXT, " +
                    "additional_services_amount REAL, " +
                    "account_login TEXT, " +
                    "notice TEXT, " +
                    "status TEXT, " +
                    "message TEXT, " +
                    "order_code TEXT, " +
                    "order_number TEXT, " +
                    "invoice_number TEXT, " +
                    "exported_at INTEGER, " +
                    "finished_at INTEGER, " +
                    "created_at INTEGER, " +
                    "updated_at INTEGER" +
                ")",
                "ALTER TABLE form ADD COLUMN waybill_number TEXT",
                "ALTER TABLE form ADD COLUMN waybill_operator INTEGER",
                "CREATE TABLE IF NOT EXISTS form_new (" +
                    "id TEXT PRIMARY KEY, " +
                    "buyer_id TEXT, " +
                    "amount REAL, " +
                    "postage_amount REAL, " +
                    "invoice_option INTEGER, " +
                    "msg_to_seller TEXT, " +
                    "pay_type TEXT, " +
                    "pay_id TEXT, " +
                    "pay_status TEXT, " +
                    "date_init INTEGER, " +
                    "date_recv INTEGER, " +
                    "date_cancel INTEGER, " +
                    "shipment_id TEXT, " +
                    "surcharges_list TEXT, " +
                    "gd_additional_info TEXT, " +
                    "payment_amount REAL, " +
                    "sent_by_seller INTEGER, " +
                    "buyer_login TEXT, " +
                    "buyer_email TEXT, " +
                    "additional_services_amount REAL, " +
                    "account_login TEXT, " +
                    "notice TEXT, " +
                    "status TEXT, " +
                    "message TEXT, " +
                    "order_code TEXT, " +
                    "order_number TEXT, " +
                    "invoice_number TEXT, " +
                    "waybill_number TEXT, " +
                    "waybill_operator TEXT, " +
                    "exported_at INTEGER, " +
                    "finished_at INTEGER, " +
                    "created_at INTEGER, " +
                    "updated_at INTEGER" +
                ")",
                "INSERT INTO form_new (id, buyer_id, amount, postage_amount, invoice_option, msg_to_seller, pay_type, pay_id, pay_status, date_init, date_recv, date_cancel, shipment_id, surcharges_list, gd_additional_info, payment_amount, sent_by_seller, buyer_login, buyer_email, additional_services_amount, account_login, notice, status, message, order_code, order_number, invoice_number, waybill_number, waybill_operator, exported_at, finished_at, created_at, updated_at) SELECT id, buyer_id, amount, postage_amount, invoice_option, msg_to_seller, pay_type, pay_id, pay_status, date_init, date_recv, date_cancel, shipment_id, surcharges_list, gd_additional_info, payment_amount, sent_by_seller, buyer_login, buyer_email, additional_services_amount, account_login, notice, status, message, order_code, order_number, invoice_number, waybill_number, waybill_operator, exported_at, finished_at, created_at, updated_at FROM form",
                "ALTER TABLE form RENAME TO form_old",
                "ALTER TABLE form_new RENAME TO form"
            };
        }

        /// <summary>
        /// Canceled forms for the month containing the current time.
        /// </summary>
        public long GetCanceledCount()
        {
            return GetCanceledCount(Utils.Now());
        }

        /// <summary>
        /// Counts rows whose date_cancel lies between the month start and end, both ends included
        /// because SQL BETWEEN is inclusive.
        /// </summary>
        public long GetCanceledCount(System.DateTime month)
        {
            // The bounds are turned into text with ToString and placed directly in the SQL, so
            // their string form must be something the database compares correctly with the stored
            // date_cancel values.
            List<long> result = Database.ExecuteScalarQuery<long>(@"
                SELECT COUNT(1) as cnt FROM form
                WHERE date_cancel BETWEEN " + Utils.GetMonthStart(month).ToString() + @" AND " + Utils.GetMonthEnd(month).ToString() + @"
            ", new ColumnInteger
            {
                ColumnName = "cnt"
            });

            // An empty result set gives 0 rather than an index error.
            if (result.Count <= 0)
            {
                return 0;
            }

            return result[0];
        }

        /// <summary>
        /// Finished forms for the month containing the current time.
        /// </summary>
        public long GetFinishedCount()
        {
            return GetFinishedCount(Utils.Now());
        }

        /// <summary>
        /// Same query shape as GetCanceledCount, but filters on finished_at.
        /// </summary>
        public long GetFinishedCount(System.DateTime month)
        {
            List<long> result = Database.ExecuteScalarQuery<long>(@"
                SELECT COUNT(1) as cnt FROM form
                WHERE finished_at BETWEEN " + Utils.GetMonthStart(month).ToString() + @" AND " + Utils.GetMonthEnd(month).ToString() + @"
            ", new ColumnInteger
            {
                ColumnName = "cnt"
            });

            if (result.Count <= 0)
            {
                return 0;
            }

            return result[0];
        }

        /// <summary>
        /// Forms created in the month containing the current time.
        /// </summary>
        public long GetAllCount()
        {
            return GetAllCount(Utils.Now());
        }

        /// <summary>
        /// Filters on created_at, so it counts forms recorded in the month whatever their status.
        /// </summary>
        public long GetAllCount(System.DateTime month)
        {
            List<long> result = Database.ExecuteScalarQuery<long>(@"
                SELECT COUNT(1) as cnt FROM form
                WHERE created_at BETWEEN " + Utils.GetMonthStart(month).ToString() + @" AND " + Utils.GetMonthEnd(month).ToString() + @"
            ", new ColumnInteger
            {
                ColumnName = "cnt"
            });

            if (result.Count <= 0)
            {
                return 0;
            }

            return result[0];
        }

        /// <summary>
        /// Exported forms for the month containing the current time.
        /// </summary>
        public long GetExportedCount()
        {
            return GetExportedCount(Utils.Now());
        }

        /// <summary>
        /// Filters on exported_at; the same month-bound and empty-result rules apply as in the
        /// other counts.
        /// </summary>
        public long GetExportedCount(System.DateTime month)
        {
            List<long> result = Database.ExecuteScalarQuery<long>(@"
                SELECT COUNT(1) as cnt FROM form
                WHERE exported_at BETWEEN " + Utils.GetMonthStart(month).ToString() + @" AND " + Utils.GetMonthEnd(month).ToString() + @"
            ", new ColumnInteger
            {
                ColumnName = "cnt"
            });

            if (result.Count <= 0)
            {
                return 0;
            }

            return result[0];
        }

        /// <summary>
        /// Counts forms with no cancel date (NULL or 0) whose status is none of exported,
        /// invoicing, finished or canceled; it is not limited to a month. A row with a NULL status
        /// is not counted, because NOT IN against NULL does not evaluate to true.
        /// </summary>
        public long GetUnexportedCount()
        {
            List<long> result = Database.ExecuteScalarQuery<long>("SELECT COUNT(1) as cnt FROM form WHERE (date_cancel IS NULL OR date_cancel = 0) AND status NOT IN ('exported', 'invoicing', 'finished', 'canceled')", new ColumnInteger
            {
                ColumnName = "cnt"
            });

            if (result.Count <= 0)
            {
                return 0;
            }

            return result[0];
        }

        /// <summary>
        /// Passes two SQL condition fragments to Find, one requiring a non-zero exported_at and one
        /// requiring status exported or invoicing; how the fragments are combined is up to Find.
        /// </summary>
        public List<Model> GetFormsToUpdate()
        {
            return Find(new List<string>
            {
                "(exported_at IS NOT NULL AND exported_at <> 0)",
                "(status IN ('exported', 'invoicing'))"
            });
        }

        /// <summary>
        /// Selects forms whose status is exactly 'new'.
        /// </summary>
        public List<Model> GetNewFormsToUpdate()
        {
            return Find(new List<string>
            {
                "(status IN ('new'))"
            });
        }
    }
}
