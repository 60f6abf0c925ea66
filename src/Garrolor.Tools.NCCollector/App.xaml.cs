/*
 * Keeps one instance running through a named mutex. A second launch broadcasts WM_NCC_SHOWINSTANCE
 * so the running window comes forward, then exits with code 1. The first instance initializes the
 * settings, hooks unhandled dispatcher exceptions and writes start and exit markers to the log.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Garrolor.Tools.NCCollector.Helpers;
using JallaZa.Helpers;

namespace Garrolor.Tools.NCCollector
{
    public partial class App : Application
    {
        private static Mutex _MutexInstance = null;

        public App()
        {
            AppSettings.ApplicationType = ApplicationTypeEnum.WPF;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            _MutexInstance = new Mutex(true, "NCCollector", out var createdNew);
            if (!createdNew)
            {
                // HWND_BROADCAST posts to every top-level window, and the MainWindow WndProc hook
                // of the running instance picks the message up.
                PInvoker.PostMessage((IntPtr)PInvoker.HWND_BROADCAST, NCCParams.WM_NCC_SHOWINSTANCE, IntPtr.Zero, IntPtr.Zero);
                Environment.Exit(1);
            }
            else
            {
                base.OnStartup(e);
                NCApplication.Initialize<NCCSettings>(true);

                DispatcherUnhandledException += App_DispatcherUnhandledException;
                ExceptionHandler.LogFile("▃▃▃▃▃▃▃▃ NC Collector Start ▃▃▃▃▃▃▃▃", true);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);

            _MutexInstance?.Dispose();
            Thread.Sleep(300);
            ExceptionHandler.LogFile("▇▇▇▇▇▇▇▇ NC Collector Exit ▇▇▇▇▇▇▇▇" + Environment.NewLine, true);
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Handled is left false, so after the message box WPF still treats the exception as
            // unhandled.
            MessageBoxEx.Show("Unexpected Exception" + Environment.NewLine + e.Exception.Message, "Unexpected Error", null);
        }
    }
}
