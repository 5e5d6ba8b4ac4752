using System.Collections.Generic;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Interfaces
{
    public interface ISourceRequestResult
    {
        /// <summary>
        /// Sources come in the service's order, with SortPos giving each one's place.
        /// </summary>
        IList<ListSource> Sources { get; }
    }
}
