using System.Collections.Generic;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Interfaces
{
    public interface IGridRequestResult
    {
        double[,] Prices { get; set; }
        string Ticker { get; }
        string Pair { get; }
        int TimePeriod { get; }
        IList<HeatMapElement> GridCalcResults { get; }
        HeatMapElement LastElement { get; }
        int Generation { get; set; }
    }
}
