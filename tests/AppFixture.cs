using IxreVia.Database;
using IxreVia.Utilities;
using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the program's core once for the whole run, in the scratch home that the test
    /// command gives (HOME), as the program itself does.
    /// </summary>
    public class AppFixture
    {
        public static readonly string Home = Environment.GetEnvironmentVariable("HOME");

        public AppFixture()
        {
            if (App.TaskManager == null)
            {
                App.InitializeAllegro(App.VERSION);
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
