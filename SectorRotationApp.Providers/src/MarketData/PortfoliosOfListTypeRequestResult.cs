/*
 * Result shape for a request that lists portfolios of one list type, with the same portfolio
 * properties as PortfolioRequestResult. The constructor takes a portfolio id but does not store
 * it, so PortfolioId stays null until set, and DataFields starts empty.
 */
using System.Collections.Generic;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Providers.MarketData
{
    public class PortfoliosOfListTypeRequestResult : IPortfoliosOfListTypeResult
    {
        private readonly List<IDataField> _fields;
        public enum ListRequestType
        {
            sources,
            catalog,
            securities
        }

        internal PortfoliosOfListTypeRequestResult(string portfolioId)
        {
            _fields = new List<IDataField>();
        }

        public ListRequestType listRequestType { get; set; }
        public IList<IDataField> DataFields
        {
            get { return _fields; }
        }
        /// <summary>
        /// Holds ListRequestType values rather than ticker strings, and is null until assigned.
        /// </summary>
        public List<PortfoliosOfListTypeRequestResult.ListRequestType> Tickers { get; set; }
        public List<double> Positions { get; set; }
        public string PortfolioId { get; set; }
        public string PortfolioName { get; set; }
        public string BenchmarkTicker { get; set; }
        public string BaseCurrency { get; set; }
    }
}
