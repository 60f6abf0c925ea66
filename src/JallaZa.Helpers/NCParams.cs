using System;
using System.IO;

namespace JallaZa.Helpers
{
    /// <summary>
    /// The application's name and folders.
    /// </summary>
    public static class NCParams
    {
        public static string AppName { get; } = "NC Collector";

        /// <summary>
        /// Settings, logs and the calibration file: CommonApplicationData\Garrolor\NC Collector.
        /// </summary>
        public static string AppFolder { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garrolor", AppName);

        /// <summary>
        /// Finished journals, collected from the monitoring folder and served to clients.
        /// </summary>
        public static string JournalFolder { get; } = Path.Combine(AppFolder, "Journal");

        /// <summary>
        /// Reports uploaded by clients.
        /// </summary>
        public static string ReportFolder { get; } = Path.Combine(AppFolder, "Report");
    }
}
