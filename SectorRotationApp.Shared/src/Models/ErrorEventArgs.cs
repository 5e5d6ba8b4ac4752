using System;

namespace SectorRotationApp.Shared.Models
{
	public class ErrorEventArgs : EventArgs
	{
		public ErrorEventArgs(string message, Exception exception)
		{
			Message = message;
			Exception = exception;
		}

		/// <summary>
		/// Both values are set only by the constructor.
		/// </summary>
		public string Message { get; private set; }
		public Exception Exception { get; private set; }
	}
}
