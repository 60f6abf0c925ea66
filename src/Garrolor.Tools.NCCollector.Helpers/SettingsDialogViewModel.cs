/*
 * Backs the settings dialog: the constructor copies each editable value from the shared
 * NCCSettings instance into local fields, the dialog edits only those copies, and ApplyCmd writes
 * them all back, saves, and calls the supplied callback with a clone of the previous settings and
 * the live instance. The view model listens to its own PropertyChanged events through a weak event
 * manager, so a change of HasValidationError makes Apply re-check whether it may run. The before
 * and after texts split the localized cleanup sentences around the day count, so the dialog can
 * place an input between them; they are rebuilt when the language changes.
 */
using JallaZa.Helpers;
using JallaZa.I18N;
using JallaZa.I18N.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace Garrolor.Tools.NCCollector.Helpers {
    /// <summary>
    /// SettingsDialog.xaml 对应的 ViewModel
    /// </summary>
    internal class SettingsDialogViewModel : NotifyPropertyChanged {
        private Action<NCCSettings, NCCSettings> _savedAction;
        private ThemeEnum _selectedTheme;
        private AppLanguage _selectedLanguage;
        private string _selectedIP;
        private int _listeningPort;
        private string _monitoringDirectory;
        private string _monitoringFileTypes;
        private bool _autoStartService;
        private bool _includeSubdirectories;
        private bool _outputDebug;
        private bool _autoDeleteData;
        private bool _autoDeleteReport;
        private int _dataRetentionDays;
        private int _reportRetentionDays;

        /// <summary>
        /// A static initializer, so the list is built once when the type is first used, shared by
        /// every dialog and not refreshed afterwards.
        /// </summary>
        public static List<string> LocalIpList { get; } = JallaZa.Helpers.NetHelper.GetLocalIpList(false);
        public DelegateCommand BrowserCmd { get; }
        public DelegateCommand ApplyCmd { get; }
        /// <summary>
        /// These four text pieces around the {0} placeholder are set only by UpdateAutoDeleteText.
        /// </summary>
        public string DataTextBeforePlaceholder { get; private set; }
        public string DataTextAfterPlaceholder { get; private set; }
        public string ReportTextBeforePlaceholder { get; private set; }
        public string ReportTextAfterPlaceholder { get; private set; }
        public ThemeEnum SelectedTheme { get => _selectedTheme; set { if (_selectedTheme != value) { _selectedTheme = value; RaisePropertyChanged("SelectedTheme"); } } }
        public AppLanguage SelectedLanguage { get => _selectedLanguage; set { if (_selectedLanguage != value) { _selectedLanguage = value; RaisePropertyChanged("SelectedLanguage"); } } }
        public string SelectedIP {
            get => _selectedIP;
            set {
                // Uses the same normalisation as NCCSettings.ListeningIP, so the dialog shows the
                // value that will be stored, e.g. "LOCALHOST" becomes "Any".
                string ip = value?.ToLower();
                if (string.IsNullOrWhiteSpace(ip) || ip == "localhost" || ip == "any")
                    ip = "Any";
                if (_selectedIP != ip) { _selectedIP = ip; RaisePropertyChanged("SelectedIP"); }
            }
        }
        public int ListeningPort { get => _listeningPort; set { if (_listeningPort != value) { _listeningPort = value; RaisePropertyChanged("ListeningPort"); } } }
        /// <summary>
        /// Besides notifying, this setter and the next one make ApplyCmd query CanExecute again, so
        /// the Apply button follows edits to the directory and file types.
        /// </summary>
        public string MonitoringDirectory { get => _monitoringDirectory; set { if (_monitoringDirectory != value) { _monitoringDirectory = value; RaisePropertyChanged("MonitoringDirectory"); ApplyCmd.RaiseCanExecuteChanged(); } } }
        public string MonitoringFileTypes { get => _monitoringFileTypes; set { if (_monitoringFileTypes != value) { _monitoringFileTypes = value; RaisePropertyChanged("MonitoringFileTypes"); ApplyCmd.RaiseCanExecuteChanged(); } } }
        public bool AutoStartService { get => _autoStartService; set { if (_autoStartService != value) { _autoStartService = value; RaisePropertyChanged("AutoStartService"); } } }
        public bool IncludeSubdirectories { get => _includeSubdirectories; set { if (_includeSubdirectories != value) { _includeSubdirectories = value; RaisePropertyChanged("IncludeSubdirectories"); } } }
        public bool OutputDebug { get => _outputDebug; set { if (_outputDebug != value) { _outputDebug = value; RaisePropertyChanged("OutputDebug"); } } }
        public bool AutoDeleteData { get => _autoDeleteData; set { if (_autoDeleteData != value) { _autoDeleteData = value; RaisePropertyChanged("AutoDeleteData"); } } }
        public bool AutoDeleteReport { get => _autoDeleteReport; set { if (_autoDeleteReport != value) { _autoDeleteReport = value; RaisePropertyChanged("AutoDeleteReport"); } } }
        public int DataRetentionDays { get => _dataRetentionDays; set { if (_dataRetentionDays != value) { _dataRetentionDays = value; RaisePropertyChanged("DataRetentionDays"); } } }
        public int ReportRetentionDays { get => _reportRetentionDays; set { if (_reportRetentionDays != value) { _reportRetentionDays = value; RaisePropertyChanged("ReportRetentionDays"); } } }

        internal SettingsDialogViewModel(Action<NCCSettings, NCCSettings> savedAction) {
            _savedAction = savedAction;
            this.BrowserCmd = new DelegateCommand(BrowserCmd_Execute, null);
            // Both commands must exist before the settings are copied below, because the
            // MonitoringDirectory and MonitoringFileTypes setters call
            // ApplyCmd.RaiseCanExecuteChanged.
            this.ApplyCmd = new DelegateCommand(ApplyCmd_Execute, ApplyCmd_CanExecute);

            // Fills the split texts for the current language; ApplyCmd calls it again only when
            // the language key changes.
            UpdateAutoDeleteText();
            // Picks the available language whose key equals the saved one; with no match,
            // SelectedLanguage is left at the default value of its type.
            SelectedLanguage = AppLanguage.AvailableLanguages.FirstOrDefault(p => p.Key == NCCSettings.Instance.CurrentLanguageKey);
            SelectedTheme = NCCSettings.Instance.CurrentTheme;
            // Values go through the property setters rather than the fields, so the IP is
            // normalised and each change raises PropertyChanged.
            SelectedIP = NCCSettings.Instance.ListeningIP;
            this.ListeningPort = NCCSettings.Instance.ListeningPort;
            this.MonitoringDirectory = NCCSettings.Instance.MonitoringDirectory;
            this.MonitoringFileTypes = NCCSettings.Instance.MonitoringFileTypes;
            this.AutoStartService = NCCSettings.Instance.AutoStartService;
            this.IncludeSubdirectories = NCCSettings.Instance.IncludeSubdirectories;
            OutputDebug = NCCSettings.Instance.OutputDebug;
            this.AutoDeleteData = NCCSettings.Instance.AutoDeleteData;
            this.DataRetentionDays = NCCSettings.Instance.DataRetentionDays;
            this.AutoDeleteReport = NCCSettings.Instance.AutoDeleteReport;
            this.ReportRetentionDays = NCCSettings.Instance.ReportRetentionDays;

            // Registers this view model as a weak listener on its own PropertyChanged events,
            // which then arrive in ReceiveWeakEvent.
            WeakEventManagerBase<NotifyPropertyChangedEventManager>.AddListener(this, this);
        }

        private void BrowserCmd_Execute(object obj) {
            // Opens the Windows Forms folder picker; on cancel the directory stays as it was, and
            // on OK the property setter also refreshes ApplyCmd.
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
            if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                MonitoringDirectory = folderBrowserDialog.SelectedPath;
        }

        private void ApplyCmd_Execute(object obj) {
            try {
                // The shallow copy is taken before any assignment, so the callback can compare
                // previous and new values.
                NCCSettings oldSetting = NCCSettings.Instance.Clone();
                NCCSettings.Instance.CurrentLanguageKey = SelectedLanguage.Key;
                NCCSettings.Instance.CurrentTheme = SelectedTheme;
                // The settings setter normalises the IP again; SelectedIP is already normalised,
                // so the stored value is the same.
                NCCSettings.Instance.ListeningIP = SelectedIP;
                NCCSettings.Instance.ListeningPort = ListeningPort;
                NCCSettings.Instance.MonitoringDirectory = MonitoringDirectory;
                NCCSettings.Instance.MonitoringFileTypes = MonitoringFileTypes;
                NCCSettings.Instance.AutoStartService = AutoStartService;
                NCCSettings.Instance.IncludeSubdirectories = IncludeSubdirectories;
                NCCSettings.Instance.OutputDebug = OutputDebug;
                NCCSettings.Instance.AutoDeleteData = AutoDeleteData;
                NCCSettings.Instance.DataRetentionDays = DataRetentionDays;
                NCCSettings.Instance.AutoDeleteReport = AutoDeleteReport;
                NCCSettings.Instance.ReportRetentionDays = ReportRetentionDays;

                // Settings are saved before the placeholder texts are rebuilt and before the
                // callback runs.
                NCCSettings.Instance.Save();
                // Compares against the clone, because the live instance already holds the new key;
                // only a language change makes the texts get read again from the resources.
                if (oldSetting.CurrentLanguageKey != SelectedLanguage.Key)
                    UpdateAutoDeleteText();
                // Passes the old clone first and the live instance second; the dialog's callback
                // then sets DialogResult.
                _savedAction?.Invoke(oldSetting, NCCSettings.Instance);
            } catch (Exception ex) { ExceptionHandler.ThrowException(ex); } finally { ExceptionHandler.ShowErrorMessageBox(); }
        }
        /// <summary>
        /// Apply is allowed only while HasValidationError is false; errors reach this view model
        /// through SetValidationError in the dialog's code-behind.
        /// </summary>
        private bool ApplyCmd_CanExecute(object obj) { return !HasValidationError; }
        private void UpdateAutoDeleteText() {
            // Splits the localized sentence on the literal "{0}" and keeps the text before and
            // after it; for a resource such as "Delete data older than {0} days" this gives
            // "Delete data older than " and " days".
            var items = Resources.strAutoDeleteData.Split(new string[] { "{0}" }, StringSplitOptions.RemoveEmptyEntries);
            DataTextBeforePlaceholder = items[0];
            DataTextAfterPlaceholder = items[1];
            // These properties have plain setters with no notification, so the changes are raised
            // here by hand.
            RaisePropertyChanged("DataTextBeforePlaceholder");
            RaisePropertyChanged("DataTextAfterPlaceholder");

            items = Resources.strAutoDeleteReport.Split(new string[] { "{0}" }, StringSplitOptions.RemoveEmptyEntries);
            ReportTextBeforePlaceholder = items[0];
            ReportTextAfterPlaceholder = items[1];
            RaisePropertyChanged("ReportTextBeforePlaceholder");
            RaisePropertyChanged("ReportTextAfterPlaceholder");
        }

        public override bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e) {
            // Handles only PropertyChanged events from the NotifyPropertyChangedEventManager;
            // other managers or event types go straight to the base.
            if (managerType == typeof(NotifyPropertyChangedEventManager) && e is PropertyChangedEventArgs args) {
                if (args.PropertyName == "HasValidationError") {
                    // A change of the validation state makes the Apply button query
                    // ApplyCmd_CanExecute again.
                    ApplyCmd.RaiseCanExecuteChanged();
                }
            }

            // The base result is returned in every case, also after an event has been handled
            // here.
            return base.ReceiveWeakEvent(managerType, sender, e);
        }
    }
}
