/*
 * Reuses one modeless popup window while it is open, swapping in new content on each ShowWindow
 * call and creating a fresh window after a close.
 */
using System.Windows;
using System.Windows.Controls;

namespace SectorRotationApp.Application.Desktop
{
    public sealed class PopupWindow
    {
        private static readonly PopupWindow _instance = new PopupWindow();
        public static PopupWindow Instance { get { return _instance; } }

        private Window _popupWindow;
        public Window OwnerWindow { get; set; }

        public void ShowWindow(UserControl content)
        {
            if (_popupWindow == null)
            {
                _popupWindow = new Window()
                {
                    SizeToContent = SizeToContent.WidthAndHeight,
                    ShowInTaskbar = false,
                    WindowStyle = WindowStyle.ToolWindow,
                    ResizeMode = ResizeMode.NoResize
                };

                // The owner is applied only when the window is created, so changing OwnerWindow
                // later does not affect a popup that is already open.
                if (OwnerWindow != null)
                    _popupWindow.Owner = OwnerWindow;

                Window created = _popupWindow;
                created.Closed += (s, e) =>
                {
                    // The check keeps a late Closed event from an older window from clearing a
                    // newer popup stored in the field.
                    if (_popupWindow == created)
                        _popupWindow = null;
                };
            }

            _popupWindow.Content = content;
            _popupWindow.Show();
        }

        public void Close()
        {
            if (_popupWindow == null)
                return;

            _popupWindow.Close();
            _popupWindow = null;
        }
    }
}
