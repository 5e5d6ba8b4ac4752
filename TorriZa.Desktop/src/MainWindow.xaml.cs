using System.Windows;
using SectorRotationApp.Application.Desktop;
using SectorRotationApp.Application.Views;

namespace TorriZa.Desktop
{
    /// <summary>
    /// The program's main window, host of the main view. It opens where and as large as the
    /// view's first-run window settings say; the view then moves and sizes it to the saved ones.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            var mainView = new MainView();
            Content = mainView;
            // Gives dialogs their owner and the view the window's closing, once.
            DesktopHost.Attach(mainView, this);
        }
    }
}
