using System.Collections.Generic;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Interfaces
{
    public interface IGridRequestResult
    {
        string Ticker { get; }
        string Pair { get; }
        int TimePeriod { get; }
        IList<HeatMapElement> GridCalcResults { get; }
    }
}
