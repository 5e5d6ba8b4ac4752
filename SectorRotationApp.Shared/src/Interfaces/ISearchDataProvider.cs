using System.Collections.Generic;

namespace SectorRotationApp.Interfaces
{
    public interface ISearchDataProvider
    {
        SrchResult DoSearch(string searchTerm);
    }

    public class SrchResult
    {
        public string SearchTerm { get; set; }
        public Dictionary<object, string> Results { get; set; }
    }
}
