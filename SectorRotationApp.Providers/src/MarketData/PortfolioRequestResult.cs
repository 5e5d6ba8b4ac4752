/*
 * Carries one portfolio request's id, name, benchmark ticker, base currency, Tickers and Positions
 * lists, and a ListRequestType tag. DataFields starts as an empty list, while Tickers and
 * Positions stay null until a caller assigns them.
 */
using System.Collections.Generic;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Providers.MarketData
{
    public class PortfolioRequestResult : IPortfolioRequestResult
    {
        private readonly List<IDataField> _fields;

        /// <summary>
        /// Tags which kind of list request the result answers; next to
        /// PortfoliosOfListTypeRequestResult's enum, this one adds an import value.
        /// </summary>
        public enum ListRequestType
        {
            sources,
            catalog,
            securities,
            import
        }

        internal PortfolioRequestResult(string portfolioId)
        {
            PortfolioId = portfolioId;
            _fields = new List<IDataField>();
        }

        public ListRequestType listRequestType { get; set; }
        public IList<IDataField> DataFields {
            get { return _fields; }
        }
        public List<string> Tickers { get; set; }
        public List<double> Positions { get; set; }
        public string PortfolioId { get; set; }
        public string PortfolioName { get; set; }
        public string BenchmarkTicker { get; set; }
        public string BaseCurrency { get; set; }
    }
}
