using System;

namespace SectorRotationApp.Shared.Models
{
	/// <summary>
	/// The calculation settings for one period and asset class.
	/// </summary>
	public class SettingsClass
	{
		private readonly PeriodBase period;

		public SettingsClass(PeriodBase period)
		{
			this.period = period;
		}

		public int numberOfLinesToBreak { get; set; }
		public double sdsFromTheMean { get; set; }
		public int SdLookBack { get; set; }
		public double sdsFromTheMeanStop { get; set; }
		public int greyCandlesLookBack { get; set; }
		public bool useMA { get; set; }
		public bool useGreyRule { get; set; }
		public bool useGreyRuleTwo { get; set; }
		public int NumberOfCandlesToAverage { get; set; }
		public bool UseSuppression { get; set; }
		public double SuppressionTrigger { get; set; }
		public double SuppressionSplitMultiple { get; set; }
		public double SuppressionFactor { get; set; }
		public double gap_divisor { get; set; }

		/// <summary>
		/// The offset set on the owning period, so a time zone change reaches the calculation.
		/// </summary>
		public TimeSpan tzDFOffset
		{
			get { return period.tzDFOffset; }
		}
	}
}
