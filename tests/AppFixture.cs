using IxreVia.Database;
using IxreVia.Utilities;
using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the program once for the whole run (Program.Start: the core, the plug-ins, the
    /// tasks), in the scratch home that the test command gives.
    /// </summary>
    public class AppFixture
    {
        public AppFixture()
        {
            if (App.TaskManager == null)
            {
                SolnoRex.Program.Start();
            }
        }

        public Database Database => DatabaseFactory.GetInstance();

        public static string NewFolder(string name)
        {
            string path = Path.Combine(Path.GetTempPath(), "linker-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            return path;
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
