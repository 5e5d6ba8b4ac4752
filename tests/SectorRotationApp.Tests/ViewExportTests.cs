/*
 * Checks that the CSV exporters order heat map cells by row and then by date, drop null entries,
 * and write numbers with a decimal point while the current culture is de-DE. xUnit builds a new
 * instance for each test and disposes it afterwards, so every test runs under the swapped culture
 * and the previous one is restored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SectorRotationApp.Application.Views;
using SectorRotationApp.Shared.Models;
using Xunit;

namespace SectorRotationApp.Tests
{
    /// <summary>
    /// The CSV exports of the heat map and the performance tables, under a culture with decimal
    /// commas, which must not reach the file.
    /// </summary>
    public class ViewExportTests : IDisposable
    {
        /// <summary>
        /// Holds the culture in force before the constructor runs, so that Dispose can put it back
        /// and later tests do not stay in de-DE.
        /// </summary>
        private readonly CultureInfo culture = CultureInfo.CurrentCulture;

        public ViewExportTests()
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        }

        public void Dispose()
        {
            CultureInfo.CurrentCulture = culture;
        }

        [Fact]
        public void GridExport_ListsCellsByRowThenDate()
        {
            var cells = new List<HeatMapElement>
            {
                Cell("BBB", 2, new DateTime(2024, 1, 2), 7.25),
                Cell("AAA", 1, new DateTime(2024, 1, 3), 1.5),
                Cell("AAA", 1, new DateTime(2024, 1, 2), 1.25),
                null
            };

            // Row 1 sorts before row 2, so AAA comes before BBB. The two AAA cells come out dated
            // 2 Jan and then 3 Jan, although they were given in reverse order. The null cell
            // yields no line.
            var lines = Lines(ExportToCsv.GridToCsv(cells));

            Assert.Equal("Row,Ticker,Pair,TimePeriod,Date,Open,High,Low,Close,IsGain,IsGrey,BackColour", lines[0]);
            Assert.Equal(new[]
            {
                "1,AAA,,3,2024-01-02 00:00,0,0,1.25,1.25,True,False,40",
                "1,AAA,,3,2024-01-03 00:00,0,0,1.5,1.5,True,False,40",
                "2,BBB,,3,2024-01-02 00:00,0,0,7.25,7.25,True,False,40"
            }, lines.Skip(1));
        }

        [Fact]
        public void StatsExport_WritesALinePerInstrument()
        {
            var stats = new PerformanceStatistics("AAA", "SPX", new DateTime(2023, 1, 2), new DateTime(2024, 1, 2), 3)
            {
                Cagr = 12.5,
                NumberOfTrades = 4,
                CurrentlyInMarket = true
            };

            var lines = Lines(ExportToCsv.StatsToCsv(new List<PerformanceStatistics> { stats, null }));

            Assert.Equal(2, lines.Length);
            Assert.StartsWith("Ticker,Pair,Setup,StartDate,EndDate,Cagr,", lines[0]);
            // 12.5 appears with a point, not 12,5. Fields left out of the initializer come out as
            // 0, and Setup comes out empty.
            Assert.Equal("AAA,SPX,,2023-01-02 00:00,2024-01-02 00:00,12.5,0,0,4,0,0,0,0,0,True", lines[1]);
        }

        private static HeatMapElement Cell(string ticker, int row, DateTime date, double close)
        {
            // Open and High are not set, which is why the expected lines show 0 for them.
            return new HeatMapElement { Ticker = ticker, Row = row, timePeriod = 3, ElementDate = date, Close = close, IsGain = true, BackColour = 40 };
        }

        private static string[] Lines(string csv)
        {
            // Dropping empty entries keeps a trailing newline from adding a blank line to the
            // count.
            return csv.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
