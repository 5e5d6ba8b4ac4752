using System.Collections.Generic;

namespace SectorRotationApp.Interfaces
{
    public interface IPortfolioRequestResult
    {
        IList<IDataField> DataFields { get; }
        List<string> Tickers { get; set; }
        List<double> Positions { get; set; }
        string PortfolioId { get; set; }
        string PortfolioName { get; set; }
        string BenchmarkTicker { get; set; }
        string BaseCurrency { get; set; }
    }
}
