/*
 * Result of an instrument search: one empty DataField per name given to the constructor, and a
 * Tickers list that stays null until a search response replaces it.
 */
using System.Collections.Generic;
using SectorRotationApp.Interfaces;

namespace SectorRotationApp.Providers.MarketData
{
    public class SearchRequestResult : ISearchRequestResult
    {
        private readonly List<IDataField> _fields;
        #region Constructors
        internal SearchRequestResult(IEnumerable<string> fields)
        {
            _fields = new List<IDataField>();
            foreach (var field in fields)
                _fields.Add(new DataField(field));
        }
        #endregion
        #region ISearchRequestResult Members
        public IList<IDataField> DataFields
        {
            get { return _fields; }
        }
        public List<string> Tickers { get; set; }
        #endregion
    }
}
