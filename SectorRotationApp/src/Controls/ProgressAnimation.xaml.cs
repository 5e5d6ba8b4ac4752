using System.Windows.Controls;

namespace SectorRotationApp.Controls
{
    /// <summary>
    /// Busy indicator: the view shows it through Visibility while it loads, sorts or calculates.
    /// </summary>
    public partial class ProgressAnimation : UserControl
    {
        public ProgressAnimation()
        {
            InitializeComponent();
        }
    }
}
