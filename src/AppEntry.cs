/*
 * Starts the WPF application. It registers handlers that write crash logs for unhandled
 * exceptions, calls AppCtx.Init, and then runs the message loop with MainWindow as the main
 * window.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using TeldaLio.App;
using TeldaLio.Ui;

namespace TeldaLio
{
    /// <summary>
    /// Custom entry point: installs crash handlers, initializes the context and runs the main window.
    /// </summary>
    public class AppEntry : Application
    {
        [STAThread]
        public static void Main()
        {
            var app = new AppEntry();
            app.DispatcherUnhandledException += OnUnhandled;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandled;

            // Init context
            AppCtx.Init();

            // AppCtx.Init above must run before this, since AppCtx's services are null until then.
            var win = new MainWindow();
            app.Run(win);
        }

        private static void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            CrashHandler.Write(e.Exception);
            // Marking the exception handled keeps the app running after a UI-thread exception.
            e.Handled = true;
        }

        private static void OnDomainUnhandled(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject may not be an Exception, and such objects are not logged. This
            // handler cannot stop the process from ending.
            var ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                CrashHandler.Write(ex);
            }
        }
    }
}
