using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using JallaZa.I18N.Properties;

namespace JallaZa.Helpers
{
    /// <summary>
    /// Base of the application's settings: language, theme and debug output. Save writes the whole
    /// object, as its real type, to Settings.xml in the application folder.
    /// </summary>
    public class AppSettings : NotifyPropertyChanged
    {
        internal static string SettingsFile => Path.Combine(NCParams.AppFolder, "Settings.xml");

        public static ApplicationTypeEnum ApplicationType { get; set; }

        private string _currentLanguageKey = "en";
        public string CurrentLanguageKey
        {
            get => _currentLanguageKey;
            set { if (_currentLanguageKey != value) { _currentLanguageKey = value; RaisePropertyChanged("CurrentLanguageKey"); } }
        }

        private ThemeEnum _currentTheme = ThemeEnum.Light;
        public ThemeEnum CurrentTheme
        {
            get => _currentTheme;
            set { if (_currentTheme != value) { _currentTheme = value; RaisePropertyChanged("CurrentTheme"); } }
        }

        private bool _outputDebug = false;
        /// <summary>
        /// Lets ExceptionHandler.LogFile write the lines that are not always logged.
        /// </summary>
        public bool OutputDebug
        {
            get => _outputDebug;
            set { if (_outputDebug != value) { _outputDebug = value; RaisePropertyChanged("OutputDebug"); } }
        }

        /// <summary>
        /// Writes the settings, then applies their language and theme.
        /// </summary>
        public void Save()
        {
            using (var writer = new StreamWriter(SettingsFile))
            {
                new XmlSerializer(GetType()).Serialize(writer, this);
            }
            Apply();
        }

        internal void Apply()
        {
            AppResources.Instance.ChangeCulture(CurrentLanguageKey);
            if (ApplicationType == ApplicationTypeEnum.WPF) ApplyTheme(CurrentTheme);
        }

        /// <summary>
        /// Dark overrides the system brushes of window background and text in the application's
        /// resources; Light removes the overrides. Kept apart so only WPF programs load WPF.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ApplyTheme(ThemeEnum theme)
        {
            var resources = Application.Current.Resources;
            if (theme == ThemeEnum.Dark)
            {
                resources[SystemColors.WindowBrushKey] = new SolidColorBrush(Color.FromRgb(0x2D, 0x2D, 0x30));
                resources[SystemColors.WindowTextBrushKey] = Brushes.WhiteSmoke;
            }
            else
            {
                resources.Remove(SystemColors.WindowBrushKey);
                resources.Remove(SystemColors.WindowTextBrushKey);
            }
        }
    }
}
