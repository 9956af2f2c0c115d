using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SnmpEnabler.Controls
{
    public partial class CustomToolTip : UserControl
    {
        #region Public Properties
        private string toolTipText = string.Empty;
        public string ToolTipText
        {
            // The text is stored only in the popup's Content, so reading it back gives Content
            // converted to a string.
            get { return toolTip.Content.ToString(); }
            set { toolTip.Content = value; }
        }
        #endregion

        #region Private Fields

        private Grid _mainGrid;
        private Path _topTriangle;
        private Path _bottomTriangle;
        #endregion

        #region Construcor
        public CustomToolTip()
        {
            InitializeComponent();
            // WPF calls placePopup each time it positions the popup, passing the popup and target
            // sizes.
            toolTip.CustomPopupPlacementCallback = new CustomPopupPlacementCallback(placePopup);
            Loaded += CustomToolTip_Loaded;
        }

        void CustomToolTip_Loaded(object sender, RoutedEventArgs e)
        {
            // The template must be applied first. Otherwise the visual tree search finds nothing
            // and the three fields stay null.
            toolTip.ApplyTemplate();
            // Until Loaded has run, these fields are null and placePopup leaves the triangle rows
            // untouched.
            _mainGrid = GetElement(typeof(Grid), "MainGrid") as Grid;
            _topTriangle = GetElement(typeof(Path), "TopPath") as Path;
            _bottomTriangle = GetElement(typeof(Path), "BottomPath") as Path;
        }


       

        /// <summary>
        /// Returns the first element in depth-first order whose exact type and Name match, or null.
        /// </summary>
        private FrameworkElement GetElement(System.Type type, string name)
        {
            var elements = FindInVisualTreeDown(toolTip, type);
            foreach (DependencyObject depObject in elements)
            {
                var frameworkElement = depObject as FrameworkElement;
                if (frameworkElement != null && frameworkElement.Name == name)
                {
                    return frameworkElement;
                }
            }
            return null;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Calculate the position of the ToolTip: below the element when it still fits above the bottom of the screen,
        /// otherwise above the element.
        /// </summary>
        /// <param name="popupSize">Popup size, we don't know edditing this value here</param>
        /// <param name="targetSize">Target size is a place where are we looking around mouse cursor</param>
        /// <param name="offset">Offset is some of space distance between Proup and target element. Look the most of XAML superclasses for it.</param>
        /// <returns>CustomPopupPlacement when way is fixed to user needs :-)</returns>
        public CustomPopupPlacement[] placePopup(Size popupSize, Size targetSize, Point offset)
        {
            var bounds = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            int height = bounds.Height;
            int width = bounds.Width;
            var mousePosition = PointToScreen(Mouse.GetPosition(this));
            CustomPopupPlacement placeUnderTarget;
            // Example with a 1040 working-area height and a 200 popup: a mouse at Y 800 gives 1020
            // and shows the popup below; a mouse at Y 830 gives 1050 and shows it above. The 20 is
            // a margin.
            if (mousePosition.Y + popupSize.Height + 20 < height)
            {
                placeUnderTarget = new CustomPopupPlacement(new Point(-50, 23), PopupPrimaryAxis.Vertical);

                // Show the top triangle when the PoPUP is below the CustomToolTip element 
                if (_mainGrid != null)
                {
                    // Row 0 holds the 9-unit top arrow and row 2 the bottom arrow; collapsing one
                    // keeps the arrow pointing at the target.
                    _mainGrid.RowDefinitions[2].Height = new GridLength(0);
                    _mainGrid.RowDefinitions[0].Height = new GridLength(9);

                    _topTriangle.Visibility = Visibility.Visible;
                    _bottomTriangle.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                // Shifting up by the popup's own height puts the popup's bottom edge at the
                // target's top.
                double heightOfPopUp = popupSize.Height * -1;

                placeUnderTarget = new CustomPopupPlacement(new Point(-50, heightOfPopUp), PopupPrimaryAxis.Vertical);

                // Show the bottom triangle when the PoPUP is above the CustomToolTip element 
                if (_mainGrid != null && _bottomTriangle != null && _topTriangle != null)
                {
                    _mainGrid.RowDefinitions[0].Height = new GridLength(0);
                    _mainGrid.RowDefinitions[2].Height = new GridLength(9);

                    _bottomTriangle.Visibility = Visibility.Visible;
                    _topTriangle.Visibility = Visibility.Hidden;
                }
            }
            // WPF tries the placements in array order and uses this one only if the first does not
            // fit on screen.
            CustomPopupPlacement placeRight = new CustomPopupPlacement(new Point(0, 0), PopupPrimaryAxis.Horizontal);

            var resultPlacement = new CustomPopupPlacement[] { placeUnderTarget, placeRight };
            return resultPlacement;
        }
        #endregion

        #region Private Methods
             /// <summary>
             /// The type match is exact, so subclasses of the requested type are not returned.
             /// </summary>
             private static IEnumerable<DependencyObject> FindInVisualTreeDown(DependencyObject obj, System.Type type)
        {
            if (obj != null)
            {
                if (obj.GetType() == type)
                    yield return obj;

                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
                {
                    foreach (DependencyObject child in FindInVisualTreeDown(VisualTreeHelper.GetChild(obj, i), type))
                    {
                        if (child != null)
                            yield return child;
                    }
                }
            }
        }

        #endregion
    }
}
