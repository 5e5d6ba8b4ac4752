using System;

namespace SectorRotationApp.Interfaces
{
    public interface ISearchProvider : IDisposable
    {
        ISearchRequestResult Search(string SearchString);
    }
}
