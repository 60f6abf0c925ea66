using System.IO;
using System.Windows;
using System.Xml.Serialization;

namespace JallaZa.Helpers
{
    /// <summary>
    /// The application's settings and the file and window helpers it shares.
    /// </summary>
    public static class NCApplication
    {
        public static AppSettings Settings { get; private set; }

        /// <summary>
        /// Creates the application folders and loads the saved settings, or the defaults where none
        /// were saved; with applySettings their language and theme are applied as Save does.
        /// </summary>
        public static void Initialize<T>(bool applySettings) where T : AppSettings, new()
        {
            ForceCreateDirectory(NCParams.AppFolder, false);
            ForceCreateDirectory(NCParams.JournalFolder, false);
            ForceCreateDirectory(NCParams.ReportFolder, false);

            if (File.Exists(AppSettings.SettingsFile))
            {
                using (var reader = File.OpenRead(AppSettings.SettingsFile))
                {
                    Settings = (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
            }
            else
            {
                Settings = new T();
            }

            if (applySettings) Settings.Apply();
        }

        public static string[] SearchFiles(string folder, string searchPattern, SearchOption searchOption)
        {
            return Directory.GetFiles(folder, searchPattern, searchOption);
        }

        /// <summary>
        /// A file is ready when nothing else holds it, so it opens for exclusive access.
        /// </summary>
        public static bool IsFileReady(string filePath)
        {
            try
            {
                using (new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Closes the stream, if any, and clears the reference.
        /// </summary>
        public static void CloseFile(ref FileStream fileStream, bool flush = true)
        {
            if (fileStream == null) return;
            if (flush) fileStream.Flush();
            fileStream.Close();
            fileStream = null;
        }

        /// <summary>
        /// Creates the folder, or for a file path the folder that holds it, with its parents.
        /// </summary>
        public static void ForceCreateDirectory(string path, bool isFilePath)
        {
            Directory.CreateDirectory(isFilePath ? Path.GetDirectoryName(path) : path);
        }

        /// <summary>
        /// Shows the window modally over the main window.
        /// </summary>
        public static bool? ShowDialog(Window window, bool showInTaskbar)
        {
            window.Owner = Application.Current?.MainWindow;
            window.ShowInTaskbar = showInTaskbar;
            return window.ShowDialog();
        }
    }
}
