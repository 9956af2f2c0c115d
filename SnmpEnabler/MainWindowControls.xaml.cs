/*
 * Window caption buttons that report close, minimize and help clicks to parent elements. Each
 * reports by raising a bubbling routed event with the clicked button as source, not by acting on
 * the window itself.
 */
using System.Windows;
using System.Windows.Controls;

namespace SnmpEnabler
{
    /// <summary>
    /// Interaction logic for MainWindowControls.xaml
    /// </summary>
    public partial class MainWindowControls : UserControl
    {
        public MainWindowControls()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Because the event bubbles, any ancestor, such as the hosting window, can handle
        /// CloseClicked through an attached handler; the source is btnClose, not this control.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(CloseClickedEvent, btnClose));
        }
        /// <summary>
        /// Raised with btnMinimize as source, so a handler can tell which button started it.
        /// </summary>
        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(MinimizeClickedEvent, btnMinimize));
        }

        /// <summary>
        /// Raised with btnHelp as source and bubbles up like the others.
        /// </summary>
        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(HelpClickedEvent, btnHelp));
        }

        #region Routed events

        // Declare the routed event
        public static readonly RoutedEvent CloseClickedEvent = EventManager.RegisterRoutedEvent(
            "CloseClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MainWindowControls));

        // Provide CLR accessors for the event
        public event RoutedEventHandler CloseClicked
        {
            // Handlers attach to this control's routed event store, so they also run for clicks
            // that bubble from its buttons.
            add { AddHandler(CloseClickedEvent, value); }
            remove { RemoveHandler(CloseClickedEvent, value); }
        }


        // Declare the routed event
        public static readonly RoutedEvent HelpClickedEvent = EventManager.RegisterRoutedEvent(
            "HelpClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MainWindowControls));

        // Provide CLR accessors for the event
        public event RoutedEventHandler HelpClicked
        {
            // Same pattern as CloseClicked, so HelpClicked can be wired from XAML or from code.
            add { AddHandler(HelpClickedEvent, value); }
            remove { RemoveHandler(HelpClickedEvent, value); }
        }

        // Declare the routed event
        public static readonly RoutedEvent MinimizeClickedEvent = EventManager.RegisterRoutedEvent(
            "MinimizeClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MainWindowControls));

        // Provide CLR accessors for the event
        public event RoutedEventHandler MinimizeClicked
        {
            // Removing a handler that was never added has no effect.
            add { AddHandler(MinimizeClickedEvent, value); }
            remove { RemoveHandler(MinimizeClickedEvent, value); }
        }


        // Declare the routed event
        public static readonly RoutedEvent ConfigClickedEvent = EventManager.RegisterRoutedEvent(
            "ConfigClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MainWindowControls));

        // Provide CLR accessors for the event
        public event RoutedEventHandler ConfigClicked
        {
            // This accessor pair works the same way as the other three, registering against
            // ConfigClickedEvent.
            add { AddHandler(ConfigClickedEvent, value); }
            remove { RemoveHandler(ConfigClickedEvent, value); }
        }
        #endregion

    }
}
