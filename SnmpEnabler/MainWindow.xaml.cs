/*
 * Main window of the tool: it collects target addresses, credentials and SNMP host rules, runs the
 * work through SnmpEnablerController and shows its progress. btnStart_Click runs ValidateInputs,
 * and Start then builds an engine settings object with PrepareSettings and hands it to the
 * controller. The controller reports back through StatusUpdate, which queues each entry onto the
 * UI dispatcher; UpdateUILog then shows it, logs it and, on ProcessFinished, unlocks the UI. The
 * flags _processStarted and _isProcessRunning are shared by the start, cancel, rerun and closing
 * paths. _closeReason is set by the close button and the WndProc hook, and OnClosing reads it to
 * refuse a user close while work runs. Settings are loaded in OnInitialized and saved in OnClosed
 * and btnOk_Click, and Window_Loaded adds web tabs from the WebBug manifest.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using SnmpEnabler.Controls;
using SnmpEnablerEngine;
using System.Runtime.InteropServices;
using SnmpEnabler.Controls.EditableListBox;
using SnmpEnabler.Helpers;
using System.Windows.Navigation;

namespace SnmpEnabler
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Win32 index of the window style value and its maximize-box bit, used by
        /// DisableMaximizeButton to clear that bit.
        /// </summary>
        const int GWL_STYLE = -16;
        const int WS_MAXIMIZEBOX = 0x10000;
        private static readonly string _logContext = "MainWindow";

        /// <summary>
        /// Why the window is closing. OnClosing refuses a close only for User while a process runs;
        /// EndTask is the default, so a close that is not attributed to the user goes through.
        /// </summary>
        private enum CloseReason
        {
            EndTask,
            Logoff,
            User
        }

        /// <summary>
        /// Drag state for the custom title bar. MouseDown sets it, MouseMove reads it and MouseUp
        /// clears it; the offset is the cursor position inside the window at press time.
        /// </summary>
        private bool _movingWindow = false;
        private Point _movingOffset;
        /// <summary>
        /// _processStarted decides whether Start and Rerun act as start or cancel, and Cancel
        /// clears it at once. _isProcessRunning stays true until the controller reports
        /// ProcessFinished, so closing stays blocked after a cancel request until the work actually
        /// ends.
        /// </summary>
        private bool _processStarted = false;
        private bool _isProcessRunning = false;
        /// <summary>
        /// Created in OnInitialized with StatusUpdate as its progress callback; it must exist
        /// before any Start call.
        /// </summary>
        SnmpEnablerController _controller;
        /// <summary>
        /// Read and reset by OnClosing; set by the close button, the WndProc hook and session-end
        /// messages.
        /// </summary>
        private CloseReason _closeReason = CloseReason.EndTask;

        /// <summary>
        /// Both imports bind to the 32-bit GetWindowLong/SetWindowLong entry points and pass the
        /// style as an int.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("User32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLongPtr(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Target opened by RateAndReviewClick; when a manifest exists, Window_Loaded replaces it
        /// with the URL of the first action item.
        /// </summary>
        private string swlogoLink = "http://www.valtemex.com";

        /// <summary>
        /// Errors from InitializeComponent are shown in a dialog instead of thrown, and the
        /// constructor still goes on to position the window. The WndProc hook is added on Loaded,
        /// when the window's HwndSource exists, so session-end and system-close messages can set
        /// _closeReason.
        /// </summary>
        public MainWindow()
        {
            try
            {
                this.InitializeComponent();
                this.Loaded += (x, y) => ((HwndSource)PresentationSource.FromDependencyObject(this)).AddHook(WndProc);
            }
            catch (Exception exception)
            {
                ExceptionWindow.ShowExceptionDialog(exception);
            }

            // Uses the position saved by OnClosed when RestoreWindowLoc is on; otherwise uses a
            // fixed 200,200 start point.
            if (Settings.RestoreWindowLoc)
            {
                this.Left = Settings.WindowX;
                this.Top = Settings.WindowY;
            }
            else
            {
                this.Left = 200;
                this.Top = 200;
            }

            // Sets the log file location before the trace level is applied.
            SetLoggingPath();
            // The stored int is cast to TraceLevel. LoadSettings lists the enum values in order,
            // so a combo index equals the enum value; for example, index 2 is Warning.
            SnmpEnabler.ActiveDirectory.Logging.SetTraceLevel((System.Diagnostics.TraceLevel)Settings.LoggingLevel);
        }

        #region Events
        /// <summary>
        /// The native handle first exists at this point, so the maximize bit can be cleared here
        /// and not in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            DisableMaximizeButton();
        }

        /// <summary>
        /// Caps the main border at the usable screen height on every measure pass, so the content
        /// cannot grow past the screen.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            brdMain.MaxHeight = this.GetAvailableScreenHeight();
            return base.MeasureOverride(availableSize);
        }

        /// <summary>
        /// Runs before Loaded. It creates the controller, starts WebBug only if no manifest is
        /// loaded yet, and fills the settings controls.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            _controller = new SnmpEnablerController(this.StatusUpdate);
            if (!WebBug.HasManifest)
            {
                SnmpEnabler.WebBug.Initialize();
            }

            LoadSettings();
        }

        /// <summary>
        /// Saves the window position, the device history, the host mode and the allowed-host list,
        /// which is serialized as an ObservableCollection&lt;string&gt;. Logs are then flushed so
        /// the closing entry reaches the file.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            Settings.WindowX = (int)this.Left;
            Settings.WindowY = (int)this.Top;
            Settings.LastUsedDevices = ecbIPAdreses.SerializeItemsToString();

            Settings.AllowSNMPFromAnyHost = rbAllowAllHosts.IsChecked.Value;
            Settings.AllowedHosts = SerializationHelper.SerializeObject<ObservableCollection<string>>(this.elbHosts.Items);
            Settings.SaveSettings();

            //flush logs to file
            App.Log.Debug(_logContext, "Close App -----------------------------------");
            App.Log.Flush();
            System.Diagnostics.Trace.Flush();

            base.OnClosed(e);
        }

        /// <summary>
        /// Writes a per-user log file path under LocalApplicationData into the in-memory
        /// LogFilePath app setting.
        /// </summary>
        private void SetLoggingPath()
        {
            string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            ConfigurationManager.AppSettings["LogFilePath"] = Path.Combine(folderPath, "ValteMex\\SNMPEnabler\\SNMPEnabler.log");
        }

        /// <summary>
        /// Marks the close as user-initiated, so OnClosing can refuse it while a process is
        /// running.
        /// </summary>
        private void MainWindowControls_CloseClicked(object sender, RoutedEventArgs e)
        {
            _closeReason = CloseReason.User;
            Close();
        }

        private void MainWindowControls_HelpClicked(object sender, RoutedEventArgs e)
        {
            App.LaunchHelp();
        }

        private void MainWindowControls_MinimizeClicked(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Only the left button starts a drag. Mouse capture on the title text keeps MouseMove
        /// events arriving when the cursor leaves the header; if capture fails, no drag starts.
        /// </summary>
        private void windowHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            if (!tbWindowTitle.CaptureMouse())
            {
                return;
            }

            _movingWindow = true;
            this._movingOffset = e.GetPosition(this);
        }

        /// <summary>
        /// The window's new top-left is the mouse point minus the grab offset. For example, a mouse
        /// point of (500,300) with an offset of (40,10) gives (460,290). SnapToScreenEdge then
        /// adjusts it with a threshold of 20, and the window moves only if the result differs from
        /// its current position.
        /// </summary>
        private void windowHeader_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_movingWindow)
            {
                return;
            }

            Point pos = this.GetMousePosition();
            pos.X -= this._movingOffset.X;
            pos.Y -= this._movingOffset.Y;
            Point newPos = this.SnapToScreenEdge(20, pos);

            if ((newPos.X != this.Left) || (newPos.Y != this.Top))
            {
                this.Left = newPos.X;
                this.Top = newPos.Y;
            }
        }

        /// <summary>
        /// Ends the drag and releases capture, then recomputes the height cap for the window's new
        /// position.
        /// </summary>
        private void windowHeader_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _movingWindow = false;
            tbWindowTitle.ReleaseMouseCapture();
            brdMain.MaxHeight = this.GetAvailableScreenHeight();
        }

        /// <summary>
        /// Builds a tab header panel holding the text and a badge image. panel.Tag keeps the raw
        /// text so tcTabs_SelectionChanged can recover it later. The image is Hidden rather than
        /// Collapsed when not shown, so it keeps its space. With no image, and in the default case,
        /// the text gets a 20 margin and the image is pulled 23 left with an 8 bottom margin, which
        /// sets the badge over the right end of the text area.
        /// </summary>
        private UIElement GetTabItemHeader(string text, bool showNewImage, BitmapImage newImage, WebBug.TextRelation textRelation)
        {
            StackPanel panel = new StackPanel();
            Image tabHeaderUpdateImage = new Image();
            TextBlock tabHeaderText = new TextBlock(new Run(text));

            panel.Tag = text;
            panel.Margin = new Thickness(-2.0);
            panel.Orientation = System.Windows.Controls.Orientation.Vertical;

            tabHeaderText.Foreground = Brushes.WhiteSmoke;
            tabHeaderText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            tabHeaderText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;

            tabHeaderUpdateImage.Stretch = Stretch.None;
            tabHeaderUpdateImage.SnapsToDevicePixels = true;
            tabHeaderUpdateImage.Source = newImage;
            tabHeaderUpdateImage.Visibility = showNewImage ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

            // textRelation decides the order and orientation of the two children; Overlay puts the
            // image above the text in a vertical stack.
            if (newImage != null)
            {
                switch (textRelation)
                {
                    case WebBug.TextRelation.ImageRightOfText:
                        panel.Orientation = System.Windows.Controls.Orientation.Horizontal;
                        tabHeaderText.Margin = new Thickness(20.0);
                        tabHeaderUpdateImage.Margin = new Thickness(-23.0, 0, 0, 8.0);
                        tabHeaderUpdateImage.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                        tabHeaderUpdateImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;

                        panel.Children.Add(tabHeaderText);
                        panel.Children.Add(tabHeaderUpdateImage);
                        break;
                    case WebBug.TextRelation.ImageLeftOfText:
                        panel.Orientation = System.Windows.Controls.Orientation.Horizontal;
                        panel.Children.Add(tabHeaderUpdateImage);
                        panel.Children.Add(tabHeaderText);
                        break;
                    case WebBug.TextRelation.Overlay:
                        panel.Orientation = System.Windows.Controls.Orientation.Vertical;
                        panel.Children.Add(tabHeaderUpdateImage);
                        panel.Children.Add(tabHeaderText);
                        break;
                    case WebBug.TextRelation.ImageBelowText:
                        panel.Orientation = System.Windows.Controls.Orientation.Vertical;
                        panel.Children.Add(tabHeaderText);
                        panel.Children.Add(tabHeaderUpdateImage);
                        break;
                    default:
                        panel.Orientation = System.Windows.Controls.Orientation.Horizontal;
                        tabHeaderText.Margin = new Thickness(20.0);
                        tabHeaderUpdateImage.Margin = new Thickness(-23.0, 0, 0, 8.0);
                        tabHeaderUpdateImage.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                        tabHeaderUpdateImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;

                        panel.Children.Add(tabHeaderText);
                        panel.Children.Add(tabHeaderUpdateImage);
                        break;
                }
            }
            else
            {
                panel.Orientation = System.Windows.Controls.Orientation.Horizontal;
                tabHeaderText.Margin = new Thickness(20.0);
                tabHeaderUpdateImage.Margin = new Thickness(-23.0, 0, 0, 8.0);
                tabHeaderUpdateImage.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                tabHeaderUpdateImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;

                panel.Children.Add(tabHeaderText);
                panel.Children.Add(tabHeaderUpdateImage);
            }

            return panel;
        }

        /// <summary>
        /// Switches to software rendering if the setting asks for it, builds the manifest tabs,
        /// opens the settings tab if the wizard flag is set, and restores the device history and
        /// host settings.
        /// </summary>
        void Window_Loaded(object sender, RoutedEventArgs args)
        {
            if (Settings.SoftwareGraphicsOverride)
            {
                HwndSource hwndSource = PresentationSource.FromVisual(this) as HwndSource;
                HwndTarget hwndTarget = hwndSource.CompositionTarget;

                hwndTarget.RenderMode = RenderMode.SoftwareOnly;
            }

            if (WebBug.HasManifest)
            {
                string title = string.Empty;
                string url = string.Empty;
                // The loop breaks after one pass, so only the first action item supplies the title
                // and the link.
                foreach (KeyValuePair<string, WebBug.WebAction> kvp in WebBug.ActionItems)
                {
                    title = kvp.Value.Title;
                    url = kvp.Value.Url;
                    break;
                }

                // An empty title hides the share/rate grid and leaves swlogoLink unchanged.
                if (!String.IsNullOrEmpty(title))
                {
                    swlogoLink = url;
                }
                else
                {
                    this.shareRateThisProductGrid.Visibility = System.Windows.Visibility.Collapsed;
                }

                // Descriptor for TabItem.IsSelected, used to attach a one-time value-changed
                // handler to each new tab.
                DependencyPropertyDescriptor dpDesc = DependencyPropertyDescriptor.FromProperty(TabItem.IsSelectedProperty, typeof(TabItem));
                WebBug.WebImage newImage = WebBug.GetImage("tabheadernew");
                foreach (KeyValuePair<string, WebBug.TabInfo> kvp in WebBug.TabItems)
                {
                    TabItem tabItem = new TabItem();
                    // Shows the "new" badge only when the tab was updated after the user last
                    // viewed it and the badge image exists.
                    if ((kvp.Value.LastUpdated > Settings.DateTabLastViewed(kvp.Key)) && (newImage.Image != null))
                    {
                        tabItem.Header = GetTabItemHeader(kvp.Key, true, newImage.Image, newImage.TextRelation);
                    }
                    else
                    {
                        tabItem.Header = GetTabItemHeader(kvp.Key, false, null, WebBug.TextRelation.Overlay);
                    }

                    Uri uri = new Uri(kvp.Value.Url, UriKind.Absolute);
                    WebContentControl webContent = new WebContentControl();

                    // The handler starts as null so the lambda can refer to itself and detach. The
                    // page therefore loads only on the first IsSelected change, not at startup and
                    // not on later reselection.
                    EventHandler handler = null;
                    handler = (object o, EventArgs e) =>
                    {
                        dpDesc.RemoveValueChanged(tabItem, handler);
                        webContent.LoadUrl(uri.ToString());
                    };
                    tabItem.Content = webContent;
                    // A Ctrl+click opens the tab's URL outside the app; a plain click returns
                    // early and the tab is selected as usual.
                    tabItem.PreviewMouseLeftButtonDown += (object o, MouseButtonEventArgs e) =>
                    {
                        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
                        {
                            return;
                        }

                        System.Diagnostics.Process.Start(uri.ToString());
                    };
                    // IsDynamic marks manifest tabs for tcTabs_SelectionChanged and
                    // tcTabs_MouseUp.
                    tabItem.Tag = new TabItemDescriptor { IsDynamic = true };
                    // Each tab is inserted at index 2, so later tabs push earlier ones right.
                    // Items A then B end up ordered B, A after the first two fixed tabs.
                    tcTabs.Items.Insert(2, tabItem);

                    dpDesc.AddValueChanged(tabItem, handler);
                }
            }
            else
            {
                this.imgSwLogo.ToolTip = "www.valtemex.com";
                this.swlogoLink = "http://www.valtemex.com";
            }

            // The settings tab is selected through the dispatcher, after Loaded finishes.
            if (Settings.ShowWizard)
            {
                LaunchConfigDlgOnStartUp();
            }

            // Restores the device list and host list saved by OnClosed; the host mode radio is set
            // from the inverted AllowSNMPFromAnyHost flag.
            this.ecbIPAdreses.DeserializeItemsFromString(Settings.LastUsedDevices);
            this.rbAllowTheseHosts.IsChecked = !Settings.AllowSNMPFromAnyHost;
            this.elbHosts.DeserializeItemsFromString(Settings.AllowedHosts);

            resultsFilter.ItemSelected += resultsFilter_ItemSelected;
            App.Log.Debug(_logContext, "Application started--------------------------");
        }

        /// <summary>
        /// BeginInvoke defers the tab switch until the current dispatcher work, including this
        /// Loaded handler, completes.
        /// </summary>
        private void LaunchConfigDlgOnStartUp()
        {
            Dispatcher.BeginInvoke(new Action(LaunchConfigDlgOnStartUpSync));
        }

        private void LaunchConfigDlgOnStartUpSync()
        {
            tcTabs.SelectedItem = tiSettings;
        }

        /// <summary>
        /// Looks for an open AboutWindow among the application's windows; it activates one if
        /// found, or else opens a new modal one.
        /// </summary>
        private void miAbout_Click(object sender, RoutedEventArgs e)
        {
            AboutWindow window = null;
            if (Application.Current.Windows != null)
            {
                foreach (Window item in Application.Current.Windows)
                {
                    window = item as AboutWindow;
                    if (window != null)
                    {
                        break;
                    }
                }
            }

            if (window == null)
            {
                window = new AboutWindow();
                window.ShowDialog();
            }
            else
            {
                window.Activate();
                window.BringIntoView();
            }
        }

        /// <summary>
        /// A user close during a run is cancelled with a warning. _closeReason is reset to EndTask,
        /// so the next close not marked as a user close goes through. Otherwise share counts are
        /// sent before base closing.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (_isProcessRunning && _closeReason == CloseReason.User)
            {
                ShowStopWarningMessage();
                e.Cancel = true;
                _closeReason = CloseReason.EndTask;
                return;
            }

            WebBug.SendShareCounts();
            base.OnClosing(e);
        }

        private static void ShowStopWarningMessage()
        {
            MessageBox.Show("Installation of the SNMP Service is still running on some of the remote machines.\nCancel the operation before closing the application.",
                "Installation in process",
                MessageBoxButton.OK,
                MessageBoxImage.Exclamation);
        }
        #endregion Events

        /// <summary>
        /// The Help command and the help button both call App.LaunchHelp.
        /// </summary>
        private void Window_Help_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            App.LaunchHelp();
        }

        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.PerformLaunch(@"http://www.valtemex.com/?CMP=PRD-X-SWI-PAFT-X-SWHP");
        }

        /// <summary>
        /// SelectionChanged is a bubbling routed event, so selections in nested list or combo
        /// controls also arrive here; GetTabItemFromList keeps only TabItem entries. On a dynamic
        /// tab, the header text comes from panel.Tag, or failing that from the last TextBlock
        /// child. The header is rebuilt without the badge, and the trimmed, lowercased text is
        /// marked as viewed.
        /// </summary>
        private void tcTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TabControl tabControl = sender as TabControl;
            if (tabControl != null)
            {
                if (tabControl.Name == "tcTabs")
                {
                    string tabHeaderText = string.Empty;
                    TabItem tabItem = GetTabItemFromList(e.AddedItems);
                    TabItemDescriptor tabItemDescriptor = null;
                    if (tabItem != null)
                    {
                        tabItemDescriptor = tabItem.Tag as TabItemDescriptor;
                    }

                    if (tabItemDescriptor != null)
                    {
                        if (tabItemDescriptor.IsDynamic)
                        {
                            StackPanel panel = tabItem.Header as StackPanel;
                            if (panel != null)
                            {
                                if ((panel.Tag != null) && (panel.Tag is string))
                                {
                                    tabHeaderText = panel.Tag.ToString();
                                }
                                else
                                {
                                    foreach (UIElement item in panel.Children)
                                    {
                                        TextBlock tb = item as TextBlock;
                                        if (tb != null)
                                        {
                                            tabHeaderText = tb.Text;
                                        }
                                    }
                                }

                                if (tabHeaderText.Trim().Length > 0)
                                {
                                    tabItem.Header = GetTabItemHeader(tabHeaderText, false, null, WebBug.TextRelation.Overlay);
                                }
                            }
                            else
                            {
                                // A non-panel header uses its ToString() as the key text.
                                tabHeaderText = tabItem.Header.ToString();
                            }

                            string key = tabHeaderText.Trim().ToLowerInvariant();
                            if (key.Length > 0)
                            {
                                Settings.MarkTabAsViewed(key);
                            }
                        }
                    }
                }
            }

            // The gear icon is updated on every selection change that reaches this handler: active
            // image on the settings tab, inactive image otherwise.
            string onSettingsTabImgPath = "pack://application:,,,/SnmpEnabler;component/Images/gear2.png";
            string onNormalTabImgPath = "pack://application:,,,/SnmpEnabler;component/Images/gear_inactive.png";

            if (tcTabs.SelectedItem != null)
            {
                if (((TabItem)tcTabs.SelectedItem).Name == "tiSettings")
                {
                    imgSettingsGear.Source = new BitmapImage(new Uri(onSettingsTabImgPath));
                }
                else
                {
                    imgSettingsGear.Source = new BitmapImage(new Uri(onNormalTabImgPath));
                }
            }
        }

        /// <summary>
        /// Returns the first TabItem in the list, or null for a null list or one without tabs.
        /// </summary>
        private TabItem GetTabItemFromList(IList list)
        {
            if (list == null)
            {
                return null;
            }

            foreach (object item in list)
            {
                TabItem tabItem = item as TabItem;
                if (tabItem != null)
                {
                    return tabItem;
                }
            }

            return null;
        }


        /// <summary>
        /// Ignores events with no Uri and hands the rest to App.PerformLaunch.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            if ((e != null) && (e.Uri != null))
            {
                App.PerformLaunch(e.Uri.ToString());
            }
        }

        /// <summary>
        /// Reads the style, clears only the maximize-box bit and writes the style back. A style
        /// with bits 0x10000 and others set keeps the others and loses 0x10000.
        /// </summary>
        private void DisableMaximizeButton()
        {

            var hwnd = new WindowInteropHelper(this).Handle;
            int windowStyle = GetWindowLongPtr(hwnd, GWL_STYLE);
            SetWindowLongPtr(hwnd, GWL_STYLE, windowStyle & ~WS_MAXIMIZEBOX);

        }

        #region Controller
        /// <summary>
        /// Checks run in a fixed order: address, executable file when UsePsExec is on, login,
        /// password, then at least one host when only listed hosts are allowed. The first failure
        /// shows one message and returns false.
        /// </summary>
        private bool ValidateInputs()
        {
            string ipInput = string.Empty;
            bool isFile = false;
            GetSelectedIpListEntry(out ipInput, out isFile);
            if (string.IsNullOrEmpty(ipInput))
            {
                ShowErrorMessageBox("IP Addresses cannot be empty", "Error");
                return false;
            }
            else
            {
                if (!IsValidHost(ipInput, isFile))
                {
                    return false;
                }
            }

            if (Settings.UsePsExec && !File.Exists(Settings.PsExecPath))
            {
                ShowErrorMessageBox("PSExec cannot be found at the specified location.", "Error");
                return false;
            }

            if (string.IsNullOrEmpty(tbLogin.Text))
            {
                ShowErrorMessageBox("Login cannot be empty", "Error");
                return false;
            }

            if (string.IsNullOrEmpty(tbPassword.Password))
            {
                ShowErrorMessageBox("Password cannot be empty", "Error");
                return false;
            }

            if (this.rbAllowTheseHosts.IsChecked == true && this.elbHosts.Items.Count < 1)
            {
                ShowErrorMessageBox("Please add at least one host to accepted hosts", "Error");
                return false;
            }

            return true;
        }

        /// <summary>
        /// A parse exception, an input longer than 256 characters or an empty parse result each
        /// fail with a message. Length is checked after parsing, so a bad address reports the parse
        /// message first. An empty result gives a file-specific message when the input is a file,
        /// and a null result passes.
        /// </summary>
        private bool IsValidHost(string hostIp, bool isFile)
        {
            string[] ips = null;
            try
            {
                ips = IPParser.GetIPs(hostIp, isFile);
            }
            catch (System.Exception)
            {
                ShowErrorMessageBox(string.Format("Address {0} is not a valid IP address. Please see the documentation to find the list of possible inputs.", hostIp), "Error");
                return false;
            }

            if (hostIp.Length > 256)
            {
                ShowErrorMessageBox("Hostname is too long", "Error");
                return false;
            }

            if (ips != null && ips.Length <= 0)
            {
                if (!isFile)
                {
                    ShowErrorMessageBox(string.Format("Address {0} is not a valid IP address. Please see the documentation to find the list of possible inputs.", hostIp), "Error");
                }
                else
                {
                    ShowErrorMessageBox(string.Format("File {0} does not contain any valid IP address. Please see the documentation to find the list of possible inputs.", hostIp), "Error");
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Each validation error is logged as a warning and shown in a modal box owned by this
        /// window.
        /// </summary>
        private void ShowErrorMessageBox(string text, string caption)
        {
            App.Log.Warning(_logContext, text);
            MessageBox.Show(this, text, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// A selected string item wins over the typed text. ecbIPAdreses.IsFile decides whether the
        /// chosen text is treated as a file path.
        /// </summary>
        private void GetSelectedIpListEntry(out string ipInput, out bool isFilePath)
        {
            ipInput = string.Empty;
            isFilePath = false;
            if ((ecbIPAdreses.SelectedItem != null) && (ecbIPAdreses.SelectedItem is string))
            {
                ipInput = (string)ecbIPAdreses.SelectedItem;
            }
            else
            {
                ipInput = this.ecbIPAdreses.Text;
            }

            if (this.ecbIPAdreses.IsFile(ipInput))
            {
                isFilePath = true;
            }
        }

        /// <summary>
        /// Signature used with Dispatcher.BeginInvoke in StatusUpdate.
        /// </summary>
        private delegate void UpdateLogHandler(ResultsFilter logControl, ProcessLogEntry logItem);

        /// <summary>
        /// The same button starts a run, or cancels it while _processStarted is set.
        /// </summary>
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            if (_processStarted)
            {
                Cancel();
            }
            else
            {
                if (ValidateInputs())
                {
                    Start(null);
                }
            }
        }

        /// <summary>
        /// Only requests cancellation through the controller flag. _isProcessRunning stays true,
        /// and the UI is unlocked later by the ProcessFinished entry.
        /// </summary>
        private void Cancel()
        {
            App.Log.Debug(_logContext, "Canceling work process");
            _processStarted = false;
            _controller.CancelationPending = true;
            this.btnRerunAllFailed.IsEnabled = false;
        }

        /// <summary>
        /// A null or empty ips value means the entry box is used, and its text is added to the
        /// history. A non-empty value is a semicolon-joined list from rerun. Start stops silently
        /// if CheckPsExecLicense refuses. Otherwise it clears old results, locks the settings tab
        /// and the navigation buttons, and both action buttons read Cancel until ProcessFinished.
        /// </summary>
        private void Start(string ips)
        {
            if (!CheckPsExecLicense()) 
            {
                return;
            }

            App.Log.Debug(_logContext, "Starting work process");
            this.resultsFilter.ClearAll();
            if (string.IsNullOrEmpty(ips))
            {
                this.ecbIPAdreses.AddItem();
            }

            var settings = PrepareSettings(ips);

            this.btnStart.Content = "Cancel";
            this.btnRerunAllFailed.IsEnabled = true;
            this.btnRerunAllFailed.Content = "Cancel";
            _isProcessRunning = true;
            _controller.Start(settings);
            _processStarted = true;

            this.resultsFilter.IsFilteringAviable = false;
            this.btnGoBackToEntryView.IsEnabled = false;
            this.tiSettings.IsEnabled = false;

            this.imgProcIndicator.Visibility = System.Windows.Visibility.Visible;
            this.btnViewResults.IsEnabled = false;

            ShowResultsPanel();
        }

        /// <summary>
        /// Shows the entry panel in grid row 0 and hides the results panel.
        /// </summary>
        private void ShowDeviceEntryPanel()
        {
            this.EntryPanel.Visibility = System.Windows.Visibility.Visible;
            this.ResultsPanel.Visibility = System.Windows.Visibility.Collapsed;
            this.EntryPanel.SetValue(Grid.RowProperty, 0);
            this.btnStart.Focus();
        }

        /// <summary>
        /// Shows the results panel in grid row 0 and hides the entry panel.
        /// </summary>
        private void ShowResultsPanel()
        {
            this.EntryPanel.Visibility = System.Windows.Visibility.Collapsed;
            this.ResultsPanel.Visibility = System.Windows.Visibility.Visible;
            this.ResultsPanel.SetValue(Grid.RowProperty, 0);
            resultsFilter.SetFocus();
        }

        /// <summary>
        /// Builds the engine settings from the UI. A login with a backslash is split into domain
        /// and user; "CORP\admin" gives domain "CORP" and login "admin". Without a backslash, the
        /// domain is empty. The thread count and two timeouts come from app settings, and a missing
        /// or non-integer value falls back to 10, 10000 and 240000.
        /// </summary>
        private SnmpEnablerEngine.Settings PrepareSettings(string ips)
        {
            var snmpConfigurationSettings = new SNMPConfigurationSettings
            {
                AcceptAnyHosts = this.rbAllowAllHosts.IsChecked.Value,
                CommunityString = this.tbRoCommunityString.Text
            };

            // Copies every entry of the host list, even when any host is accepted.
            snmpConfigurationSettings.PermittedHosts.AddRange(this.elbHosts.Items);
            string domain = "";
            string login = "";
            if (tbLogin.Text.Contains("\\"))
            {
                string[] parts = tbLogin.Text.Split('\\');
                domain = parts[0];
                login = parts[1];
            }
            else
            {
                login = tbLogin.Text;
            }

            string ipInput = string.Empty;
            bool isFilePath = false;
            // With no rerun list, the address comes from the same selection logic ValidateInputs
            // used.
            if (string.IsNullOrEmpty(ips))
            {
                GetSelectedIpListEntry(out ipInput, out isFilePath);
            }
            else
            {
                ipInput = ips;
            }

            var appSettings = ConfigurationManager.AppSettings;
            int threadsCount;
            if (!int.TryParse(appSettings["ThreadsCount"], out threadsCount))
            {
                threadsCount = 10;
            }

            int serviceStartTimeout;
            if (!int.TryParse(appSettings["ServiceStartTimeout"], out serviceStartTimeout))
            {
                serviceStartTimeout = 10 * 1000;
            }

            int remoteProcessTimeout;
            if (!int.TryParse(appSettings["RemoteProcessTimeout"], out remoteProcessTimeout))
            {
                remoteProcessTimeout = 240 * 1000;
            }

            var settings = new SnmpEnablerEngine.Settings
            {
                IPInput = ipInput,
                IsIpFromFile = isFilePath,
                ExecutorType = Settings.UsePsExec ? CommandExecutorType.PSE : CommandExecutorType.WMI,
                SNMPConfigurationSettings = snmpConfigurationSettings,
                Domain = domain,
                Login = login,
                Password = tbPassword.Password,
                ExecutorPath = Settings.PsExecPath,
                Timeout = Settings.ConnectionTimeOut,
                AdminSharePath = appSettings["AdminShare"],
                ThreadsCount = threadsCount,
                ServiceStartTimeout = serviceStartTimeout,
                RemoteProcessTimeout = remoteProcessTimeout
            };

            // Adds saved per-OS installation paths only when that setting is non-empty.
            if (!string.IsNullOrEmpty(Settings.OsInstallationPathes))
            {
                settings.InstallSharePaths.AddRange(SerializationHelper.DeserializeObject<ObservableCollection<InstallationPathOSData>>(Settings.OsInstallationPathes).ToList());
            }

            return settings;
        }

        /// <summary>
        /// Queues the entry onto the results control's dispatcher, so UpdateUILog runs on the UI
        /// thread whatever thread calls this, and the caller does not wait.
        /// </summary>
        private void StatusUpdate(ProcessLogEntry entry)
        {
            this.resultsFilter.Dispatcher.BeginInvoke(new UpdateLogHandler(UpdateUILog), this.resultsFilter, entry);
        }

        /// <summary>
        /// Entries with status None are logged but not listed. ProcessFinished clears both run
        /// flags and restores the buttons and panels. Rerun stays enabled only when filtering is
        /// available and at least one IP failed.
        /// </summary>
        private void UpdateUILog(ResultsFilter logControl, ProcessLogEntry entry)
        {
            if (entry.Status != ProcessLogStatus.None)
            {
                logControl.Add(entry);
            }

            UpdateLog(entry);

            if (entry.Status == ProcessLogStatus.ProcessFinished)
            {
                _isProcessRunning = false;
                _processStarted = false;
                this.btnRerunAllFailed.IsEnabled = true;
                this.btnStart.Content = "Start";
                this.btnRerunAllFailed.Content = "Re-run Failed";

                this.btnGoBackToEntryView.IsEnabled = true;
                this.tiSettings.IsEnabled = true;
                this.imgProcIndicator.Visibility = System.Windows.Visibility.Collapsed;
                this.btnViewResults.IsEnabled = true;

                if (!this.resultsFilter.IsFilteringAviable)
                {
                    this.btnRerunAllFailed.IsEnabled = false;
                }
                else
                {
                    if (this.resultsFilter.FailedIps.Count > 0)
                    {
                        this.btnRerunAllFailed.IsEnabled = true;
                    }
                    else
                    {
                        this.btnRerunAllFailed.IsEnabled = false;
                    }
                }

                App.Log.Debug(_logContext, "Work process finished");
                this.resultsFilter.SetFocus();
            }
        }

        /// <summary>
        /// Writes each entry under its IP as source, joining message and description. Levels
        /// outside the four listed cases, such as Off, are not written.
        /// </summary>
        private void UpdateLog(ProcessLogEntry entry)
        {
            switch (entry.TraceLevel)
            {
                case System.Diagnostics.TraceLevel.Info:
                    App.Log.Info(entry.IP, string.Format("{0} {1}", entry.Message, entry.Description));
                    break;
                case System.Diagnostics.TraceLevel.Error:
                    App.Log.Error(entry.IP, string.Format("{0} {1}", entry.Message, entry.Description));
                    break;
                case System.Diagnostics.TraceLevel.Warning:
                    App.Log.Warning(entry.IP, string.Format("{0} {1}", entry.Message, entry.Description));
                    break;
                case System.Diagnostics.TraceLevel.Verbose:
                    App.Log.Debug(entry.IP, string.Format("{0} {1}", entry.Message, entry.Description));
                    break;
            }
        }
        #endregion Controller

        private void btnRerunAllFailed_Click(object sender, RoutedEventArgs e)
        {
            if (!_processStarted)
            {
                List<string> items = null;
                if (this.resultsFilter.IsItemsSelected)
                {
                    items = this.resultsFilter.SelectedIps;
                }
                else
                {
                    items = this.resultsFilter.FailedIps;
                }

                App.Log.Debug(_logContext, "Starting rerun failed process");
                if ((items != null) && (items.Count > 0))
                {
                    string ips = string.Join(";", items.ToArray());
                    Start(ips);
                }
            }
            else
            {
                Cancel();
            }

            resultsFilter.SetFocus();
        }

        private void btnGoBackToEntryView_Click(object sender, RoutedEventArgs e)
        {
            ShowDeviceEntryPanel();
        }

        /// <summary>
        /// An index of -1 means nothing is selected, and the button reverts to the rerun-all label.
        /// A selection relabels it only when failures exist and filtering is available.
        /// </summary>
        private void resultsFilter_ItemSelected(int index)
        {
            if (this.resultsFilter.IsFilteringAviable)
            {
                if (index > -1)
                {
                    if (this.resultsFilter.FailedIps.Count > 0)
                    {
                        this.btnRerunAllFailed.Content = "Rerun selected";
                    }
                }
                else
                {
                    this.btnRerunAllFailed.Content = "Rerun all failed";
                }
            }
        }

        /// <summary>
        /// Uses a WinForms file dialog limited to single .exe files and only fills the path box;
        /// the path is saved in btnOk_Click.
        /// </summary>
        private void btnBrowsePSexec_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.Filter = "Executable file|*.exe";
            openFileDialog.Multiselect = false;
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tbPSexecPath.Text = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Each share handler passes its action key to WebBug.PerformShareAction.
        /// </summary>
        private void textUpdateFacebook_MouseUp(object sender, MouseButtonEventArgs e)
        {
            WebBug.PerformShareAction("facebook");
        }

        private void textTweet_MouseUp(object sender, MouseButtonEventArgs e)
        {
            WebBug.PerformShareAction("twitter");
        }

        private void textEmail_MouseUp(object sender, MouseButtonEventArgs e)
        {
            WebBug.PerformShareAction("email");
        }

        /// <summary>
        /// Launch failures are logged instead of shown to the user.
        /// </summary>
        private void imgSwLogo_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("http://www.valtemex.com");
            }
            catch (Exception error)
            {
                App.Log.Error(_logContext, "Failed to start http://www.valtemex.com: " + error);
                return;
            }
        }

        /// <summary>
        /// Opens swlogoLink; failures are logged instead of shown to the user.
        /// </summary>
        private void RateAndReviewClick()
        {
            try
            {
                System.Diagnostics.Process.Start(this.swlogoLink);
            }
            catch (Exception error)
            {
                App.Log.Error(_logContext, "Failed to start" + this.swlogoLink + ": " + error);
                return;
            }
        }

        #region Settings
        /// <summary>
        /// Saves only after ValidateSettingsInputs passes, so Convert.ToInt32 gets an integer
        /// between 50 and 50000. The logging level is the combo index, which equals the TraceLevel
        /// value. The level is applied at once, and the view returns to the first tab.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (ValidateSettingsInputs())
            {
                Settings.ShowWizard = false;
                Settings.LoggingLevel = cbLoggingLevel.SelectedIndex;
                Settings.ShowDebugWindowOnError = cboShowException.IsChecked.Value;
                Settings.SoftwareGraphicsOverride = cboOverrideGraphicAcceleration.IsChecked.Value;
                Settings.ConnectionTimeOut = Convert.ToInt32(tbTimeOut.Text.Trim());
                Settings.OsInstallationPathes = this.InstallationFilesSpecifier.SerializeItemsToString();


                Settings.UsePsExec = rbPSExec.IsChecked.Value;
                Settings.PsExecPath = this.tbPSexecPath.Text.Trim();
                SnmpEnabler.ActiveDirectory.Logging.SetTraceLevel((System.Diagnostics.TraceLevel)Settings.LoggingLevel);
                tcTabs.SelectedIndex = 0;
                if (App.Log != null)
                {
                    App.Log.Flush();
                }

                App.Log.Debug(_logContext, "Settings saved");
            }
        }

        /// <summary>
        /// Fills the logging combo with every TraceLevel value in enum order, calls
        /// CheckLoadSettings before reading settings, and copies stored values into the controls.
        /// It runs at startup and again to discard unsaved edits.
        /// </summary>
        private void LoadSettings()
        {
            var levels = Enum.GetValues(typeof(System.Diagnostics.TraceLevel));
            cbLoggingLevel.Items.Clear();
            foreach (System.Diagnostics.TraceLevel item in levels)
            {
                cbLoggingLevel.Items.Add(item);
            }
            Settings.CheckLoadSettings();

            cbLoggingLevel.SelectedItem = (System.Diagnostics.TraceLevel)Settings.LoggingLevel;
            cboShowException.IsChecked = Settings.ShowDebugWindowOnError;
            cboOverrideGraphicAcceleration.IsChecked = Settings.SoftwareGraphicsOverride;
            tbTimeOut.Text = Settings.ConnectionTimeOut.ToString();

            this.InstallationFilesSpecifier.DeserializeItemsFromString(Settings.OsInstallationPathes);

            rbPSExec.IsChecked = Settings.UsePsExec;
            rbWMI.IsChecked = !Settings.UsePsExec;

            this.tbPSexecPath.Text = Settings.PsExecPath;
            if (App.Log != null)
            {
                App.Log.Flush();
            }

            App.Log.Debug(_logContext, "Settings loaded");
        }

        /// <summary>
        /// The timeout must be an integer from 50 to 50000 inclusive. "40" is rejected and the box
        /// reset to the stored value, while "abc" or an empty box is rejected and left as typed. In
        /// PsExec mode, the executable path must be non-empty and the file must exist.
        /// </summary>
        private bool ValidateSettingsInputs()
        {
            if (string.IsNullOrEmpty(this.tbTimeOut.Text.Trim()))
            {
                ShowErrorMessageBox("Please, enter timeout value from the valid range: 50 - 50000", "Error");
                return false;
            }
            int convTimeout = 0;
            if (int.TryParse(this.tbTimeOut.Text.Trim(), out convTimeout))
            {
                if ((convTimeout < 50) || (convTimeout > 50000))
                {
                    ShowErrorMessageBox("Please, enter timeout value from the valid range: 50 - 50000", "Error");
                    tbTimeOut.Text = Settings.ConnectionTimeOut.ToString();
                    return false;
                }
            }
            else
            {
                ShowErrorMessageBox("Please, enter timeout value from the valid range: 50 - 50000", "Error");
                return false;
            }

            if ((this.rbPSExec.IsChecked == true) && this.rbPSExec.IsChecked.HasValue)
            {
                if (string.IsNullOrEmpty(this.tbPSexecPath.Text.Trim()))
                {
                    ShowErrorMessageBox("Please enter correct path to PsExec", "Error");
                    return false;
                }
                else
                {
                    if (!File.Exists(this.tbPSexecPath.Text.Trim()))
                    {
                        ShowErrorMessageBox("Please enter correct path to PsExec", "Error");
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reloads the stored values, dropping any edits, and leaves the settings tab.
        /// </summary>
        private void btnCancelSettings_Click(object sender, RoutedEventArgs e)
        {
            LoadSettings();
            tcTabs.SelectedIndex = 0;
        }

        /// <summary>
        /// Opens the About dialog as a modal owned by this window.
        /// </summary>
        private void btnAbout_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow()
            {

                Owner = this
            }.ShowDialog();
        }
        #endregion Settings

        private void btnViewResults_Click(object sender, RoutedEventArgs e)
        {
            this.ShowResultsPanel();
        }

        private void textReview_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.RateAndReviewClick();
        }

        /// <summary>
        /// Runs the configured executable hidden with no arguments only while the EULA flag is
        /// unset, UsePsExec is on and the file exists, and waits for it to exit. Exit code -1 sets
        /// the flag and allows the start; any other code blocks Start without a message. Every
        /// other path, including an exception, returns true.
        /// </summary>
        private bool CheckPsExecLicense()
        {
            try
            {
                if (!Settings.PsExecEulaAccepted)
                {
                    if (Settings.UsePsExec && File.Exists(Settings.PsExecPath))
                    {
                        var rndProc = new System.Diagnostics.Process();
                        var startInfo = new System.Diagnostics.ProcessStartInfo(Settings.PsExecPath);
                        startInfo.UseShellExecute = false;
                        startInfo.CreateNoWindow = true;
                        rndProc.StartInfo = startInfo;
                        rndProc.Start();
                        rndProc.WaitForExit();
                        var exitCode = rndProc.ExitCode;
                        if (exitCode == -1)
                        {
                            Settings.PsExecEulaAccepted = true;
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }

                    return true;
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// On a dynamic tab, a mouse-up returns keyboard focus to the tab control.
        /// </summary>
        private void tcTabs_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (this.tcTabs.SelectedItem != null)
            {
                var descriptor = ((TabItem)this.tcTabs.SelectedItem).Tag as TabItemDescriptor;
                if (descriptor != null)
                {
                    if (descriptor.IsDynamic)
                    {
                        this.tcTabs.Focus();
                    }
                }
            }
        }

        /// <summary>
        /// Session-end messages mark the close as Logoff, so OnClosing does not block a logoff or
        /// shutdown. SC_CLOSE from the system menu or keyboard marks it as User. wParam is masked
        /// with 0xfff0 because the system uses its low four bits. The hook always returns zero and
        /// leaves handled false, so WPF still processes every message.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_QUERYENDSESSION = 0x11;
            const int WM_ENDSESSION = 0x16;
            const int WM_SYSCOMMAND = 0x0112;
            const int SC_CLOSE = 0xF060;

            switch (msg)
            {
                case WM_QUERYENDSESSION:
                case WM_ENDSESSION:
                    _closeReason = CloseReason.Logoff;
                    break;

                case WM_SYSCOMMAND:
                    int command = wParam.ToInt32() & 0xfff0;
                    if (command == SC_CLOSE)
                    {
                        _closeReason = CloseReason.User;
                    }
                    break;
            }

            return IntPtr.Zero;
        }
    }
}
