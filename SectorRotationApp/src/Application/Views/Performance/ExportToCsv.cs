/*
 * Builds CSV text from performance statistics or heat map cells and writes it to a file the user
 * picks in a save dialog. Each export method hands the text from StatsToCsv or GridToCsv to Save.
 * Both builders write a header and then one row per non-null item through Line, so every value is
 * formatted the same way.
 */
using SectorRotationApp.Application.Desktop;
using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SectorRotationApp.Application.Views
{
    /// <summary>
    /// Writes the performance tables and the heat map to a CSV file the user picks. Numbers and
    /// dates are written in the invariant culture, so the file reads the same everywhere.
    /// </summary>
    public static class ExportToCsv
    {
        public static void ExportStatsToCsv(List<PerformanceStatistics> stats, string title)
        {
            // The whole text is built before the dialog opens, so cancelling the dialog discards
            // it.
            Save(title, StatsToCsv(stats));
        }

        public static void ExportGridToCsv(List<HeatMapElement> elements)
        {
            Save("Heat Map", GridToCsv(elements));
        }

        /// <summary>
        /// One line per instrument, under a header line.
        /// </summary>
        internal static string StatsToCsv(IEnumerable<PerformanceStatistics> stats)
        {
            var csv = new StringBuilder();
            // The header columns are in the same order as the values written for each row below,
            // so adding a column means changing both calls.
            Line(csv, "Ticker", "Pair", "Setup", "StartDate", "EndDate", "Cagr", "BuyHoldCagr", "PctChange", "NumberOfTrades",
                "WinLoseRatio", "ProfitFactor", "Expectancy", "TimeInMarket", "Sharpe", "CurrentlyInMarket");
            // A null list gives a file with only the header line, and null entries are skipped
            // rather than written as empty rows.
            foreach (var k in (stats ?? Enumerable.Empty<PerformanceStatistics>()).Where(k => k != null))
            {
                Line(csv, k.Ticker, k.Pair, k.SetupName, k.StartDate, k.EndDate, k.Cagr, k.BuyHoldCagr, k.PctChange, k.NumberOfTrades,
                    k.WinLoseRatio, k.ProfitFactor, k.Expectancy, k.TimeInMarket, k.Sharpe, k.CurrentlyInMarket);
            }
            return csv.ToString();
        }

        /// <summary>
        /// One line per cell, in grid order: row, then date.
        /// </summary>
        internal static string GridToCsv(IEnumerable<HeatMapElement> elements)
        {
            var csv = new StringBuilder();
            Line(csv, "Row", "Ticker", "Pair", "TimePeriod", "Date", "Open", "High", "Low", "Close", "IsGain", "IsGrey", "BackColour");
            // Sorting by Row and then ElementDate makes the file order independent of the input
            // order: cells (row 2, earlier), (row 1, later), (row 1, earlier) are written row 1
            // earlier, row 1 later, row 2 earlier.
            foreach (var k in (elements ?? Enumerable.Empty<HeatMapElement>()).Where(k => k != null).OrderBy(k => k.Row).ThenBy(k => k.ElementDate))
            {
                Line(csv, k.Row, k.Ticker, k.Pair, k.timePeriod, k.ElementDate, k.Open, k.High, k.Low, k.Close, k.IsGain, k.IsGrey, k.BackColour);
            }
            return csv.ToString();
        }

        private static void Line(StringBuilder csv, params object[] values)
        {
            // DateTime values use the fixed "yyyy-MM-dd HH:mm" pattern. Other IFormattable values
            // such as doubles use the invariant culture, so one and a half is written 1.5 even
            // under a comma-decimal culture. Anything else, such as bool or string, goes through
            // Convert.ToString, which gives "True"/"False" and an empty field for null.
            csv.AppendLine(string.Join(",", values.Select(value =>
                value is DateTime date ? date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                : value is IFormattable number ? number.ToString(null, CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture))));
        }

        private static void Save(string title, string csv)
        {
            var dialog = new SaveFileDialog { Title = "Export " + title };
            dialog.AddFileTypeFilter("CSV file", "*.csv");
            // Only a result of true writes the file.
            if (dialog.ShowDialog() == true)
            {
                // Disposing the writer flushes the text and closes the stream returned by
                // OpenFile.
                using (var writer = new StreamWriter(dialog.OpenFile()))
                {
                    writer.Write(csv);
                }
            }
        }
    }
}
