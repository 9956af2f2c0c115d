using System;
using System.Windows;
using System.Windows.Interop;

namespace SnmpEnabler.Helpers
{
    /// <summary>
    /// Screen related helpers of a window, in device independent units
    /// </summary>
    public static class WindowHelper
    {
        /// <summary>
        /// Height of the work area of the screen the window is on
        /// </summary>
        public static double GetAvailableScreenHeight(this Window window)
        {
            return GetWorkArea(window).Height;
        }

        /// <summary>
        /// The mouse cursor in screen coordinates
        /// </summary>
        public static Point GetMousePosition(this Window window)
        {
            System.Drawing.Point position = System.Windows.Forms.Control.MousePosition;
            // MousePosition is in physical pixels and is converted to device independent units to
            // match Left and Top. At 150% scaling, pixel 300 becomes 200.
            return ToDeviceIndependent(window, new Point(position.X, position.Y));
        }

        /// <summary>
        /// The window's new top-left: position, moved onto an edge of the work area when within distance of it
        /// </summary>
        public static Point SnapToScreenEdge(this Window window, int distance, Point position)
        {
            Rect workArea = GetWorkArea(window);
            double x = position.X;
            double y = position.Y;

            // The left and top edges are checked first, so they win when the window is near both
            // opposite edges at once.
            if (Math.Abs(x - workArea.Left) <= distance)
            {
                x = workArea.Left;
            }
            else if (Math.Abs(x + window.ActualWidth - workArea.Right) <= distance)
            {
                x = workArea.Right - window.ActualWidth;
            }

            if (Math.Abs(y - workArea.Top) <= distance)
            {
                y = workArea.Top;
            }
            else if (Math.Abs(y + window.ActualHeight - workArea.Bottom) <= distance)
            {
                y = workArea.Bottom - window.ActualHeight;
            }

            return new Point(x, y);
        }

        private static Rect GetWorkArea(Window window)
        {
            // Screen.FromHandle picks the screen holding the largest part of the window.
            // WorkingArea excludes the taskbar.
            System.Drawing.Rectangle area = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle).WorkingArea;
            return new Rect(ToDeviceIndependent(window, new Point(area.Left, area.Top)),
                ToDeviceIndependent(window, new Point(area.Right, area.Bottom)));
        }

        private static Point ToDeviceIndependent(Window window, Point devicePoint)
        {
            // the window has no source yet while it is measured for the first time
            PresentationSource source = PresentationSource.FromVisual(window);
            // Without a source, the point is returned unconverted in device pixels.
            return source == null ? devicePoint : source.CompositionTarget.TransformFromDevice.Transform(devicePoint);
        }
    }
}
