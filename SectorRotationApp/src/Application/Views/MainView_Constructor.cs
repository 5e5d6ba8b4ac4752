/*
 * Builds and wires the main view and coordinates when its loading spinner goes away. The
 * constructor creates the view model through a Unity container and a global service locator,
 * subscribes the view to the view model's events, loads the XAML, then restores defaults,
 * portfolios and window size in that order. Sort, member-loading, render and multi-time-frame
 * completion signals all go through HideAnimation. HideAnimation runs on the dispatcher and reads
 * shared finished flags (graph, render, reset, sort, MTF) to decide when to call HideNow. HideNow
 * either retries an empty load once or finishes the cycle by scrolling grids, subscribing to
 * updates and saving settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Talrotrolp.TerminalApiEx;
using CommonServiceLocator;
using Unity;
using Unity.Injection;
using Unity.Lifetime;
using SectorRotationApp.Application.Desktop;
using SectorRotationApp.Application.Settings;
using SectorRotationApp.AutoComp;
using SectorRotationApp.Controls.DynamicGrid;
using SectorRotationApp.DynamicDataDisplay;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Providers;
using SectorRotationApp.Providers.MarketData;
using SectorRotationApp.Shared;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Application.Views {
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView : UserControl {
        #region Variables

        /// <summary>
        /// Each list holds a single field name, copied from an inner list when the field is
        /// created.
        /// </summary>
        private readonly List<string> sectorFields = new(new List<string> { "INDX_GWEIGHT" });
        private readonly List<string> memberFields = new(new List<string> { "INDX_MWEIGHT" });
        /// <summary>
        /// Starts unsignaled; only ErrorMessageServices_Loaded sets it, and nothing shown here
        /// waits on it.
        /// </summary>
        private ManualResetEvent _errorMessageServicesLoaded = new(false);

        /// <summary>
        /// The lock only covers queuing the work. The body runs later on the UI thread through
        /// BeginInvoke, so flag reads happen in dispatcher order rather than inside the lock.
        /// </summary>
        private void HideAnimation(SourceOfHideRequest HideSource) {
            lock (hideLock) {
                Dispatcher.BeginInvoke(new Action(() => {
                    // finishSequence keeps up to ten hide sources for HideNow's trace. When all
                    // ten slots are used, a fresh array replaces it and filling restarts at index
                    // 0, so the eleventh source lands alone in slot 0.
                    if (sequenceCount < 10) {
                        finishSequence[sequenceCount] = HideSource.ToString();
                        sequenceCount++;
                    } else {
                        finishSequence = new string[10];
                        sequenceCount = 0;
                        finishSequence[sequenceCount] = HideSource.ToString();
                        sequenceCount++;
                    }
                    // These string snapshots are taken once per call, so later traces in the same
                    // call show the values from before any flag changes made below.
                    string hGraph = isGraphFinished.ToString();
                    string hRender = isRenderFinished.ToString();
                    string hReset = isResetFinished.ToString();
                    string hSort = isSortFinished.ToString();
                    string hMtf = isMtfFinished.ToString();

                    Trace.WriteLine(HideSource + " FINISHED? " + isFinished + " isGraphFinished " + hGraph + " isRenderFinished " + hRender + " isResetFinished " + hReset + " isSortFin " + hSort + " isMtfFinished " + hMtf, "INFO");
                    // EndGetMembers ends the cycle at once. HideNow sets isFinished, so the rest
                    // of this call takes the late branch unless HideNow's retry path cleared it
                    // again.
                    if (HideSource == SourceOfHideRequest.EndGetMembers) {
                        HideNow();
                    }
                    // The main branch runs while a cycle is unfinished. EndSort is let in even
                    // after finishing, so a re-sort still resizes panels and restarts charting.
                    if (!isFinished || HideSource == SourceOfHideRequest.EndSort) {
                        // Remembers that a reset was still pending, so the bottom chart width can
                        // be synced once the reset completes.
                        if (!isResetFinished) {
                            wasResetFalse = true;
                        }
                        // The initial size is applied at most once for this view, and only while
                        // the portfolios panel is hidden.
                        if (!_viewModel.IsShowPortfolios && !initialSizeSet) {
                            SetInitialSizeAndLocation();
                            initialSizeSet = true;
                        }
                        // On a Render signal, grids are reset if the graph is done but the reset
                        // is not. If render has not yet been recorded, the working state ends and
                        // the sliders appear.
                        if (HideSource == SourceOfHideRequest.Render) {
                            if (isGraphFinished) {
                                Trace.WriteLine(HideSource + "ResetGrids Called after Sort " + hGraph + " isRenderFinished " + hRender + " isResetFinished " + hReset + " isSortFin " + hSort + " isMtfFinished " + hMtf + " TF " + _viewModel.LeftPortfolio.TimePeriod.ToString(), "INFO");
                                if (!isResetFinished) {
                                    ResetGrids(false);
                                }
                            }
                            if (!isFinished && !isRenderFinished) {
                                if (_viewModel.IsWorking) {
                                    // The bottom chart is matched to the top chart's width only if
                                    // the view model was still marked as working.
                                    myBottomChart.ParentWidth = grdTopChart.ActualWidth;
                                }
                                _viewModel.IsWorking = false;
                                grdSliders.Visibility = Visibility.Visible;
                            }
                        }
                        if (wasResetFalse && isResetFinished) {
                            if (myBottomChart != null) {
                                wasResetFalse = false;
                            }
                        }
                        SortParameters p = null;
                        // ShowResults starts the left grid sort: UpdateAll for a fresh load,
                        // UpdateLegacyOnly when isUpdate is set. Its completion returns through
                        // MyMap_EndSort as EndSort or EndSortMTF.
                        if (HideSource == SourceOfHideRequest.ShowResults) {
                            if (!_viewModel.isUpdate) {
                                p = new SortParameters { IsleftGrid = true, SortType = sortType.UpdateAll };
                            } else {
                                p = new SortParameters { IsleftGrid = true, SortType = sortType.UpdateLegacyOnly };
                            }
                            _viewModel.SortHeatMap(p, "HideAnimation");
                            Trace.WriteLine(HideSource + "SORT CALLED isGraphFinished " + hGraph + " isRenderFinished " + hRender + " isResetFinished " + hReset + " isSortFin " + hSort + " isMtfFinished " + hMtf + " TF " + _viewModel.LeftPortfolio.TimePeriod.ToString(), "INFO");
                        }
                        if (HideSource == SourceOfHideRequest.ResetGrids) {
                            if (myBottomChart != null) {
                                myBottomChart.ParentWidth = grdTopChart.ActualWidth;
                            }
                        }
                        // In chart mode, EndSort sizes panels and starts charting. Otherwise it
                        // also starts the MTF load: isMtfFinished is cleared, which keeps the
                        // spinner up through the check at the end, and isGraphFinished is forced
                        // true. The grids are then synced and the MTF border is brought to the
                        // front. HideNow repeats this sequence in its MTF retry.
                        if (HideSource == SourceOfHideRequest.EndSort) {
                            SetPanelSizes();
                            grdSliders.Visibility = Visibility.Visible;
                            if (isChartCalledNotMtf) {
                                StartCharting("OnWorkEnded");
                            } else {
                                StartCharting("OnWorkEnded");
                                Trace.WriteLine($"Calling MTF. Timer? {_viewModel.timerStarted} Sender {"Hide Animation"}", "INFO");
                                isMtfFinished = false;
                                isGraphFinished = true;
                                SyncGridsWithPortfolios();
                                isManualMTF = false;
                                SetZindexHighest(brdMultiTimeFrame.Name);
                                LoadTimeFrames();
                            }
                            // After a time-frame change, the selected row is scrolled into view
                            // once and the flag is cleared.
                            if (_viewModel.isTimeFrameUpdate) {
                                ScrollRowIntoView(scrollGrid, _viewModel.SelectedRow, _viewModel.RealTimeHeatMapElements.Count());
                                _viewModel.isTimeFrameUpdate = false;
                            }
                        }
                        // In MTF mode, once MTF is done and a reset is still pending, the grids
                        // are reset. In chart mode, this only traces when sort, reset and graph
                        // are all done.
                        if (!isChartCalledNotMtf) {
                            if (isMtfFinished) {
                                Trace.WriteLine(HideSource + "finished MTF isGraphFinished " + hGraph + " isRenderFinished " + hRender + " isResetFinished " + hReset + " isSortFin " + hSort + " isMtfFinished " + hMtf + " TF " + _viewModel.LeftPortfolio.TimePeriod.ToString(), "INFO");
                                if (!isResetFinished) {
                                    ResetGrids(false);
                                }
                            }
                        } else {
                            if (isSortFinished && isResetFinished && isGraphFinished) {
                                Trace.WriteLine(HideSource + "FINISHED CHART isGraphFinished " + hGraph + " isRenderFinished " + hRender + " isResetFinished " + hReset + " isSortFin " + hSort + " isMtfFinished " + hMtf + " TF " + _viewModel.LeftPortfolio.TimePeriod.ToString(), "INFO");
                            }
                        }
                    } else {
                        // Late signals after the cycle finished: in MTF mode, render is marked
                        // finished so the all-flags check below can pass. In chart mode, the chart
                        // width is synced if a reset had been pending.
                        if (!isChartCalledNotMtf) {
                            if (isMtfFinished) {
                                Trace.WriteLine(HideSource + " Finished MTF Late isGraphFinished " + hGraph + " isRenderFinished " + hRender + " isResetFinished " + hReset + " isSortFin " + hSort + " isMtfFinished " + hMtf + " TF " + _viewModel.LeftPortfolio.TimePeriod.ToString(), "INFO");
                                isRenderFinished = true;
                            }
                        } else {
                            if (isSortFinished && isResetFinished && isGraphFinished) {
                                if (wasResetFalse) {
                                    if (myBottomChart != null) {
                                        myBottomChart.ParentWidth = grdTopChart.ActualWidth;
                                        wasResetFalse = false;
                                    }
                                }
                                Trace.WriteLine(HideSource + " Finished Chart Late isGraphFinished " + hGraph + " isRenderFinished " + hRender + " isResetFinished " + hReset + " isSortFin " + hSort + " isMtfFinished " + hMtf + " TF " + _viewModel.LeftPortfolio.TimePeriod.ToString(), "INFO");
                            }
                        }
                    }
                    // EndSortMTF arrives when the sort type was UpdateMtfOnly. It marks MTF done,
                    // resets the MTF grid and calls HideNow whatever the other flags say.
                    if (HideSource == SourceOfHideRequest.EndSortMTF) {
                        isMtfFinished = true;
                        SetPanelSizes();
                        ResetMTF(false);
                        grdSliders.Visibility = Visibility.Visible;
                        HideNow();
                    }
                    // LateRender scrolls the main heat map to its right end. HideNow runs only if
                    // none of graph, reset, sort or MTF has finished, and isFinished is then
                    // cleared so later signals still take the unfinished path.
                    if (HideSource == SourceOfHideRequest.LateRender) {
                        scrollGrid.ScrollToHorizontalOffset(10);
                        scrollGrid.ScrollToRightEnd();
                        if (isGraphFinished == false && isResetFinished == false && isSortFinished == false && isMtfFinished == false) {
                            HideNow();
                            isFinished = false;
                        }
                    }
                    // Arms a one-time chart sync; GridHeatMap_GridBindingFinished uses it and
                    // clears it.
                    if (isFinished == true && isChartInSync == false) {
                        isChartInSync = true;
                    }
                    // When all five flags are true, an unfinished cycle ends through HideNow and a
                    // finished one just collapses the spinner. The check after this runs later, so
                    // in MTF mode a pending MTF load shows the spinner again.
                    if (isGraphFinished && isRenderFinished && isResetFinished && isSortFinished && isMtfFinished) {
                        if (!isFinished) {
                            HideNow();
                        } else {
                            progAnimation.Visibility = Visibility.Collapsed;
                        }
                    }
                    if (!isChartCalledNotMtf && !isMtfFinished) {
                        progAnimation.Visibility = Visibility.Visible;
                    }

                }));
            }
        }
        /// <summary>
        /// Write-only; it stores into isBreadth and nothing here reads it back.
        /// </summary>
        public bool IsBreadth {
            set { isBreadth = value; }
        }
        /// <summary>
        /// Runs on the UI thread from HideAnimation, so its Thread.Sleep calls pause the UI.
        /// Setting isFinished first means HideAnimation treats later signals as late unless a retry
        /// clears it.
        /// </summary>
        private void HideNow() {
            isFinished = true;
            for (int i = 0;i < 10;i++) {
                if (string.IsNullOrEmpty(finishSequence[i]) == false) {
                    Trace.WriteLine("FINISH SEQUENCE " + finishSequence[i] + " " + i.ToString(), "INFO");
                }
            }
            Trace.WriteLine($"HideNow Main Grid Rows {gridHeatMap.RowCount} RealTimeHeatMapElements {_viewModel.RealTimeHeatMapElements.Count()} columns {gridHeatMap.ColumnCount}", "INFO");
            Thread.Sleep(100);
            // A null main grid always triggers a reload through LoadMap. An empty one triggers it
            // only once, guarded by triedAgain. Finished and sort flags are cleared (graph too in
            // chart mode), so the next round goes through HideAnimation's unfinished path.
            if (gridHeatMap.DataItems == null || (gridHeatMap.DataItems.Count() < 1 && triedAgain == false)) {
                isFinished = false;
                isSortFinished = false;
                triedAgain = true;
                if (isChartCalledNotMtf) {
                    isGraphFinished = false;
                }
                Thread.Sleep(300);
                _viewModel.IsWorking = false;
                LoadMap(false, true);
                return;
            } else if (gridHeatMapMultiPeriod.DataItems != null && gridHeatMapMultiPeriod.DataItems.Count() < 1 && triedAgainMTF == false) {
                triedAgainMTF = true;
                if (!isChartCalledNotMtf) {
                    isMtfFinished = false;
                }
                Thread.Sleep(300);
                Trace.WriteLine($"Calling MTF Again. Timer? {_viewModel.timerStarted} Sender {"Recall MTF"}", "INFO");
                isMtfFinished = false;
                isGraphFinished = true;
                SyncGridsWithPortfolios();
                isManualMTF = false;
                SetZindexHighest(brdMultiTimeFrame.Name);
                LoadTimeFrames();
                if (gridHeatMapMultiPeriod != null && _viewModel.RealTimeHeatMapElementsMultiPeriod != null) {
                    Trace.WriteLine($"MTF Grid Rows Forced Update {gridHeatMapMultiPeriod.RowCount} MultiElements {_viewModel.RealTimeHeatMapElementsMultiPeriod.Count()} gridHeatMapMultiPeriod columns {gridHeatMapMultiPeriod.ColumnCount} gridHeatMapMultiPeriod.DataItems {gridHeatMapMultiPeriod.DataItems.Count()}", "INFO");
                }
                return;
            }
            // Each grid is scrolled to its most recent column only when it has items.
            if (gridHeatMap.DataItems != null) {
                if (gridHeatMap.DataItems.Any() == true) {
                    ScrollHeatMapToMostRecent(scrollGrid, gridHeatMap, "HideNow", true);
                }
            }
            if (gridHeatMapMultiPeriod.DataItems != null) {
                if (gridHeatMapMultiPeriod.DataItems.Any() == true) {
                    ScrollHeatMapToMostRecent(scrollGridMultiPeriod, gridHeatMapMultiPeriod, "HideNow-MTF", true);
                }
            }
            // Diagnostic only: logs the first last-price entry when the chart and the price
            // collection exist.
            if (myBottomChart != null) {
                if (_viewModel.LastPrice != null) {
                    if (_viewModel.LastPrice.Collection != null) {
                        if (_viewModel.LastPrice.Collection.Count > 0) {
                            Trace.WriteLine($"HideNow Chart Relative {myBottomChart.IsRelative} abs Price {_viewModel.LastPrice.Collection[0].PX_LAST_ADJUSTED} rel price {_viewModel.LastPrice.Collection[0].PX_LAST_RELATIVE} High {_viewModel.LastPrice.Collection[0].High} Low {_viewModel.LastPrice.Collection[0].Low}", "INFO");
                        }
                    }
                }
            }
            _viewModel.IsWorking = false;
            // DateTime.MinValue means no date column is sorted; otherwise that date's header is
            // highlighted in the chart.
            DateTime sortDate = gridHeatMap.sortDate;
            if (sortDate != DateTime.MinValue) {
                HighLightChartSortColumn(gridHeatMap.GridHeaders, gridHeatMap.sortDate);
            }
            // Finishing subscribes to live updates, clears refreshing, hides the spinner and saves
            // window settings and portfolios. Clearing isUpdate makes the next ShowResults sort
            // use UpdateAll.
            _viewModel.SubscribeForCurrentUpdates();
            if (_viewModel.LeftPortfolio != null) {
                _viewModel.LeftPortfolio.IsRefreshing = false;
            }
            progAnimation.Visibility = Visibility.Collapsed;
            BackgroundSaveWindowSettings();
            OnSavePortfoliosNow("Finished updating", new EventArgs());
            _viewModel.isUpdate = false;
        }

        /// <summary>
        /// True only while the constructor runs.
        /// </summary>
        private bool Loading { get; set; }
        #endregion

        /// <summary>
        /// Blocks the calling thread, checking every 100 ms for up to 10000 ms (100 checks). It
        /// throws InvalidOperationException if ModalDialog.Instance is still null, and otherwise
        /// just returns.
        /// </summary>
        public void ShowDialogWhenReady() {
            int elapsedTime = 0;
            Trace.WriteLine("Waiting for ModalDialog.Instance to be initialized...", "INFO");
            while (ModalDialog.Instance == null && elapsedTime < 10000) {
                Thread.Sleep(100);
                elapsedTime += 100;
            }
            if (ModalDialog.Instance == null) {
                throw new InvalidOperationException("ModalDialog.Instance was not initialized within the timeout period.");
            }
        }

        /// <summary>
        /// Polls IsLoaded on a newly created ErrorMessageServices every 100 ms for up to 10 s.
        /// Whether it throws afterward depends only on ModalDialog.Instance.
        /// </summary>
        public void WaitForErrorMessageServices() {
            // Add a waiting loop with a time limit
            int elapsedTime = 0;
            ErrorMessageServices errorMessageServices = new ErrorMessageServices();
            Trace.WriteLine("Waiting for ErrorMessageServices to be initialized...", "INFO");
            while (errorMessageServices.IsLoaded == false && elapsedTime < 10000) {
                Thread.Sleep(100);
                elapsedTime += 100;
            }
            if (ModalDialog.Instance == null) {
                throw new InvalidOperationException("ModalDialog.Instance was not initialized within the timeout period.");
            }
        }

        /// <summary>
        /// Signals the ManualResetEvent, which stays set because nothing here resets it.
        /// </summary>
        private void ErrorMessageServices_Loaded(object sender, RoutedEventArgs e) {
            _errorMessageServicesLoaded.Set();
        }

        /// <summary>
        /// Registers SessionManager and every provider as container-controlled singletons, so all
        /// resolutions share one instance each. SearchProvider is built by a factory from the
        /// resolved SessionManager and the two search data providers. The locator is set globally,
        /// so calling this again replaces what ServiceLocator returns. The dispatcher falls back to
        /// CurrentDispatcher if the view's Dispatcher is null.
        /// </summary>
        private MainViewModel InitializeViewModel() {
            var container = new UnityContainer();
            container.RegisterType<SessionManager>(new ContainerControlledLifetimeManager());
            container.RegisterType<IBasketProvider, BasketProvider>(new ContainerControlledLifetimeManager());
            container.RegisterType<IMarketDataProvider, MarketDataProvider>(new ContainerControlledLifetimeManager());
            container.RegisterType<ISubscriptionDataProvider, SubscriptionDataProvider>(new ContainerControlledLifetimeManager());
            container.RegisterType<IListSearchDataProvider, ListSearchDataProvider>(new ContainerControlledLifetimeManager());
            container.RegisterType<IInstrumentSearchDataProvider, InstrumentSearchDataProvider>(new ContainerControlledLifetimeManager());
            container.RegisterType<ISearchProvider>(

                 new ContainerControlledLifetimeManager(),
                 new InjectionFactory(c => new SearchProvider(
                     c.Resolve<SessionManager>(),
                     c.Resolve<IInstrumentSearchDataProvider>(),
                     c.Resolve<IListSearchDataProvider>()
                 ))
             );
            container.RegisterType<IGridResultProvider, GridResultProvider>(new ContainerControlledLifetimeManager());

            _locator = new UnityServiceLocator(container);
            ServiceLocator.SetLocatorProvider(() => _locator);

            Dispatcher dispatcher = Dispatcher ?? Dispatcher.CurrentDispatcher;

            return new MainViewModel(container, dispatcher);
        }
        #region Constructor

        private readonly List<BlpProperty> _creationProperties = new();
        private readonly object windowLock = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        public MainView() {
            // Stays true until the last line of the constructor.
            Loading = true;
            Dispatcher.ShutdownStarted += OnDispatcherShutdownStarted;
            Dispatcher.UnhandledException += OnUnhandledExcception;
            // Sets the default Language of every FrameworkElement to the current culture, so bound
            // numbers and dates format in that culture.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
            // The view model and its handlers are wired before InitializeComponent, so any
            // property change raised while the XAML loads already reaches this view.
            // The view model's constructor reads the saved setups, so their provider comes first.
            SettingsProviderLocator.RegisterProvider(new SetupSettingsProvider());
            _viewModel = InitializeViewModel();
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            _viewModel.Initialize();
            DataContext = _viewModel;
            Trace.WriteLine($"STARTUP View Model Instantiated", "INFO");
            DataContext = _viewModel;
            Trace.WriteLine($"STARTUP Context Set", "INFO");
            // Created before any view model event can reach HideAnimation, which locks on
            // hideLock.
            saveDefaultsLock = new Object();
            hideLock = new Object();
            BlpApi.Disconnected += BlpApi_Disconnected;
            BlpApi.Timeout = 5000;
            Thread.Sleep(500);
            isFirstRun = true;
            initialSizeSet = false;
            _viewModel.RegisterPortfolioSettings();
            // Chart mode is the starting state, so the first EndSort starts charting rather than
            // an MTF load, and the spinner is not forced visible for MTF.
            isChartCalledNotMtf = true;
            // The EndSort, EndGetMembers and LateRender handlers below all lead into
            // HideAnimation.
            _viewModel.WorkEnded += OnWorkEnded;
            _viewModel.MtfWorkEnded += OnWorkEndedMtf;
            _viewModel.SavePortfoliosNow += OnSavePortfoliosNow;
            _viewModel.BenchmarkHasChanged += OnBenchmarkHasChanged;
            _viewModel.WorkStarted += OnWorkStarted;
            _viewModel.ShowSpinner += OnShowSpinner;
            _viewModel.HideSpinner += MyMap_HideSpinner;
            _viewModel.PortfolioDownloadEnded += OnPortfolioDownloadEnded;
            _viewModel.ShowPortfoliosNow += OnShowPortfoliosNow;
            _viewModel.StartSort += MyMap_StartSort;
            _viewModel.EndSort += MyMap_EndSort;
            _viewModel.EndGetMembers += MyMap_EndGetMembers;
            this.Loaded += MainViewLoaded;
            LateRender += MainView_LateRender;
            // These providers are registered before the SetInitialDefaults and
            // SetInitialSizeAndLocation calls below.
            SettingsProviderLocator.RegisterProvider(new WindowSettingsProvider());
            SettingsProviderLocator.RegisterProvider(new SectorRotationAppSettingsProvider());
            _viewModel.IsLeftGrid = true;
            errorlock = new Object();
            _viewModel.IsTickerFirst = false;
            // Creates the named elements (grids, charts, progAnimation) that the handlers use.
            // InitializeViews is queued on the same dispatcher, so it runs only after the
            // constructor returns.
            InitializeComponent();
            Dispatcher.BeginInvoke(new Action(InitializeViews));
            // Each startup step has its own try, so a failure is logged and the next step still
            // runs. The CompPct texts are queued and appear after the constructor, in order, after
            // InitializeViews.
            try {
                Dispatcher.BeginInvoke(new Action(() => {
                    _viewModel.CompPct = "Loading Defaults";
                }));
                SetInitialDefaults();
            } catch (Exception e) {
                Trace.WriteLine($"Error Loading  Initial Defaults from XML {e.Message}", "ERROR");
            }
            try {
                Dispatcher.BeginInvoke(new Action(() => {
                    _viewModel.CompPct = "Loading Data";
                }));
                _viewModel.SetInitialPortfolios();
                // Portfolios restored from the legacy source are saved back at once as defaults.
                if (_viewModel.LegacyPortfoliosRestoredThisSession) {
                    SaveDefaults();
                }
            } catch (Exception e) {
                Trace.WriteLine($"Error Loading  Portfolios from XML {e.Message}", "ERROR");
            }
            try {
                Dispatcher.BeginInvoke(new Action(() => {
                    _viewModel.CompPct = "Loading Size";
                }));
                SetInitialSizeAndLocation();
            } catch (Exception e) {
                Trace.WriteLine($"Error Loading  Size and location from XML {e.Message}", "ERROR");
            }
            // Subscribed after InitializeComponent, since gridHeatMap exists only from then on.
            gridHeatMap.GridBindingFinished += GridHeatMap_GridBindingFinished;
            Trace.WriteLine("Version Main App 1.0.1.1", "INFO");
            Loading = false;
        }
        #endregion

        private void MyMap_EndGetMembers(object sender, EventArgs e) {
            HideAnimation(SourceOfHideRequest.EndGetMembers);
        }

        private void MyMap_HideSpinner(object sender, EventArgs e) {
            progAnimation.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// The sender is a boxed row count; any other sender fails the cast. Under three rows, with
        /// more than three candles back on a finished, synced cycle, the chart scrolls once. For
        /// example, 2 rows and 5 candles back call myGraph_ChartScrolled(5, null) and clear
        /// isChartInSync. Three or more rows with zero candles back scroll the heat map to the
        /// latest column.
        /// </summary>
        private void GridHeatMap_GridBindingFinished(object sender, EventArgs e) {
            int rowsFinished = (int)sender;
            if (rowsFinished < 3) {
                if (_viewModel.NumberOfCandlesBack > 3) {
                    if (isFinished == true) {
                        if (isChartInSync == true) {
                            myGraph_ChartScrolled(_viewModel.NumberOfCandlesBack, null);
                            isChartInSync = false;
                        }
                    }
                }
            } else {
                if (_viewModel.NumberOfCandlesBack == 0) {
                    ScrollHeatMapToMostRecent(scrollGrid, gridHeatMap, "GridBindingFinished", true);
                }
            }
        }

        /// <summary>
        /// Render is marked finished before HideAnimation is queued, so the all-flags check sees
        /// it.
        /// </summary>
        private void MainView_LateRender(object sender, EventArgs e) {
            Trace.WriteLine($"Calling Late Render Hide {sender.ToString()}", "INFO");
            isRenderFinished = true;
            HideAnimation(SourceOfHideRequest.LateRender);
        }

        /// <summary>
        /// The sender is the SortParameters of the finished sort. The sort flag is set before
        /// HideAnimation is queued, and IsWorking is cleared right away, before that queued work
        /// runs.
        /// </summary>
        private void MyMap_EndSort(object sender, EventArgs e) {
            isSortFinished = true;
            if (((SortParameters)sender).SortType == sortType.UpdateMtfOnly) {
                HideAnimation(SourceOfHideRequest.EndSortMTF);
            } else {
                HideAnimation(SourceOfHideRequest.EndSort);
            }
            _viewModel.IsWorking = false;
        }

        private void OnShowSpinner(object sender, EventArgs e) {
            progAnimation.Visibility = Visibility.Visible;
            Trace.WriteLine($"progAnimation.Visibility = Visibility.Visible OnShowSpinner {sender.ToString()}", "INFO");
        }

        /// <summary>
        /// The timer first fires after 25 ms, then every 150 ms. It calls CheckChartStatus on a
        /// thread-pool thread, with the basket selected at start as its state.
        /// </summary>
        private void WaitForElementsForChart() {
            TimeSpan interval = TimeSpan.FromMilliseconds(150);
            TimeSpan dueTime = TimeSpan.FromMilliseconds(25);
            graphTimer = new Timer(CheckChartStatus, _viewModel.SelectedBasket, dueTime, interval);
        }
    }
}
