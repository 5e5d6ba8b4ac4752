/*
 * Part of the main view model that starts the market-data session, loads the test setups and keeps
 * the portfolio collection, which it adds to, removes from, saves to settings, restores from a
 * cache and imports from list sources. Imports run on the thread pool and block while they wait.
 * Each returned list lands in ListProvider_UpdateListData, which updates or creates a portfolio
 * under importLock and raises importedListCount, and the waiting loop watches that count and
 * lastListImported. New portfolios reach the bound collection through the dispatcher, and
 * EndImport is queued after them so that the end and save events see them. Saves are serialized on
 * saveLock and counted in _outstandingSaves, and the remaining members are bindable properties
 * that raise PropertyChanged with their own names.
 */
using CommonServiceLocator;
using SectorRotationApp.Application.Settings;
using SectorRotationApp.DynamicDataDisplay.DataSources;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Providers;
using SectorRotationApp.Providers.Data;
using SectorRotationApp.Shared.Code;
using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Media;
using Unity;

namespace SectorRotationApp.Application.Views
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised on whichever thread sets the property. Callers pass the property name as a
        /// string, so a renamed property needs its string changed too, or bindings stop updating.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Static, so every MainViewModel shares it; AssignPeriods copies it into pBase.
        /// </summary>
        public static List<PeriodSettings> PeriodEnum { get; set; }

        private PeriodBase[] pBase;

        private List<HeatMapElement> realTimeHeatMapElementsBeforeUpdate;
        /// <summary>
        /// Statistics keyed by ticker and time frame; ConcurrentDictionary lets several threads
        /// write entries at the same time.
        /// </summary>
        private ConcurrentDictionary<TickerTimeFrame, PerformanceStatistics> _perfCounters;
        private ConcurrentDictionary<TickerTimeFrame, PerformanceStatistics> _perfCountersShort;
        private ConcurrentDictionary<TickerTimeFrame, PerformanceStatistics> _perfCountersAnnual;
        private int selectedRow;
        private int _rtCount;
        private int _rtWeeklyCount;
        private int _rtMultiPeriodCount;
        private bool isTickerFirst;
        private bool realTimeCalled;

        // Portfolio import: the group the lists of the source being imported go into, how many
        // lists came back and when the last one did.
        private string importGroup;
        /// <summary>
        /// Only ever incremented. The waits compare it with a value captured before their own
        /// requests, never with zero.
        /// </summary>
        private int importedListCount;
        /// <summary>
        /// Set when a source is requested and again on each arriving list, so the quiet period
        /// counts from whichever came last.
        /// </summary>
        private DateTime lastListImported;
        /// <summary>
        /// Milliseconds without a new list after which a source counts as finished, once at least
        /// one list has arrived.
        /// </summary>
        private const int IMPORT_QUIET_MS = 2000;
        /// <summary>
        /// Upper bound on any one wait, including a source that returns no lists at all.
        /// </summary>
        private const int IMPORT_TIMEOUT_MS = 20000;

        /// <summary>
        /// Ends each portfolio's run in the ticker, name and pair settings; commas separate the
        /// entries inside a run.
        /// </summary>
        private const string PORTFOLIO_SEPARATOR = "|~|^|";

        #region Start

        /// <summary>Baskets calculated at once: one per core, from 4 to 10.</summary>
        private static int GetBasketParallelism()
        {
            // With fewer cores than MIN_BASKET_PARALLELISM the result is still that minimum, and
            // with more cores than MAX_BASKET_PARALLELISM it is that maximum; in between it is one
            // basket per core.
            return Math.Max(MIN_BASKET_PARALLELISM, Math.Min(MAX_BASKET_PARALLELISM, Environment.ProcessorCount));
        }

        /// <summary>
        /// Starts the market-data session. AreAllServicesReady and IsSessionActive follow its
        /// events; the updates it queued before this point are applied once the handlers are on.
        /// </summary>
        public void Initialize()
        {
            // The handlers are attached before the manager's own Initialize, so no status or ready
            // event raised during startup is missed.
            _sessionManager = _container.Resolve<SessionManager>();
            _sessionManager.AllServicesReady += SessionManager_AllServicesReady;
            _sessionManager.SessionStatusChanged += SessionManager_SessionStatusChanged;
            _sessionManager.ServiceStatusChanged += SessionManager_ServiceStatusChanged;
            _sessionManager.ErrorOccurred += SessionManager_ErrorOccurred;
            Trace.WriteLine("STARTUP Session starting", "INFO");
            _sessionManager.Initialize();
            _sessionManager.ApplyPendingUpdates();
            // Raised once here so the bindings read the statuses now, including any that the
            // updates just applied have changed.
            OnPropertyChanged(nameof(ServiceStatuses));
            OnPropertyChanged(nameof(SessionStatusMessage));
        }

        private void SessionManager_AllServicesReady(object sender, EventArgs e)
        {
            // Cleared only by SessionManager_SessionStatusChanged when the session drops.
            AreAllServicesReady = true;
            Trace.WriteLine("STARTUP All services ready", "INFO");
            OnPropertyChanged(nameof(SessionStatusMessage));
        }

        private void SessionManager_SessionStatusChanged(object sender, EventArgs e)
        {
            // Read from the manager rather than from the event arguments, so the property matches
            // the manager after each change.
            IsSessionActive = _sessionManager.IsSessionActive;
            if (!IsSessionActive)
            {
                // A dropped session marks the services as not ready until AllServicesReady fires
                // again.
                AreAllServicesReady = false;
            }
            OnPropertyChanged(nameof(SessionStatusMessage));
        }

        private void SessionManager_ServiceStatusChanged(object sender, ServiceStatusEventArgs e)
        {
            // Only the status list is re-read; the session message is left to the other handlers.
            OnPropertyChanged(nameof(ServiceStatuses));
        }

        private void SessionManager_ErrorOccurred(object sender, Shared.Models.ErrorEventArgs e)
        {
            // The error is logged and surfaced through SessionStatusMessage; nothing is retried
            // here.
            Trace.WriteLine("Session error: " + e.Message, "ERROR");
            OnPropertyChanged(nameof(SessionStatusMessage));
        }

        public void RegisterPortfolioSettings()
        {
            // BackgroundSavePortfolios and TryRestoreLocalCachedPortfolios look the provider up
            // through SettingsProviderLocator, and they skip or fail when none is registered.
            SettingsProviderLocator.RegisterProvider(new PortfolioAppSettingsProvider());
        }

        public void AssignPeriods()
        {
            // The explicit type argument reads the PeriodSettings list as PeriodBase items.
            // ToArray throws if PeriodEnum is still null, so PeriodEnum must be set first.
            pBase = PeriodEnum.ToArray<PeriodBase>();
        }

        /// <summary>
        /// The saved test setups, or the built-in ones when none are saved or on a reset.
        /// </summary>
        public void SetInitialSetups(bool reset)
        {
            List<HeatMapTestElement> setups = null;
            if (!reset)
            {
                // Waits up to 20 seconds for the saved settings, then turns the serialized
                // setupData back into setup elements.
                var provider = SettingsProviderLocator.GetProvider<SetupSettings>();
                setups = SetupSettings.DeSerializeTestStage(provider.Get(TimeSpan.FromSeconds(20)).setupData);
            }
            // A null or empty result, such as when nothing has been saved yet, falls back to the
            // built-in pair, so testElements is never left empty.
            if (setups == null || setups.Count == 0)
            {
                setups = GetBuiltInSetups();
            }
            // testElements is replaced outright; nothing from the previous set is kept.
            testElements = setups;
        }

        /// <summary>
        /// The two base setups the statistics always run: long while blue, short while red.
        /// </summary>
        private static List<HeatMapTestElement> GetBuiltInSetups()
        {
            // Both setups are stage 1, not grey, and hold until the trend changes. They differ
            // only in name, in gain side and in the direction of the position.
            return new List<HeatMapTestElement>
            {
                new HeatMapTestElement { SetupName = "~Blue", SetupStage = 1, IsGain = true, IsGrey = false, CreatesLongPosition = true, TrueTillTrendChange = true },
                new HeatMapTestElement { SetupName = "@Red", SetupStage = 1, IsGain = false, IsGrey = false, CreatesLongPosition = false, TrueTillTrendChange = true }
            };
        }

        #endregion

        #region Portfolios

        public void LoadBuiltInDefaultPortfolios()
        {
            // Replaces the whole collection, so any portfolios loaded earlier are dropped.
            Portfolios = new ObservableCollection<Portfolio>();
            foreach (var portfolio in DefaultPortfolioGenerator.CreatePortfolios())
            {
                // Each add subscribes Portfolio_Changed and rebuilds Groups.
                AddPortfolio(portfolio);
            }
            // The self-assignment re-runs the setter, so Groups is rebuilt and Portfolios is
            // raised once for the finished list.
            Portfolios = Portfolios;
        }

        public void AddPortfolio(Portfolio portfolio)
        {
            // The check reads the field, so the first add creates the collection through the
            // setter, which also raises Portfolios.
            if (portfolios == null)
            {
                Portfolios = new ObservableCollection<Portfolio>();
            }
            // After an add Tickers is never null, so code that reads an added portfolio's tickers
            // need not check.
            if (portfolio.Tickers == null)
            {
                portfolio.Tickers = new ObservableCollection<NamedValuePair>();
            }
            // Removing the handler first keeps a single subscription when the same object is added
            // again. The collection itself does not reject duplicates.
            portfolio.PropertyChanged -= Portfolio_Changed;
            portfolio.PropertyChanged += Portfolio_Changed;
            portfolios.Add(portfolio);
            // Rebuilt from scratch on every add, so it always holds the distinct non-blank group
            // names of all portfolios.
            Groups = portfolios.Where(grps => !string.IsNullOrWhiteSpace(grps.Group)).Select(grps => grps.Group).Distinct().ToList();
        }

        public void RemovePortfolio(Portfolio portfolio)
        {
            if (portfolio == null || portfolios == null)
            {
                return;
            }
            // Unsubscribing first means later changes to the removed portfolio no longer reach
            // Portfolio_Changed.
            portfolio.PropertyChanged -= Portfolio_Changed;
            portfolios.Remove(portfolio);
            // The portfolio is also taken out of tabSource, the list behind TabSource, and
            // TabSource is not raised for it.
            tabSource.Remove(portfolio);
        }

        /// <summary>
        /// Writes every portfolio to the portfolio settings; queued on the thread pool.
        /// </summary>
        public void BackgroundSavePortfolios(object state)
        {
            // Counted before the lock is taken, so a save still queued behind another already
            // shows in _outstandingSaves. The finally block undoes the count on every path,
            // including the early return.
            Interlocked.Increment(ref _outstandingSaves);
            try
            {
                // saveLock lets only one save write at a time, so a later save writes its newer
                // state after the earlier one has finished.
                lock (saveLock)
                {
                    // Looked up on every save, so a provider registered after startup is picked
                    // up.
                    var provider = SettingsProviderLocator.GetProvider<PortfolioAppSettings>();
                    if (provider == null || portfolios == null)
                    {
                        Trace.WriteLine("Portfolio save skipped: no settings provider or portfolios.", "WARN");
                        return;
                    }
                    // ToList takes a snapshot of the collection before the settings strings are
                    // built from it.
                    provider.Set(GetPortfolioAppSettings(portfolios.ToList()));
                    Trace.WriteLine($"Portfolios saved ({portfolios.Count})", "INFO");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, because an unhandled exception on a
                // thread-pool thread would end the process.
                Trace.WriteLine("Portfolio save failed: " + ex.Message, "ERROR");
            }
            finally
            {
                Interlocked.Decrement(ref _outstandingSaves);
            }
        }

        /// <summary>
        /// The settings SetInitialPortfolios reads back: one comma list per field, and the ticker
        /// lists of each portfolio ending in the portfolio separator. Pairs are written only for a
        /// portfolio that has one, so that the rest load without pairs.
        /// </summary>
        internal static PortfolioAppSettings GetPortfolioAppSettings(IList<Portfolio> portfolioList)
        {
            // Worked example: portfolio A has tickers X and Y, where only Y has pair P, and
            // portfolio B has no tickers. This gives PortfolioTickers "X,Y,|~|^||~|^|",
            // PortfolioTickerPairs ",P,|~|^||~|^|" and PortfolioCount "2,0".
            var tickers = new StringBuilder();
            var tickerNames = new StringBuilder();
            var tickerPairs = new StringBuilder();
            foreach (var portfolio in portfolioList)
            {
                var portfolioTickers = portfolio.Tickers ?? new ObservableCollection<NamedValuePair>();
                // Decided per portfolio: one pair anywhere makes every ticker of that portfolio
                // write a pair entry, which is empty where the ticker has none.
                bool hasPairs = portfolioTickers.Any(k => !string.IsNullOrEmpty(k.Pair));
                foreach (var ticker in portfolioTickers)
                {
                    tickers.Append(CleanSetting(ticker.Ticker)).Append(',');
                    tickerNames.Append(CleanSetting(ticker.ShortName)).Append(',');
                    if (hasPairs)
                    {
                        tickerPairs.Append(CleanSetting(ticker.Pair)).Append(',');
                    }
                }
                // Every portfolio writes a separator, even one with no tickers, so the nth run in
                // each ticker field belongs to the nth portfolio.
                tickers.Append(PORTFOLIO_SEPARATOR);
                tickerNames.Append(PORTFOLIO_SEPARATOR);
                tickerPairs.Append(PORTFOLIO_SEPARATOR);
            }

            // Each field lists the portfolios in the same order, so the nth entry of every field
            // belongs to one portfolio. Non-string values go through ToString, so booleans are
            // written as True or False.
            return new PortfolioAppSettings
            {
                PortfolioIds = string.Join(",", portfolioList.Select(k => CleanSetting(k.Id))),
                PortfolioNames = string.Join(",", portfolioList.Select(k => CleanSetting(k.Name))),
                PortfolioBenchmarks = string.Join(",", portfolioList.Select(k => CleanSetting(k.Benchmark))),
                PortfolioCount = string.Join(",", portfolioList.Select(k => k.Tickers == null ? 0 : k.Tickers.Count)),
                PortfolioGroup = string.Join(",", portfolioList.Select(k => CleanSetting(k.Group))),
                IsDefaultId = string.Join(",", portfolioList.Select(k => k.IsDefaultId)),
                PortfolioCurrencies = string.Join(",", portfolioList.Select(k => CleanSetting(k.BaseCurrency))),
                PortfolioIsDailies = string.Join(",", portfolioList.Select(k => k.TimePeriod)),
                PortfolioIsRelatives = string.Join(",", portfolioList.Select(k => k.IsRelative)),
                PortfolioSorts = string.Join(",", portfolioList.Select(k => k.Sort)),
                PortfolioIsAutoUpdateables = string.Join(",", portfolioList.Select(k => k.IsAutoUpdatable)),
                PortfolioTickers = tickers.ToString(),
                PortfolioTickerNames = tickerNames.ToString(),
                PortfolioTickerPairs = tickerPairs.ToString()
            };
        }

        /// <summary>Commas and semicolons separate the saved values, so none may hold one.</summary>
        private static string CleanSetting(string value)
        {
            // Null becomes empty. For example, "Tech, Growth" is saved as "Tech  Growth" with two
            // spaces, because the comma becomes a space.
            return (value ?? string.Empty).Replace(',', ' ').Replace(';', ' ');
        }

        /// <summary>
        /// Restores the portfolios of an older installation, or else the locally cached ones, in
        /// place of the same portfolios; the others stay.
        /// </summary>
        public bool TryRestoreLocalCachedPortfolios(out string failureReason)
        {
            failureReason = null;
            // The cast is needed for TryGetCachedOnly and LastRestoreFailureDetail; a provider of
            // any other type counts as unavailable.
            var provider = SettingsProviderLocator.GetProvider<PortfolioAppSettings>() as PortfolioAppSettingsProvider;
            if (provider == null)
            {
                failureReason = "Portfolio settings are not available.";
                return false;
            }
            // A restore happens only when the cache read succeeds and IsCompleteEnoughForRestore
            // accepts the result. Otherwise the provider's own detail, if it has one, is returned
            // as the reason.
            if (!provider.TryGetCachedOnly(out var restored) || !PortfolioAppSettings.IsCompleteEnoughForRestore(restored))
            {
                failureReason = provider.LastRestoreFailureDetail ?? "No saved portfolios were found to restore.";
                return false;
            }

            // The snapshot is taken before the settings are overwritten, so portfolios that exist
            // only in this session can be put back.
            var current = portfolios?.ToList() ?? new List<Portfolio>();
            // The restored settings are written before they are read, so if SetInitialPortfolios
            // then fails they remain written.
            provider.Set(restored);
            if (!SetInitialPortfolios())
            {
                failureReason = "The saved portfolios could not be read.";
                return false;
            }
            // Current portfolios whose Id is missing from the restored set are added back, and a
            // current portfolio with a matching Id gives way to the restored one. For example, if
            // the current list is A and B and SetInitialPortfolios loads A and C, the result is
            // the restored A, then C, then B.
            foreach (var portfolio in current.Where(k => !portfolios.Any(p => p.Id == k.Id)))
            {
                AddPortfolio(portfolio);
            }
            // Raises Portfolios and rebuilds Groups once, after all the additions.
            Portfolios = Portfolios;
            LegacyPortfoliosRestoredThisSession = true;
            ShowRestorePortfolioButton = false;
            return true;
        }

        /// <summary>
        /// Asks for the list sources the import screen offers; they arrive in SourceList.
        /// </summary>
        public void InitialiseSources()
        {
            var listProvider = ServiceLocator.Current.GetInstance<IListSearchDataProvider>();
            // Detaching before attaching leaves a single handler after repeated calls, so each
            // result is handled once.
            listProvider.UpdateSourceData -= ListProvider_UpdateSourceData;
            listProvider.UpdateSourceData += ListProvider_UpdateSourceData;
            // The sources come back through the UpdateSourceData event rather than as a return
            // value.
            listProvider.SearchType();
        }

        private void ListProvider_UpdateSourceData(ISourceRequestResult result)
        {
            // Sources whose SourceId is in ExcludedListName are dropped, with a null id checked as
            // empty, and the rest are ordered by SortPos.
            var sources = result.Sources.Where(k => !ListTypes.ExcludedListName.ContainsKey(k.SourceId ?? string.Empty)).OrderBy(k => k.SortPos).ToList();
            ListTypes.AddNewListTypes(sources);
            // Builds a count per user id plus a total under ALL_UUIDS_STRING, which is also the
            // no-filter key for UuIdFilter. For example, sources with {a:3} and {a:2, b:1} give
            // {ALL_UUIDS_STRING:6, a:5, b:1}.
            var uuIds = new Dictionary<string, int> { { ALL_UUIDS_STRING, 0 } };
            foreach (var uuId in sources.Where(k => k.UuIds != null).SelectMany(k => k.UuIds))
            {
                uuIds[uuId.Key] = (uuIds.TryGetValue(uuId.Key, out int count) ? count : 0) + uuId.Value;
                uuIds[ALL_UUIDS_STRING] += uuId.Value;
            }
            // Both are replaced with new objects, so their setters raise the change for the
            // bindings.
            UuIds = uuIds;
            SourceList = sources;
        }

        /// <summary>
        /// Imports the lists of every checked source, one source at a time, each into a group named
        /// after the source; PortfolioDownloadEnded follows.
        /// </summary>
        public void GetPortfolioByList()
        {
            // The checked sources are read on the calling thread before the work is queued, so
            // ticks made in the view afterwards do not change this import.
            var checkedSources = (SourceList ?? new List<ListSource>()).Where(k => k.ImportChecked).ToList();
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    // Cleared so that after the import it holds only a portfolio from this run, or
                    // stays null if no list arrived.
                    lastPortfolioImported = null;
                    var listProvider = SubscribeListData();
                    foreach (var source in checkedSources)
                    {
                        // Set before the request because ListProvider_UpdateListData puts every
                        // new portfolio into the current importGroup; taking the sources one at a
                        // time keeps each source's lists in its own group. The long name from
                        // shortToLongListName is used first, then SourceTitle, then SourceName.
                        importGroup = ListTypes.shortToLongListName.TryGetValue(source.SourceId ?? string.Empty, out var title) ? title : (source.SourceTitle ?? source.SourceName);
                        // The count before this request; the wait needs at least one more list. A
                        // source that returns none waits out the full IMPORT_TIMEOUT_MS before the
                        // next source starts.
                        int before = importedListCount;
                        lastListImported = DateTime.UtcNow;
                        listProvider.SearchSourceResult(source.SourceId, true);
                        // A source's lists come one by one: it is done when none has come for a while.
                        WaitForImportedLists(() => importedListCount > before && (DateTime.UtcNow - lastListImported).TotalMilliseconds > IMPORT_QUIET_MS);
                    }
                }
                catch (Exception ex)
                {
                    // An exception skips the remaining sources, but EndImport still runs because
                    // the catch does not rethrow.
                    Trace.WriteLine("Portfolio import failed: " + ex.Message, "ERROR");
                }
                EndImport();
            });
        }

        /// <summary>
        /// Refreshes the tickers of the portfolios that update from their import list, then clears
        /// IsRefreshing, which the view waits on.
        /// </summary>
        public void GetAutoImportLists(object state)
        {
            // Set before any list is requested.
            isAutoImport = true;
            try
            {
                var listProvider = SubscribeListData();
                var autoPortfolios = (portfolios ?? new ObservableCollection<Portfolio>()).Where(k => k.IsAutoUpdatable).ToList();
                // One list is expected back for each auto-updating portfolio. For example, with 5
                // lists counted so far and 3 such portfolios, the wait ends at 8. Lists dropped by
                // UuIdFilter or lacking an id are not counted, and then the wait runs to the
                // timeout.
                int expected = importedListCount + autoPortfolios.Count;
                foreach (var portfolio in autoPortfolios)
                {
                    // When the returned PortfolioId equals this portfolio's Id,
                    // ListProvider_UpdateListData replaces its tickers instead of adding a new
                    // portfolio.
                    listProvider.SearchCatalogResult(portfolio.Id, portfolio.Name);
                }
                WaitForImportedLists(() => importedListCount >= expected);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Import list refresh failed: " + ex.Message, "ERROR");
            }
            finally
            {
                // Cleared in the finally block so the view stops waiting even after a failure; its
                // PropertyChanged is raised on this method's thread.
                IsRefreshing = false;
            }
            EndImport();
        }

        private IListSearchDataProvider SubscribeListData()
        {
            var listProvider = ServiceLocator.Current.GetInstance<IListSearchDataProvider>();
            // The same detach-then-attach as in InitialiseSources, so both import paths can call
            // this repeatedly and each list is still handled only once.
            listProvider.UpdateListData -= ListProvider_UpdateListData;
            listProvider.UpdateListData += ListProvider_UpdateListData;
            return listProvider;
        }

        /// <summary>
        /// Waits until done holds or the import times out (WaitCode polls every 10 ms).
        /// </summary>
        private void WaitForImportedLists(Func<bool> done)
        {
            // The condition passed is !done, so the wait goes on while done is false; the count
            // argument is 20000 / 10 = 2000. Wait() blocks the calling thread for as long as the
            // wait lasts.
            new WaitCode().WaitForVariableAsync(() => !done(), IMPORT_TIMEOUT_MS / 10).Wait();
        }

        /// <summary>
        /// Queued behind the portfolios the import adds, which the bound list takes on the
        /// dispatcher.
        /// </summary>
        private void EndImport()
        {
            // BeginInvoke returns at once. Each new portfolio's AddPortfolio was queued earlier on
            // the same dispatcher at the same priority, so the end and save events run after those
            // adds.
            _dispatcher.BeginInvoke(new Action(() =>
            {
                // Both events get the string "Import" as sender, and the save request follows the
                // end event.
                PortfolioDownloadEnded?.Invoke("Import", EventArgs.Empty);
                SavePortfoliosNow?.Invoke("Import", EventArgs.Empty);
            }));
        }

        /// <summary>
        /// One imported list: the portfolio with its id takes its tickers, or it becomes a new
        /// portfolio that updates from the list.
        /// </summary>
        private void ListProvider_UpdateListData(IPortfolioRequestResult result)
        {
            // Results without a portfolio id are ignored and do not count toward
            // importedListCount.
            if (result == null || string.IsNullOrEmpty(result.PortfolioId))
            {
                return;
            }
            // The portfolio filter keeps only the lists of the chosen user.
            if (!string.IsNullOrEmpty(UuIdFilter.Key) && UuIdFilter.Key != ALL_UUIDS_STRING && !result.PortfolioId.Contains(UuIdFilter.Key))
            {
                // A filtered list returns here, before the count is raised. A null, empty or
                // ALL_UUIDS_STRING key lets every list through, and any other key must occur
                // inside PortfolioId.
                return;
            }
            // Each ticker doubles as its own short name; a null ticker list gives an empty
            // portfolio.
            var tickers = new ObservableCollection<NamedValuePair>((result.Tickers ?? new List<string>()).Select(k => new NamedValuePair { Ticker = k, ShortName = k }));
            // importLock keeps the lookup, the count and the timestamp consistent when several
            // lists are handled at the same time.
            lock (importLock)
            {
                var portfolio = portfolios?.FirstOrDefault(k => k.Id == result.PortfolioId);
                if (portfolio != null)
                {
                    // An existing portfolio keeps its name, group and settings; only its tickers
                    // are swapped, on the thread that raised the event rather than the dispatcher.
                    portfolio.Tickers = tickers;
                }
                else
                {
                    // The name falls back to the id and the currency falls back to
                    // DefaultCurrency. Group comes from importGroup and period and sort from the
                    // defaults, and the portfolio is marked auto-updatable so that
                    // GetAutoImportLists refreshes it later.
                    portfolio = new Portfolio
                    {
                        Id = result.PortfolioId,
                        Name = result.PortfolioName ?? result.PortfolioId,
                        Group = importGroup,
                        Benchmark = result.BenchmarkTicker,
                        BaseCurrency = result.BaseCurrency ?? DefaultCurrency,
                        TimePeriod = DefaultPeriod,
                        Sort = DefaultSort,
                        IsAutoUpdatable = true,
                        Tickers = tickers
                    };
                    var imported = portfolio;
                    // The collection is bound to the view, so the add is queued on the dispatcher
                    // rather than made here. The portfolio appears in portfolios only once that
                    // queued call runs.
                    _dispatcher.BeginInvoke(new Action(() => AddPortfolio(imported)));
                }
                // Both waits watch these values: the count for progress and the timestamp for the
                // quiet period.
                lastPortfolioImported = portfolio;
                importedListCount++;
                lastListImported = DateTime.UtcNow;
            }
            Trace.WriteLine($"Imported list {result.PortfolioId} {result.PortfolioName} tickers {tickers.Count}", "INFO");
        }

        #endregion

        #region Properties

        public Portfolio LeftPortfolio
        {
            get { return leftPortfolio; }
            set
            {
                // The null the portfolio list writes when its source changes keeps the left one.
                if (value == null) return;
                leftPortfolio = value;
                OnPropertyChanged("LeftPortfolio");
            }
        }

        public Portfolio CalculationPortfolio
        {
            get { return calculationPortfolio; }
            set
            {
                calculationPortfolio = value;
                OnPropertyChanged("CalculationPortfolio");
            }
        }

        public Portfolio MtfPortfolio
        {
            get { return _MtfPortfolio; }
            set
            {
                _MtfPortfolio = value;
                OnPropertyChanged("MtfPortfolio");
            }
        }

        /// <summary>
        /// Setting the portfolios, even to the same list, rebuilds the groups from them.
        /// </summary>
        public ObservableCollection<Portfolio> Portfolios
        {
            get { return portfolios; }
            set
            {
                portfolios = value;
                // A null list leaves Groups as it was.
                if (portfolios != null)
                {
                    // The same group rebuild as in AddPortfolio, which is why assigning the
                    // current list to itself refreshes Groups.
                    Groups = portfolios.Where(grps => !string.IsNullOrWhiteSpace(grps.Group)).Select(grps => grps.Group).Distinct().ToList();
                }
                OnPropertyChanged("Portfolios");
            }
        }

        public List<Portfolio> TabSource
        {
            get { return tabSource; }
            set
            {
                tabSource = value;
                OnPropertyChanged("TabSource");
            }
        }

        /// <summary>
        /// Rebuilt by AddPortfolio and by the Portfolios setter.
        /// </summary>
        public List<string> Groups
        {
            get { return groups; }
            set
            {
                groups = value;
                OnPropertyChanged("Groups");
            }
        }

        public object SelectedGroup
        {
            get { return selectedGroup; }
            set
            {
                selectedGroup = value;
                OnPropertyChanged("SelectedGroup");
            }
        }

        public Basket SelectedBasket
        {
            get { return selectedBasket; }
            set
            {
                selectedBasket = value;
                OnPropertyChanged("SelectedBasket");
            }
        }

        public Basket BenchmarkBasket
        {
            get { return benchmarkBasket; }
            set
            {
                benchmarkBasket = value;
                OnPropertyChanged("BenchmarkBasket");
            }
        }

        /// <summary>
        /// The lowercase name is also the raised name, so bindings and the string must stay in
        /// step.
        /// </summary>
        public IEnumerable<Basket> baskets
        {
            get { return _baskets; }
            set
            {
                _baskets = value;
                OnPropertyChanged("baskets");
            }
        }

        public IEnumerable<Basket> CurrencyBaskets
        {
            get { return _currencyBaskets; }
            set
            {
                _currencyBaskets = value;
                OnPropertyChanged("CurrencyBaskets");
            }
        }

        public IEnumerable<Basket> TempBaskets
        {
            get { return _tempBaskets; }
            set
            {
                _tempBaskets = value;
                OnPropertyChanged("TempBaskets");
            }
        }

        public Portfolio tempPortfolio
        {
            get { return _tempPortfolio; }
            set
            {
                _tempPortfolio = value;
                OnPropertyChanged("tempPortfolio");
            }
        }

        public Basket tempBenchBaskets
        {
            get { return _tempBenchBaskets; }
            set
            {
                _tempBenchBaskets = value;
                OnPropertyChanged("tempBenchBaskets");
            }
        }

        public IEnumerable<Basket> tempCurrencyBaskets
        {
            get { return _tempCurrencyBaskets; }
            set
            {
                _tempCurrencyBaskets = value;
                OnPropertyChanged("tempCurrencyBaskets");
            }
        }

        public List<HeatMapElement> RealTimeHeatMapElements
        {
            get { return realTimeHeatMapElements; }
            set
            {
                realTimeHeatMapElements = value;
                OnPropertyChanged("RealTimeHeatMapElements");
            }
        }

        public List<HeatMapElement> RealTimeHeatMapElementsMultiPeriod
        {
            get { return realTimeHeatMapElementsMultiPeriod; }
            set
            {
                realTimeHeatMapElementsMultiPeriod = value;
                OnPropertyChanged("RealTimeHeatMapElementsMultiPeriod");
            }
        }

        public List<HeatMapElement> RealTimeHeatMapElementsBeforeUpdate
        {
            get { return realTimeHeatMapElementsBeforeUpdate; }
            set
            {
                realTimeHeatMapElementsBeforeUpdate = value;
                OnPropertyChanged("RealTimeHeatMapElementsBeforeUpdate");
            }
        }

        public List<HeatMapElement> VisibleHeatMapElements
        {
            get { return visibleHeatMapElements; }
            set
            {
                visibleHeatMapElements = value;
                OnPropertyChanged("VisibleHeatMapElements");
            }
        }

        public List<HeatMapElement> VisibleHeatMapElementsMultiPeriod
        {
            get { return visibleHeatMapElementsMultiPeriod; }
            set
            {
                visibleHeatMapElementsMultiPeriod = value;
                OnPropertyChanged("VisibleHeatMapElementsMultiPeriod");
            }
        }

        public ConcurrentDictionary<TickerTimeFrame, HeatMapElement> AllRealtimeHeatMapElements
        {
            get { return _allRealtimeHeatMapElements; }
            set
            {
                _allRealtimeHeatMapElements = value;
                OnPropertyChanged("AllRealtimeHeatMapElements");
            }
        }

        public ConcurrentDictionary<TickerTimeFrame, ConcurrentStack<HeatMapElement>> tempHeatMapElements
        {
            get { return _tempHeatMapElements; }
            set
            {
                _tempHeatMapElements = value;
                OnPropertyChanged("tempHeatMapElements");
            }
        }

        public ConcurrentDictionary<TickerTimeFrame, PerformanceStatistics> perfCounters
        {
            get { return _perfCounters; }
            set
            {
                _perfCounters = value;
                OnPropertyChanged("perfCounters");
            }
        }

        public ConcurrentDictionary<TickerTimeFrame, PerformanceStatistics> perfCountersShort
        {
            get { return _perfCountersShort; }
            set
            {
                _perfCountersShort = value;
                OnPropertyChanged("perfCountersShort");
            }
        }

        public ConcurrentDictionary<TickerTimeFrame, PerformanceStatistics> perfCountersAnnual
        {
            get { return _perfCountersAnnual; }
            set
            {
                _perfCountersAnnual = value;
                OnPropertyChanged("perfCountersAnnual");
            }
        }

        public List<MonthlyStatistics> monthlyPerfCounters
        {
            get { return _monthlyPerfCounters; }
            set
            {
                _monthlyPerfCounters = value;
                OnPropertyChanged("monthlyPerfCounters");
            }
        }

        public List<MonthlyStatistics> monthlyPerfYearEnd
        {
            get { return _monthlyPerfYearEnd; }
            set
            {
                _monthlyPerfYearEnd = value;
                OnPropertyChanged("monthlyPerfYearEnd");
            }
        }

        public MonthlyStatistics overallMonthlyPerfCounter
        {
            get { return _overallMonthlyPerfCounter; }
            set
            {
                _overallMonthlyPerfCounter = value;
                OnPropertyChanged("overallMonthlyPerfCounter");
            }
        }

        public PeriodSettings AlgoSettingsCurrent
        {
            get { return algoSettingsCurrent; }
            set
            {
                algoSettingsCurrent = value;
                OnPropertyChanged("AlgoSettingsCurrent");
            }
        }

        public string CompPct
        {
            get { return compPct; }
            set
            {
                compPct = value;
                OnPropertyChanged("CompPct");
            }
        }

        public Brush ThumbBrush1
        {
            get { return thumbBrush1; }
            set
            {
                thumbBrush1 = value;
                OnPropertyChanged("ThumbBrush1");
            }
        }

        public Brush ThumbBrush2
        {
            get { return thumbBrush2; }
            set
            {
                thumbBrush2 = value;
                OnPropertyChanged("ThumbBrush2");
            }
        }

        public int SelectedRow
        {
            get { return selectedRow; }
            set
            {
                selectedRow = value;
                OnPropertyChanged("SelectedRow");
            }
        }

        public int SelectedTimeFrame
        {
            get { return selectedTimeFrame; }
            set
            {
                selectedTimeFrame = value;
                OnPropertyChanged("SelectedTimeFrame");
            }
        }

        public int NumGridRow
        {
            get { return numGridRow; }
            set
            {
                numGridRow = value;
                OnPropertyChanged("NumGridRow");
            }
        }

        public int rtCount
        {
            get { return _rtCount; }
            set
            {
                _rtCount = value;
                OnPropertyChanged("rtCount");
            }
        }

        public int rtWeeklyCount
        {
            get { return _rtWeeklyCount; }
            set
            {
                _rtWeeklyCount = value;
                OnPropertyChanged("rtWeeklyCount");
            }
        }

        public int rtMultiPeriodCount
        {
            get { return _rtMultiPeriodCount; }
            set
            {
                _rtMultiPeriodCount = value;
                OnPropertyChanged("rtMultiPeriodCount");
            }
        }

        public bool IsWorking
        {
            get { return isWorking; }
            set
            {
                isWorking = value;
                OnPropertyChanged("IsWorking");
            }
        }

        public bool IsLeftGrid
        {
            get { return isLeftGrid; }
            set
            {
                isLeftGrid = value;
                OnPropertyChanged("IsLeftGrid");
            }
        }

        /// <summary>
        /// Cleared by GetAutoImportLists when its refresh ends, so this setter can run on a
        /// thread-pool thread.
        /// </summary>
        public bool IsRefreshing
        {
            get { return isRefreshing; }
            set
            {
                isRefreshing = value;
                OnPropertyChanged("IsRefreshing");
            }
        }

        public bool IsShowMomentum
        {
            get { return isShowMomentum; }
            set
            {
                isShowMomentum = value;
                OnPropertyChanged("IsShowMomentum");
            }
        }

        public bool IsTickerFirst
        {
            get { return isTickerFirst; }
            set
            {
                isTickerFirst = value;
                OnPropertyChanged("IsTickerFirst");
            }
        }

        public bool IsViewLoaded
        {
            get { return isViewLoaded; }
            set
            {
                isViewLoaded = value;
                OnPropertyChanged("IsViewLoaded");
            }
        }

        public bool RealTimeCalled
        {
            get { return realTimeCalled; }
            set
            {
                realTimeCalled = value;
                OnPropertyChanged("RealTimeCalled");
            }
        }

        public bool ShowTraderLabels
        {
            get { return showTraderLabels; }
            set
            {
                showTraderLabels = value;
                OnPropertyChanged("ShowTraderLabels");
            }
        }

        public bool DefaultLabels
        {
            get { return defaultLabels; }
            set
            {
                defaultLabels = value;
                OnPropertyChanged("DefaultLabels");
            }
        }

        public bool DefaultNumbers
        {
            get { return defaultNumbers; }
            set
            {
                defaultNumbers = value;
                OnPropertyChanged("DefaultNumbers");
            }
        }

        public bool DefaultViewLevels
        {
            get { return defaultViewLevels; }
            set
            {
                defaultViewLevels = value;
                OnPropertyChanged("DefaultViewLevels");
            }
        }

        public string DefaultPortfolioId
        {
            get { return defaultPortfolioId; }
            set
            {
                defaultPortfolioId = value;
                OnPropertyChanged("DefaultPortfolioId");
            }
        }

        /// <summary>
        /// The BaseCurrency of an imported portfolio whose list names no currency.
        /// </summary>
        public string DefaultCurrency
        {
            get { return defaultCurrency; }
            set
            {
                defaultCurrency = value;
                OnPropertyChanged("DefaultCurrency");
            }
        }

        public int DefaultUserId
        {
            get { return defaultUserId; }
            set
            {
                defaultUserId = value;
                OnPropertyChanged("DefaultUserId");
            }
        }

        /// <summary>
        /// The TimePeriod of every portfolio that an import creates.
        /// </summary>
        public int DefaultPeriod
        {
            get { return defaultPeriod; }
            set
            {
                defaultPeriod = value;
                OnPropertyChanged("DefaultPeriod");
            }
        }

        /// <summary>
        /// The Sort of every portfolio that an import creates.
        /// </summary>
        public int DefaultSort
        {
            get { return defaultSort; }
            set
            {
                defaultSort = value;
                OnPropertyChanged("DefaultSort");
            }
        }

        public double DefaultLiquidity
        {
            get { return defaultLiquidity; }
            set
            {
                defaultLiquidity = value;
                OnPropertyChanged("DefaultLiquidity");
            }
        }

        /// <summary>
        /// Set by ListProvider_UpdateSourceData; GetPortfolioByList imports the entries that have
        /// ImportChecked set.
        /// </summary>
        public List<ListSource> SourceList
        {
            get { return _SourceList; }
            set
            {
                _SourceList = value;
                OnPropertyChanged("SourceList");
            }
        }

        /// <summary>
        /// Holds a count per user id plus the total under ALL_UUIDS_STRING, as built by
        /// ListProvider_UpdateSourceData.
        /// </summary>
        public Dictionary<string, int> UuIds
        {
            get { return _UuIds; }
            set
            {
                _UuIds = value;
                OnPropertyChanged("UuIds");
            }
        }

        /// <summary>
        /// Volume bars instead of price bars for the next load's calculations.
        /// </summary>
        public bool IsVolume { get; set; }

        /// <summary>
        /// The default pair has a null Key, which ListProvider_UpdateListData treats like
        /// ALL_UUIDS_STRING, so nothing is filtered.
        /// </summary>
        public KeyValuePair<string, int> UuIdFilter
        {
            get { return _UuIdFilter; }
            set
            {
                _UuIdFilter = value;
                OnPropertyChanged("UuIdFilter");
            }
        }

        public ObservableDataSource<HeatMapElement> LastPrice
        {
            get { return lastPrice; }
            set
            {
                lastPrice = value;
                OnPropertyChanged("LastPrice");
            }
        }

        public ObservableDataSource<HeatMapElement> LastPriceTop
        {
            get { return lastPriceTop; }
            set
            {
                lastPriceTop = value;
                OnPropertyChanged("LastPriceTop");
            }
        }

        public ObservableDataSource<HeatMapElement> LastHoveredCell
        {
            get { return lastHoveredCell; }
            set
            {
                lastHoveredCell = value;
                OnPropertyChanged("LastHoveredCell");
            }
        }

        public ObservableDataSource<TradeStats> EntryMarkerDS
        {
            get { return entryMarkerDS; }
            set
            {
                entryMarkerDS = value;
                OnPropertyChanged("EntryMarkerDS");
            }
        }

        public ObservableDataSource<TradeStats> ExitMarkerDS
        {
            get { return exitMarkerDS; }
            set
            {
                exitMarkerDS = value;
                OnPropertyChanged("ExitMarkerDS");
            }
        }

        #endregion
    }
}
