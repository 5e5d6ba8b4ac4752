/*
 * Collects the result figures of one tested ticker, pair and time period, along with its list of
 * TradeStats and a WPF brush for display. The constructor fixes the identity and date range and
 * starts with an empty trade list; the numeric results are assigned afterwards by callers. Only
 * ThumbBrush2, Cagr, Expectancy and Trades raise PropertyChanged. The rest are plain
 * auto-properties, so bound views see their new values only when they are read again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SectorRotationApp.Shared.Code;
using System.Windows.Media;

namespace SectorRotationApp.Shared.Models
{
	public class PerformanceStatistics : INotifyPropertyChanged
	{
		private Brush thumbBrush2;
		private double cagr;
		private double expectancy;
		private List<TradeStats> trades;

		public PerformanceStatistics(string ticker, string pair, DateTime startDate, DateTime endDate, int timePeriod)
		{
			Ticker = ticker;
			StartDate = startDate;
			EndDate = endDate;
			// Starting with an empty list rather than null lets callers add trades straight away.
			Trades = new List<TradeStats>();
			TimePeriod = timePeriod;
			Pair = pair;
		}

		public Brush ThumbBrush2 { get { return thumbBrush2; } set { thumbBrush2 = value; OnPropertyChanged("ThumbBrush2"); } }

		public string Ticker { get; set; }
		public string Pair { get; set; }

		public string SetupName { get; set; }

		public int numberOfCandlesInCurrentTrend { get; set; }
		public DateTime StartDate { get; set; }
		public int TimePeriod { get; set; }
		public DateTime EndDate { get; set; }

		public double Cagr { get { return cagr; } set { cagr = value; OnPropertyChanged("Cagr"); } }
		public double PctChange { get; set; }
		public double AdjustedTimeInMarket { get; set; }
		public double TimeInMarket { get; set; }
		public double TradeFrequency { get; set; }
		public double TradeDuration { get; set; }
		public double WinSize { get; set; }
		public double LossSize { get; set; }
		public double AvgWin { get; set; }
		public double AvgLoss { get; set; }
		public double MaxWin { get; set; }
		public double MaxLoss { get; set; }

		public double Expectancy { get { return expectancy; } set { expectancy = value; OnPropertyChanged("Expectancy"); } }
		public int NumberOfTrades { get; set; }

		public double WinLoseRatio { get; set; }
		public double ProfitFactor { get; set; }

		public parameterScore sortScore { get; set; }
		public double BuyHoldCagr { get; set; }
		public double Sharpe { get; set; }

		public event PropertyChangedEventHandler PropertyChanged;

		public List<TradeStats> Trades
		{
			get { return trades; }
			set
			{
				// Swapping in a new list notifies bindings, but adding items to the current list
				// does not.
				trades = value;
				OnPropertyChanged("Trades");
			}
		}

		public bool CurrentlyInMarket { get; set; }

		protected virtual void OnPropertyChanged(string property)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
		}
	}
}
