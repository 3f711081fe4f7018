/*
 * Appends timestamped lines to a daily log file under BASE_DIR, keeps only messages at or above a
 * numeric threshold, and also sends errors to Sentry. UpdatePath must run before any logging: it
 * creates the directory, picks the file for the current date and reads the threshold from config.
 * InitializePath then writes licence, instance and version lines only when that file does not
 * exist yet. RemoveOldFiles deletes files whose date name is earlier than a given day.
 */
using Sentry;
using Sentry.Protocol;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace IxreVia.Utilities
{
    public class Logger
    {
        /// <summary>
        /// Path stays empty until UpdatePath runs, and its date changes only when UpdatePath is
        /// called again.
        /// </summary>
        public static string Path = String.Empty, BASE_DIR = String.Empty;
        /// <summary>
        /// A message is written when its level number is at or above this: 0 debug, 1 info, 2 warn,
        /// 3 error.
        /// </summary>
        public static int Level = 1;

        public static Dictionary<string, string> Entries = new Dictionary<string, string>();
        private static readonly object WriteLock = new object();

        private const string LEVEL_DEBUG = "DEBUG";
        private const string LEVEL_INFO = "INFO";
        private const string LEVEL_WARN = "WARN";
        private const string LEVEL_ERROR = "ERROR";

        public static void UpdatePath()
        { 
            if (!Directory.Exists(BASE_DIR))
            {
                Directory.CreateDirectory(BASE_DIR);
            }                
            Path = BASE_DIR + "\\" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";

            // A missing or non-numeric config value falls back to 1, so debug lines are dropped by
            // default.
            if (!int.TryParse(Config.ReadValue("k", "", true), out Level))
            {
                Level = 1; //default on error
            }
        }

        public static void InitializePath()
        {
            // Header lines go only into a file that does not exist yet; with Level above 1, Info
            // writes nothing, so the file gets no header.
            if (!File.Exists(Path))
            {
                Info("Licence", Licence.Id.ToUpper() + " " + Licence.Type.ToUpper());
                Info("Instance", Licence.InstanceId.ToUpper());
                Info("Version", App.VERSION);
            }
        }

        public static void Log(string @namespace, string level, string message, int levelNumber)
        {
            if (levelNumber >= Level)
            {
                // One lock for every writer, whatever Path holds at the time.
                lock (WriteLock)
                {
                    File.AppendAllText(Path, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] [" + level + "] [" + @namespace + "] " + message + Environment.NewLine);                }
            }
        }

        public static void Debug(string @namespace, string message)
        {
            Log(@namespace, LEVEL_DEBUG, message, 0);
        }
        public static void Info(string @namespace, string message)
        {
            Log(@namespace, LEVEL_INFO, message, 1);
        }
        public static void Warn(string @namespace, string message)
        {
            Log(@namespace, LEVEL_WARN, message, 2);
        }
        public static void Error(string @namespace, string message)
        {
            Log(@namespace, LEVEL_ERROR, message, 3);
            // The Sentry event is sent at Info severity and is sent whatever Level is.
            SentrySdk.CaptureMessage(message, SentryLevel.Info);
        }
        public static void Sql(string @namespace, string message)
        {       
        }

        public static void Error(string @namespace, Exception e)
        {
            // Frame 0 is the frame where the exception was thrown; its file name and line come
            // from debug symbols and may be null or 0 without them.
            StackFrame frame = new StackTrace(e, true).GetFrame(0);
            
            string file = frame.GetFileName();
            if (!String.IsNullOrEmpty(file))
            {
                // Keeps the path from the fixed directory marker onward; a path without the marker
                // is logged in full.
                var pos = file.IndexOf("\\BravolioLinker\\");
                if (pos > -1) file = file.Substring(pos);
            }

            Log(@namespace, LEVEL_ERROR, "[" + file + "@" + frame.GetFileLineNumber() + ":" + frame.GetFileColumnNumber() + "] " + e.Message, 3);
            SentrySdk.CaptureException(e);
        }

        public static void RemoveOldFiles(DateTime historyMinDate)
        {
            string maxV = historyMinDate.ToString("yyyy-MM-dd");
            foreach (string file in Directory.GetFiles(BASE_DIR, "*.log"))
            {
                // Names are yyyy-MM-dd dates, so a string comparison orders them by date: a file
                // dated the day before the minimum is deleted and one dated on the minimum is
                // kept. Other .log names in the folder are compared the same way.
                if (System.IO.Path.GetFileNameWithoutExtension(file).CompareTo(maxV) < 0)
                {
                    File.Delete(file);
                }
            }
        }
    }
}
