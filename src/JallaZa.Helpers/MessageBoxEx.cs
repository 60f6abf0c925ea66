using System.Windows;

namespace JallaZa.Helpers
{
    public static class MessageBoxEx
    {
        /// <summary>
        /// A message box over the owner, or over the main window when the owner is null.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, Window owner)
        {
            owner = owner ?? Application.Current?.MainWindow;
            return owner == null ? MessageBox.Show(messageBoxText, caption) : MessageBox.Show(owner, messageBoxText, caption);
        }
    }
}
