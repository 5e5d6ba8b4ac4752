using System;
using System.Collections.Generic;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Interfaces
{
    public interface IGridResultProvider : IDisposable
    {
        event Action<IGridRequestResult> GridResultDataUpdate;
        event Action<IGridRequestResult> PerformanceLongUpdate;
        event Action<IGridRequestResult> PerformanceShortUpdate;
        event EventHandler ScrubbedResultCall;

        void GetGridResultEvent(int PeriodNumber, Basket basket, double[,] ccyBasketPrices, DateTime[] ccyBasketDates,
            double[,] benchmarkBasketPrices, DateTime[] benchmarkBasketDates, double[,] benchCcyBasketPrices, DateTime[] benchCcyBasketDates,
            SettingsClass currentSettings, double ccyBasketMultiplier, double benchCcyBasketMultiplier, double benchInstrumentMultiplier,
            bool timerStarted, bool isVolume, bool calculateStats);

        void CalcLongShortPosition(List<HeatMapElement> Elements, string pair, int numberOfCandlesBack,
            SettingsClass _currentSettings, int timePeriod, int timeFrameCountForBasket);

        void CalcPerformanceShort(List<HeatMapElement> Elements, string pair, int numberOfCandlesBack,
            SettingsClass _currentSettings, int timePeriod, int timeFrameCountForBasket);
    }
}
