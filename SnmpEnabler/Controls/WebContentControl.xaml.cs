using System;
using System.Windows.Controls;

namespace SnmpEnabler.Controls
{
    /// <summary>
    /// Content of a manifest web tab
    /// </summary>
    public partial class WebContentControl : UserControl
    {
        public WebContentControl()
        {
            InitializeComponent();
        }

        public void LoadUrl(string url)
        {
            // The url must be absolute. A relative or malformed string throws UriFormatException.
            webBrowser.Navigate(new Uri(url, UriKind.Absolute));
        }
    }
}
