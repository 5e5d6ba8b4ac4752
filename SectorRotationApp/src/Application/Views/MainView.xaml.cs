/*
 * Rebuilds the view model's portfolio list at startup from saved portfolio settings, and falls
 * back to built-in defaults when nothing usable is saved or loading throws. The saved data is a
 * set of parallel delimited strings, one field per string, lined up by portfolio index. Two
 * layouts are handled. In the newer one, each portfolio's tickers sit in their own
 * separator-delimited segment. In the older one, a single flat ticker list is shared out by
 * per-portfolio counts. Once the collection is built, a default portfolio is chosen for the left
 * grid, the selected group is set, and the session is marked when a legacy restore actually
 * produced portfolios. A nested helper keeps a short rolling window of memory readings, and a
 * predicate matches heat map entries to the selected basket.
 */
using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared;
using SectorRotationApp.Shared.Models;
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Unity;
using Talrotrolp.TerminalApiEx;
using System.Diagnostics;
using SectorRotationApp.Application.Settings;

namespace SectorRotationApp.Application.Views
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Sets our original Portfolio list of sectors from our DB
        /// </summary>
        public bool SetInitialPortfolios()
        {
            // Tracks which settings field is being parsed so the catch block can name it in its
            // log line; only the newer-format branch updates it, so in the legacy branch it stays
            // empty.
            string currentId = String.Empty;
            Trace.WriteLine("STARTUP Loading Portfolios SetInitialPortfolios", "INFO");
            // Raised for the whole load; the finally block clears it on every return path,
            // including the early return and the exception path.
            IsWorking = true;
            // Becomes true only when saved ids are present; it drives the return value and whether
            // a legacy restore counts as successful.
            bool fromSaved = false;
            try
            {
                // Each string holds one saved field for all portfolios, with entries matched to
                // portfolios by position.
                string ids = String.Empty;
                string names = String.Empty;
                string counts = String.Empty;
                string tickers = String.Empty;
                string tickerNames = String.Empty;
                string benchmarks = String.Empty;
                string group = String.Empty;
                string isDefaultIds = String.Empty;
                string currencies = String.Empty;
                string isDailies = String.Empty;
                string isRelatives = String.Empty;
                string sorts = String.Empty;
                string isAutoUpdateables = String.Empty;
                string tickerPairs = String.Empty;

                // The cast with as yields null when no provider is registered or it is another
                // type; the method then returns false without loading defaults, leaving Portfolios
                // as it was.
                var portfolioSettingsProvider = SettingsProviderLocator.GetProvider<PortfolioAppSettings>() as PortfolioAppSettingsProvider;
                if (portfolioSettingsProvider == null)
                {
                    Trace.WriteLine("Portfolio settings provider is not registered.", "ERROR");
                    IsWorking = false;
                    return false;
                }

                var portfolioSettings = portfolioSettingsProvider.GetWithLocalCacheFallback(TimeSpan.FromSeconds(20));
                // The LastRestore properties are read straight after the fetch so they describe
                // this load; nothing is logged when both kind and path are empty.
                if (portfolioSettingsProvider.LastRestoreUsedLegacySource)
                {
                    Trace.WriteLine($"Portfolio restore (startup): Kind={portfolioSettingsProvider.LastRestoreSourceKind}, Path={portfolioSettingsProvider.LastRestoreSourcePath}", "INFO");
                }
                else if (!String.IsNullOrEmpty(portfolioSettingsProvider.LastRestoreSourcePath) ||
                         !String.IsNullOrEmpty(portfolioSettingsProvider.LastRestoreSourceKind))
                {
                    Trace.WriteLine($"Portfolio load (startup): Kind={portfolioSettingsProvider.LastRestoreSourceKind}, Path={portfolioSettingsProvider.LastRestoreSourcePath}", "INFO");
                }

                ids = portfolioSettings.PortfolioIds;

                // An id string of a single character, for example "1", counts as no saved data and
                // leads to the built-in defaults.
                if (!string.IsNullOrEmpty(portfolioSettings.PortfolioIds) && portfolioSettings.PortfolioIds.Length > 1)
                {
                    fromSaved = true;

                    names = portfolioSettings.PortfolioNames ?? "";
                    benchmarks = portfolioSettings.PortfolioBenchmarks ?? "";
                    counts = portfolioSettings.PortfolioCount ?? "";
                    tickers = portfolioSettings.PortfolioTickers ?? "";
                    tickerNames = portfolioSettings.PortfolioTickerNames ?? "";
                    group = portfolioSettings.PortfolioGroup ?? "";
                    isDefaultIds = portfolioSettings.IsDefaultId ?? "";
                    currencies = portfolioSettings.PortfolioCurrencies ?? "";
                    isDailies = portfolioSettings.PortfolioIsDailies ?? "";
                    isRelatives = portfolioSettings.PortfolioIsRelatives ?? "";
                    sorts = portfolioSettings.PortfolioSorts ?? "";
                    isAutoUpdateables = portfolioSettings.PortfolioIsAutoUpdateables ?? "";
                    tickerPairs = portfolioSettings.PortfolioTickerPairs ?? "";

                    // Format test: when the ticker string contains PORTFOLIO_SEPARATOR, each
                    // portfolio has its own ticker segment; otherwise tickers are one flat comma
                    // list split up by counts.
                    if (tickers.Contains(PORTFOLIO_SEPARATOR))
                    {
                        // New version 
                        var idsAry = ids.Split(',');
                        var namesAry = names.Split(',');
                        var benchmarksAry = benchmarks.Split(',');
                        var groupsAry = group.Split(',');
                        var defaultsAry = isDefaultIds.Split(',');
                        // StringSplitOptions.None keeps empty segments, so segment j stays aligned
                        // with portfolio j even when a portfolio has no tickers.
                        var tickerListAry = tickers.Split(new string[] { PORTFOLIO_SEPARATOR }, StringSplitOptions.None);
                        var tickerNamesAry = tickerNames.Split(new string[] { PORTFOLIO_SEPARATOR }, StringSplitOptions.None);
                        var currenciesAry = currencies.Split(',');
                        var dailiesAry = isDailies.Split(',');
                        var relativesAry = isRelatives.Split(',');
                        var sortsAry = sorts.Split(',');
                        var updatesAry = isAutoUpdateables.Split(',');
                        var pairsAry = tickerPairs.Split(new string[] { PORTFOLIO_SEPARATOR }, StringSplitOptions.None);

                        // A fresh collection is assigned before AddPortfolio is called, so
                        // portfolios from an earlier load are not kept.
                        Portfolios = new System.Collections.ObjectModel.ObservableCollection<Portfolio>();

                        // Build portfolio models
                        var idCount = ids.Split(',').Count();
                        for (int j = 0; j < idCount; j++)
                        {
                            // Tickers starts as an empty collection so that AddTicker below has
                            // somewhere to add.
                            var currentPort = new Portfolio { Tickers = new System.Collections.ObjectModel.ObservableCollection<NamedValuePair>() };
                            currentId = "portfolioIds";
                            currentPort.Id = idsAry[j];
                            currentId = "portfolioNames";
                            if (j < namesAry.Count())
                            {
                                currentPort.Name = namesAry[j];
                            }
                            currentId = "portfolioBenchmarks";
                            if (j < benchmarksAry.Count())
                            {
                                currentPort.Benchmark = benchmarksAry[j];
                            }
                            // The default currency applies unless the entry at j is non-empty.
                            currentPort.BaseCurrency = DefaultCurrency;
                            if (j < currenciesAry.Length)
                            {
                                currentId = "portfolioCurrencies";
                                var cur = currenciesAry[j].ToString();
                                if (!string.IsNullOrEmpty(cur))
                                {
                                    currentPort.BaseCurrency = cur;
                                }
                                else
                                {
                                    currentPort.BaseCurrency = DefaultCurrency;
                                }
                            }
                            currentPort.TimePeriod = DefaultPeriod;
                            if (j < dailiesAry.Length)
                            {
                                // TryParse writes 0 to n on failure, so the DefaultPeriod seed is
                                // lost; that 0, like any value not above zero, falls back to
                                // DefaultPeriod. For example "abc" gives DefaultPeriod and "5"
                                // gives 5.
                                int n = DefaultPeriod;
                                currentId = "portfolioIsDailies";
                                int.TryParse(dailiesAry[j], out n);
                                if (n > 0)
                                {
                                    currentPort.TimePeriod = n;
                                }
                                else
                                {
                                    currentPort.TimePeriod = DefaultPeriod;
                                }
                            }
                            // Portfolio-specific Relative
                            currentPort.IsRelative = false;
                            if (j < relativesAry.Length)
                            {
                                currentId = "portfolioIsRelatives";
                                bool.TryParse(relativesAry[j], out bool rel);
                                // Relative mode needs both a parsed true, which bool.TryParse
                                // accepts case-insensitively, and a non-empty BaseCurrency; an
                                // unparsable entry gives false.
                                currentPort.IsRelative = !string.IsNullOrEmpty(currentPort.BaseCurrency) && rel;
                            }

                            // Portfolio-specific Sort
                            currentPort.Sort = DefaultSort;
                            if (j < sortsAry.Length)
                            {
                                int s = DefaultSort;
                                currentId = "portfolioSorts";
                                // A failed parse writes 0 into s, so a malformed sort entry gives
                                // Sort 0 here. Only the left portfolio later maps a value that is
                                // not above zero to DefaultSort.
                                int.TryParse(sortsAry[j], out s);
                                currentPort.Sort = s;
                            }

                            // Portfolio-specific Settings
                            if (j < defaultsAry.Length)
                            {
                                currentId = "portfolioTickerIsDefaults";
                                bool.TryParse(defaultsAry[j], out bool isdef);
                                currentPort.IsDefaultId = isdef;
                            }
                            if (j < updatesAry.Length)
                            {
                                currentId = "portfolioIsUpdateable";
                                bool.TryParse(updatesAry[j], out bool isupd);
                                currentPort.IsAutoUpdatable = isupd;
                            }
                            if (j < groupsAry.Length)
                            {
                                // Group is copied as-is with no trimming, and currentId is not
                                // updated for it.
                                currentPort.Group = groupsAry[j];
                            }

                            currentId = "portfolioCounts";
                            string[] splitTickers = null;
                            string[] splitTickerNames = null;
                            string[] splitTickerPairs = null;
                            int ticCt, tnaCt, prCt;
                            ticCt = tnaCt = prCt = 0;
                            // A segment needs a comma to yield tickers, and the count is elements
                            // minus one, which assumes a trailing comma. "A,B," splits into A, B
                            // and an empty string, giving 2 tickers. A lone "A" with no comma
                            // gives none.
                            if (j < tickerListAry.Count() && !string.IsNullOrEmpty(tickerListAry[j]) && tickerListAry[j].Contains(","))
                            {
                                splitTickers = tickerListAry[j].Split(',');
                                ticCt = splitTickers.Count() - 1;
                            }
                            else
                            {
                                ticCt = 0;
                            }

                            // Ticker names follow the same trailing-comma convention, so their
                            // count is comparable with ticCt.
                            if (j < tickerNamesAry.Count() && !string.IsNullOrEmpty(tickerNamesAry[j]) && tickerNamesAry[j].Contains(","))
                            {
                                splitTickerNames = tickerNamesAry[j].Split(',');
                                tnaCt = splitTickerNames.Count() - 1;
                            }
                            else
                            {
                                tnaCt = 0;
                            }

                            // Pairs are parsed the same way; a segment without a comma leaves prCt
                            // at 0 and no pairs are assigned.
                            if (j < pairsAry.Count() && !string.IsNullOrEmpty(pairsAry[j]) && pairsAry[j].Contains(","))
                            {
                                splitTickerPairs = pairsAry[j].Split(',');
                                prCt = splitTickerPairs.Count() - 1;
                            }
                            else
                            {
                                prCt = 0;
                            }

                            // Names are used only when their count equals the ticker count;
                            // otherwise every ShortName falls back to its ticker.
                            bool tickerNamesMatch = ticCt == tnaCt;

                            for (int i = 0; i < ticCt; i++)
                            {
                                var nvp = new NamedValuePair();
                                currentId = "portfolioTickers";
                                nvp.Ticker = splitTickers[i];
                                currentId = "portfolioTickerNames";
                                if (tickerNamesMatch)
                                {
                                    nvp.ShortName = splitTickerNames[i];
                                }
                                if (string.IsNullOrEmpty(nvp.ShortName))
                                {
                                    nvp.ShortName = nvp.Ticker;
                                }

                                // Pairs are matched to tickers by position i whenever the pair
                                // segment held at least one comma-terminated entry.
                                if (prCt > 0)
                                {
                                    nvp.Pair = splitTickerPairs[i];
                                }
                                // Only the last of the ticCt tickers is added with true; a
                                // portfolio that parsed to zero tickers is added without any call
                                // passing true.
                                if (i == ticCt - 1)
                                {
                                    currentPort.AddTicker(nvp, true);  // update at end of load
                                }
                                else
                                {
                                    currentPort.AddTicker(nvp, false);
                                }
                            }
                            // Each id produces a portfolio, even one that has no tickers.
                            AddPortfolio(currentPort);
                        }
                    }
                    else
                    {
                        // Legacy version - load individual portfolios w/Id and Count
                        var idAry = ids.Split(',');
                        var namesAry = names.Split(',');
                        var benchmarksAry = benchmarks.Split(',');
                        var groupsAry = group.Split(',');
                        var defaultsAry = isDefaultIds.Split(',');
                        var countsAry = counts.Split(',');
                        var tickerListAry = tickers.Split(',');
                        var tickerNamesAry = tickerNames.Split(',');
                        var currenciesAry = currencies.Split(',');
                        var dailiesAry = isDailies.Split(',');
                        var relativesAry = isRelatives.Split(',');
                        var sortsAry = sorts.Split(',');

                        // chartCt is a running cursor into the flat lists across portfolios. With
                        // counts "2,3" and tickers "A,B,C,D,E", the first portfolio gets A and B,
                        // and the second gets C, D and E.
                        int chartCt = 0;

                        Portfolios = new System.Collections.ObjectModel.ObservableCollection<Portfolio>();

                        // Build portfolio models
                        var idCount = ids.Split(',').Count();
                        for (int j = 0; j < idCount; j++)
                        {
                            // The legacy layout carries no pairs or auto-update flags, so those
                            // fields are never set in this branch.
                            var currentPort = new Portfolio { Tickers = new System.Collections.ObjectModel.ObservableCollection<NamedValuePair>(), Id = idAry[j] };
                            if (j < namesAry.Count())
                            {
                                currentPort.Name = namesAry[j];
                            }
                            if (j < benchmarksAry.Count())
                            {
                                currentPort.Benchmark = benchmarksAry[j];
                            }
                            currentPort.BaseCurrency = DefaultCurrency;
                            if (j < currenciesAry.Length)
                            {
                                var cur = currenciesAry[j].ToString();
                                if (!string.IsNullOrEmpty(cur))
                                {
                                    currentPort.BaseCurrency = cur;
                                }
                                else
                                {
                                    currentPort.BaseCurrency = DefaultCurrency;
                                }
                            }
                            currentPort.TimePeriod = DefaultPeriod;
                            if (j < dailiesAry.Length)
                            {
                                int n = DefaultPeriod;
                                int.TryParse(dailiesAry[j], out n);
                                if (n > 0)
                                {
                                    currentPort.TimePeriod = n;
                                }
                                else
                                {
                                    currentPort.TimePeriod = DefaultPeriod;
                                }
                            }
                            // Portfolio-specific Relative
                            currentPort.IsRelative = false;
                            if (j < relativesAry.Length)
                            {
                                bool.TryParse(relativesAry[j], out bool rel);
                                currentPort.IsRelative = !string.IsNullOrEmpty(currentPort.BaseCurrency) && rel;
                            }

                            // Portfolio-specific Sort
                            if (j < sortsAry.Length)
                            {
                                // Here the TryParse result is checked, so a malformed entry gives
                                // DefaultSort. When the sorts array is too short, Sort keeps
                                // whatever value a new Portfolio starts with.
                                int s = DefaultSort;
                                if (int.TryParse(sortsAry[j], out s))
                                {
                                    currentPort.Sort = s;
                                }
                                else
                                {
                                    currentPort.Sort = DefaultSort;
                                }
                            }

                            // Portfolio-specific Settings
                            if (j < defaultsAry.Length)
                            {
                                bool.TryParse(defaultsAry[j], out bool isdef);
                                currentPort.IsDefaultId = isdef;
                            }
                            if (j < groupsAry.Length)
                            {
                                currentPort.Group = groupsAry[j];
                            }

                            // Prepare the chart lines from the tickerAry - tickers are separated by commas
                            if (j < countsAry.Length && !string.IsNullOrEmpty(countsAry[j]) && int.TryParse(countsAry[j], out int count))
                            {
                                for (int i = 0; i < count; i++)
                                {
                                    // Stops as soon as either flat list runs out, so a count
                                    // larger than the remaining tickers takes only what is left.
                                    if (chartCt >= tickerListAry.Length || chartCt >= tickerNamesAry.Length) break; // Safeguard against index out of bounds

                                    var nvp = new NamedValuePair()
                                    {
                                        Ticker = tickerListAry[chartCt],
                                        ShortName = tickerNamesAry[chartCt]
                                    };
                                    if (string.IsNullOrEmpty(nvp.ShortName))
                                    {
                                        nvp.ShortName = nvp.Ticker;
                                    }
                                    currentPort.AddTicker(nvp, false);
                                    chartCt++;
                                }
                            }
                            AddPortfolio(currentPort);
                        }
                    }
                }
                else
                {
                    // No usable saved ids, so the built-in set is loaded and the result will be
                    // false.
                    LoadBuiltInDefaultPortfolios();
                    fromSaved = false;
                }

                if (fromSaved)
                {
                    // Guards the case where saved settings were present but the portfolio
                    // collection ended up null or empty after parsing.
                    if (Portfolios == null || Portfolios.Count == 0)
                    {
                        Trace.WriteLine("Portfolio load: saved settings produced no portfolios; falling back to built-in defaults.", "WARN");
                        LoadBuiltInDefaultPortfolios();
                        fromSaved = false;
                    }
                }

                Portfolios = Portfolios;
                // The first portfolio flagged as default wins; with none flagged, the first in the
                // list is used.
                var defPort = Portfolios.Where(ports => ports.IsDefaultId).FirstOrDefault();
                if (defPort == null)
                {
                    defPort = Portfolios.FirstOrDefault();
                }

                if (defPort != null)
                {
                    // The default portfolio is shown in the left grid with relative mode forced
                    // off, whatever was saved for it.
                    IsLeftGrid = true;
                    LeftPortfolio = defPort;
                    LeftPortfolio.IsRelative = false;
                    // A TimePeriod that is not above zero maps to DefaultPeriod for the left
                    // portfolio.
                    if (defPort.TimePeriod > 0)
                    {
                        LeftPortfolio.TimePeriod = defPort.TimePeriod;
                    }
                    else
                    {
                        LeftPortfolio.TimePeriod = DefaultPeriod;
                    }
                    // A Sort of 0 or less, such as the 0 left by a malformed newer-format entry,
                    // maps to DefaultSort here.
                    if (defPort.Sort > 0)
                    {
                        LeftPortfolio.Sort = defPort.Sort;
                    }
                    else
                    {
                        LeftPortfolio.Sort = DefaultSort;
                    }

                    // The default portfolio's group is selected when set; otherwise the first of
                    // Groups is used; when neither is available, SelectedGroup is left unchanged.
                    if (!string.IsNullOrWhiteSpace(defPort.Group))
                    {
                        SelectedGroup = defPort.Group;
                    }
                    else if (Groups != null && Groups.Count > 0)
                    {
                        SelectedGroup = Groups.First();
                    }
                }
                else if (Portfolios == null || Portfolios.Count == 0)
                {
                    // Reached only when no default could be picked because the collection is null
                    // or empty, so the built-in set is loaded.
                    Trace.WriteLine("Portfolio load: no portfolios available after load; using built-in defaults.", "WARN");
                    LoadBuiltInDefaultPortfolios();
                    fromSaved = false;
                }

                // A legacy import counts as restored only when saved portfolios were really built.
                // It then hides the restore button for the session; otherwise the button stays
                // available.
                if (portfolioSettingsProvider.LastRestoreUsedLegacySource && fromSaved)
                {
                    LegacyPortfoliosRestoredThisSession = true;
                    ShowRestorePortfolioButton = false;
                }
                else if (portfolioSettingsProvider.LastRestoreUsedLegacySource)
                {
                    Trace.WriteLine("Portfolio restore (startup): legacy .dat imported but portfolio deserialization failed; Restore remains available.", "WARN");
                }

                Trace.WriteLine($"STARTUP Portfolios Loaded SetInitialPortfolios (fromSaved={fromSaved}, count={Portfolios?.Count ?? 0})", "INFO");
                // True only when saved settings produced at least one portfolio; built-in
                // defaults, a missing provider and an exception all return false.
                return fromSaved && Portfolios != null && Portfolios.Count > 0;
            }
            catch (Exception ex)
            {
                // Logs the field being parsed when the error happened, then loads the built-in set
                // so the view still has portfolios; IsWorking is cleared here and again in
                // finally.
                Trace.WriteLine($"MainView.SetInitialPortfolios() got an exception in {currentId}: " + ex.Message, "ERROR");
                LoadBuiltInDefaultPortfolios();
                IsWorking = false;
                Trace.WriteLine($"STARTUP Portfolios Loaded SetInitialPortfolios (fromSaved=false after error, count={Portfolios?.Count ?? 0})", "INFO");
                return false;
            }
            finally
            {
                IsWorking = false;
            }
        }

        /// <summary>
        /// Monitors memory usage growth across successive readings
        /// </summary>
        private class MemoryMonitor
        {
            /// <summary>
            /// Holds at most MAX_READINGS of the newest readings in arrival order; the constructor
            /// argument only sets the initial capacity.
            /// </summary>
            private readonly Queue<long> _memoryReadings = new Queue<long>(MAX_READINGS);
            private const int MAX_READINGS = 5;
            private const double GROWTH_THRESHOLD = 1.5;  // 50% increase threshold

            public void AddReading(long memoryUsed)
            {
                // The oldest reading is dropped before the new one is added, which keeps the
                // window at five. After six readings the window holds readings two to six.
                if (_memoryReadings.Count >= MAX_READINGS)
                {
                    _memoryReadings.Dequeue();
                }
                _memoryReadings.Enqueue(memoryUsed);
            }

            public bool IsMemoryGrowingTooFast()
            {
                // With fewer than two readings there is nothing to compare, so growth is never
                // reported.
                if (_memoryReadings.Count < 2) return false;

                // Compares the newest reading with the oldest in the window. For example, 100 then
                // 160 gives 1.6, which is over 1.5 and returns true, while 150 gives exactly 1.5
                // and returns false. An oldest reading of 0 gives Infinity, which returns true, or
                // NaN when both are 0, which returns false.
                var growthRatio = (double)_memoryReadings.Last() / _memoryReadings.First();
                return growthRatio > GROWTH_THRESHOLD;
            }
        }

        /// <summary>
        /// Whether a heat map entry has the selected basket's ticker and pair
        /// </summary>
        private bool IsSelectedBasketEntry(KeyValuePair<TickerTimeFrame, HeatMapElement> k)
        {
            // Only the entry's value is compared; the TickerTimeFrame key is ignored, so entries
            // for every time frame with the basket's ticker and pair match.
            return k.Value.Ticker == selectedBasket.Ticker && k.Value.Pair == selectedBasket.Pair;
        }

        /// <summary>
        /// A single static object, so any lock taken on it is shared across all view model
        /// instances.
        /// </summary>
        private static readonly object DiagnosticLogLock = new object();
    }
}
