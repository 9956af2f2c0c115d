using System;
using System.Windows;
using SnmpEnabler.Controls.BaseCustomWindow;

namespace SnmpEnabler
{
    /// <summary>
    /// Interaction logic for ExceptionWindow.xaml
    /// </summary>
    public partial class ExceptionWindow : CustomDialogWindow
    {
        private static readonly string _logContext = "ExceptionWindow";

        public ExceptionWindow(Exception exception)
        {
            InitializeComponent();
            tbException.Text = exception.ToString();
        }

        /// <summary>
        /// Logs the exception and shows it when the debug window is switched on in the settings
        /// </summary>
        public static void ShowExceptionDialog(Exception exception)
        {
            // an unhandled exception object need not be an Exception
            if (exception == null)
            {
                return;
            }

            App.Log.Error(_logContext, exception);
            // The log is flushed before the dialog opens, so the entry is on disk even if the
            // process ends meanwhile.
            App.Log.Flush();

            if (Settings.ShowDebugWindowOnError)
            {
                // Invoke runs the dialog on the UI thread, so this method can be called from
                // worker threads. The caller blocks until the dialog is closed.
                Application.Current.Dispatcher.Invoke(new Action(() => new ExceptionWindow(exception).ShowDialog()));
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
