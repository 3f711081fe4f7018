/*
 * Holds application-wide static settings and sets up the shared services for one of three
 * marketplace variants. Each Initialize method sets the type, version, name and server address,
 * then points API.URL, FileCache.BASE_DIR, Logger.BASE_DIR, Config's registry key and
 * DatabaseFactory.DATABASE_PATH at locations for that variant. The locations sit under the user's
 * application-data folder. It then loads the configuration, which also loads the licence, and
 * opens and migrates the database. The other classes read these statics, so an Initialize method
 * has to run before the API, Config, cache or database are used.
 */
using IxreVia.Database;

namespace IxreVia.Utilities
{
    public class App
    {
        /// <summary>
        /// Starting value only; every Initialize method overwrites it with its version argument.
        /// </summary>
        public static string VERSION = "2.22.112";
        public static string TYPE = TYPE_ALLEGRO;

        public static string NAME = string.Empty;
        public static string URL = string.Empty;
        public static string URL_ORDER = string.Empty;

        public const string TYPE_ALLEGRO = "ALLEGRO";
        public const string TYPE_AMAZON = "AMAZON";
        public const string TYPE_EBAY = "EBAY";

        public static FileCache Cache;
        public static TaskManager.TaskManagerImpl TaskManager;

        public static bool Debug = false;

        /// <summary>
        /// Passes no database name, so the default folders and registry key are used.
        /// </summary>
        public static void InitializeAllegro(string version)
        {
            InitializeAllegro(version, null);
        }

        /// <summary>
        /// A non-empty dbName adds one folder level for cache, logs and database, and one registry
        /// subkey. For example, "shop2" puts the database at ...\Allegro\shop2\Database.db and the
        /// registry key at ...\Allegro\shop2.
        /// </summary>
        public static void InitializeAllegro(string version, string dbName)
        {
            TYPE = TYPE_ALLEGRO;
            VERSION = version;
            URL = "https://allegrolinker.example";
            URL_ORDER = URL + "/#pricing-table2-a";
            NAME = "BRAVOLIO Allegro Linker";

            // Only this variant forces TLS 1.2 for the process; the other two do not set it and
            // use http server URLs.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            API.URL = URL + "/api";

            if (string.IsNullOrEmpty(dbName))
            {
                FileCache.BASE_DIR = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\RexoftLinker\Allegro\Cache";
            }
            else
            {
                FileCache.BASE_DIR = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\RexoftLinker\Allegro\" + dbName + @"\Cache";
            }

            // The cache file prefix becomes "AppALLEGRO_"; FileCache reads BASE_DIR on every
            // access, so it is set just above.
            Cache = new FileCache("App" + TYPE);

            // The licence passphrase is set before Config.Load, because Config.Load goes on to
            // load the licence.
            Licence.PASSPHRASE = "<LICENCE_PASSPHRASE>";

            if (string.IsNullOrEmpty(dbName))
            {
                Logger.BASE_DIR = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\RexoftLinker\Allegro\Logs";
            }
            else
            {
                Logger.BASE_DIR = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\RexoftLinker\Allegro\" + dbName + @"\Logs";
            }

            // Logger.UpdatePath runs once here, after BASE_DIR is set, and again after
            // Config.Load, in the same order in all three variants.
            Logger.UpdatePath();

            if (string.IsNullOrEmpty(dbName))
            {
                Config.REGISTRY_SUBKEY = @"SOFTWARE\BravolioLinker\Allegro";
            }
            else
            {
                Config.REGISTRY_SUBKEY = @"SOFTWARE\BravolioLinker\Allegro\" + dbName;
            }

            // REGISTRY_SUBKEY is relative and used by OpenSubKey and CreateSubKey. REGISTRY_KEY is
            // the full HKEY_CURRENT_USER path that Registry.GetValue and SetValue need. Both must
            // be set before Load.
            Config.REGISTRY_KEY = @"HKEY_CURRENT_USER\" + Config.REGISTRY_SUBKEY;
            Config.PASSPHRASE = "<CONFIG_PASSPHRASE>";
            Config.Load();

            Logger.UpdatePath();
            Logger.InitializePath();
            Logger.Info("App", "Rozpoczęcie pracy programu");

            if (string.IsNullOrEmpty(dbName))
            {
                DatabaseFactory.DATABASE_PATH = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\RexoftLinker\Allegro\Database.db";
            }
            else
            {
                DatabaseFactory.DATABASE_PATH = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\RexoftLinker\Allegro\" + dbName + @"\Database.db";
            }

            // DATABASE_PATH is assigned before GetInstance; Migrate runs after Open on the same
            // instance.
            Database.Database db = DatabaseFactory.GetInstance();
            db.Open();
            db.Migrate();

            // Only the Allegro variant creates a TaskManager; InitializeAmazon and InitializeEbay
            // leave App.TaskManager null.
            TaskManager = new TaskManager.TaskManagerImpl();
        }

        /// <summary>
        /// Same sequence as the Allegro variant, but with no database-name option and no TLS
        /// setting.
        /// </summary>
        public static void InitializeAmazon(string version)
        {
            TYPE = TYPE_AMAZON;
            VERSION = version;
            URL = "http://amazonlinker.example";
            URL_ORDER = URL + "/#pricing-table2-a";
            NAME = "BRAVOLIO Amazon Linker";

            API.URL = URL + "/api";

            FileCache.BASE_DIR = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\RexoftLinker\Amazon\Cache";

            Cache = new FileCache("App" + TYPE);

            Licence.PASSPHRASE = "<LICENCE_PASSPHRASE>";

            Logger.BASE_DIR = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\RexoftLinker\Amazon\Logs";
            Logger.UpdatePath();

            Config.REGISTRY_SUBKEY = @"SOFTWARE\BravolioLinker\Amazon";
            Config.REGISTRY_KEY = @"HKEY_CURRENT_USER\" + Config.REGISTRY_SUBKEY;
            Config.PASSPHRASE = "<CONFIG_PASSPHRASE>";
            Config.Load();

            Logger.UpdatePath();
            Logger.InitializePath();
            Logger.Info("App", "Rozpoczęcie pracy programu");

            DatabaseFactory.DATABASE_PATH = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\RexoftLinker\Amazon\Database.db";

            Database.Database db = DatabaseFactory.GetInstance();
            db.Open();
            db.Migrate();
        }

        public static void InitializeEbay(string version)
        {
            TYPE = TYPE_EBAY;
            VERSION = version;
            URL = "http://ebaylinker.example";
            URL_ORDER = URL + "/#pricing-table2-a";
            NAME = "BRAVOLIO eBay Linker";

            API.URL = URL + "/api";

            FileCache.BASE_DIR = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\RexoftLinker\Ebay\Cache";

            Cache = new FileCache("App" + TYPE);

            Licence.PASSPHRASE = "<LICENCE_PASSPHRASE>";

            Logger.BASE_DIR = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\RexoftLinker\Ebay\Logs";
            Logger.UpdatePath();

            Config.REGISTRY_SUBKEY = @"SOFTWARE\BravolioLinker\Ebay";
            Config.REGISTRY_KEY = @"HKEY_CURRENT_USER\" + Config.REGISTRY_SUBKEY;
            Config.PASSPHRASE = "<CONFIG_PASSPHRASE>";
            Config.Load();

            Logger.UpdatePath();
            Logger.InitializePath();
            Logger.Info("App", "Rozpoczęcie pracy programu");

            DatabaseFactory.DATABASE_PATH = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\RexoftLinker\Ebay\Database.db";

            Database.Database db = DatabaseFactory.GetInstance();
            db.Open();
            db.Migrate();
        }
    }
}
