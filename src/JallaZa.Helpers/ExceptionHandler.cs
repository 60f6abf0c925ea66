using System;
using System.Collections.Generic;
using System.IO;

namespace JallaZa.Helpers
{
    /// <summary>
    /// Writes the daily log and collects error messages until they are shown together.
    /// </summary>
    public static class ExceptionHandler
    {
        private static readonly object _logLock = new object();
        private static readonly List<string> _errorMessages = new List<string>();

        /// <summary>
        /// Appends a timestamped line to today's log in the application folder. A line that is not
        /// always logged is written only while the settings ask for debug output.
        /// </summary>
        public static void LogFile(string message, bool always = true)
        {
            if (!always && NCApplication.Settings?.OutputDebug != true) return;

            lock (_logLock)
            {
                File.AppendAllText(Path.Combine(NCParams.AppFolder, DateTime.Today.ToString("yyyyMMdd") + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message + Environment.NewLine);
            }
        }

        public static void ThrowException(Exception ex)
        {
            ThrowException(ex.Message, true);
        }

        /// <summary>
        /// Collects the message for the next ShowErrorMessageBox.
        /// </summary>
        public static void ThrowException(string message, bool writeLog)
        {
            lock (_errorMessages)
            {
                _errorMessages.Add(message);
            }
            if (writeLog) LogFile(" ✖ " + message, true);
        }

        /// <summary>
        /// Shows every collected message in one message box and clears them; shows nothing when
        /// there are none.
        /// </summary>
        public static void ShowErrorMessageBox()
        {
            string text;
            lock (_errorMessages)
            {
                if (_errorMessages.Count == 0) return;
                text = string.Join(Environment.NewLine, _errorMessages);
                _errorMessages.Clear();
            }
            MessageBoxEx.Show(text, NCParams.AppName, null);
        }
    }
}
