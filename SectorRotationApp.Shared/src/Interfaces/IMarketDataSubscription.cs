using System.Collections.Generic;

namespace SectorRotationApp.Interfaces
{
    public interface IMarketDataSubscription
    {
        ITicker Ticker { get; }
        /// <summary>
        /// These are filled in place on each update, then passed on whole.
        /// </summary>
        IList<IDataField> DataFields { get; }
    }
}
