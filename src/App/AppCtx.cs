/*
 * Holds process-wide state as static properties. Init builds the session store, then the API
 * client on top of it, then the VPN controller on top of the client, so Init must run before any
 * of them is used. Setting Account, SelectedLine, AppConfig or Lines stores the value and raises
 * the matching event through Dispatch.OnUi, so listeners run on the UI thread. The selected line's
 * id is also written to Prefs, and SavedLineId reads it back after a restart.
 */
using System;
using System.Collections.Generic;
using TeldaLio.Model;
using TeldaLio.Net;
using TeldaLio.Vpn;

namespace TeldaLio.App
{
    /// <summary>
    /// Application-level context: services, account, selected line, config and line list.
    /// </summary>
    public static class AppCtx
    {
        public static ApiClient Api { get; private set; }
        public static SessionStore Session { get; private set; }
        public static VpnController Vpn { get; private set; }

        // Observable events
        public static event Action AccountChanged;
        public static event Action SelectedLineChanged;
        public static event Action AppConfigChanged;
        public static event Action LinesChanged;

        public static void Init()
        {
            Session = new SessionStore();
            Api = new ApiClient(Session);
            Vpn = new VpnController(Api);
        }

        private static Account _account;
        public static Account Account
        {
            get { return _account; }
            set { _account = value; Raise(AccountChanged); }
        }

        private static Line _selectedLine;
        public static Line SelectedLine
        {
            get { return _selectedLine; }
            set
            {
                _selectedLine = value;
                // Only a line with a non-empty id is saved. Setting null keeps the earlier saved
                // id, so SavedLineId still returns the last real selection.
                if (value != null && !string.IsNullOrEmpty(value.Id))
                {
                    Prefs.Set("selected_line_id", value.Id);
                }
                Raise(SelectedLineChanged);
            }
        }

        private static AppConfigData _appConfig;
        public static AppConfigData AppConfig
        {
            get { return _appConfig; }
            set { _appConfig = value; Raise(AppConfigChanged); }
        }

        private static List<Line> _lines = new List<Line>();
        public static List<Line> Lines
        {
            get { return _lines; }
            // A null assignment becomes an empty list, so readers of Lines never need a null
            // check.
            set { _lines = value ?? new List<Line>(); Raise(LinesChanged); }
        }

        private static long _nodesVersion;
        public static long NodesVersion
        {
            get { return _nodesVersion; }
            // Unlike the other properties, changing this value raises no event.
            set { _nodesVersion = value; }
        }

        public static string SavedLineId()
        {
            return Prefs.Get("selected_line_id", "");
        }

        private static void Raise(Action ev)
        {
            // An event with no subscribers is null, so nothing is queued to the UI thread.
            if (ev == null) return;
            Dispatch.OnUi(ev);
        }
    }
}
