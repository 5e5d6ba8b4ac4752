/*
 * Shows one table of per-instrument performance statistics headed by a computed mean row, and
 * passes on trades picked in a row's details. The host sets timePeriod, IsLongStats and
 * IsInTraderMode and assigns PerfStats. The PerfStats setter sorts the values and puts the mean
 * first. The Loaded handler then builds the title and binds the grid to that list. The grid is
 * bound only in Loaded, so PerfStats has to be set before the control loads for its rows to
 * appear.
 */
using SectorRotationApp.Shared;
using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SectorRotationApp.Application.Views
{
    /// <summary>
    /// One statistics table of the performance window: long, short or annual long results of the
    /// instruments over the period, led by their mean.
    /// </summary>
    public partial class PerformanceViewNew : UserControl
    {
        /// <summary>
        /// Ticker given to the computed mean row that leads the table.
        /// </summary>
        private const string MeanTicker = "MEAN PERFORMANCE";

        /// <summary>
        /// Starts empty so the grid has a list to bind to even if PerfStats is never set.
        /// </summary>
        private IEnumerable<PerformanceStatistics> performanceStats = new List<PerformanceStatistics>();
        private ConcurrentDictionary<TickerTimeFrame, PerformanceStatistics> perfStats;

        public enum PerformanceType
        {
            Long,
            Short,
            AnnualLong
        }

        public PerformanceViewNew()
        {
            InitializeComponent();
        }

        public event Action<TradeStats> TradeSelected;

        public int timePeriod { get; set; }

        public PerformanceType IsLongStats { get; set; }

        public bool IsInTraderMode { get; set; }

        /// <summary>
        /// The statistics per instrument and period; setting it builds PerformanceStats.
        /// </summary>
        public ConcurrentDictionary<TickerTimeFrame, PerformanceStatistics> PerfStats
        {
            get { return perfStats; }
            set
            {
                perfStats = value;
                // A null dictionary counts as empty and null values are dropped. Rows are ordered
                // by Cagr, highest first, so Cagr values 5, 12 and -3 appear as 12, 5, -3 after
                // the mean.
                var rows = (value ?? new ConcurrentDictionary<TickerTimeFrame, PerformanceStatistics>()).Values
                    .Where(k => k != null)
                    .OrderByDescending(k => k.Cagr)
                    .ToList();
                // The mean is added only when there is at least one row, because Min, Max and
                // Average throw on an empty sequence.
                performanceStats = rows.Any() ? new[] { Mean(rows) }.Concat(rows).ToList() : rows;
            }
        }

        /// <summary>
        /// The rows shown: the mean, then each instrument by CAGR, highest first.
        /// </summary>
        public IEnumerable<PerformanceStatistics> PerformanceStats
        {
            get { return performanceStats; }
        }

        private PerformanceStatistics Mean(List<PerformanceStatistics> rows)
        {
            // The mean spans the earliest start and the latest end of the rows and averages each
            // statistic; Pair is null and CurrentlyInMarket keeps its default. NumberOfTrades is
            // rounded: 3, 4 and 4 trades average 3.67 and show as 4. Math.Round rounds halves to
            // even, so an average of 2.5 shows as 2.
            return new PerformanceStatistics(MeanTicker, null, rows.Min(k => k.StartDate), rows.Max(k => k.EndDate), timePeriod)
            {
                Cagr = rows.Average(k => k.Cagr),
                BuyHoldCagr = rows.Average(k => k.BuyHoldCagr),
                PctChange = rows.Average(k => k.PctChange),
                NumberOfTrades = (int)Math.Round(rows.Average(k => k.NumberOfTrades)),
                WinLoseRatio = rows.Average(k => k.WinLoseRatio),
                ProfitFactor = rows.Average(k => k.ProfitFactor),
                Expectancy = rows.Average(k => k.Expectancy),
                TimeInMarket = rows.Average(k => k.TimeInMarket),
                Sharpe = rows.Average(k => k.Sharpe)
            };
        }

        private void PerformanceViewNew_Loaded(object sender, RoutedEventArgs e)
        {
            // When PeriodEnum is null or has no entry with this periodNumber, the title leaves out
            // the period name.
            var period = GlobalPeriodSettings.PeriodEnum?.FirstOrDefault(k => k.periodNumber == timePeriod);
            // Every value other than Short and AnnualLong, including Long, is titled "Long".
            string kind = IsLongStats == PerformanceType.Short ? "Short" : IsLongStats == PerformanceType.AnnualLong ? "Annual" : "Long";
            txtTitle.Text = kind + " Performance " + (period != null ? period.periodShortName : string.Empty) + (IsInTraderMode ? " (Trader)" : " (Investor)");
            dgStats.ItemsSource = PerformanceStats;
        }

        /// <summary>
        /// Raised by the trades grid inside the selected row's details.
        /// </summary>
        private void tradeGrid_Selected(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared, and the type check then skips
            // raising TradeSelected.
            if (((DataGrid)sender).SelectedItem is TradeStats trade)
            {
                TradeSelected?.Invoke(trade);
            }
        }
    }
}
