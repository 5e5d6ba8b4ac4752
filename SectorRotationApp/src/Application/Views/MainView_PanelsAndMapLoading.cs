/*
 * Lays out MainView's result panels and drives loading of the heat map for the left portfolio.
 * LoadMap resets the per-load completion flags and counters, builds CalculationPortfolio from
 * LeftPortfolio and asks the view model for the map, while LoadBackGround does a real-time refresh
 * from a shallow copy on a separate thread. OnWorkStarted picks between the two by the view
 * model's timerStarted flag. The shared IsWorking flag keeps loads from overlapping. The layout
 * code resizes grdMain rows 0 to 5 and swaps the bottom chart and multi-time-frame panels by
 * z-index and visibility. Window settings are saved only once row 2 has a real height.
 */
#region .NET libs

using CommonServiceLocator;
using Unity;
using SectorRotationApp.Shared.Code;
using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ContextMenu = System.Windows.Controls.ContextMenu;
using Cursors = System.Windows.Input.Cursors;


#endregion .NET libs


namespace SectorRotationApp.Application.Views
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView : UserControl
    {

        #region MyRegion

        /// <summary>
        /// Picks a rank window by mode (trader mode 10 and 7, otherwise 7 and 1) and requests the
        /// unresolved long and short lists with it. On the first call after a load it then polls
        /// until the performance counters are filled or the time budget runs out.
        /// </summary>
        private void CalculateSummryStats()
        {
            int i;
            int Top;
            int Bottom;
            i = 0;
            Top = 0;
            Bottom = 0;

            if (_viewModel.IsInTraderMode)
            {
                Top = 10;
                Bottom = 7;
            }
            else
            {
                Top = 7;
                Bottom = 1;
            }

            // The lower bound goes first, so in trader mode both requests get (7, 10) and
            // otherwise (1, 7).
            _viewModel.RequestUnresolvedLongs(Bottom, Top);
            _viewModel.RequestUnResolvedShorts(Bottom, Top);

            // alreadycalled is cleared by LoadMap, so only the first call after each load waits.
            // Later calls return right after the two requests.
            if (!_viewModel.alreadycalled)
            {
                // Polls every 50 ms until the long-side flag is set and perfCounters holds at
                // least one entry. The loop stops once i passes 40, which is 41 sleeps or about 2
                // seconds.
                while (!isPerformanceCompleted || _viewModel.perfCounters == null || _viewModel.perfCounters.Count() < 1)
                {
                    Thread.Sleep(50);
                    Trace.WriteLine(string.Format("isPerformanceCompleted {0} MyMap.perfCounters {1}",
                        isPerformanceCompleted.ToString(), (_viewModel.perfCounters == null).ToString()), "INFO");
                    i++;
                    if (i > 40) // ~2seconds
                    {
                        break;
                    }
                }

                // Shares the counter i with the loop above, so both loops together are bounded by
                // about 2 seconds. If the first loop used up the budget (i = 41), this loop sleeps
                // once, reaches i = 42 and stops.
                while (!isPerformanceShortCompleted || _viewModel.perfCountersShort == null || _viewModel.perfCountersShort.Count() < 1)
                {
                    Thread.Sleep(50);
                    i++;
                    if (i > 40) // ~2seconds
                    {
                        break;
                    }
                }
            }

            // Set even when a wait timed out, so no later call waits again until the next LoadMap.
            _viewModel.alreadycalled = true;
        }

        /// <summary>
        /// Stops the refresh timer and clears the results state and the selected basket before the
        /// portfolio list is shown again.
        /// </summary>
        private void ToggleSettings_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.StopTimer("ToggleSettings_Click", true);
            _viewModel.IsShowResults = false;
            _viewModel.portfolioHasChanged = false;
            _viewModel.SelectedBasket = null;
            ShowPortfolios(ShowPortfolioSource.ToggleSettings_Click);
        }

        /// <summary>
        /// Switches grdMain from the settings layout to the results layout and collapses the
        /// settings grid. Source is only logged.
        /// </summary>
        private void ShowResults(string Source)
        {
            _viewModel.IsShowPortfolios = false;
            grdSettings.Visibility = Visibility.Hidden;
            // Row 5 is closed to 0 px, and rows 0, 1 and 3 get fixed heights of 75, 25 and 25 px.
            grdMain.RowDefinitions[5].Height = new GridLength(0, GridUnitType.Pixel);
            grdMain.RowDefinitions[0].Height = new GridLength(75, GridUnitType.Pixel);
            grdMain.RowDefinitions[1].Height = new GridLength(25, GridUnitType.Pixel);
            // Both saved heights are 0 only before any panel size has been recorded, so the
            // initial size and location are applied just then.
            if (TopGridHeight == 0 && BottomGridHeight == 0)
            {
                SetInitialSizeAndLocation();
            }
            grdMain.RowDefinitions[3].Height = new GridLength(25, GridUnitType.Pixel);
            // Panel sizes are recomputed only while the bottom chart is showing.
            if (grdBottomChart.Visibility == Visibility.Visible)
                SetPanelSizes();
            ToggleSettings.ToolTip = "Collapse";
            ToggleSettings.Visibility = Visibility.Visible;
            SyncGridsWithPortfolios();
            Trace.WriteLine(string.Format("sHOW rESULTS fROM : {0}", Source));
            HideAnimation(SourceOfHideRequest.ShowResults);
        }
        /// <summary>
        /// Empties both multi-period element lists, so the count check in CheckCloseGrid2 sees zero
        /// items.
        /// </summary>
        private void ToggleGridMulti_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.VisibleHeatMapElementsMultiPeriod = new List<HeatMapElement>();
            _viewModel.RealTimeHeatMapElementsMultiPeriod = new List<HeatMapElement>();
            // Records the current heights of rows 2 and 4 before the panels change, so they can be
            // used again later.
            TopGridHeight = (int)grdMain.RowDefinitions[2].ActualHeight;
            BottomGridHeight = (int)grdMain.RowDefinitions[4].ActualHeight;
            // Puts the multi-time-frame panel behind and collapses it, and brings the bottom chart
            // forward and makes it visible.
            SetZindexLowest(brdMultiTimeFrame.Name);

            CheckCloseGrid2();
            BackgroundSaveWindowSettings();
        }

        /// <summary>
        /// Closes the bottom chart panel in the same way the multi-period toggle closes its panel,
        /// then saves the window settings.
        /// </summary>
        private void ToggleChartBottom_Click(object sender, RoutedEventArgs e)
        {
            TopGridHeight = (int)grdMain.RowDefinitions[2].ActualHeight;
            BottomGridHeight = (int)grdMain.RowDefinitions[4].ActualHeight;
            // Collapses the bottom chart and gives the multi-time-frame panel the front z-index
            // and visibility.
            SetZindexLowest(brdBottomChart.Name);

            CheckCloseGrid2();
            BackgroundSaveWindowSettings();
        }

        /// <summary>
        /// Gives all space to the main grid when the bottom chart is collapsed and the multi-period
        /// panel has too little to show. For example, with 9 visible multi-period elements rows 4
        /// and 5 drop to 1 px and row 2 takes the remaining height, while with 10 or more nothing
        /// changes.
        /// </summary>
        private void CheckCloseGrid2()
        {
            if (grdBottomChart.Visibility == Visibility.Collapsed)
            {
                if (_viewModel.VisibleHeatMapElementsMultiPeriod == null || _viewModel.VisibleHeatMapElementsMultiPeriod.Count() < 10)
                {
                    grdMain.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                    grdMain.RowDefinitions[3].Height = new GridLength(25, GridUnitType.Pixel);
                    grdMain.RowDefinitions[4].Height = new GridLength(1, GridUnitType.Pixel);
                    grdMain.RowDefinitions[5].Height = new GridLength(1, GridUnitType.Pixel);
                }
            }
        }

        /// <summary>
        /// Brings the named panel to the front (z-index 2, visible) and sends the other back
        /// (z-index 1, collapsed). A name that matches neither border leaves both at 1 and
        /// collapsed.
        /// </summary>
        private void SetZindexHighest(String myBorder)
        {
            int iGrid2 = 1;
            int iGrid3 = 1;
            // Compared against the control names, so callers pass the border's Name.
            if (myBorder == "brdBottomChart") { iGrid2 = 2; }
            if (myBorder == "brdMultiTimeFrame") { iGrid3 = 2; }
            SetPanelVisibility("brdBottomChart", iGrid2 == 2);
            SetPanelVisibility("brdMultiTimeFrame", iGrid3 == 2);

            Canvas.SetZIndex(brdBottomChart, iGrid2);
            Canvas.SetZIndex(brdMultiTimeFrame, iGrid3);
        }

        /// <summary>
        /// Mirror of SetZindexHighest: the named panel gets z-index 1 and is collapsed, and the
        /// other gets 2 and is shown. An unknown name leaves both at 2 and visible.
        /// </summary>
        private void SetZindexLowest(String myBorder)
        {
            int iGrid2 = 2;
            int iGrid3 = 2;
            if (myBorder == "brdBottomChart") { iGrid2 = 1; }
            if (myBorder == "brdMultiTimeFrame") { iGrid3 = 1; }
            SetPanelVisibility("brdBottomChart", iGrid2 == 2);
            SetPanelVisibility("brdMultiTimeFrame", iGrid3 == 2);

            Canvas.SetZIndex(brdBottomChart, iGrid2);
            Canvas.SetZIndex(brdMultiTimeFrame, iGrid3);
        }

        /// <summary>
        /// Applies one visibility to each control that belongs to a panel: the chart grid, its
        /// toggle and its caption, or the multi-period scroll area, its toggle and its caption.
        /// </summary>
        private void SetPanelVisibility(string panelName, bool isVisible)
        {
            Visibility visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            switch (panelName)
            {
                case "brdBottomChart":
                    grdBottomChart.Visibility = visibility;
                    ToggleChartBottom.Visibility = visibility;
                    txtRightChart.Visibility = visibility;
                    break;
                case "brdMultiTimeFrame":
                    ToggleGridMulti.Visibility = visibility;
                    scrollGridMultiPeriod.Visibility = visibility;
                    txtMultiGrid.Visibility = visibility;
                    break;
                // Any other name changes nothing.
                default:
                    break;
            }
        }

        #endregion MyRegion


        /// <summary>
        /// Closes the top chart: hides its toggle and grid, clears and collapses its caption, and
        /// shows the main grid caption.
        /// </summary>
        private void ToggleChartLeft_Click(object sender, RoutedEventArgs e)
        {
            ToggleChartLeft.Visibility = Visibility.Hidden;
            txtTopChart.Visibility = Visibility.Collapsed;
            txtTopChart.Text = string.Empty;
            txtMainGrid.Visibility = Visibility.Visible;
            grdTopChart.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Entry point for a manual load. Saved panel heights are refreshed first, then the load is
        /// forced with isManuallCall set to true.
        /// </summary>
        private void LoadMap()
        {
            Trace.WriteLine(string.Format("Version Load Map 1.0.1.1"), "INFO");
            // A row 2 of 10 px or less is treated as collapsed, so its height does not overwrite
            // the saved sizes.
            if (grdMain.RowDefinitions[2].ActualHeight > 10)
            {
                TopGridHeight = (int)grdMain.RowDefinitions[2].ActualHeight;
                BottomGridHeight = (int)grdMain.RowDefinitions[4].ActualHeight;
            }
            LoadMap(true);
        }


        /// <summary>
        /// Starts a multi-time-frame map for the left portfolio. It does nothing when there is no
        /// left portfolio.
        /// </summary>
        private void LoadTimeFrames()
        {
            if (_viewModel.LeftPortfolio != null)
            {
                isMtfFinished = false;
                isGraphFinished = true;
                isChartCalledNotMtf = false;
                if (isManualChart)
                {
                    SetPanelSizes();
                }

                // IsLeftPortfolio stays null here, unlike CalculationPortfolio, where it is set to
                // true. Benchmark and relative mode are copied only for a relative portfolio, and
                // the base currency is always copied.
                _viewModel.MtfPortfolio = new Portfolio() { IsLeftPortfolio = null };
                if (_viewModel.LeftPortfolio.IsRelative)
                {
                    _viewModel.MtfPortfolio.Benchmark = _viewModel.LeftPortfolio.Benchmark;
                    _viewModel.MtfPortfolio.IsRelative = _viewModel.LeftPortfolio.IsRelative;
                }
                _viewModel.MtfPortfolio.BaseCurrency = _viewModel.LeftPortfolio.BaseCurrency;

                if (_viewModel.MtfPortfolio != null && _viewModel.SelectedBasket != null)
                {
                    // Two separate dispatcher items, queued in order, so the progress indicator
                    // and status text are set before GetMultiTimeFrameMap runs on the dispatcher.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        progAnimation.Visibility = Visibility.Visible;
                        Trace.WriteLine(string.Format("progAnimation.Visibility = Visibility.Visible ={0}", "LoadTimeFrames"), "INFO");
                        _viewModel.CompPct = "Initialising ...";
                    }));
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _viewModel.GetMultiTimeFrameMap();
                    }));
                }
                else
                {
                    // With no selected basket the progress indicator is hidden at once and
                    // IsWorking is cleared, so a later load is not blocked.
                    Trace.WriteLine(string.Format("Hide Animation {0}", "LoadTimeFrames"), "INFO");
                    progAnimation.Visibility = Visibility.Hidden;
                    _viewModel.IsWorking = false;
                }
            }
        }


        /// <summary>
        /// Full load of the left portfolio's map. recall marks a repeated load, which keeps the
        /// current triedAgain value, while any other load resets it.
        /// </summary>
        private void LoadMap(bool isManuallCall, bool recall = false)
        {
            // Only non-manual calls block here, using WaitCode with the IsWorking predicate and
            // 40. The parameterless LoadMap always passes true and skips this.
            if (!isManuallCall)
            {
                new WaitCode().WaitForVariableAsync(() => _viewModel.IsWorking == true, 40).Wait();
            }

            // IsWorking guards against overlapping loads. It is set here and cleared by the
            // empty-tickers path, MyMap_InsufficientData or the end of the load.
            if (!_viewModel.IsWorking)
            {
                _viewModel.IsWorking = true;
                _viewModel.StopTimer("LoadMap", false);
                // Resets the finish-sequence log (10 slots), every completion flag and the retry
                // flags, so signals from the previous load are not counted for this one.
                finishSequence = new string[10];
                sequenceCount = 0;
                _viewModel.isUpdate = false;
                isPerformanceCompleted = false;
                isPerformanceShortCompleted = false;
                isPerformanceLongCompleted = false;
                isGraphFinished = false;
                isResetFinished = false;
                isRenderFinished = false;
                isMtfFinished = false;
                isSortFinished = false;
                isFinished = false;
                isChartInSync = true;
                if (!recall)
                {
                    triedAgain = false;
                }
                triedAgainMTF = false;

                _viewModel.timerStarted = false;
                _viewModel.perfCounters = null;
                _viewModel.perfCountersShort = null;
                // New empty dictionaries replace the old counters, so CalculateSummryStats polls
                // until this load fills them.
                _viewModel.perfCounters = new ConcurrentDictionary<TickerTimeFrame, PerformanceStatistics>(); ;
                _viewModel.perfCountersShort = new ConcurrentDictionary<TickerTimeFrame, PerformanceStatistics>(); ;
                _viewModel.alreadycalled = false;
                _viewModel.monthlyPerfCounters = null;
                _viewModel.monthlyPerfYearEnd = null;
                _viewModel.overallMonthlyPerfCounter = null;
                _viewModel.BenchmarkBasket = null;
                _viewModel.NumberOfCandlesBack = 0;
                NumberOfCandlesBackDate = DateTime.MinValue;
                // A DefaultPeriod of 0 means none is set, so period 3 is used.
                if (_viewModel.DefaultPeriod == 0)
                {
                    _viewModel.DefaultPeriod = 3;
                }   // v1.8.7298.39869
                _viewModel.CalculationPortfolio = new Portfolio();
                // Each handler is removed before it is added, so repeated loads leave one
                // subscription per event and a completion is not handled twice.
                _viewModel.ShortStatsComplete -= new System.EventHandler(MyMap_ShortStatsComplete);
                _viewModel.ShortStatsComplete += new System.EventHandler(MyMap_ShortStatsComplete);
                _viewModel.LongStatsComplete -= new System.EventHandler(MyMap_LongStatsComplete);
                _viewModel.LongStatsComplete += new System.EventHandler(MyMap_LongStatsComplete);
                _viewModel.InsufficientData -= new EventHandler(MyMap_InsufficientData);
                _viewModel.InsufficientData += new EventHandler(MyMap_InsufficientData);


                // Auto-updatable portfolios have their import lists re-fetched before the map is
                // built.
                if (_viewModel.LeftPortfolio.IsAutoUpdatable)
                {
                    // TempPort keeps the portfolio's identity and settings for logging after the
                    // import finishes.
                    TempPort = new Portfolio() { Id = _viewModel.LeftPortfolio.Id };
                    TempPort.Id = _viewModel.LeftPortfolio.Id;
                    TempPort.Name = _viewModel.LeftPortfolio.Name;
                    TempPort.Group = _viewModel.LeftPortfolio.Group;
                    TempPort.TimePeriod = _viewModel.LeftPortfolio.TimePeriod;
                    TempPort.IsRelative = _viewModel.LeftPortfolio.IsRelative;
                    TempPort.Benchmark = _viewModel.LeftPortfolio.Benchmark;
                    TempPort.BaseCurrency = _viewModel.LeftPortfolio.BaseCurrency;
                    TempPort.Currencies = _viewModel.LeftPortfolio.Currencies;
                    TempPort.Sort = _viewModel.LeftPortfolio.Sort;
                    TempPort.IsAutoUpdatable = _viewModel.LeftPortfolio.IsAutoUpdatable;
                    _viewModel.CalculationPortfolio.IsLeftPortfolio = true;
                    _viewModel.CompPct = "Refreshing Import Lists";
                    _viewModel.IsRefreshing = true;
                    Trace.WriteLine(string.Format("Refreshing Import Lists  is Refreshing set to true. {0}", TempPort.Name), "INFO");
                    progAnimation.Visibility = Visibility.Visible;
                    // GetAutoImportLists runs on a thread-pool thread.
                    ThreadPool.QueueUserWorkItem(_viewModel.GetAutoImportLists);
                    // Spins on the current thread until IsRefreshing turns false. The
                    // notifications and the lookup that follow rely on the refreshed lists.
                    while (_viewModel.IsRefreshing)
                    {
                    }
                    _viewModel.OnPropertyChanged("Groups");
                    _viewModel.OnPropertyChanged("Portfolios");
                    _viewModel.OnPropertyChanged("TabSource");
                    _viewModel.OnPropertyChanged("SelectedGroup");
                    // The portfolio collection was rebuilt by the import, so LeftPortfolio is
                    // looked up again by Id to point at the new instance.
                    _viewModel.LeftPortfolio = _viewModel.Portfolios.FirstOrDefault(k => k.Id == _viewModel.LeftPortfolio.Id);
                    lbCurrentPortfolioItems.Items.Refresh();
                }
                if (_viewModel.LeftPortfolio.TimePeriod == 0)
                {
                    _viewModel.LeftPortfolio.TimePeriod = _viewModel.DefaultPeriod;
                } // v1.8.7298.39869
                // The period must match exactly one PeriodEnum entry. For example, with TimePeriod
                // 0 and DefaultPeriod 0 the period becomes 3 and that entry's settings are used. A
                // value with no single match is also reset to 3.
                IEnumerable<PeriodSettings> testPeriod = MainViewModel.PeriodEnum.Where(k => k.periodNumber == _viewModel.LeftPortfolio.TimePeriod);
                if (testPeriod != null && testPeriod.Count() == 1)
                {
                    _viewModel.AlgoSettingsCurrent = testPeriod.FirstOrDefault();
                }
                else
                {
                    _viewModel.LeftPortfolio.TimePeriod = 3;
                    _viewModel.AlgoSettingsCurrent = MainViewModel.PeriodEnum.Where(k => k.periodNumber == 3).FirstOrDefault();
                }

                // CalculationPortfolio gets the left portfolio's fields one by one, including the
                // Tickers reference, and is marked as a left-grid portfolio.
                _viewModel.CalculationPortfolio.Id = _viewModel.LeftPortfolio.Id;
                _viewModel.CalculationPortfolio.Name = _viewModel.LeftPortfolio.Name;
                _viewModel.CalculationPortfolio.Group = _viewModel.LeftPortfolio.Group;
                _viewModel.CalculationPortfolio.TimePeriod = _viewModel.LeftPortfolio.TimePeriod;
                _viewModel.CalculationPortfolio.IsRelative = _viewModel.LeftPortfolio.IsRelative;
                _viewModel.CalculationPortfolio.Benchmark = _viewModel.LeftPortfolio.Benchmark;
                _viewModel.CalculationPortfolio.Tickers = _viewModel.LeftPortfolio.Tickers;
                _viewModel.CalculationPortfolio.BaseCurrency = _viewModel.LeftPortfolio.BaseCurrency;
                _viewModel.CalculationPortfolio.Currencies = _viewModel.LeftPortfolio.Currencies;
                _viewModel.CalculationPortfolio.Sort = _viewModel.LeftPortfolio.Sort;
                _viewModel.CalculationPortfolio.IsLeftPortfolio = true;
                _viewModel.LeftPortfolio.IsSorting = true;
                _viewModel.LeftPortfolio.IsRefreshing = false;

                // The map is requested only when there are tickers. The progress update is queued
                // on the dispatcher, while GetPortfolioMap is called on the current thread.
                if (_viewModel.CalculationPortfolio.Tickers != null && _viewModel.CalculationPortfolio.Tickers.Any())
                {
                    Trace.WriteLine(string.Format("Settings Period ={0}", _viewModel.AlgoSettingsCurrent.periodShortName), "INFO");
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Trace.WriteLine(string.Format("progAnimation.Visibility = Visibility.Visible ={0}", "GetPortfolioMap();"), "INFO");
                        progAnimation.Visibility = Visibility.Visible;
                        _viewModel.CompPct = "Initialising ...";
                    }));

                    _viewModel.GetPortfolioMap();
                }
                else
                {
                    // With no tickers, the indicator is hidden and IsWorking is cleared on the
                    // dispatcher, ending this load.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        progAnimation.Visibility = Visibility.Hidden;
                        _viewModel.IsWorking = false;
                    }));
                }
            }
        }

        /// <summary>
        /// Handles the view model's insufficient-data signal on the dispatcher at Background
        /// priority.
        /// </summary>
        private void MyMap_InsufficientData(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Trace.WriteLine(string.Format("Insufficient Data {0} ", sender.ToString()), "INFO");
                // Sets the left portfolio to period 7 and clears IsWorking so another load can
                // start.
                _viewModel.LeftPortfolio.TimePeriod = 7;
                _viewModel.IsWorking = false;
                // Passes the string "Insufficient" as sender. OnShowPortfoliosNow checks for this
                // value and then skips casting the sender to a Portfolio.
                OnWorkEnded("Insufficient", new EventArgs());
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Real-time refresh run on its own STA thread from OnWorkStarted while the timer is
        /// active.
        /// </summary>
        private void LoadBackGround()
        {
            // Disposes the previous background token source and replaces it, so work tied to the
            // old token is not given the new one.
            _viewModel.bgTokenSource.Dispose();
            _viewModel.bgTokenSource = new CancellationTokenSource();
            finishSequence = new string[10];
            sequenceCount = 0;

            // ToList makes a separate list of the current real-time elements, kept as the state
            // before this update.
            _viewModel.RealTimeHeatMapElementsBeforeUpdate = _viewModel.RealTimeHeatMapElements.ToList();
            _viewModel.isUpdate = true;
            isGraphFinished = false;
            isResetFinished = false;
            isRenderFinished = false;
            isMtfFinished = false;
            isSortFinished = false;
            isFinished = false;
            triedAgain = false;
            triedAgainMTF = false;
            isChartInSync = false;
            // The flags above are reset even when this check fails. The update itself runs only
            // when no load is in progress and the portfolio list is not showing.
            if (!_viewModel.IsWorking && !_viewModel.IsShowPortfolios)
            {

                if (_viewModel.DefaultPeriod == 0)
                {
                    _viewModel.DefaultPeriod = 3;
                }   // v1.8.7298.39869


                _viewModel.CalculationPortfolio = new Portfolio();
                if (_viewModel.IsLeftGrid)
                {
                    // A period of 0 has no PeriodEnum entry, so the refresh stops here. IsWorking
                    // is left as it was.
                    if (_viewModel.LeftPortfolio.TimePeriod == 0)
                    {
                        Trace.WriteLine(string.Format("No time-frame selected {0}", _viewModel.LeftPortfolio.Name), "Error");
                        return;
                    }
                    _viewModel.AlgoSettingsCurrent = MainViewModel.PeriodEnum.Where(k => k.periodNumber == _viewModel.LeftPortfolio.TimePeriod).FirstOrDefault();
                    // Works on a shallow copy of the left portfolio rather than the portfolio
                    // itself.
                    _viewModel.CalculationPortfolio = _viewModel.LeftPortfolio.ShallowCopy();

                    // Removes Portfolio_Changed from the copy's PropertyChanged, so changes made
                    // to the copy during calculation do not call it.
                    _viewModel.CalculationPortfolio.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(_viewModel.Portfolio_Changed);

                    _viewModel.CalculationPortfolio.IsLeftPortfolio = true;    // its a left grid portfolio
                    if (_viewModel.CalculationPortfolio.Tickers != null && _viewModel.CalculationPortfolio.Tickers.Count() > 0)
                    {
                        _viewModel.GetPortfolioMapRealTime();
                    }
                    else
                    {
                        _viewModel.RealTimeCalled = false;
                        _viewModel.IsWorking = false;
                    }
                }
            }
        }



        #region v2.025 WIP new performance


        /// <summary>
        /// Runs on the dispatcher after a portfolio import finishes. It refreshes the portfolio
        /// lists and then points LeftPortfolio at the rebuilt instance, as LoadMap does.
        /// </summary>
        private void OnPortfolioDownloadEnded(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                _viewModel.CompPct = "Import Complete";
                // After a manual import, the group of the imported portfolio is selected and the
                // portfolio is scrolled to and selected. An auto import only refreshes the lists.
                if (_viewModel.lastPortfolioImported != null && !_viewModel.isAutoImport)
                {
                    _viewModel.SelectedGroup = _viewModel.lastPortfolioImported.Group;
                    lvTabPortfolios.Items.Refresh();
                    tabPortfolio.Items.Refresh();
                    lvTabPortfolios.ScrollIntoView(_viewModel.lastPortfolioImported);
                    lvTabPortfolios.SelectedItem = _viewModel.lastPortfolioImported;
                }
                else
                {
                    lvTabPortfolios.Items.Refresh();
                    tabPortfolio.Items.Refresh();
                }
                // Assigns Groups to itself so that its setter runs again.
                _viewModel.Groups = _viewModel.Groups;
                progAnimation.Visibility = Visibility.Hidden;
                Trace.WriteLine(string.Format("Refreshing Import stopped New Portfolios {0}", "OnPortfolioDownloadEnded"), "INFO");
                if (TempPort != null)
                {
                    Trace.WriteLine(string.Format("Detected Refreshing Import finished {0}", TempPort.Name), "INFO");
                }
                _viewModel.OnPropertyChanged("Groups");
                _viewModel.OnPropertyChanged("Portfolios");
                _viewModel.OnPropertyChanged("TabSource");
                _viewModel.OnPropertyChanged("SelectedGroup");
                _viewModel.LeftPortfolio = _viewModel.Portfolios.FirstOrDefault(k => k.Id == _viewModel.LeftPortfolio.Id);
                lbCurrentPortfolioItems.Items.Refresh();

            }));
        }

        /// <summary>
        /// Queues the list refresh on the dispatcher and the portfolio save on a thread-pool
        /// thread. sender is only logged, for example the string "Bench Changed" from
        /// OnBenchmarkHasChanged.
        /// </summary>
        private void OnSavePortfoliosNow(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                lvTabPortfolios.Items.Refresh();

                lbCurrentPortfolioItems.Items.Refresh();
            }));
            Trace.WriteLine(string.Format("Call Background Save, Orgin? {0}", sender.ToString()));
            ThreadPool.QueueUserWorkItem(_viewModel.BackgroundSavePortfolios);
        }

        public void BackgroundSaveWindowSettings()
        {
            // The check reads the grid and starts a DispatcherTimer, so it runs on the dispatcher.
            Dispatcher.BeginInvoke(new Action(() => bw_DoWindowSettingsSavingWork(null, null)));
        }

        /// <summary>
        /// Saves the window size and location once the main grid has been laid out. Runs on the
        /// dispatcher through BackgroundSaveWindowSettings. The sender and event arguments are not
        /// used.
        /// </summary>
        private void bw_DoWindowSettingsSavingWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                Trace.WriteLine(" Windows settings save started ");
                // A row 2 taller than 25 px with scrollGrid visible counts as laid out, and the
                // save happens at once.
                if (grdMain.RowDefinitions[2].ActualHeight > 25 && scrollGrid.Visibility == Visibility.Visible)
                {
                    Trace.WriteLine("Instant Windows settings Save ");
                    SaveWindowSizeAndLocation();
                }
                else
                {
                    // Otherwise the layout is checked every 100 ms. The timer starts before Tick
                    // is attached, but its ticks run on this same dispatcher thread, so none can
                    // fire before this method returns.
                    var timer = new System.Windows.Threading.DispatcherTimer();
                    timer.Interval = TimeSpan.FromMilliseconds(100);
                    timer.Start();
                    var i = 0;
                    // Each tick measures scrollGrid and checks the layout again. The timer stops
                    // when the layout is ready or after 51 ticks, about 5 seconds.
                    timer.Tick += (s, args) =>
                    {
                        i++;
                        scrollGrid.Measure(scrollGrid.RenderSize);
                        if ((grdMain.RowDefinitions[2].ActualHeight > 25 && scrollGrid.Visibility == Visibility.Visible) || (i > 50))
                        {
                            timer.Stop();
                            Trace.WriteLine("Delayed Windows settings Save");
                            // Saves only when the layout became ready before tick 50. For example,
                            // ready at tick 12 means a save, while a timer stopped at tick 51, or
                            // ready only at tick 50, does not save.
                            if (i < 50)
                            {
                                SaveWindowSizeAndLocation(); // only if it's less than 50 indecies and set up
                            }
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format(@"bw_DoWindowSettingsSavingWork Error {0}", ex.Message), "ERROR");
            }
        }

        private void OnSyncPortfoliosNow(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// sender is either a Portfolio, which is selected in the tab list, or the string
        /// "Insufficient" from MyMap_InsufficientData, which leaves the selection unchanged.
        /// </summary>
        private void OnShowPortfoliosNow(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                ShowPortfolios(ShowPortfolioSource.DrillDown);
                if (sender.ToString() != "Insufficient")
                {
                    lvTabPortfolios.SelectedItem = (Portfolio)sender;
                }
            }));
        }

        /// <summary>
        /// Saves the portfolios and marks them changed only when no load is running.
        /// </summary>
        private void OnBenchmarkHasChanged(object sender, EventArgs e)
        {
            if (!_viewModel.IsWorking)
            {
                OnSavePortfoliosNow("Bench Changed", new EventArgs());
                _viewModel.portfolioHasChanged = true;
            }
        }

        // Invoked LoadMap only it isn't already working.
        private void OnWorkStarted(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                var Source = sender.ToString();
                if (sender.ToString() == "No Call")
                {
                    Trace.WriteLine(string.Format("progAnimation.Visibility = Visibility.Visible ={0}", sender.ToString()), "INFO");
                    progAnimation.Visibility = Visibility.Visible;
                }
                if (Source != "Timer")
                {
                    _viewModel.LeftPortfolio.IsSorting = true;
                }
            }));
            // The UI update above is only queued, so this decision runs at once on the calling
            // thread. "No Call" always takes the else branch, even when IsWorking is false.
            if (!_viewModel.IsWorking && sender.ToString() != "No Call")
            {
                if (_viewModel.timerStarted)
                {
                    // While the timer is active, a refresh runs LoadBackGround on a new background
                    // STA thread. Otherwise a full LoadMap runs on the calling thread.
                    Thread newWindowThread = new Thread(LoadBackGround);
                    newWindowThread.IsBackground = true;
                    newWindowThread.SetApartmentState(ApartmentState.STA);
                    newWindowThread.Start();
                }
                else
                {
                    LoadMap();
                }
            }
            else
            {
                // When a load is already running, the request is dropped and IsSorting is cleared.
                // IsWorking stays set until that load ends, so no second load can start over it.
                Trace.WriteLine(string.Format("Timer Delayed While IsWorking is true {0}", ""), "INFO");
                _viewModel.LeftPortfolio.IsSorting = false;
            }
        }
        #endregion v2.025 WIP new performance
    }
}
