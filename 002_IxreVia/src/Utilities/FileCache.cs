/*
 * Caches serializable objects as one file per key in BASE_DIR, with the instance prefix added to
 * each file name. An entry counts as fresh while the file's last write is younger than a TTL in
 * seconds. Set writes the object with BinaryFormatter, and Get reads it back only when Exists
 * finds a fresh file, else it returns defaultValue. Remove deletes the entry's file.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace IxreVia.Utilities
{
    public class FileCache
    {
        /// <summary>
        /// Ages are in seconds: 3600 (one hour) is the default, 300 and 3000 are shorter options,
        /// and NO_TTL skips the age check.
        /// </summary>
        public const long TTL = 3600;
        public const long TTL_5MIN = 300;
        public const long TTL_50MIN = 3000;
        public const long NO_TTL = -1;

        public static string BASE_DIR = string.Empty;

        private string prefix;

        public FileCache(string prefix)
        {
            SetPrefix(prefix);
        }

        public FileCache()
        : this("")
        { }

        public void SetPrefix(string prefix)
        {
            // "App" becomes "App_"; an empty prefix adds no separator.
            this.prefix = prefix.Length > 0 ? prefix + "_" : "";
        }

        public bool Exists(string key, long ttl = TTL)
        {
            string path = Path(key);

            if (ttl > NO_TTL)
            {
                // Both times are local and counted from the same start, so only their difference
                // matters. A file written 3599 s ago is fresh under TTL; at 3600 s the strict
                // comparison makes it stale.
                int unixTime = (int)(DateTime.Now.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
                int lastModified = (int)File.GetLastWriteTime(path).Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

                int diff = unixTime - lastModified;

                return File.Exists(path) && diff < ttl;
            }
            else
            {
                return File.Exists(path);
            }
        }

        public object Get(string key, object defaultValue, long ttl = TTL)
        {
            if (!Exists(key, ttl))
            {
                return defaultValue;
            }

            IFormatter formatter = new BinaryFormatter();
            using (Stream stream = new FileStream(Path(key), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return formatter.Deserialize(stream);
            }
        }

        public void Set(string key, object obj)
        {
            IFormatter formatter = new BinaryFormatter();
            using (Stream stream = new FileStream(Path(key), FileMode.Create, FileAccess.Write, FileShare.None))
            {
                formatter.Serialize(stream, obj);
            }
        }

        public void Remove(string key)
        {
            if (File.Exists(Path(key)))
            {
                File.Delete(Path(key));
            }
        }

        /// <summary>
        /// Creates BASE_DIR when missing on every call, even from Exists or Remove. The key is used
        /// as the file name unchanged.
        /// </summary>
        private string Path(string key)
        {
            if (!Directory.Exists(BASE_DIR))
            {
                Directory.CreateDirectory(BASE_DIR);
            }

            return BASE_DIR + System.IO.Path.DirectorySeparatorChar + prefix + key;
        }
    }
}
