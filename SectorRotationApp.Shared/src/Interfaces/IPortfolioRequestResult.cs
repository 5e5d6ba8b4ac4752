using System.Collections.Generic;

namespace SectorRotationApp.Interfaces
{
    public interface IPortfolioRequestResult
    {
        List<string> Tickers { get; }
        /// <summary>
        /// This is the list id that imported portfolios are matched by.
        /// </summary>
        string PortfolioId { get; }
        string PortfolioName { get; }
        string BenchmarkTicker { get; }
        string BaseCurrency { get; }
    }
}
