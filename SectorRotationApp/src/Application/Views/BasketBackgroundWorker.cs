/*
 * Work-item classes carry public fields that a caller sets before running the entry method. The
 * entry method then passes those fields on to a service fetched from the global ServiceLocator:
 * IGridResultProvider for performance and grid calculations, IBasketProvider for filling market
 * data and restarting the timer. The classes compute nothing themselves. Most entry methods take
 * an unused object state argument, but DoCalculationWork takes none. ListTitles is a plain holder
 * of three title strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using CommonServiceLocator;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Application.Views
{
    internal class CalculatePerformanceShortWork
    {
        public List<HeatMapElement> stockElements;

        public int greyCandlesLookBack;

        public int timePeriod;

        public SettingsClass currentSettings;

        public int timeFrameCountForBasket;

        public string pair;

        public void DoShortCalculationWork(object State)
        {
            calcPerformanceShort(stockElements, greyCandlesLookBack, currentSettings, timePeriod, timeFrameCountForBasket);
        }

        /// <summary>
        /// The lookback sent to the provider is read from currentSettings rather than the
        /// greyCandlesLookBack argument, so currentSettings must be set before
        /// DoShortCalculationWork runs; the pair field also goes along.
        /// </summary>
        private void calcPerformanceShort(List<HeatMapElement> stockElements, int greyCandlesLookBack, SettingsClass currentSettings, int timePeriod, int timeFrameCountForBasket)
        {
            ((IGridResultProvider)ServiceLocator.Current.GetInstance(typeof(IGridResultProvider))).CalcPerformanceShort(stockElements, pair, currentSettings.greyCandlesLookBack, currentSettings, timePeriod, timeFrameCountForBasket);
        }
    }
    internal class CalculationWork
    {
        public int periodNumber;

        public Basket basket;

        public double[,] ccyBasketPrices;

        public DateTime[] ccyBasketDates;

        public double[,] benchmarkBasketPrices;

        public DateTime[] benchmarkBasketDates;

        public double[,] benchCcyBasketPrices;

        public DateTime[] benchCcyBasketDates;

        public SettingsClass _AlgoSettingsCurrent;

        public double ccyBasketMultiplier;

        public double benchCcyBasketMultiplier;

        public double benchInstrumentMultiplier;

        public bool timerStarted;

        public bool isVolume;

        public bool calculateStats;

        public void DoCalculationWork()
        {
            DoSomeCalculationWork();
        }

        /// <summary>
        /// Every field, including the three multipliers and the three flags, goes to the provider
        /// in one call, so all fields must be set beforehand.
        /// </summary>
        private void DoSomeCalculationWork()
        {
            ((IGridResultProvider)ServiceLocator.Current.GetInstance(typeof(IGridResultProvider))).GetGridResultEvent(periodNumber, basket, ccyBasketPrices, ccyBasketDates, benchmarkBasketPrices, benchmarkBasketDates, benchCcyBasketPrices, benchCcyBasketDates, _AlgoSettingsCurrent, ccyBasketMultiplier, benchCcyBasketMultiplier, benchInstrumentMultiplier, timerStarted, isVolume, calculateStats);
        }

        /// <summary>
        /// Only the reference fields are nulled, which releases the basket, arrays and settings.
        /// periodNumber, the multipliers and the flags keep their values, and a later
        /// DoCalculationWork would pass nulls to the provider.
        /// </summary>
        public void Clear()
        {
            basket = null;
            ccyBasketPrices = null;
            ccyBasketDates = null;
            benchmarkBasketPrices = null;
            benchmarkBasketDates = null;
            benchCcyBasketPrices = null;
            benchCcyBasketDates = null;
            _AlgoSettingsCurrent = null;
        }
    }
    public class ListTitles
    {
        public string TypeTitle { get; set; }
        public string CountTitle { get; set; }
        public string ImportTitle { get; set; }
    }
    internal class BackgroundWork
    {
        public Basket Data;

        public DateTime StartDate;

        public Action<Basket> asyncCallBack;

        public int Period;

        public void DoBackgroundWork(object state)
        {
            // With no basket or an empty ticker nothing happens: timeCalled is not stamped and the
            // provider is not called.
            if (Data != null && !string.IsNullOrEmpty(Data.Ticker))
            {
                PopulateMarketData(Data);
            }
        }

        public void PopulateMarketData(Basket basket)
        {
            // The remainder of UtcNow ticks within one minute is subtracted, which rounds the time
            // down to the whole minute; for example, 10:15:42.5 gives a delta of 42.5 s and
            // timeCalled 10:15:00.
            long ticksDelta = (DateTime.UtcNow.Ticks % TimeSpan.FromMinutes(1).Ticks);
            basket.timeCalled = new DateTime(DateTime.UtcNow.Ticks - ticksDelta);
            // Diagnostic trace under the "INFO" category; a null Pair is printed as empty.
            Trace.WriteLine($"FEED_DIAG timeCalled background ticker={basket.Ticker} pair={basket.Pair ?? string.Empty} period={Period} utcNow={DateTime.UtcNow:O} timeCalled={basket.timeCalled:O} startDate={StartDate:O} basketStartDate={basket.startDate:O} endDate={basket.endDate:O}", "INFO");
            ((IBasketProvider)ServiceLocator.Current.GetInstance(typeof(IBasketProvider))).PopulateMarketData(basket, Period, StartDate, asyncCallBack);
        }
    }
    internal class TimerWork
    {
        public DateTime startTime;
        public int periodInMinutes;
        public bool isLeftGrid;

        public void DoTimerWork(object state)
        {
            StartTimer(startTime, periodInMinutes, isLeftGrid);
        }

        private void StartTimer(DateTime StartTime, int PeriodInMinutes, bool IsLeftGrid)
        {
            var basketProvider = ((IBasketProvider)ServiceLocator.Current.GetInstance(typeof(IBasketProvider)));
            // StopTimer runs before StartTimer on every call, so each run resets the provider's
            // timer with the new start time, period and grid side.
            basketProvider.StopTimer();
            basketProvider.StartTimer(StartTime, PeriodInMinutes, IsLeftGrid);
        }
    }

    internal class Work
    {
        public Basket Data;

        public Action<Basket> asyncCallBack;

        public int Period;

        public void DoWork(object StateInfo)
        {
            if (Data != null && !string.IsNullOrEmpty(Data.Ticker))
            {
                PopulateMarketData(Data);
            }
        }

        /// <summary>
        /// Stamps the time the same way as BackgroundWork, but writes no trace and calls the
        /// provider overload that takes no start date.
        /// </summary>
        public void PopulateMarketData(Basket basket)
        {
            long ticksDelta = DateTime.UtcNow.Ticks % TimeSpan.FromMinutes(1).Ticks;
            basket.timeCalled = new DateTime(DateTime.UtcNow.Ticks - ticksDelta);
            ((IBasketProvider)ServiceLocator.Current.GetInstance(typeof(IBasketProvider))).PopulateMarketData(basket, Period, asyncCallBack);
        }
    }
}
