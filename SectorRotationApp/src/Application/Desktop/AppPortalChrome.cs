/*
 * Reads and sets the size and position of the window that hosts a control. It prefers the window
 * registered in DesktopHost and otherwise uses the window that contains the control. Every method
 * does nothing, or returns a zero Size or Point, when neither window exists.
 */
using System.Windows;

namespace SectorRotationApp.Application.Desktop
{
    /// <summary>
    /// Host-window geometry helpers.
    /// </summary>
    public static class AppPortalChrome
    {
        private static Window GetHostWindow(DependencyObject control)
        {
            // The registered host wins even when the control sits in another window, such as a
            // dialog, so calls from dialog content act on the main window.
            return DesktopHost.HostWindow ?? Window.GetWindow(control);
        }

        public static void SetInitialSize(DependencyObject control, Size size)
        {
            Window window = GetHostWindow(control);

            if (window == null)
            {
                return;
            }

            window.Width = size.Width;
            window.Height = size.Height;
        }

        public static void SetInitialLocation(DependencyObject control, Point location)
        {
            Window window = GetHostWindow(control);

            if (window == null)
            {
                return;
            }

            window.Left = location.X;
            window.Top = location.Y;
        }

        public static Size GetWindowSize(DependencyObject control)
        {
            Window window = GetHostWindow(control);
            if (window != null)
            {
                // These are the Width and Height properties, not the measured on-screen size.
                return new Size(window.Width, window.Height);
            }

            return new Size();
        }

        public static Point GetWindowPosition(DependencyObject control)
        {
            Window window = GetHostWindow(control);
            if (window != null)
            {
                return new Point(window.Left, window.Top);
            }

            return new Point();
        }
    }
}
