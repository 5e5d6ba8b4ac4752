using Unity;
using SectorRotationApp.Providers;
using SectorRotationApp.Shared;
using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Timer = System.Threading.Timer;

namespace SectorRotationApp.Application.Views
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        // Calculation queue for gentle backpressure
        private readonly Queue<CalculationWork> _calculationQueue = new Queue<CalculationWork>();
        private readonly object _calculationLock = new object();
        private int _queuedCalculations = 0;
        // Throttling configuration
        private const int THROTTLE_WAIT_MS = 200;
        private const int BATCH_SIZE = 10;
        private const int GC_FREQUENCY = 20;

        // Locks for thread safety
        private readonly object ResultLock = new object();
        private readonly UnityContainer _container;
        private readonly Dispatcher _dispatcher;
        private SessionManager _sessionManager;
        public bool AreAllServicesReady;
        private bool _isSessionActive;
        public CancellationTokenSource bgTokenSource;
        public bool IsSessionActive
        {
            get { return _isSessionActive; }
            private set
            {
                if (_isSessionActive != value)
                {
                    _isSessionActive = value;
                    OnPropertyChanged(nameof(IsSessionActive));
                }
            }
        }

        public string SessionStatusMessage
        {
            get { return _sessionManager?.StatusMessage ?? "Not initialized"; }
        }

        public ObservableCollection<ServiceStatus> ServiceStatuses
        {
            get { return _sessionManager?.ServiceStatuses; }
        }

        public event EventHandler WorkEnded;

        public event EventHandler MtfWorkEnded;

        public event EventHandler WorkStarted;
        public event EventHandler ShowSpinner;
        public event EventHandler HideSpinner;
        public event EventHandler PortfolioDownloadEnded;
        public event EventHandler SavePortfoliosNow;
        public event EventHandler BenchmarkHasChanged;
        public event EventHandler HelpModeActivated;
        public event EventHandler ShowPortfoliosNow;
        public event EventHandler StartSort;
        public event EventHandler EndSort;
        public event EventHandler EndGetMembers;
        public event EventHandler ShortStatsComplete;
        public event EventHandler LongStatsComplete;

        public event EventHandler InsufficientData;

        public bool isManualSort { get; set; }

        public bool isUpdate { get; set; }
        private const int MIN_BASKET_PARALLELISM = 4;
        private const int MAX_BASKET_PARALLELISM = 10;

        private bool _isPerformanceCompleted = false;

        private volatile bool _isProcessingQueue = false;

        private const int MAX_QUEUED_ITEMS = 3000;
        private const long MEMORY_THRESHOLD_BYTES = 1363148800L; // 1.27 GB hard-coded threshold

        private bool isPerformanceCompleted
        {
            get { return _isPerformanceCompleted; }
            set { _isPerformanceCompleted = value; }
        }

        private int _NumberOfCandlesBack = 0;
        public int NumberOfCandlesBack
        {
            get { return _NumberOfCandlesBack; }
            set
            {
                if (_NumberOfCandlesBack != value)
                {
                    _NumberOfCandlesBack = value;
                }
                OnPropertyChanged(nameof(NumberOfCandlesBack));
            }
        }

        public MainViewModel(
            UnityContainer container,
            Dispatcher dispatcher)
        {
            _container = container;

            _dispatcher = dispatcher;
            importLock = new object();
            SubscribeLock = new object();
            timerLock = new object();
            timerCreated = false;
            checkStatusLock = new object();
            GlobalPeriodSettings.DefaultTradeStyle = defaultTradeStyle;
            PeriodEnum = GlobalPeriodSettings.PeriodEnum;
            bgTokenSource = new CancellationTokenSource();
            realTimeHeatMapElements = new List<HeatMapElement>();
            visibleHeatMapElements = new List<HeatMapElement>();
            tempHeatMapElements = new ConcurrentDictionary<TickerTimeFrame, ConcurrentStack<HeatMapElement>>();
            AllRealtimeHeatMapElements = new ConcurrentDictionary<TickerTimeFrame, HeatMapElement>();

            editTickers = new List<NamedValuePair>();
            _security = "IBM US Equity";

            SetInitialSetups(false);
        }
        public bool isTimeFrameUpdate { get; set; }

        private readonly object myLock = new object();

        private readonly MemoryMonitor _memoryMonitor = new MemoryMonitor();
        private readonly object mtfLock = new object();
        private readonly object gridLock = new object();
        public Stopwatch sw = new Stopwatch();
        private readonly object lockStstus = new object();
        private SemaphoreSlim _semaphoreBasket = new SemaphoreSlim(GetBasketParallelism(), GetBasketParallelism());
        private readonly object thisLock = new object();
        private readonly object realLock = new object();
        private readonly object _timerLock = new object();
        private SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        private readonly object timerLock;
        public bool showTradeMarkers = true;
        private readonly ConcurrentDictionary<string, bool> _displayTfResponseSeen = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, bool> _displayTfReturnedData = new ConcurrentDictionary<string, bool>();

        private int callCount { get; set; }

        public bool alreadycalled { get; set; }

        private bool showRestorePortfolioButton = true;
        private readonly object importLock;
        private readonly object SubscribeLock;
        private bool isPerformanceShortCompleted = false;
        private volatile bool isMtfSorting = false;
        private bool lastSortIsMtf = false;  // Track if MTF was last available for SetQueueToWorkOn
        private BackgroundWorker sortingWorker;
        private SortParameters pendingSortParameters;  // Coalescing: Replace pending sort instead of queuing
        private int activeSortGeneration = 0;
        private Timer importTimer;
        private int mtfTotalCount = 0;
        private bool _timerStarted = false;
        private bool _isAutoImport = false;
        private bool started = false;
        public bool portfolioHasChanged { get; set; }
        public bool isSwap { get; set; }
        private bool isAllRequested = false;
        private const string ALL_UUIDS_STRING = "ALL PORTFOLIOS";
        private Timer mtfTimer;
        private Basket benchCcyBasket;
        public bool timerStarted
        {
            get { return _timerStarted; }
            set { _timerStarted = value; }
        }

        public bool isAutoImport
        {
            get { return _isAutoImport; }
            set { _isAutoImport = value; }
        }


        public Portfolio lastPortfolioImported { get; set; }



        private bool timerCreated;
        private System.Timers.Timer timer;
        private int lastCompletionCount = 0;
        private int stagnantCompletionTicks = 0;
        private int idleIncompleteTicks = 0;

        /// <summary>Outstanding calculation calls, never below zero.</summary>
        private static int GetOutstandingCalcCallsSafe()
        {
            return System.Math.Max(0, _outstandingCalcCalls);
        }

        private int GetExpectedCompletionTarget()
        {
            return System.Math.Max(0, _basketCount);
        }

        private int delayCount = 0;
        private System.Threading.Timer _timer;

        // ───────────────────────────────────────────────────────────
        // STATIC COUNTERS & LISTS
        // ───────────────────────────────────────────────────────────

        // Diagnostic File Logging
        private static bool EnableVerboseInfoLogging = false;
        private static TraceListener DiagnosticFileTraceListener;
        private static string DiagnosticLogFilePath;

        /// <summary>Log file path under the local application data folder.</summary>
        private static string GetDiagnosticLogPath()
        {
            if (!string.IsNullOrEmpty(DiagnosticLogFilePath))
                return DiagnosticLogFilePath;

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string logDirectory = Path.Combine(localAppData, "TorriZa", "Logs");
            DiagnosticLogFilePath = Path.Combine(logDirectory, "torriza.log");

            return DiagnosticLogFilePath;
        }

        /// <summary>
        /// Configure diagnostic file logging.
        /// </summary>
        private static void ConfigureDiagnosticFileLogging(bool enabled)
        {
            lock (DiagnosticLogLock)
            {
                if (!enabled)
                {
                    if (DiagnosticFileTraceListener != null)
                    {
                        System.Diagnostics.Trace.Listeners.Remove(DiagnosticFileTraceListener);
                        DiagnosticFileTraceListener.Flush();
                        DiagnosticFileTraceListener.Close();
                        DiagnosticFileTraceListener.Dispose();
                        DiagnosticFileTraceListener = null;
                    }
                    return;
                }

                if (DiagnosticFileTraceListener != null)
                    return;

                string diagnosticLogPath = GetDiagnosticLogPath();
                string logDirectory = Path.GetDirectoryName(diagnosticLogPath);
                if (!string.IsNullOrEmpty(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }

                FileStream fileStream = new FileStream(diagnosticLogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                StreamWriter streamWriter = new StreamWriter(fileStream) { AutoFlush = true };
                DiagnosticFileTraceListener = new TextWriterTraceListener(streamWriter, "TorriZaDiagnosticFile");
                System.Diagnostics.Trace.Listeners.Add(DiagnosticFileTraceListener);
                System.Diagnostics.Trace.AutoFlush = true;
                System.Diagnostics.Trace.WriteLine(string.Format("Diagnostic logging enabled. File: {0}", diagnosticLogPath), "INFO");
            }
        }

        /// <summary>True when the executing assembly is an unoptimized Debug build (verbose).</summary>
        private static bool IsDebugBuild
        {
            get
            {
#if DEBUG
                return true;
#else
                return false;
#endif
            }
        }

        /// <summary>
        /// Verbose per-basket/per-event messages and stall dumps.
        /// </summary>
        private static bool IsVerboseTracingEnabled
        {
            get { return EnableVerboseInfoLogging; }
        }

        private static void TraceDebugVerbose(string message)
        {
            if (IsVerboseTracingEnabled)
                System.Diagnostics.Trace.WriteLine(message, "INFO");
        }

        /// <summary>Per-basket completion lines — removed from logging (use summary/errors).</summary>
        private static void TracePerBasketCompletion(string message)
        {
        }

        /// <summary>High-level run/sort counts — always written when diagnostic logging is on.</summary>
        private static void TraceRunSummary(string message)
        {
            System.Diagnostics.Trace.WriteLine(message, "INFO");
        }

        private static void TraceCompletionInfo(string message)
        {
            TraceDebugVerbose(message);
        }

        /// <summary>One line at startup so logs show which tier is active.</summary>
        public static void TraceLoggingModeStartup(bool diagnosticToggleEnabled)
        {
            string build = IsDebugBuild ? "Debug" : "Release";
            string tier = IsDebugBuild
                ? "Verbose (per-basket + stall detail)"
                : (diagnosticToggleEnabled ? "Summary + diagnostic stall detail (no per-basket)" : "Summary + errors only");
            TraceRunSummary(string.Format("Trace logging: build={0} tier={1} diagnosticToggle={2}", build, tier, diagnosticToggleEnabled));
        }

        /// <summary>High-level trace for each Rows→populate cycle (gate wait vs replay/sort pass).</summary>
        private void TraceSortRowSummary(string phase, SortParameters sortParams, IEnumerable<HeatMapElement> rtElements, IEnumerable<HeatMapElement> gridElements, int? inputRtCount = null)
        {
            List<HeatMapElement> rtList = rtElements?.Where(k => k != null).ToList() ?? new List<HeatMapElement>();
            List<HeatMapElement> gridList = gridElements?.Where(k => k != null).ToList() ?? new List<HeatMapElement>();
            int rtFetched = rtList.Count;
            var gridTickerPairs = new HashSet<string>(gridList.Select(k =>
                MtfTickerPairKey(k.Ticker, k.Pair)), StringComparer.OrdinalIgnoreCase);
            int visibleDistinctPairs = gridTickerPairs.Count;
            var distinctRtPairs = rtList.Select(k =>
                MtfTickerPairKey(k.Ticker, k.Pair)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            int rtDistinctFetched = distinctRtPairs.Count;
            int rtDistinctMissingFromGrid = distinctRtPairs.Count(tp => !gridTickerPairs.Contains(tp));
            int portfolioTickers = LeftPortfolio?.Tickers?.Count() ?? 0;
            int numerators = baskets?.Count(k => k.RpBasketType == BasketType.Numerator && !string.IsNullOrEmpty(k.Ticker)) ?? 0;
            SortEnum sortEnum = (SortEnum)(LeftPortfolio?.Sort ?? 1);
            string sortType = sortParams?.SortType.ToString() ?? "-";
            string source = sortParams?.source ?? phase;
            string sortDate = sortParams != null && sortParams.SortDate != DateTime.MinValue
                ? sortParams.SortDate.ToString("u") : "-";
            int? rtDeltaSinceFetch = inputRtCount.HasValue ? rtFetched - inputRtCount.Value : (int?)null;

            TraceRunSummary(string.Format(
                "Sort rows [{0}] source {1} sortEnum {2} sortType {3} sortDate {4} inputRt {5} rtCount {6} rtDistinct {7} rtDelta {8} visibleDistinctPairs {9} rtWithoutCells {10} portfolioTickers {11} basketNumerators {12} NumGridRow {13}",
                phase,
                source,
                sortEnum,
                sortType,
                sortDate,
                inputRtCount.HasValue ? inputRtCount.Value.ToString() : "-",
                rtFetched,
                rtDistinctFetched,
                rtDeltaSinceFetch.HasValue ? rtDeltaSinceFetch.Value.ToString() : "-",
                visibleDistinctPairs,
                rtDistinctMissingFromGrid,
                portfolioTickers,
                numerators,
                NumGridRow));

            if (rtDistinctMissingFromGrid > 0)
            {
                foreach (var k in rtList
                    .Where(k => !gridTickerPairs.Contains(
                        MtfTickerPairKey(k.Ticker, k.Pair)))
                    .Take(8))
                {
                    TraceDebugVerbose(string.Format(
                        "Sort rows [{0}] rtWithoutCells {1} {2}",
                        phase,
                        k.Ticker,
                        k.Pair ?? string.Empty));
                }
            }
        }

        private void TraceCompletionSnapshot(string source, bool asRunSummary = false)
        {
            int numeratorBaskets = baskets?.Count(k => k.RpBasketType == BasketType.Numerator) ?? 0;
            int numeratorWithTicker = baskets?.Count(k => k.RpBasketType == BasketType.Numerator && !string.IsNullOrEmpty(k.Ticker)) ?? 0;
            int numeratorCalculated = baskets?.Count(k => k.RpBasketType == BasketType.Numerator && k.isCalculated) ?? 0;
            int numeratorCalled = baskets?.Count(k => k.RpBasketType == BasketType.Numerator && k.isCalled) ?? 0;
            int uncalculatedNow = baskets?.Count(k => k.RpBasketType == BasketType.Numerator && !k.isCalculated) ?? 0;
            int expectedNow = GetExpectedCompletionTarget();
            string benchmark = calculationPortfolio?.Benchmark ?? LeftPortfolio?.Benchmark ?? string.Empty;
            bool hasBenchmark = !string.IsNullOrEmpty(benchmark);
            string snapshot = string.Format(
                "Completion Snapshot [{0}] completionCount {1} expected {2} expectedTarget {3} outstandingCalcCalls {4} outstandingRequests {5} numeratorTotal {6} numeratorWithTicker {7} numeratorCalled {8} numeratorCalculated {9} numeratorUncalculated {10} hasBenchmark {11} benchmarkTicker {12}",
                source,
                _completionCount,
                _basketCount,
                expectedNow,
                _outstandingCalcCalls,
                _outstandingRequests,
                numeratorBaskets,
                numeratorWithTicker,
                numeratorCalled,
                numeratorCalculated,
                uncalculatedNow,
                hasBenchmark,
                benchmark);
            if (asRunSummary)
                TraceRunSummary(snapshot);
            else
                TraceCompletionInfo(snapshot);
        }

        /// <summary>
        /// Marks a numerator basket as finished without calculating it and removes it from the expected count.
        /// </summary>
        private void ExcludeBasketFromPortfolioRun(Basket basket, string reason)
        {
            if (basket == null || basket.RpBasketType != BasketType.Numerator)
                return;

            lock (basket)
            {
                if (basket.isCalculated)
                    return;

                basket.isCalculated = true;
                basket.isCalled = true;
                Interlocked.Decrement(ref _basketCount);
                TraceRunSummary(string.Format(
                    "Excluded basket [{0}] {1} {2} completionCount {3} basketCount {4} expectedTarget {5}",
                    reason,
                    basket.Ticker,
                    basket.Pair ?? string.Empty,
                    _completionCount,
                    _basketCount,
                    GetExpectedCompletionTarget()));

                if (_basketCount == 0)
                    ScheduleTryCompleteWhenNoNumeratorsRemain(reason);
            }
        }

        private void ScheduleTryCompleteWhenNoNumeratorsRemain(string source)
        {
            _dispatcher.BeginInvoke(new Action(() =>
            {
                if (GetExpectedCompletionTarget() <= 0)
                {
                    TryCompleteWhenNoNumeratorsRemain(source);
                    return;
                }

                TryCompleteGridIfReady(source);
            }), DispatcherPriority.Normal);
        }

        // Call counters
        private int drillCount = 0;
        private Portfolio drillPortfolio;
        private bool StockDataHasbeenCalled = false;
        private int calcCount;

        private object _security;

        private int tZDFOffset;

        private static int _completedPerformanceCount = 0;
        private static int _completedPerformanceCountShort = 0;
        private static int _portfoliosToRefresh = 0;
        private static int _gridCountReference = 0;

        private readonly object checkStatusLock;
        private string[] talrotroFunctions;
        private string mainGridTitle;
        private string calculating;
        private string rightTitle;
        private string multiTitle;

        private int _DefaultSortTopCount;

        private int _SelectedInstrumentIndex;

        private bool isInHelpMode;
        private bool isInTourMode;

        private IEnumerable<BreadthResult> breadthList;

        private NamedValuePair _SelectedInstrument;

        private bool isInTraderMode;

        private bool isShowMtfRow;

        private bool oneMinTraderMode;

        private bool _isIndividualInstrumentCalculation;

        private List<HeatMapElement> selectedElements;

        private List<HeatMapElement> selectedElementsMulti;

        private bool isShowCurrentPriceLine;

        private bool defaultTradeStyle;

        private bool isDiagnosticLoggingEnabled = false;

        private int _DefaultMomentumFontSize;

        private bool isShowResults;

        private bool isShowPortfolios;

        private List<Currency> _baseCurrencies;

        private List<ListSource> _SourceList;

        private Dictionary<string, int> _UuIds;

        private string _PortfolioFilter;

        private KeyValuePair<string, int> _UuIdFilter;

        private bool isLeftGrid;

        private bool showTraderLabels = false;

        private readonly ICommand _DeletePortfolioItem;

        private HeatMapElement _benchElement;

        private bool defaultLabels;

        private bool defaultNumbers;

        private bool defaultViewLevels;

        private bool isShowMomentum;

        private Basket selectedBasket;

        private string defaultPortfolioId;

        private bool useMTFNotChart;

        private string defaultCurrency;

        private int defaultUserId;

        private int defaultPeriod;

        private int defaultSort;

        private double defaultLiquidity;

        private bool isViewLoaded;

        private Brush thumbBrush1;

        private Brush thumbBrush2;

        private bool isWorking;

        private bool hasFailed;

        private bool isRefreshing;

        private int selectedTimeFrame;

        private string compPct;

        private Basket benchmarkBasket;

        private List<MonthlyStatistics> _monthlyPerfCounters;

        private List<MonthlyStatistics> _monthlyPerfYearEnd;

        private MonthlyStatistics _overallMonthlyPerfCounter;

        private bool isOneGrid = false;

        public HashSet<KeyValuePair<int, string>> TimeZoneList;

        private IEnumerable<Basket> _baskets;

        private IEnumerable<Basket> _tempBaskets;

        private Portfolio _tempPortfolio;

        private Basket _tempBenchBaskets;

        private IEnumerable<Basket> _currencyBaskets;

        private IEnumerable<Basket> _tempCurrencyBaskets;

        private List<string> groups;

        private object selectedGroup;

        private Portfolio calculationPortfolio;

        private Portfolio _MtfPortfolio;

        private Portfolio leftPortfolio;

        private Basket leftBenchmark;

        private Basket rightBenchmark;

        private ObservableCollection<Portfolio> portfolios;

        private List<Portfolio> tabSource;

        private List<Pivot> gridPivotPoints;

        private int numGridRow;

        private int numGridRowWeekly;

        private int numGridColumn;

        private int numGridColumnWeekly;

        private ConcurrentDictionary<TickerTimeFrame, ConcurrentStack<HeatMapElement>> _tempHeatMapElements;

        private ConcurrentDictionary<TickerTimeFrame, HeatMapElement> _allRealtimeHeatMapElements;

        private List<HeatMapElement> visibleHeatMapElements;

        private List<HeatMapElement> visibleHeatMapElementsMultiPeriod;

        private DynamicDataDisplay.DataSources.ObservableDataSource<TradeStats> entryMarkerDS;

        private DynamicDataDisplay.DataSources.ObservableDataSource<TradeStats> exitMarkerDS;

        private DynamicDataDisplay.DataSources.ObservableDataSource<HeatMapElement> lastPriceTop;

        private DynamicDataDisplay.DataSources.ObservableDataSource<HeatMapElement> lastPrice;

        private DynamicDataDisplay.DataSources.ObservableDataSource<HeatMapElement> lastHoveredCell;

        private List<HeatMapElement> realTimeHeatMapElements;

        private List<HeatMapElement> realTimeHeatMapElementsMultiPeriod;

        private List<HeatMapElement> heatMapElements;

        private List<NamedValuePair> editTickers;

        private PeriodSettings algoSettingsCurrent;

        private List<SearchResult> searchResults;

        private int filledCount;

        private bool canSort;

        private List<HeatMapTestElement> _testElements;

        private readonly object saveLock = new object();

        private static bool[] _mtfReadyArray = { false, false, false, false, false, false, false, false, false, false, false, false };
        private static int _mtfReadyCount = 0;
        private static int _waitCount = 0;
        private static int _basketCount = 0;
        private static int _outstandingCalcCalls = 0;
        private static int _outstandingRequests = 0;
        private static int _timeFrameCount = 0;
        private static int _outstandingSaves = 0;
        private static int _completionCount = 0;
        public static bool[] mtfReadyArray
        {
            get { return _mtfReadyArray; }
        }

        public static int mtfReadyCount
        {
            get { return _mtfReadyCount; }
        }

        public static int waitCount
        {
            get { return _waitCount; }
        }

        public static int basketCount
        {
            get { return _basketCount; }
        }

        public static int outstandingCalcCalls
        {
            get { return _outstandingCalcCalls; }
        }

        public static int outstandingRequests
        {
            get { return _outstandingRequests; }
        }

        public static int timeFrameCount
        {
            get { return _timeFrameCount; }
        }

        public static int outstandingSaves
        {
            get { return _outstandingSaves; }
        }

        public static int completionCount
        {
            get { return _completionCount; }
        }
    }
}
