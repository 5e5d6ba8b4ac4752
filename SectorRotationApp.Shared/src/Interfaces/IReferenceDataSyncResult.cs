using System.Collections.Generic;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Interfaces
{
    public interface IReferenceDataSyncResult
    {
        string Ticker { get; }
        IList<IDataField> DataFields { get; }
        /// <summary>
        /// This is set only for a weight field, and Weights[i] belongs to Tickers[i].
        /// </summary>
        List<double> Weights { get; set; }
        List<StaticData> Tickers { get; set; }
    }
}
