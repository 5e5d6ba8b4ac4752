using System;

namespace SectorRotationApp.Application.Views
{
    /// <summary>
    /// A base currency the user can pick: its display name and its code (empty for local).
    /// </summary>
    public class Currency
    {
        public Currency(string name, string ccy)
        {
            CcyName = name;
            CcyValue = ccy;
        }

        public string CcyName { get; set; }

        public string CcyValue { get; set; }
    }

    /// <summary>
    /// Breadth of the grid at one date: how many rows are up, down and grey.
    /// </summary>
    public class BreadthResult
    {
        public DateTime Date { get; set; }

        public int Bullish { get; set; }

        public int Bearish { get; set; }

        public int Grey { get; set; }
    }

    /// <summary>
    /// A pivot point of the grid.
    /// </summary>
    public class Pivot
    {
    }
}
