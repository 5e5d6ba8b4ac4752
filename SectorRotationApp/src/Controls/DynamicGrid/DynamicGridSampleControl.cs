using SectorRotationApp.Shared.Models;
using System;

namespace SectorRotationApp.Controls.DynamicGrid
{
    /// <summary>
    /// The main heat map: one row per instrument, one column per bar date. Its cells are named
    /// "Left" and its headers "LeftHeader".
    /// </summary>
    public class DynamicGridSampleControl : ScrollableControl
    {
        protected override string CellName
        {
            get { return "Left"; }
        }

        protected override IComparable ColumnKey(HeatMapElement element)
        {
            return element.ElementDate;
        }

        /// <summary>
        /// Intraday periods (above 3) show the bar's time, longer ones its day and month.
        /// </summary>
        protected override string ColumnHeaderText(IComparable key, int timePeriod)
        {
            return ((DateTime)key).ToString(timePeriod > 3 ? "HH:mm" : "dd" + Environment.NewLine + "MMM");
        }

        protected override string RowHeaderText(HeatMapElement element)
        {
            return string.IsNullOrEmpty(element.Pair) ? element.Ticker : element.Ticker + " / " + element.Pair;
        }
    }
}
