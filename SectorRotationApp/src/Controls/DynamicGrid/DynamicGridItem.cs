using System.ComponentModel;

namespace SectorRotationApp.Controls.DynamicGrid
{
    /// <summary>
    /// One laid-out piece of a heat-map grid; Content is what it shows.
    /// </summary>
    public class DynamicGridItem : INotifyPropertyChanged
    {
        public object Content { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}
