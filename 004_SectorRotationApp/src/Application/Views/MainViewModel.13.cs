using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared.Models;
using System.ComponentModel;
using System.Timers;

namespace SectorRotationApp.Application.Views
{
    /// <summary>
    /// The grid pipeline, real-time updates, sorting, statistics, drill-down and breadth, as their
    /// callers call them.
    /// </summary>
    public partial class MainViewModel : INotifyPropertyChanged
    {
        #region Grid pipeline

        private void GetTalrotroStaticData()
        {
        }

        private void OnBasketDataPopulated(Basket basket)
        {
        }

        private void OnBenchmarkDataPopulated(Basket basket)
        {
        }

        private void OnCcyBasketDataPopulated(Basket basket)
        {
        }

        private void OnBenchCcyBasketDataPopulated(Basket basket)
        {
        }

        private void FinaliseGrid(string source)
        {
        }

        private void NotEnuffData(string source)
        {
        }

        private void CallCompletedBaskets(string source)
        {
        }

        #endregion

        #region Real-time updates

        private void GetTalrotroDataLatest()
        {
        }

        private void OnTimedEvent(object sender, ElapsedEventArgs e)
        {
        }

        private void CheckTimeFrameStatus(object state)
        {
        }

        private void provider_TalrotroDataUpdate(IMarketDataSubscription subscription)
        {
        }

        public void SubscribeForCurrentUpdates()
        {
        }

        private bool IsMaterialBarChange(HeatMapElement existing, HeatMapElement incoming, int timePeriod)
        {
            return false;
        }

        private bool TryGetExistingRealtimeElement(string ticker, string pair, int timeFrame, out HeatMapElement element)
        {
            element = null;
            return false;
        }

        private TickerTimeFrame ResolveCanonicalTimeFrameKey(TickerTimeFrame tickerTimeFrame)
        {
            return tickerTimeFrame;
        }

        private void SyncDisplayRowFromRealtimeSnapshot(HeatMapElement element, TickerTimeFrame tickerTimeFrame)
        {
        }

        private void ResetAlgoScoreFlagsForTimeFrame(string ticker, string pair, int timeFrame)
        {
        }

        public void ClearLastHovered()
        {
        }

        public void ClearLastPrice()
        {
        }

        public void ClearLastPriceTop()
        {
        }

        public void GraphElementChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        public void GraphElementChangedTop(object sender, PropertyChangedEventArgs e)
        {
        }

        #endregion

        #region Sorting

        public void SortHeatMap(SortParameters sortParameters, string source)
        {
        }

        #endregion

        #region Statistics, drill-down, breadth, multi-time-frame

        public void GetMultiTimeFrameMap()
        {
        }

        public void GetSectorConstituents(string ticker)
        {
        }

        public void GetStockConstituents(string ticker)
        {
        }

        public void CalcBreadth()
        {
        }

        public void GetAnnualPerfNumbers()
        {
        }

        public static void CalcTriggerPct(HeatMapElement element, string baseCurrency)
        {
        }

        #endregion
    }
}
