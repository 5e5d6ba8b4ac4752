using System.Collections.Generic;

namespace SectorRotationApp.Interfaces
{
    public interface ISearchRequestResult
    {
        IList<IDataField> DataFields { get; }
        List<string> Tickers { get; set; }
    }
}
