/*
 * Runs a long/short position calculation for a single pair. The caller fills the public fields and
 * then invokes DoLongCalculationWork, which orders the elements by date and hands them to the
 * registered IGridResultProvider.
 */
using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared.Models;
using System.Collections.Generic;

namespace SectorRotationApp.Application.Views
{
    internal class CalculatePerformanceWork
    {
        public List<HeatMapElement> stockElements;
        public int                  greyCandlesLookBack;
        public int                  timePeriod;
        public SettingsClass        currentSettings;
        public int                  timeFrameCountForBasket;
        public string               pair;

        /// <summary>
        /// The State argument is ignored because all input comes from the public fields, so they
        /// must be set before this runs.
        /// </summary>
        public void DoLongCalculationWork(object State)
        {
            calcPerformance(stockElements, greyCandlesLookBack, currentSettings, timePeriod, timeFrameCountForBasket);
        }

        private void calcPerformance(
            List<HeatMapElement> stockElements,
            int                  greyCandlesLookBack,
            SettingsClass        currentSettings,
            int                  timePeriod,
            int                  timeFrameCountForBasket)
        {
            // Resolved through the global service locator on every call, so an IGridResultProvider
            // must already be registered.
            var gridResultProvider = (IGridResultProvider)CommonServiceLocator.ServiceLocator.Current.GetInstance(typeof(IGridResultProvider));
            // Sorts the caller's list in place, oldest ElementDate first, so the provider sees
            // elements in chronological order; anyone else holding the same list also sees the new
            // order.
            stockElements.Sort((x, y) => x.ElementDate.CompareTo(y.ElementDate));
            gridResultProvider.CalcLongShortPosition(stockElements, pair, currentSettings.greyCandlesLookBack, currentSettings, timePeriod, timeFrameCountForBasket);
        }
    }
}
