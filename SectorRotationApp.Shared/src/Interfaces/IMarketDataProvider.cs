using System;
using System.Collections.Generic;

namespace SectorRotationApp.Interfaces
{
    public interface IMarketDataProvider
    {
        IMarketDataSyncHistoryResult GetHistory(ITicker ticker, int period, DateTime startDate, DateTime endDate, Action<IMarketDataSyncHistoryResult> asyncCallBack);
        /// <summary>
        /// This blocks until the answer is in, whereas GetHistory returns at once.
        /// </summary>
        IList<IReferenceDataSyncResult> GetReferenceData(IEnumerable<string> tickers, List<string> fields);
    }
}
