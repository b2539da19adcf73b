using System;
using System.IO;
using System.Text;

namespace Common
{
    /// <summary>
    /// The program's log. Lines go to the current log file of the folder given to
    /// <see cref="LogExtensions.InitializeLog"/> (one file a day; a new day rolls over to a new file
    /// and raises <see cref="LogRolloverEvent"/>), and to the trace listeners. Until a folder is
    /// given, lines go to the trace listeners only.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// The kind of a log line. Callers spell some kinds in more than one way; those spellings
        /// share one value.
        /// </summary>
        public enum Type
        {
            Info = 0,
            FULL = Info,
            Verbose,
            DEBUG,
            Command,
            ANALYTIC,
            FILE,
            Important,
            IMPORTANT = Important,
            Warning,
            WARNING = Warning,
            WARN = Warning,
            NON_FATAL,
            UNEXPECTED_COMPLICATION,
            Error,
            ERROR = Error,
            ERR = Error,
            lerror = Error,
            Exception,
            FAILURE,
            FAULT,
            Malfunction,
            Critical,
            FATAL,
        }

        private static readonly object mLock = new object();
        private static string mDirectory;
        private static FileInfo mCurrentLog;
        private static StreamWriter mWriter;

        /// <summary>Raised, outside the log's lock, after the log has moved on to a new file.</summary>
        public static event Action LogRolloverEvent;

        //---------------------------------------------------------------------------------------------
        public static void Write(string message) => Write(Type.Info, message);

        //---------------------------------------------------------------------------------------------
        public static void Write(object value) => Write(Type.Info, value?.ToString());

        //---------------------------------------------------------------------------------------------
        public static void Write(Exception ex) => Write(Type.Exception, ex?.ToString());

        //---------------------------------------------------------------------------------------------
        public static void Write(Type type, Exception ex) => Write(type, ex?.ToString());

        //---------------------------------------------------------------------------------------------
        public static void Write(Type type, string message)
        {
            DateTime now = DateTime.Now;
            string line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId,3}] {type,-10} {message}";
            bool rolledOver = false;
            lock (mLock)
            {
                System.Diagnostics.Trace.WriteLine(line);
                if (mDirectory != null)
                {
                    rolledOver = OpenFileForDate(now);
                    mWriter?.WriteLine(line);
                }
            }
            if (rolledOver)
                LogRolloverEvent?.Invoke();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Writes out what is buffered, e.g. just before the program ends.</summary>
        public static void Flush()
        {
            lock (mLock)
                mWriter?.Flush();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The file lines go to now, or null when the log has no folder.</summary>
        public static FileInfo GetCurrentLog()
        {
            lock (mLock)
                return mCurrentLog;
        }

        //---------------------------------------------------------------------------------------------
        internal static void SetDirectory(string directory)
        {
            lock (mLock)
            {
                CloseFile();
                Directory.CreateDirectory(directory);
                mDirectory = directory;
                OpenFileForDate(DateTime.Now);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Opens the file of the given day unless it is already open; true when it moved on from another file.</summary>
        private static bool OpenFileForDate(DateTime date)
        {
            string path = Path.Combine(mDirectory, $"{date:yyyy-MM-dd}.log");
            if (mCurrentLog != null && mCurrentLog.FullName == Path.GetFullPath(path))
                return false;
            bool hadFile = mCurrentLog != null;
            CloseFile();
            mWriter = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8) { AutoFlush = true };
            mCurrentLog = new FileInfo(path);
            return hadFile;
        }

        //---------------------------------------------------------------------------------------------
        private static void CloseFile()
        {
            mWriter?.Dispose();
            mWriter = null;
            mCurrentLog = null;
        }
    }
}
