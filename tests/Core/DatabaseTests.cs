/*
 * Checks the database layer through the shared app fixture. A form stored with items and a
 * shipment address is read back, partly changed, saved and then deleted along with its child rows.
 * Text columns are matched by pattern, while other columns need exact equality. A migration run
 * that fails on one table still keeps data rebuilt in another table, and it records how many steps
 * the failing table completed.
 */
using IxreVia.Database;
using IxreVia.Database.Models;
using IxreVia.Database.Models.Allegro;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Version = IxreVia.Database.Models.Version;

namespace Tests.Core
{
    [Collection("App")]
    public class DatabaseTests
    {
        /// <summary>
        /// Takes the fixture only so xUnit sets up the shared app before the test; nothing is kept.
        /// </summary>
        public DatabaseTests(AppFixture app)
        {
        }

        [Fact]
        public void FormWithItemsAndAddressesRoundTripsAndIsDeletedWithItsRelations()
        {
            Data.Form("RT-1", "konto-rt", "p24", "s1", 120.5f, 15f, (9001, 2, 50f), (9002, 1, 5.5f));

            var form = (Form)Data.Db.GetTable("form").Find("RT-1");
            // Find returns the form without its relations, so Items stays empty until
            // LoadRelations fills it.
            Assert.Empty(form.Items);
            form.LoadRelations();
            Assert.Equal(2, form.Items.Count);
            Assert.Equal("Długa 12a/3", form.ShipmentAddress.Street);
            Assert.Null(form.InvoiceData);
            Assert.Equal(120.5f, form.Amount);

            form.Items.RemoveAt(1);
            form.Status = Form.STATUS_PACKED;
            // RelationsLoaded is set before Update(false) so that the shortened Items list is
            // saved with the form; the reload below expects a single item.
            form.RelationsLoaded = true;
            form.Update(false);
            form = (Form)Data.Db.GetTable("form").Find("RT-1");
            form.LoadRelations();
            Assert.Single(form.Items);
            Assert.Equal(Form.STATUS_PACKED, form.Status);

            // Delete is expected to take the form's item rows and shipment address row with it, as
            // the three asserts after it check.
            form.Delete();
            Assert.Null(Data.Db.GetTable("form").Find("RT-1"));
            Assert.Empty(Data.Db.GetTable("form_item").FindBy("form_id", "RT-1"));
            Assert.Null(Data.Db.GetTable("form_shipment_address").Find("RT-1"));
        }

        [Fact]
        public void TextColumnsMatchByLikeAndOthersByEquality()
        {
            Data.Account("sklep-like-1");
            Data.Account("sklep-like-2");
            Data.Item(8101, "sklep-like-1");
            Data.Item(81010, "sklep-like-1");

            var accounts = Data.Db.GetTable("account");
            // Text columns are expected to be compared with LIKE, so the upper-case pattern with a
            // trailing % matches both lower-case logins.
            Assert.Equal(2, accounts.Count(new Dictionary<string, object> { { "login", "SKLEP-LIKE-%" } }));
            Assert.Single(accounts.FindBy("login", "sklep-like-2"));

            var items = Data.Db.GetTable("item");
            // id is not a text column, so 8101 must match only itself and not 81010, which a
            // pattern match would also catch.
            Assert.Single(items.Find(new Dictionary<string, object> { { "id", 8101L } }));
            Assert.Equal(2, items.FindBy("account_login", "sklep-like-1").Count);
        }

        [Fact]
        public void MigrationKeepsStoredWaybillsAndResumesAtTheStepThatFailed()
        {
            // A fresh temporary database file keeps earlier runs out of the version numbers; the
            // first Migrate readies the version table written below.
            var db = new Database(Path.GetTempFileName());
            db.Open();
            db.Migrate();
            var form = new FormTable(db);
            // rebuild is the index of the step that starts copying form into form_new. Only the
            // steps before it are run by hand, which gives an older form table holding a waybill.
            // Version number rebuild then marks exactly those steps as done.
            int rebuild = Array.FindIndex(form.Migrations, m => m.StartsWith("CREATE TABLE IF NOT EXISTS form_new"));
            foreach (string migration in form.Migrations.Take(rebuild)) db.ExecuteNonQuery(migration);
            db.ExecuteNonQuery("INSERT INTO form (id, waybill_number, waybill_operator) VALUES (7001, '00123', 4)");
            db.GetTable("version").Create(new Dictionary<string, object> { { "name", "form" }, { "number", (long)rebuild } }).Update(false);
            db.RegisterTable(form);
            // The third step of steps alters a table that doesn't exist, so Migrate throws after
            // the first two steps have succeeded.
            db.RegisterTable(new StepsTable(db, "CREATE TABLE steps (id INTEGER)", "ALTER TABLE steps ADD COLUMN a TEXT", "ALTER TABLE nowhere ADD COLUMN b TEXT"));

            Assert.ThrowsAny<Exception>(() => db.Migrate());

            // The waybill keeps its leading zeros after the form table is rebuilt, so the stored
            // value stays text.
            Assert.Equal("00123", ((Form)form.Find("7001")).WaybillNumber);
            // Version 2 for steps records the two steps that succeeded, so the next Migrate
            // resumes at the failing third step.
            Assert.Equal(2, ((Version)db.GetTable("version").Find("steps")).Number);
            db.Connection.Close();
        }

        /// <summary>
        /// A column-less table named steps, stored as Version models, whose migrations are exactly
        /// the statements passed in.
        /// </summary>
        private class StepsTable : Table
        {
            public StepsTable(Database database, params string[] steps) : base(database, "steps", typeof(Version))
            {
                Columns = new List<Column>();
                Migrations = steps;
            }
        }
    }
}
