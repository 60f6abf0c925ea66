/*
 * Watches a configured folder for changed files, renames finished ones into the journal folder
 * under a timestamp name, prunes old journal and report files once a day, and starts or stops the
 * gRPC host whose report paths feed ReportUrl. Watcher callbacks add paths to a shared set under a
 * lock and signal an AutoResetEvent. A background loop started by LoadAsync wakes on that signal
 * or hourly and moves each file that CheckJournalFile accepts. The command guards read AppTitle as
 * the running flag, so StartServiceAsync and StopServiceAsync keep the title in step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Garrolor.Tools.NCCollector.GRPC;
using Garrolor.Tools.NCCollector.Helpers;
using JallaZa.Helpers;
using JallaZa.I18N.Properties;

namespace Garrolor.Tools.NCCollector
{
    public class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Number of bytes CheckJournalFile reads from the end of a file; shorter files are read
        /// whole.
        /// </summary>
        private const int ReadSize = 128;

        private string _appTitle = NCCParams.AppNameWithVersion;

        private string _reportUrl = null;

        private NCCServiceHost _serviceHost = null;
        /// <summary>
        /// True while a start or stop is in progress; its setter refreshes all three guarded
        /// commands.
        /// </summary>
        private bool _isChangingService = false;
        /// <summary>
        /// Day of the last delete pass that removed something; AutoDelete skips while it equals
        /// today, and settings that tighten retention clear it.
        /// </summary>
        private DateTime? _lastAutoDeleteDate;

        /// <summary>
        /// One watcher per filter string, keyed by that filter, so Watch can reuse, add or drop
        /// watchers when the filter list changes.
        /// </summary>
        private readonly Dictionary<string, FileSystemWatcher> _watchers = new Dictionary<string, FileSystemWatcher>();
        /// <summary>
        /// Paths seen changing but not yet moved; watcher threads write it and Loop reads it, so
        /// every access locks the set.
        /// </summary>
        private readonly HashSet<string> _changedList = new HashSet<string>();
        /// <summary>
        /// Signalled by OnFileChanged to wake Loop early; being auto-reset, several signals before
        /// a wake collapse into one pass.
        /// </summary>
        private readonly AutoResetEvent _resetEvent = new AutoResetEvent(false);

        public MainWindowViewModel()
        {
            StartServiceCmd = new DelegateCommand(StartServiceCmd_Execute, StartServiceCmd_CanExecute);
            StopServiceCmd = new DelegateCommand(StopServiceCmd_Execute, StopServiceCmd_CanExecute);
            SetupCmd = new DelegateCommand(SetupCmd_Execute, SetupCmd_CanExecute);
            OpenReportFolderCmd = new DelegateCommand(OpenReportFolderCmd_Execute, null);
        }

        public override async Task LoadAsync()
        {
            // The delete pass and watchers are set up before the loop starts. The loop runs on the
            // thread pool and is not awaited, so LoadAsync returns while it keeps running.
            AutoDelete();
            Watch();

            Task.Run(() => Loop());

            if (NCCSettings.Instance.AutoStartService)
            {
                await StartServiceAsync();
            }
        }

        public override void Dispose()
        {
            // Watchers are disposed first so no more change events arrive, and the host is
            // unhooked before Stop so a late report no longer reaches this model.
            _watchers.Values.ToList().ForEach(p =>
            {
                p.Dispose();
            });

            if (_serviceHost != null)
            {
                _serviceHost.PCDReportReceived -= OnPcdmisReportReceived;
                _serviceHost.Stop();
            }

            _resetEvent.Dispose();
        }

        /// <summary>
        /// Waits for a change signal, or an hour at most, then runs the daily delete pass and tries
        /// to move every pending file. Files that are still locked or incomplete stay in the set and
        /// are tried again on the next wake.
        /// </summary>
        private void Loop()
        {
            while (true)
            {
                _resetEvent.WaitOne(TimeSpan.FromHours(1));
                // After a wake, the short pause lets a burst of write events for the same file
                // settle before anything is opened.
                Task.Delay(500).Wait();
                AutoDelete();

                List<string> removeFiles = new List<string>();
                // The set is copied under the lock so file checks and moves run without holding it
                // and watcher callbacks are not blocked.
                lock (_changedList)
                {
                    removeFiles.AddRange(_changedList);
                }

                foreach (string file in removeFiles)
                {
                    if (!File.Exists(file)) continue;

                    // Locked or unfinished files stay in the set and are retried on a later wake.
                    if (!CheckJournalFile(file)) continue;

                    Task.Delay(10).Wait(); //<< wait for jou file readable

                    // The new name is the local time as yyyyMMddHHmmssfff plus .cna, so moved
                    // files sort by the moment they were moved, not by their old names.
                    string newPath = Path.Combine(
                        NCParams.JournalFolder,
                        DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".cna");

                    if (newPath.Equals(file, StringComparison.OrdinalIgnoreCase)) continue; //<< Already in correct path

                    try
                    {
                        // Only a successful move removes the path; the empty catch leaves it in
                        // the set, so a failed move is tried again on the next wake.
                        File.Move(file, newPath);
                        ExceptionHandler.LogFile("●●●●● Rename ["
                            + Path.GetFileName(file) + "] -> [" + Path.GetFileName(newPath) + "]", false);
                        lock (_changedList)
                        {
                            _changedList.Remove(file);
                        }
                    }
                    catch { }
                }
            }
        }

        private void Watch()
        {
            try
            {
                // Without a directory or a type list, the existing watchers are left as they are.
                if (string.IsNullOrWhiteSpace(NCCSettings.Instance.MonitoringDirectory) ||
                    NCCSettings.Instance.MonitoringFileTypes == null) return;

                // All watchers stop raising events while their path and filter change, and are
                // switched back on together at the end.
                _watchers.Values.ToList().ForEach(p => p.EnableRaisingEvents = false);

                if (_watchers.Any()) ExceptionHandler.LogFile(" - Stop Watching", false);

                // Whitespace is removed and the list split on |, without duplicates: " *.jou |
                // *.txt|*.jou" becomes ["*.jou", "*.txt"].
                string filters = Regex.Replace(NCCSettings.Instance.MonitoringFileTypes, @"\s", "");
                List<string> filterList = filters.Split(new[] { "|" },
                    StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();

                // A list that is empty after splitting, such as "| |", still yields one watcher
                // with an empty filter.
                if (!filterList.Any()) filterList.Add(string.Empty);

                // Watchers whose filter is no longer listed are unhooked and disposed, while
                // watchers for kept filters are reused with their new settings.
                _watchers.Keys.Except(filterList).ToList().ForEach(p =>
                {
                    _watchers[p].Changed -= OnFileChanged;
                    _watchers[p].Dispose();
                    _watchers[p] = null;
                    _watchers.Remove(p);
                });

                foreach (string filter in filterList)
                {
                    if (!_watchers.TryGetValue(filter, out FileSystemWatcher fsw))
                    {
                        fsw = new FileSystemWatcher();
                        fsw.NotifyFilter = NotifyFilters.LastWrite;
                        fsw.Changed += OnFileChanged;
                        _watchers.Add(filter, fsw);
                    }

                    if (fsw == null) continue;

                    fsw.Path = NCCSettings.Instance.MonitoringDirectory;
                    fsw.Filter = filter;
                    fsw.IncludeSubdirectories = NCCSettings.Instance.IncludeSubdirectories;
                }

                _watchers.Values.ToList().ForEach(p => p.EnableRaisingEvents = true);

                ExceptionHandler.LogFile(string.Format(@" - Watching [{0}] under ""{1}""...",
                    NCCSettings.Instance.MonitoringFileTypes, NCCSettings.Instance.MonitoringDirectory), false);
            }
            catch (Exception ex)
            {
                ExceptionHandler.ThrowException(ex);
            }
        }

        private void AutoDelete()
        {
            try
            {
                DateTime today = DateTime.Today;
                // Runs at most once per day that removed something; with nothing to delete the
                // date stays unchanged, so later calls that day scan again.
                if (_lastAutoDeleteDate?.Date == today) return;

                List<string> deleteFiles = new List<string>();

                if (NCCSettings.Instance.AutoDeleteData)
                {
                    // A file goes when its creation date is strictly before today minus the
                    // retention days: with 7 days, a file created 8 days ago is deleted and one
                    // created exactly 7 days ago is kept.
                    DateTime deadDate = today.AddDays(-NCCSettings.Instance.DataRetentionDays);
                    // Only *.handled files directly in the journal folder are considered, while
                    // the report folder is searched through all subfolders for any file.
                    var journalFiles = Directory.GetFiles(NCParams.JournalFolder, "*.handled").ToList();

                    journalFiles.ForEach(p =>
                    {
                        if (File.GetCreationTime(p).Date < deadDate) deleteFiles.Add(p);
                    });
                }

                if (NCCSettings.Instance.AutoDeleteReport)
                {
                    DateTime deadDate = today.AddDays(-NCCSettings.Instance.ReportRetentionDays);
                    var reportFiles = Directory.GetFiles(NCParams.ReportFolder, "*.*", SearchOption.AllDirectories).ToList();

                    reportFiles.ForEach(p =>
                    {
                        if (File.GetCreationTime(p).Date < deadDate) deleteFiles.Add(p);
                    });
                }

                if (!deleteFiles.Any()) return;

                // A delete that throws ends the pass before the date is recorded, so the whole
                // pass is tried again on a later call.
                deleteFiles.ForEach(p => File.Delete(p));
                _lastAutoDeleteDate = today;

                ExceptionHandler.LogFile(" - Old data has been removed", false);
            }
            catch (Exception ex)
            {
                ExceptionHandler.ThrowException(ex);
            }
        }

        private async Task StartServiceAsync()
        {
            try
            {
                // An existing host means the service is already running, so a second start does
                // nothing.
                if (_serviceHost != null) return;

                IsChangingService = true;

                _serviceHost = new NCCServiceHost(NCCSettings.Instance.ListeningIP, NCCSettings.Instance.ListeningPort);
                _serviceHost.PCDReportReceived += OnPcdmisReportReceived;

                bool portOccupied = false;
                string errMsg = "";

                // Start runs on a worker thread so the UI stays responsive while the gRPC server
                // binds its port.
                if (await Task.Run(() => !_serviceHost.Start(out portOccupied, out errMsg)))
                {
                    // The error text depends on whether the port was found occupied after the
                    // failed start.
                    ExceptionHandler.ThrowException(portOccupied
                        ? string.Format(Resources.strError_PortOccupied, NCCSettings.Instance.ListeningPort)
                        : string.Format(Resources.strError_CannotStartService, errMsg), true);
                    // The failed host is released, so the next start builds a new one.
                    await StopServiceAsync();
                }
                else
                {
                    // Setting the running title is what enables Stop and disables Start through
                    // the command guards.
                    AppTitle = NCCParams.AppNameWithVersion + " - " + Resources.strServiceRunning;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.ThrowException(ex);
            }
            finally
            {
                IsChangingService = false;
            }
        }

        private async Task StopServiceAsync()
        {
            if (_serviceHost == null) return;

            try
            {
                IsChangingService = true;

                // Unhooking, stopping, disposing and clearing the host run together on a worker
                // thread, since Stop can wait up to five seconds for shutdown.
                await Task.Run(() =>
                {
                    _serviceHost.PCDReportReceived -= OnPcdmisReportReceived;
                    _serviceHost.Stop();
                    _serviceHost.Dispose();
                    _serviceHost = null;
                });

                // Restoring the plain title re-enables Start.
                AppTitle = NCCParams.AppNameWithVersion;
            }
            finally
            {
                IsChangingService = false;
            }
        }

        private bool CheckJournalFile(string filePath)
        {
            FileStream fileStream = null;

            try 
            {
                // Opening with exclusive access fails with an IOException while the writer still
                // holds the file, and a read-only file fails with UnauthorizedAccessException. Both
                // count as "not finished yet".
                fileStream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                // For a 1000-byte file this reads the last 128 bytes from offset 872; a 50-byte
                // file is read whole from offset 0, and an empty one yields an empty string that
                // fails the match.
                byte[] byteArray = new byte[Math.Min(ReadSize, fileStream.Length)];
                fileStream.Seek(-byteArray.Length, SeekOrigin.End);
                fileStream.Read(byteArray, 0, byteArray.Length);

                // The tail is decoded as ASCII and trimmed of line breaks and spaces at both ends,
                // so a file ending in a newline can still match.
                string content = Encoding.ASCII.GetString(byteArray).Trim('\r', '\n', ' ');
                // The trimmed tail must end, after a line break, in 9, a space and one or more
                // digits; a tail such as "...\r\n9 42" passes.
                return Regex.IsMatch(content, @"[\r|\n]+9 \d+$");
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            finally
            {
                if (fileStream != null) fileStream.Close();
            }
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            // A file that is gone again by now (a temporary file) simply returns before its
            // attributes are read.
            string file = e.FullPath;
            if (!File.Exists(file)) return;

            // A changed directory yields the Directory attribute alone, so it is skipped.
            if (e.ChangeType != WatcherChangeTypes.Changed || File.GetAttributes(e.FullPath) == FileAttributes.Directory) return;

            bool isAnyChanged = false;

            // Watcher callbacks can arrive on several threads at once, so the set is checked and
            // filled under its lock, and a path already pending is not logged again.
            lock (_changedList)
            {
                if (!_changedList.Contains(file))
                {
                    _changedList.Add(e.FullPath);
                    ExceptionHandler.LogFile("★★★ Detect file change: " + Path.GetFileName(file), false);
                }

                isAnyChanged = _changedList.Any();
            }

            // The set holds this file here, so the event is raised for every qualifying change,
            // repeats included, and Loop wakes.
            if (isAnyChanged) _resetEvent.Set();
        }

        private void OnPcdmisReportReceived(string reportPath)
        {
            ExceptionHandler.LogFile("✔✔ Get PC-DMIS report: " + Path.GetFileName(reportPath), false);
            // The path is published through ReportUrl for the view's binding; this handler runs
            // when the gRPC host raises its event.
            ReportUrl = reportPath;
        }

        private async void OnAppSettingsSaved(NCCSettings oldSettings, NCCSettings newSettings)
        {
            // Only a change of directory, file types or subfolder flag rebuilds the watchers.
            if (newSettings.MonitoringFileTypes != oldSettings.MonitoringFileTypes ||
                newSettings.MonitoringDirectory != oldSettings.MonitoringDirectory ||
                newSettings.IncludeSubdirectories != oldSettings.IncludeSubdirectories)
            {
                Watch();
            }

            if (newSettings.ListeningIP != oldSettings.ListeningIP ||
                newSettings.ListeningPort != oldSettings.ListeningPort)
            {
                try
                {
                    // Without a running host there is nothing to restart; returning here also
                    // skips the retention check at the end.
                    if (_serviceHost == null) return;

                    using (new CursorManager())
                    {
                        // A stop followed by a start rebuilds the host on the new IP and port.
                        await StopServiceAsync();
                        await StartServiceAsync();
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHandler.ThrowException(ex);
                }
                finally
                {
                    ExceptionHandler.ShowErrorMessageBox();
                }
            }

            // The date is cleared only when deletion is switched on or a retention period is
            // shortened, so the next AutoDelete runs again today; a longer retention cannot make
            // more files due.
            if ((newSettings.AutoDeleteData && (!oldSettings.AutoDeleteData ||
                    newSettings.DataRetentionDays < oldSettings.DataRetentionDays)) ||
                (newSettings.AutoDeleteReport && (!oldSettings.AutoDeleteReport ||
                    newSettings.ReportRetentionDays < oldSettings.ReportRetentionDays)))
            {
                _lastAutoDeleteDate = null;
            }
        }

        #region - Commands -
        public DelegateCommand StartServiceCmd
        {
            get;
        }

        private async void StartServiceCmd_Execute(object obj)
        {
            try
            {
                using (new CursorManager())
                {
                    await StartServiceAsync();
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.ThrowException(ex);
            }
            finally
            {
                ExceptionHandler.ShowErrorMessageBox();
            }
        }

        private bool StartServiceCmd_CanExecute(object obj)
        {
            // The service counts as stopped while the title is the plain one and no change is in
            // progress.
            return AppTitle == NCCParams.AppNameWithVersion && !IsChangingService;
        }

        public DelegateCommand StopServiceCmd
        {
            get;
        }

        private async void StopServiceCmd_Execute(object obj)
        {
            try
            {
                using (new CursorManager())
                {
                    await StopServiceAsync();
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.ThrowException(ex);
            }
            finally
            {
                ExceptionHandler.ShowErrorMessageBox();
            }
        }

        private bool StopServiceCmd_CanExecute(object obj)
        {
            // Stop is allowed while the title carries the running suffix.
            return AppTitle != NCCParams.AppNameWithVersion && !IsChangingService;
        }

        public DelegateCommand SetupCmd
        {
            get;
        }

        private void SetupCmd_Execute(object obj)
        {
            try
            {
                // OnAppSettingsSaved is passed to the dialog as the callback that receives the old
                // and new settings.
                SettingsDialog dialog = new SettingsDialog(OnAppSettingsSaved);
                NCApplication.ShowDialog(dialog, false);
            }
            catch (Exception ex)
            {
                ExceptionHandler.ThrowException(ex);
            }
            finally
            {
                ExceptionHandler.ShowErrorMessageBox();
            }
        }

        private bool SetupCmd_CanExecute(object obj)
        {
            return !IsChangingService;
        }

        public DelegateCommand OpenReportFolderCmd
        {
            get;
        }

        private void OpenReportFolderCmd_Execute(object obj)
        {
            try
            {
                // Process.Start with a folder path opens that folder in the shell.
                Process.Start(NCParams.ReportFolder);
            }
            catch (Exception ex)
            {
                ExceptionHandler.ThrowException(ex);
            }
            finally
            {
                ExceptionHandler.ShowErrorMessageBox();
            }
        }
        #endregion

        #region - Properties -

        public CefSharp.Wpf.IWpfWebBrowser WebBrowser
        {
            get;
            set;
        }

        public string AppTitle
        {
            get => _appTitle;
            set
            {
                // A title change re-evaluates Start and Stop, because their guards read the title.
                if (_appTitle != value)
                {
                    _appTitle = value;
                    RaisePropertyChanged("AppTitle");

                    StartServiceCmd.RaiseCanExecuteChanged();
                    StopServiceCmd.RaiseCanExecuteChanged();
                }
            }
        }

        public string ReportUrl
        {
            get => _reportUrl;
            set
            {
                if (_reportUrl != value)
                {
                    _reportUrl = value;
                    RaisePropertyChanged("ReportUrl");
                }
            }
        }

        public bool IsChangingService
        {
            get => _isChangingService;
            set
            {
                // Each change refreshes Start, Stop and Setup, so none can run while a start or
                // stop is underway.
                if (_isChangingService != value)
                {
                    _isChangingService = value;
                    RaisePropertyChanged("IsChangingService");

                    StartServiceCmd.RaiseCanExecuteChanged();
                    StopServiceCmd.RaiseCanExecuteChanged();
                    SetupCmd.RaiseCanExecuteChanged();
                }
            }
        }
        #endregion
    }
}
