/*
 * Code-behind for the settings window, which gives the window a view model as its data context and
 * forwards text box validation errors to it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Garrolor.Tools.NCCollector.Helpers {
    /// <summary>
    /// SettingsDialog.xaml 的交互逻辑
    /// </summary>
    public partial class SettingsDialog : Window {

        public SettingsDialog(Action<NCCSettings, NCCSettings> savedAction) {
            InitializeComponent();

            // After a successful apply, the caller's callback gets the old settings, then the new
            // ones, and setting DialogResult closes a window opened with ShowDialog.
            DataContext = new SettingsDialogViewModel((outSettings, inSettings) => {
                savedAction?.Invoke(outSettings, inSettings);
                this.DialogResult = true;
            });
        }

        /// <summary>
        /// Passes the added or removed action of each validation error to the view model.
        /// </summary>
        private void TextBox_ValidationError(object sender, ValidationErrorEventArgs e) {
            (DataContext as JallaZa.Helpers.NotifyPropertyChanged)?.SetValidationError(e.Action);
        }
    }
}
