using SectorRotationApp.Shared;
using SectorRotationApp.Shared.Models;
using System;
using System.Linq;

namespace SectorRotationApp.Controls.DynamicGrid
{
    /// <summary>
    /// The multi-timeframe grid of one instrument: one row per period, its bars in the columns the
    /// view model numbers (HeatMapElement.Column). Its cells are named "Multi" and its headers
    /// "MultiHeader".
    /// </summary>
    public class DynamicGridMultiTimeFrame : ScrollableControl
    {
        protected override string CellName
        {
            get { return "Multi"; }
        }

        protected override IComparable ColumnKey(HeatMapElement element)
        {
            return element.Column;
        }

        protected override string ColumnHeaderText(IComparable key, int timePeriod)
        {
            return key.ToString();
        }

        protected override string RowHeaderText(HeatMapElement element)
        {
            var period = GlobalPeriodSettings.PeriodEnum?.FirstOrDefault(k => k.periodNumber == element.timePeriod);
            return period != null ? period.periodShortName : element.timePeriod.ToString();
        }
    }
}
