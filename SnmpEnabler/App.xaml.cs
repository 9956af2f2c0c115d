/*
 * Runs the WPF application as a single instance per logon session and offers shared helpers for
 * logging, a pending-server list, and opening help or the website. At startup a named mutex
 * decides whether this is the first instance. The first instance registers an IPC remoting channel
 * that serves an ArgPasser singleton. A later instance instead calls ActivateWindow on that remote
 * object to bring the first instance's main window forward, then shuts itself down. Unhandled
 * exceptions from the AppDomain and the dispatcher are shown through ExceptionWindow, and
 * LaunchHelp caches the default browser path from the registry in a static field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Windows.Threading;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Microsoft.Win32;

namespace SnmpEnabler
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Shared across threads; every change replaces the sequence with a new one while holding
        /// _lock.
        /// </summary>
        private static IEnumerable<string> _pendingServers = Enumerable.Empty<string>();
        private static readonly object _lock = new object();
        private static readonly SnmpEnabler.ActiveDirectory.Logging _log = new SnmpEnabler.ActiveDirectory.Logging();
        private static readonly string _logContext = "App";
        /// <summary>
        /// Kept in a field so the named mutex stays open while the app runs, which lets later
        /// instances find it already existing.
        /// </summary>
        private Mutex _mutex;
        /// <summary>
        /// Cached browser executable path; while it is empty, each LaunchHelp call retries the
        /// registry lookup.
        /// </summary>
        private static string _activeBrowser = string.Empty;

        #region Public interface

        public static SnmpEnabler.ActiveDirectory.Logging Log
        {
            get { return _log; }
        }

        /// <summary>
        /// Names are deduplicated ignoring case, so adding "SRV1" and then "srv1" leaves one entry.
        /// </summary>
        public static void AddPendingServer(string svr)
        {
            lock (_lock)
            {
                _pendingServers = _pendingServers.Append(svr).Distinct(StringComparer.InvariantCultureIgnoreCase);
            }
        }


        /// <summary>
        /// Removes every entry matching svr ignoring case; a name that is not present leaves the
        /// list unchanged.
        /// </summary>
        public static void RemovePendingServer(string svr)
        {
            lock (_lock)
            {
                _pendingServers = _pendingServers.Where(x => !x.Equals(svr, StringComparison.InvariantCultureIgnoreCase));
            }
        }

        public static void LaunchHelp()
        {
            // With no anchor, the page always opens through the default handler, not the cached
            // browser.
            LaunchHelp(string.Empty);
        }

        /// <summary>
        /// landingAnchor may be null, empty, or given with or without a leading "#".
        /// </summary>
        public static void LaunchHelp(string landingAnchor)
        {
            string filename = string.Empty;

            try
            {
                if (_activeBrowser == string.Empty)
                {
                    //  Registry Entry		:		HKEY_CLASSES_ROOT\http\shell\open\command
                    RegistryKey key = null;
                    try
                    {
                        // Reads the default value of the http open command, which names the
                        // program registered for web links.
                        key = Registry.ClassesRoot.OpenSubKey("\\http\\shell\\open\\command\\");
                        if (key != null)
                        {
                            //Moslty coming as the path of the browser, along with filename and -- start page url
                            object val = key.GetValue(null);
                            if (val != null)
                            {
                                string browser = val.ToString().ToLowerInvariant().Trim();
                                Log.Debug(_logContext, "Browser string = '{0}'", browser);

                                //Expected result : "C:\Program Files (x86)\Mozilla Firefox\firefox.exe" -osint -url "%1"
                                browser = browser.Replace("\"", "");
                                Log.Debug(_logContext, "Browser string = '{0}'", browser);

                                // Example: after quote removal, 'c:\program
                                // files\browser\browser.exe -url %1' is cut just after the last
                                // ".exe", giving 'c:\program files\browser\browser.exe'.
                                if (!browser.EndsWith(".exe"))
                                {
                                    //To the exe. extension
                                    browser = browser.Substring(0, browser.LastIndexOf(".exe") + 4);
                                }
                                Log.Debug(_logContext, "Browser string = '{0}'", browser);
                                _activeBrowser = browser;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Registry failures are only logged; _activeBrowser stays empty, so the
                        // page still opens through the default handler.
                        Log.Error(_logContext, ex);
                    }
                    finally
                    {
                        // Runs whether or not the read succeeded, so the key handle is released on
                        // every path.
                        if (key != null) key.Close();
                    }
                }

                //Landing html file
                filename = System.IO.Path.GetDirectoryName(typeof(App).Assembly.Location);
                filename = System.IO.Path.Combine(filename, "SnmpEnabler.htm");

                //Convert it to URL
                filename = "file:///" + filename.Replace("\\", "/");

                //Append the specified anchor ( if specified
                if (landingAnchor == null)
                {
                    landingAnchor = string.Empty;
                }
                landingAnchor = landingAnchor.Trim();
                if (landingAnchor.Length > 0 && !landingAnchor.StartsWith("#"))
                {
                    // Example: " traps " is trimmed to "traps" and becomes "#traps".
                    landingAnchor = "#" + landingAnchor;
                }


                //If the landing anchor is specified, the browser executable is launched directly with the URL and anchor
                //Otherwise the local URL is opened with the default handler
                if( landingAnchor.Length>0 && _activeBrowser.EndsWith( ".exe" , StringComparison.InvariantCultureIgnoreCase) )
                {
                    System.Diagnostics.Process prc = new System.Diagnostics.Process();

                    // Both values are quoted so paths containing spaces reach the browser as
                    // single tokens.
                    prc.StartInfo.FileName = "\"" + _activeBrowser + "\"";
                    prc.StartInfo.Arguments = "\"" + filename + landingAnchor + "\"";
                    Log.Debug(_logContext, "Filename='{0}', arguments='{1}'", prc.StartInfo.FileName, prc.StartInfo.Arguments);

                    prc.Start();
                }
                else
                {
                    PerformLaunch(filename);
                }

            }
            catch (Exception ex)
            {
                // Any failure, including a browser that will not start, falls back to the default
                // handler once the URL has been built.
                Log.Error(_logContext, ex);
                if (filename != null && filename.Trim().Length > 0)
                {
                    PerformLaunch(filename);
                }
            }

            //Flush the log always after a help is launched
            if (Log != null)
            {
                // Flushed after both the success and the failure paths.
                Log.Flush();
            }
        }

        public static void PerformLaunch(string request)
        {
            try
            {
                // A bare string lets the shell choose the handler for the URL or file. Failures
                // are logged and not rethrown, so callers never see an exception from here.
                System.Diagnostics.Process.Start(request);
            }
            catch (Exception ex)
            {
                Log.Error(_logContext, ex);
            }
        }

        public static void LaunchValteMexWebsite()
        {
            // Passed to the shell like the help URL; an error is only logged.
            PerformLaunch(@"www.valtemex.example");
        }
        #endregion

        #region Private methods
        private static string MutexName
        {
            // The "Local\" prefix scopes the mutex to the current logon session.
            get { return @"Local\ValteMex_SNMPEnabler_Mutex"; }
        }

        private static string ChannelName
        {
            // The session id gives each session its own channel, matching the session-scoped
            // mutex.
            get { return string.Format("ValteMex_SNMPEnabler_{0}_Channel", System.Diagnostics.Process.GetCurrentProcess().SessionId); }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // True only when this call created the mutex, meaning no other instance in this
            // session has it open.
            bool owned;
            //mutex needs to be created before we check for it
            _mutex = new Mutex(false, MutexName, out owned);

            //hook up our unexpected exception handlers
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Both handlers are attached before the instance check, so failures during the handoff
            // below are reported too.
            Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;

            //mutex is not owned by this app
            if (!owned)
            {
                //activate the main window of the first instance of the app
                ArgPasser argPasser = Activator.GetObject(typeof(ArgPasser), String.Format("ipc://{0}/ArgPasser", ChannelName)) as ArgPasser;
                // The call is forwarded over IPC and runs inside the first instance.
                argPasser.ActivateWindow();

                //gracefully exit app
                Shutdown();

                // Returning before base.OnStartup keeps this instance from starting its own UI.
                return;
            }

            //this is the first app instance
            IpcChannel channel = new IpcChannel(ChannelName);
            ChannelServices.RegisterChannel(channel, false);
            // Singleton mode means a single ArgPasser serves every caller.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(ArgPasser), "ArgPasser", WellKnownObjectMode.Singleton);
            channel.StartListening(null);

            //call base
            base.OnStartup(e);
        }

        private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (e != null)
            {
                // e.Handled is left unchanged; the handler only shows the dialog.
                ShowUnhandledException(e.Exception);
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; in that case null is passed on to the
            // dialog.
            Exception ex = e.ExceptionObject as Exception;
            ShowUnhandledException(ex);

            if (e.IsTerminating)
            {
                // Shown after the exception dialog, and only when the runtime is about to end the
                // process.
                MessageBox.Show("ValteMex SNMP Enabler for Windows has encountered an errror and must close. We are sorry for the inconvenience.");
            }
        }

        private static void ShowUnhandledException(Exception ex)
        {
            ExceptionWindow.ShowExceptionDialog(ex);
        }

        /// <summary>
        /// Listens remoting call from other processes
        /// </summary>
        private class ArgPasser : MarshalByRefObject
        {
            /// <summary>
            /// Runs on a remoting thread, so the window work is queued onto the UI dispatcher
            /// rather than done here.
            /// </summary>
            public void ActivateWindow()
            {
                //running on win app
                if (Application.Current == null)
                {
                    return;
                }

                //get dispatcher
                Dispatcher dispatcher = Application.Current.Dispatcher;
                if (dispatcher == null)
                {
                    return;
                }

                //call on dispatcher
                Action action = () =>
                {
                    //get main window
                    Window mainWindow = Application.Current.MainWindow;
                    // If no main window exists yet, there is nothing to restore.
                    if (Application.Current.MainWindow == null)
                    {
                        return;
                    }

                    //restore it
                    try
                    {
                        // Restores a hidden or minimized window. Errors are swallowed so that
                        // Activate still runs.
                        mainWindow.Visibility = Visibility.Visible;
                        mainWindow.WindowState = WindowState.Normal;
                    }
                    catch
                    { }

                    //activate it
                    mainWindow.Activate();
                };
                // BeginInvoke does not wait, so the remote caller returns at once and can shut
                // down.
                dispatcher.BeginInvoke(action);
            }
        }
        #endregion
    }
}
