using System.Windows;

namespace TorriZa.Desktop
{
    /// <summary>
    /// The program's main window, host of the main view.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
