/*
 * Holds the settings for laying out a heat map grid: the date and ticker labels, the visible and
 * real-time elements, whether values are relative, and the grid's column and row counts. It
 * contains no logic; each property reads and writes its field directly.
 */
using System.Collections.Generic;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Providers.Calculation
{
    public class ReJigGrid
    {
        List<NamedValuePair> dates;
        List<NamedValuePair> tickers;
        List<HeatMapElement> visibleElements;
        List<HeatMapElement> realTimeHeatMapElements;
        private bool isRelative;
        private int numGridColumn;
        private int numGridRow;

        public ReJigGrid()
        {
        }

        /// <summary>
        /// The getter hands back the same list instance that was set, so changes made through it
        /// are seen by every holder of the grid.
        /// </summary>
        public List<NamedValuePair> Dates
        {
            get { return dates; }
            set { dates = value; }
        }

        public List<NamedValuePair> Tickers
        {
            get { return tickers; }
            set { tickers = value; }
        }

        public List<HeatMapElement> VisibleElements
        {
            get { return visibleElements; }
            set { visibleElements = value; }
        }

        public List<HeatMapElement> RealTimeHeatMapElements
        {
            get { return realTimeHeatMapElements; }
            set { realTimeHeatMapElements = value; }
        }

        public bool IsRelative
        {
            get { return isRelative; }
            set
            {
                if (isRelative != value)
                {
                    isRelative = value;
                }
            }
        }

        /// <summary>
        /// No range check: zero or negative counts are stored as given.
        /// </summary>
        public int NumGridColumn
        {
            get { return numGridColumn; }
            set { numGridColumn = value; }
        }

        public int NumGridRow
        {
            get { return numGridRow; }
            set { numGridRow = value; }
        }
    }


}
