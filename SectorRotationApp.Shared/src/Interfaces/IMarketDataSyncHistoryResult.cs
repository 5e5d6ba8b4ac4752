using System;
using System.Collections.Generic;

namespace SectorRotationApp.Interfaces
{
    public interface IMarketDataSyncHistoryResult
    {
        int TimePeriod { get; }
        IEnumerable<DateTime> Dates { get; }
        /// <summary>
        /// Each row is one date, with columns close, open, high, low and volume.
        /// </summary>
        double[,] Prices { get; }
        string ErrorMessage { get; }
    }
}
