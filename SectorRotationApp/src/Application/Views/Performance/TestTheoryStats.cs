using SectorRotationApp.Shared.Models;
using System;

namespace SectorRotationApp.Application.Views
{
    /// <summary>
    /// The benchmark's statistics over a setup test, set beside the test's results.
    /// </summary>
    public class TestTheoryStats : PerformanceStatistics
    {
        public TestTheoryStats(string ticker, string pair, DateTime startDate, DateTime endDate, int timePeriod)
            : base(ticker, pair, startDate, endDate, timePeriod)
        {
        }
    }
}
