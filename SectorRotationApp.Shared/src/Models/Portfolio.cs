using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SectorRotationApp.Shared.Models
{
	/// <summary>
	/// A named list of tickers with the settings the grid is calculated with. Every setter raises
	/// PropertyChanged with the property's name.
	/// </summary>
	public class Portfolio : INotifyPropertyChanged
	{
		private string _Id;
		private string _Name;
		private string _Group;
		private string _Benchmark;
		private string _BaseCurrency;
		private int _TimePeriod;
		private int _Sort;
		private bool _IsRelative;
		private bool _IsDefaultId;
		private bool _IsAutoUpdatable;
		private bool _IsSorting;
		private bool _IsRefreshing;
		private bool _IsTickerFirst;
		private bool _IsInEditMode;
		private bool _isBenchPopulated;
		private bool? _IsLeftPortfolio;
		private ObservableCollection<NamedValuePair> _Tickers;
		private IEnumerable<Basket> _Currencies;

		public string Id
		{
			get { return _Id; }
			set { _Id = value; OnPropertyChanged("Id"); }
		}

		public string Name
		{
			get { return _Name; }
			set { _Name = value; OnPropertyChanged("Name"); }
		}

		public string Group
		{
			get { return _Group; }
			set { _Group = value; OnPropertyChanged("Group"); }
		}

		public string Benchmark
		{
			get { return _Benchmark; }
			set { _Benchmark = value; OnPropertyChanged("Benchmark"); }
		}

		public string BaseCurrency
		{
			get { return _BaseCurrency; }
			set { _BaseCurrency = value; OnPropertyChanged("BaseCurrency"); }
		}

		public int TimePeriod
		{
			get { return _TimePeriod; }
			set { _TimePeriod = value; OnPropertyChanged("TimePeriod"); }
		}

		public int Sort
		{
			get { return _Sort; }
			set { _Sort = value; OnPropertyChanged("Sort"); }
		}

		public bool IsRelative
		{
			get { return _IsRelative; }
			set { _IsRelative = value; OnPropertyChanged("IsRelative"); }
		}

		public bool IsDefaultId
		{
			get { return _IsDefaultId; }
			set { _IsDefaultId = value; OnPropertyChanged("IsDefaultId"); }
		}

		public bool IsAutoUpdatable
		{
			get { return _IsAutoUpdatable; }
			set { _IsAutoUpdatable = value; OnPropertyChanged("IsAutoUpdatable"); }
		}

		public bool IsSorting
		{
			get { return _IsSorting; }
			set { _IsSorting = value; OnPropertyChanged("IsSorting"); }
		}

		public bool IsRefreshing
		{
			get { return _IsRefreshing; }
			set { _IsRefreshing = value; OnPropertyChanged("IsRefreshing"); }
		}

		public bool IsTickerFirst
		{
			get { return _IsTickerFirst; }
			set { _IsTickerFirst = value; OnPropertyChanged("IsTickerFirst"); }
		}

		public bool IsInEditMode
		{
			get { return _IsInEditMode; }
			set { _IsInEditMode = value; OnPropertyChanged("IsInEditMode"); }
		}

		public bool isBenchPopulated
		{
			get { return _isBenchPopulated; }
			set { _isBenchPopulated = value; OnPropertyChanged("isBenchPopulated"); }
		}

		/// <summary>
		/// True for the left grid, false for the right one, null for neither.
		/// </summary>
		public bool? IsLeftPortfolio
		{
			get { return _IsLeftPortfolio; }
			set { _IsLeftPortfolio = value; OnPropertyChanged("IsLeftPortfolio"); }
		}

		public ObservableCollection<NamedValuePair> Tickers
		{
			get { return _Tickers; }
			set { _Tickers = value; OnPropertyChanged("Tickers"); }
		}

		/// <summary>
		/// The currency crosses the portfolio's prices are converted through.
		/// </summary>
		public IEnumerable<Basket> Currencies
		{
			get { return _Currencies; }
			set { _Currencies = value; OnPropertyChanged("Currencies"); }
		}

		/// <summary>
		/// Tickers must be in place first. The collection raises its own change; isUpdate also
		/// raises the Tickers change, which callers adding many tickers pass only for the last.
		/// </summary>
		public void AddTicker(NamedValuePair ticker, bool isUpdate)
		{
			Tickers.Add(ticker);
			if (isUpdate)
			{
				OnPropertyChanged("Tickers");
			}
		}

		public void RemoveTicker(NamedValuePair ticker)
		{
			Tickers.Remove(ticker);
			OnPropertyChanged("Tickers");
		}

		/// <summary>
		/// The copy shares the Tickers collection and the PropertyChanged subscribers, so callers
		/// detach the handlers they do not want on the copy.
		/// </summary>
		public Portfolio ShallowCopy()
		{
			return (Portfolio)MemberwiseClone();
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string property)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
		}
	}
}
