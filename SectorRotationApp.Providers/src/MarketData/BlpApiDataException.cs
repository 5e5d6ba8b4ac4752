/*
 * Exception type that carries only a message string to its base.
 */
using System;

namespace SectorRotationApp.Providers.MarketData
{
	public class BlpApiDataException : Exception
	{
		public BlpApiDataException(string message) : base(message)
		{
		}
	}
}
