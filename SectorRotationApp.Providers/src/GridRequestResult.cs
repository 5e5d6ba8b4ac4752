/*
 * Holds one grid calculation result for a ticker and pair: heat-map elements, the last element and
 * a generation count, with prices attached afterwards.
 */
using System.Collections.Generic;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Providers
{
    public class GridRequestResult : IGridRequestResult
    {
        #region Constructors

        /// <summary>
        /// Only this assembly can create results. Generation defaults to 1, and the list is kept by
        /// reference, not copied.
        /// </summary>
        internal GridRequestResult(string ticker, string pair, int timePeriod, List<HeatMapElement> GridResults, HeatMapElement lastElement, int generation = 1)
        {
            Ticker = ticker;
            Pair = pair;
            TimePeriod = timePeriod;
            GridCalcResults = GridResults;
            Generation = generation;
            LastElement = lastElement;
        }

        #endregion

        #region - IGridRequestResult Members -

        /// <summary>
        /// The constructor does not set this, so it stays 0 until assigned.
        /// </summary>
        public int timeFrameCountForBasket;

        /// <summary>
        /// Null until a caller assigns it.
        /// </summary>
        public double[,] Prices { get; set; }

        public string Ticker { get; private set; }

        public string Pair { get; private set; }

        public int TimePeriod { get; private set; }

        public IList<HeatMapElement> GridCalcResults { get; private set; }

        public HeatMapElement LastElement { get; private set; }

        public int Generation { get; set; }

        #endregion - IGridRequestResult Members -
    }
}
