/*
 * Writes timestamped entries to the console and appends them to a per-day text file in
 * FsHelper.LogsDir. Each Log call formats the entry and compares today's file name with the last
 * one used. On a change it prunes old files, then writes, all under one lock so threads don't
 * interleave. Debug-only entries pass only when a debugger is attached or a debug.txt flag file
 * reads true.
 */
using System;
using System.IO;

namespace SelbeRia
{
    static class Logger
    {
        static object sync = new object();
        /// <summary>
        /// Null until the first entry, so the first call never prunes.
        /// </summary>
        static string fileName;
        public static void Log(string source, string message, bool onlyIfDebug = false)
        {
            if (onlyIfDebug)
            {
                if (!IsDebugEnabled())
                    return;
            }
            lock (sync)
            {
                // The newline leads rather than trails, so each appended entry starts its own line
                // in the file.
                string text = "\n[" + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss fff") + "]\t";
                if (source != null)
                    text += source + ": ";
                text += message;
                string newFileName = GetFileName();
                // A new name means the date rolled over since the last entry; every other file in
                // the logs folder is then deleted, keeping just the previous and current day's.
                if (!String.IsNullOrEmpty(fileName) && fileName != newFileName)
                {
                    DirectoryInfo di = new DirectoryInfo(FsHelper.LogsDir);
                    FileInfo[] files = di.GetFiles();
                    foreach (FileInfo fi in files)
                    {
                        if (fi.Name != fileName && fi.Name != newFileName)
                        {
                            try
                            {
                                fi.Delete();
                            }
                            catch { }
                        }
                    }
                    fileName = newFileName;
                }
                else
                {
                    fileName = newFileName;
                }

                string fullPathToFile = Path.Combine(FsHelper.LogsDir, fileName);

                if (source == "app_validation")
                {
                    Console.Write("\n[" + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss fff") + "]\t");
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.Write(source + ": ");
                    Console.ForegroundColor = ConsoleColor.White;
                    Console.WriteLine(message);
                }
                else
                {
                    Console.ForegroundColor = ConsoleColor.White;
                    Console.WriteLine(text);
                }

                try
                {
                    // Write failures are swallowed, so the entry then exists only on the console.
                    File.AppendAllText(fullPathToFile, text);
                }
                catch { }
            }
        }

        public static void Log(string message, bool onlyIfDebug)
        {
            Log(null, message, onlyIfDebug);
        }

        private static string GetFileName()
        {
            return DateTime.Now.ToString("dd.MM.yyyy") + ".txt";
        }

        private static bool IsDebugEnabled()
        {
            bool res = false;
            try
            {
                // Checked on every debug-only call, so the flag file takes effect without a
                // restart; its trimmed text must equal true in any case, and any read error means
                // disabled.
                string fullPath = Path.Combine(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), "debug.txt");
                res = System.Diagnostics.Debugger.IsAttached || (File.Exists(fullPath) && File.ReadAllText(fullPath).Trim().ToLower() == "true");
            }
            catch { }

            return res;
        }
    }
}
