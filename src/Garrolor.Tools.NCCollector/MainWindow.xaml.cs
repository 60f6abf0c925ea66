/*
 * Shows the main window bound to MainWindowViewModel. Loading starts the view model and then shows
 * any queued errors, and closing asks for confirmation before the closed window disposes the view
 * model. A window-procedure hook brings the window forward when another launch broadcasts
 * WM_NCC_SHOWINSTANCE.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Garrolor.Tools.NCCollector.Helpers;
using JallaZa.Helpers;
using JallaZa.I18N.Properties;

namespace Garrolor.Tools.NCCollector
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            var vm = new MainWindowViewModel();
            DataContext = vm;

            Loaded += async (s, e) =>
            {
                await vm.LoadAsync();
                ExceptionHandler.ShowErrorMessageBox();
            };
            Closing += (s, e) =>
            {
                // Cancel is set when the user declines, which keeps the window open and the view
                // model alive.
                e.Cancel = !MessageDialog.ShowConfirmationDialog(
                    string.Format(global::JallaZa.I18N.Properties.Resources.strConfirmMessage_CloseApplication, NCParams.AppName), null, null, null);
            };
            Closed += (s, e) =>
            {
                vm.Dispose();
            };
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var src = PresentationSource.FromVisual(this) as HwndSource;
            // The hook needs the native window handle, which exists only from OnSourceInitialized
            // on.
            src?.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // --- NCC show window ---
            if (msg == NCCParams.WM_NCC_SHOWINSTANCE)
            {
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;

                Show();
                Activate();

                // Only this message is marked handled; every other message passes on to normal
                // processing.
                handled = true;
            }

            return IntPtr.Zero;
        }
    }
}
