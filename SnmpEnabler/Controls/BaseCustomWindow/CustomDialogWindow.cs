using System.Windows;

namespace SnmpEnabler.Controls.BaseCustomWindow
{
    /// <summary>
    /// Modal dialog window: no taskbar button, centred on its owner, sized to its content, not resizable
    /// </summary>
    public class CustomDialogWindow : Window
    {
        /// <summary>
        /// Set in the base constructor, so XAML in a derived dialog runs later and can still
        /// override these values.
        /// </summary>
        public CustomDialogWindow()
        {
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
        }
    }
}
