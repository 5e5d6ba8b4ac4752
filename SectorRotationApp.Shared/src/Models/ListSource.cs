/*
 * Holds one list source for data binding: an id, name, title, sort position, count, an import
 * check flag and a dictionary of strings to integers. Each property setter stores the value and
 * then raises PropertyChanged with that property's name, so bound views refresh even when the
 * value is unchanged.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace SectorRotationApp.Shared.Models
{
	public class ListSource : INotifyPropertyChanged
	{

		private string _SourceId;
		private string _SourceName;
		private string _SourceTitle;
		private int _SortPos;
		private int _SourceCount;
		private bool _ImportChecked;
		/// <summary>
		/// Replacing the whole dictionary raises a notification, but adding or removing entries in
		/// it does not, because a plain Dictionary reports no changes of its own.
		/// </summary>
		private Dictionary<string, int> _UuIds;

		public string SourceName
		{
			get { return _SourceName; }
			set { _SourceName = value; OnPropertyChanged("SourceName"); }
		}

		public string SourceTitle
		{
			get { return _SourceTitle; }
			set { _SourceTitle = value; OnPropertyChanged("SourceTitle"); }
		}

		public string SourceId
		{
			get { return _SourceId; }
			set { _SourceId = value; OnPropertyChanged("SourceId"); }
		}

		public int SortPos
		{
			get { return _SortPos; }
			set { _SortPos = value; OnPropertyChanged("SortPos"); }
		}

		public int SourceCount
		{
			get { return _SourceCount; }
			set { _SourceCount = value; OnPropertyChanged("SourceCount"); }
		}

		public bool ImportChecked
		{
			get { return _ImportChecked; }
			set { _ImportChecked = value; OnPropertyChanged("ImportChecked"); }
		}

		public Dictionary<string, int> UuIds
		{
			get { return _UuIds; }
			set { _UuIds = value; OnPropertyChanged("UuIds"); }
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string property)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
		}
	}
}
