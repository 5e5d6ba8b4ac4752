/*
 * Writes timestamped license events at three levels to trace listeners and appends them to a log
 * file under local application data. Info, Warn and Error all pass through Write, which builds one
 * line and swallows any exception, so logging never breaks a license check. MaskKey shortens keys
 * for these lines.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace TorriZa.Licensing
{
    /// <summary>
    /// License events, appended to TorriZa\Logs\license.log in local application data. Never throws.
    /// </summary>
    public static class LicenseDiagnostics
    {
        /// <summary>
        /// Serializes appends to the log file across threads of this process.
        /// </summary>
        private static readonly object Sync = new object();

        public static void Info(string eventName, string detail)
        {
            Write("INFO", eventName, detail);
        }

        public static void Warn(string eventName, string detail)
        {
            Write("WARN", eventName, detail);
        }

        public static void Error(string eventName, string detail)
        {
            Write("ERROR", eventName, detail);
        }

        /// <summary>All but the key's first and last four characters hidden.</summary>
        public static string MaskKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                return "(none)";

            // A key of eight characters or fewer is starred in full, because showing four at each
            // end would reveal all of it.
            if (key.Length <= 8)
                return new string('*', key.Length);

            // For example, the 12-character key ABCD1234WXYZ becomes ABCD****WXYZ.
            return key.Substring(0, 4) + new string('*', key.Length - 8) + key.Substring(key.Length - 4);
        }

        private static void Write(string level, string eventName, string detail)
        {
            // The "o" format gives the round-trip UTC form ending in Z, and a null detail leaves
            // only the event name.
            string line = DateTime.UtcNow.ToString("o") + " " + eventName + (detail == null ? "" : " " + detail);
            try
            {
                // The level is passed as the trace category, while the file line below puts it in
                // front of the text.
                Trace.WriteLine(line, level);
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                    "TorriZa",
                    "Logs");
                lock (Sync)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, "license.log"), level + " " + line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
