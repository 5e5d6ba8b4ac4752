using System.Windows;
using SectorRotationApp.Application.Views;

namespace SectorRotationApp.Application.Desktop
{
    /// <summary>
    /// Holds the host window reference and makes it the owner of dialogs and popups.
    /// </summary>
    public static class DesktopHost
    {
        public static Window HostWindow { get; private set; }

        /// <summary>
        /// Owners for the shared dialog and popup are set here, so those opened before Attach have
        /// no owner and center on nothing.
        /// </summary>
        public static void Attach(MainView mainView, Window hostWindow)
        {
            HostWindow = hostWindow;
            ModalDialog.Instance.OwnerWindow = hostWindow;
            PopupWindow.Instance.OwnerWindow = hostWindow;
            // The main view gets the host's close events; Attach is not undoable and calling it
            // twice subscribes the handlers twice.
            hostWindow.Closing += mainView.OnHostWindowClosing;
            hostWindow.Closed += mainView.OnHostWindowClosed;
        }
    }
}
