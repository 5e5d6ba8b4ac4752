/*
 * Holds settings for one period, such as its number, intraday minutes, short name, days back and a
 * TimeSpan field; none of these members raise PropertyChanged themselves.
 */
using System;

namespace SectorRotationApp.Shared.Models
{
	using System.ComponentModel;

	public class PeriodBase : INotifyPropertyChanged
	{

		public int periodNumber { get; set; }
		public int intraMinutes { get; set; }
		public string periodShortName { get; set; }
		public bool isIntraDay { get; set; }
		public int calendarDaysBack { get; set; }
		public bool tradeStyleAggressive { get; set; }
		public TimeSpan tzDFOffset;
		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}
}
