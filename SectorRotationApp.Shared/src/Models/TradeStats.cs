using System;

namespace SectorRotationApp.Shared.Models
{
	/// <summary>
	/// One trade of a backtest, from entry to exit.
	/// </summary>
	public class TradeStats
	{
		/// <summary>
		/// Setup, the prices and the results are not set here, so they stay null or 0 until
		/// assigned.
		/// </summary>
		public TradeStats(string ticker, string pair, DateTime startDate, DateTime endDate, bool isLong, int timePeriod)
		{
			Ticker = ticker;
			Pair = pair;
			StartDate = startDate;
			EndDate = endDate;
			IsLong = isLong;
			TimePeriod = timePeriod;
		}

		public string Ticker { get; set; }
		public string Pair { get; set; }
		public string Setup { get; set; }
		public DateTime StartDate { get; set; }
		public DateTime EndDate { get; set; }
		public bool IsLong { get; set; }
		public int TimePeriod { get; set; }
		public double StartPrice { get; set; }
		public double EndPrice { get; set; }
		public double Cagr { get; set; }
		public double WinSize { get; set; }
		public double LossSize { get; set; }
	}
}
