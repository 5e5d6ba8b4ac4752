/*
 * Holds one ticker's results for a date range; the three-argument constructor sets the ticker and
 * dates and leaves every numeric and flag property at its default until a caller assigns it.
 */
using System;
using System.ComponentModel;

namespace SectorRotationApp.Shared.Models
{
	/// <summary>
	/// Result for one ticker over one date range. Only PctChange raises PropertyChanged; the other
	/// properties change without notifying.
	/// </summary>
	public class MonthlyStatistics : INotifyPropertyChanged
	{
		/// <summary>
		/// Leaves Ticker null and both dates at DateTime.MinValue.
		/// </summary>
		public MonthlyStatistics()
		{
		}

		public MonthlyStatistics(string ticker, DateTime startDate, DateTime endDate)
		{
			Ticker = ticker;
			StartDate = startDate;
			EndDate = endDate;
		}

		public string Ticker { get; set; }
		public DateTime StartDate { get; set; }
		public DateTime EndDate { get; set; }
		public event PropertyChangedEventHandler PropertyChanged;
		private double pctChange;

		/// <summary>
		/// The setter raises the event even when the new value equals the current one.
		/// </summary>
		public double PctChange { get { return pctChange; } set { pctChange = value; OnPropertyChanged("PctChange"); } }
		public double MonthStartValue { get; set; }
		public double MonthEndValue { get; set; }
		public double Sharpe { get; set; }
		public double Sortino { get; set; }
		public bool CurrentlyInMarket { get; set; }
		public double PercentInvested { get; set; }

		protected virtual void OnPropertyChanged(string property)
		{
			// The null-conditional call skips raising when no handler is attached.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
		}
	}
}
