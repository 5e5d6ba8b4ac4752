using System;
using System.Collections.Generic;

namespace SectorRotationApp.Interfaces
{
    public interface IMarketDataSyncHistoryResult
    {
        ITicker Ticker { get; }
        int TimePeriod { get; set; }
        IList<IDataField> DataFields { get; }
        IEnumerable<DateTime> Dates { get; set; }
        double[,] Prices { get; set; }
        string ErrorMessage { get; set; }
        bool isPartial { get; set; }
    }
}
