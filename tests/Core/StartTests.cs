/*
 * Checks the state that app start-up left behind for the shared fixture. That state is the
 * database file, the registry key, a log holding the start message and a task manager. Each table
 * must be migrated to its last step, and registry settings and the cache must round-trip.
 */
using IxreVia.Database;
using IxreVia.Database.Models;
using IxreVia.Utilities;
using Microsoft.Win32;
using System.IO;
using Xunit;

namespace Tests.Core
{
    [Collection("App")]
    public class StartTests
    {
        private readonly AppFixture app;

        public StartTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void InitializeAllegroPreparesSettingsLogsCacheAndDatabase()
        {
            Assert.True(File.Exists(DatabaseFactory.DATABASE_PATH));
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(Config.REGISTRY_SUBKEY));
            Assert.True(File.Exists(Logger.Path));
            Assert.Contains("Rozpoczęcie pracy programu", File.ReadAllText(Logger.Path));
            Assert.NotNull(App.TaskManager);

            var versions = app.Database.GetTable("version");
            // Every table except version must have a stored version number equal to its migration
            // count.
            foreach (Table table in app.Database.Tables.Values)
            {
                if (table.TableName == "version") continue;
                var version = (Version)versions.Find(table.TableName);
                Assert.Equal(table.Migrations.Length, version.Number);
            }

            Config.WriteValue(Config.KEY_REMINDER, "przypomnij");
            Assert.Equal("przypomnij", Config.ReadValue(Config.KEY_REMINDER));
            Assert.NotEqual("przypomnij", Config.ReadValue(Config.KEY_REMINDER, "", false));

            // A value put into the cache is read back under the same key.
            App.Cache.Set("klucz", "wartość");
            Assert.Equal("wartość", App.Cache.Get("klucz", null));
        }
    }
}
