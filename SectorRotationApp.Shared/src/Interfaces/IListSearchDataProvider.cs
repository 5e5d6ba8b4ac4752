using System;

namespace SectorRotationApp.Interfaces
{
    public interface IListSearchDataProvider : IDisposable
    {
        event Action<IPortfolioRequestResult> UpdateListData;
        event Action<ISourceRequestResult> UpdateSourceData;

        /// <summary>
        /// Answers come back through the two events, not as return values.
        /// </summary>
        void SearchType();
        void SearchSourceResult(string ListType, bool isImport);
        void SearchCatalogResult(string ListId, string listName);
    }
}
