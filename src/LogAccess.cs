/*
 * Writes timestamped log lines at four levels (INFO, WARN, TRACE, ERROR) to the console and, once
 * LogOpen has run, to an appended, auto-flushed file. A single lock guards opening, closing and
 * each write, so lines from different threads never interleave. Lines logged before LogOpen or
 * after LogClose reach the console only.
 */
using System;
using System.IO;

namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// One line per message, with time and level, to '<app>.log' in the current folder and to standard output.
    /// </summary>
    public static class LogAccess
    {
        /// <summary>
        /// The one lock for the file field and for every write, which keeps LogClose from closing
        /// the writer in the middle of a line.
        /// </summary>
        private static object _lock = new object();
        private static StreamWriter _file;

        public static void LogOpen(string machine, string app)
        {
            lock (_lock)
            {
                // A second LogOpen keeps the file already open, so the name from the first call
                // wins.
                if (_file == null)
                    _file = new StreamWriter(app + ".log", true) { AutoFlush = true };
            }
            Write("INFO", "{0} started on {1}", app, machine);
        }

        public static void LogClose()
        {
            lock (_lock)
            {
                if (_file != null)
                    _file.Close();
                _file = null;
            }
        }

        public static void LogMsg(string format, params object[] args) { Write("INFO", format, args); }

        public static void WarningMsg(string format, params object[] args) { Write("WARN", format, args); }

        public static void Trace(string format, params object[] args) { Write("TRACE", format, args); }

        public static void WriteError(int code, string file, int line, string message, int n)
        {
            Write("ERROR", "0x{0:X8} {1}({2}): {3}", code, file, line, message);
        }

        private static void Write(string level, string format, params object[] args)
        {
            // With no args the format is used verbatim, so a message holding braces does not make
            // string.Format throw.
            string text = (args == null || args.Length == 0) ? format : string.Format(format, args);
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, text);
            lock (_lock)
            {
                Console.WriteLine(line);
                if (_file != null)
                    _file.WriteLine(line);
            }
        }
    }
}
