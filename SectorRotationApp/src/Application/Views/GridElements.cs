/*
 * Holds the heat-map rows, the real-time rows, the grid side, the sort settings and an input
 * real-time count together.
 */
using System.Collections.Generic;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Application.Views
{
    internal class GridElements
    {
        public List<HeatMapElement> Elements { get; set; }
        public List<HeatMapElement> RtElements { get; set; }
        public bool? IsLeft { get; set; }
        public SortParameters SortParams { get; set; }
        public int InputRtCount { get; set; }
    }
}
