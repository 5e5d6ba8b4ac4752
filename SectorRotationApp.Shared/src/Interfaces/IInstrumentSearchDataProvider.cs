using System;

namespace SectorRotationApp.Interfaces
{
    public interface IInstrumentSearchDataProvider : IDisposable
    {
        /// <summary>
        /// This has the same member as ISearchProvider.Search.
        /// </summary>
        ISearchRequestResult Search(string SearchString);
    }
}
