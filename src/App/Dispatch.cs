/*
 * Runs a callback on the WPF UI thread. It runs inline when already on that thread or when no
 * Application exists; otherwise it is queued with BeginInvoke, which returns without waiting.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace TeldaLio.App
{
    /// <summary>
    /// Helpers for marshalling background work back onto the UI thread.
    /// </summary>
    public static class Dispatch
    {
        public static void OnUi(Action action)
        {
            if (action == null) return;
            Application app = Application.Current;
            if (app == null)
            {
                // With no Application, the action runs synchronously on the caller's thread.
                action();
                return;
            }
            Dispatcher d = app.Dispatcher;
            if (d.CheckAccess())
            {
                action();
            }
            else
            {
                d.BeginInvoke(DispatcherPriority.Normal, action);
            }
        }
    }
}
