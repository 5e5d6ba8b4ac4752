/*
 * Represents one bindable instrument entry with a ticker, short name, pair, currency, selection
 * flag and data checks. Most setters raise PropertyChanged by name. Ticker upper-cases its input
 * and seeds ShortName, and Pair passes through Helpers.CleanPair before it is stored.
 */
using SectorRotationApp.Shared.Code;
using System;
using System.ComponentModel;

namespace SectorRotationApp.Shared.Models
{
	public class NamedValuePair : INotifyPropertyChanged
	{
		private bool _hasError;

		public NamedValuePair()
		{

		}

		public bool hasError { get { return _hasError; } set { _hasError = value; OnPropertyChanged("hasError"); } }
		public int Position { get; set; }
		private string ticker;
		private string shortName;
		private string pair;
		private string currency;
		private bool isSelected;
		public string Ticker
		{
			get { return ticker; }
			// A non-null value is stored upper-cased and is also copied to ShortName only when
			// ShortName is null or empty. For example, "spy" gives both "SPY", and a later ticker
			// leaves that ShortName alone; null clears the ticker but keeps ShortName.
			set
			{
				if (value != null)
				{
					ticker = value.ToUpper();

					if (String.IsNullOrEmpty(shortName))
					{
						shortName = value.ToUpper();
					}
				}
				else
					ticker = null;
			}
		}
		public string ShortName
		{
			get { return shortName; }
			set { shortName = value; OnPropertyChanged("ShortName"); }
		}
		public string Pair
		{
			get { return pair; }
			set
			{
				// The getter later returns whatever CleanPair produced, not the raw input.
				value = Code.Helpers.CleanPair(value);
				pair = value;
				OnPropertyChanged("Pair");
			}
		}
		public string Currency
		{
			get { return currency; }
			set
			{
				currency = value;
				OnPropertyChanged("Currency");
			}
		}

		public bool IsSelected
		{
			get { return isSelected; }
			set { isSelected = value; OnPropertyChanged("IsSelected"); }
		}

		private bool _hasSufficientData;
		public bool hasSufficientData { get { return _hasSufficientData; } set { _hasSufficientData = value; OnPropertyChanged("hasSufficientData"); } }

		private bool? _hasSufficientLiquidity;
		public bool? hasSufficientLiquidity { get { return _hasSufficientLiquidity; } set { _hasSufficientLiquidity = value; OnPropertyChanged("hasSufficientLiquidity"); } }

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string property)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
		}
	}
}
