using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SectorRotationApp.DynamicDataDisplay.DataSources
{
    /// <summary>
    /// Points a chart draws, kept in an observable collection so that a change to it reaches the
    /// chart.
    /// </summary>
    public class ObservableDataSource<T>
    {
        public ObservableDataSource(IEnumerable<T> data)
        {
            Collection = new ObservableCollection<T>(data);
        }

        public ObservableCollection<T> Collection { get; private set; }
    }
}
