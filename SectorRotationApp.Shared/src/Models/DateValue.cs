using System;

namespace SectorRotationApp.Shared.Models
{
	public class DateValue
	{
		public string Ticker { get; set; }
		public DateTime Date { get; set; }
		public double Value { get; set; }
		public double MaValue { get; set; }
		public double avgGain { get; set; }
		public double avgLoss { get; set; }
	}
}
