/*
 * Result of a reference data request: a ticker, weights, static data per entry and a reference
 * type tag. DataFields starts empty whatever field names are passed in, and the lists stay null
 * until assigned.
 */
using System.Collections.Generic;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Providers.MarketData
{
    public class ReferenceDataSyncResult : IReferenceDataSyncResult
    {
        private readonly List<IDataField> _fields;
        public string Ticker { get; set; }

        internal ReferenceDataSyncResult(IEnumerable<string> fields)
        {
            _fields = new List<IDataField>();
        }

        public IList<IDataField> DataFields
        {
            get { return _fields; }
        }

        public List<double> Weights { get; set; }
        public List<StaticData> Tickers { get; set; }
        public ReferenceType.refType ReferenceDataDtype { get; set; }
    }
}
