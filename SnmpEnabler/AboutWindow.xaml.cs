/*
 * Shows the version of the assembly that holds AboutWindow in the about dialog, prefixed with
 * "Version"; the close button closes the window.
 */
using System.Windows;
using SnmpEnabler.Controls.BaseCustomWindow;

namespace SnmpEnabler
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : CustomDialogWindow
    {
        public AboutWindow()
        {
            InitializeComponent();
            tbVersion.Text = "Version " + typeof(AboutWindow).Assembly.GetName().Version;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
