/*
 * Tracks whether a named service endpoint is open, plus a status message, for binding.
 */
using System.ComponentModel;

namespace SectorRotationApp.Shared.Models
{
	public class ServiceStatus : INotifyPropertyChanged
	{
		private bool _isOpen;
		private string _statusMessage;

		public string ServiceName { get; set; }  // so we know which endpoint this is for

		public bool IsOpen
		{
			get => _isOpen;
			set
			{
				// Setting the same value again raises no event. StatusMessage follows the same
				// rule using string value comparison, so identical text does not notify.
				if (_isOpen != value)
				{
					_isOpen = value;
					OnPropertyChanged(nameof(IsOpen));
				}
			}
		}

		public string StatusMessage
		{
			get => _statusMessage;
			set
			{
				if (_statusMessage != value)
				{
					_statusMessage = value;
					OnPropertyChanged(nameof(StatusMessage));
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}

}
