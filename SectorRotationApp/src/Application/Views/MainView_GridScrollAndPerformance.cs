/*
 * Keeps the main view's heat map grids in step with the charts and builds the performance tables.
 * Chart hover, click and scroll events pick out cells and headers in the left or multi-period
 * grid, chosen by gridName, and move the grid's horizontal scroll. The grid's own ScrollChanged
 * handler sends a candles-back count to the view model and recolours the scroll thumbs. The fields
 * isClickScroll and lastHoveredCandle are shared between these handlers: a click sets the flag,
 * and the next hover clears it. The performance tables are computed on a thread-pool thread, and
 * the Dispatcher then builds their controls and shows the window.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Threading;
using System.Threading;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Net.Mail;

using SectorRotationApp.Shared.Models;
using SectorRotationApp.AutoComp;
using SectorRotationApp.Controls.DynamicGrid;
using SectorRotationApp.Interfaces;
using System.Windows.Media.TextFormatting;
using System.Data.SQLite;

namespace SectorRotationApp.Application.Views
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView : UserControl
    {
        /// <summary>
        /// Sets the star heights of grdMain rows 2 and 4, the top and bottom panels, so the values
        /// act as ratios rather than pixels.
        /// </summary>
        void SetPanelSizes()
        {
            // When both the current and the remembered bottom heights are under 10, the two panels
            // share the space equally at 1:1.
            if (BottomGridHeight < 10 && lastBottomGridHeight < 10) {
                grdMain.RowDefinitions[4].Height = new GridLength(1, GridUnitType.Star);
                grdMain.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                return;
            }
          
            // After a manual chart or MTF resize collapses the bottom panel, the last heights are
            // restored and both flags are cleared. For example, remembered heights of 300 and 200
            // give a 3:2 split. A remembered bottom height of exactly 10 does not match here and
            // falls through.
            if (isManualChart || isManualMTF)
            {
                if (bottomGridHeight < 10 && lastBottomGridHeight > 10)
                {
                    grdMain.RowDefinitions[2].Height = new GridLength(lastTopGridHeight, GridUnitType.Star);
                    grdMain.RowDefinitions[4].Height = new GridLength(lastBottomGridHeight, GridUnitType.Star);
                    isManualChart = false;
                    isManualMTF = false;
                    return;
                }
            }
            
            // Otherwise the current heights become the weights. For example, 400 and 400 give an
            // even split.
            grdMain.RowDefinitions[2].Height = new GridLength(TopGridHeight, GridUnitType.Star);
            grdMain.RowDefinitions[4].Height = new GridLength(BottomGridHeight, GridUnitType.Star);
        }
        /// <summary>
        /// The sender carries a string that names the chart. Only a chart other than "TopChart"
        /// ends the loading animation through HideAnimation. The top chart only clears IsWorking.
        /// </summary>
        void myGraph_ChartBindingFinished(object sender, EventArgs e)
        {
            string Ticker = (string)sender;

            // Set before either branch, so the flag is true whichever chart finished.
            isGraphFinished = true;

            if (sender.ToString()  != "TopChart")
            {
                HideAnimation(SourceOfHideRequest.ChartBindFinished);
            }
            else
                _viewModel.IsWorking = false;

        }
        /// <summary>
        /// Highlights the grid cells for the candle that was last hovered, not for the sender.
        /// </summary>
        void myGraph_ChartClicked(object sender, EventArgs e)
        {
            // Set so that the next hover event is swallowed (the hover handler resets the flag).
            // While it is set, ScrollChanged also skips its user-scroll handling.
            isClickScroll = true;
            HeatMapElement myTicker = lastHoveredCandle;

            bool isWeekly = false;

            if (myTicker != null)
            {
                if (gridName == "Left")
                {
                    // Left grid: every visible cell of the clicked ticker, newest first. Passing
                    // isLeft selects date-based matching in HighLightGridCell.
                    var cellsForTicker = (from k in _viewModel.VisibleHeatMapElements where k.Ticker == myTicker.Ticker orderby k.ElementDate descending select k);
                    var no = _viewModel.RealTimeHeatMapElements.Count();
                    if (gridHeatMap.Visibility == System.Windows.Visibility.Visible && gridHeatMap.GridHeaders != null)
                        HighLightGridCell(gridHeatMap.GridHeaders, cellsForTicker, myTicker, isWeekly, true);
                }
                else if (gridName == "Multi")
                {
                    // Multi-period grid: cells that share the candle's timePeriod. With no isLeft
                    // argument, HighLightGridCell matches cells by Column.
                    var cellsForTicker = (from k in _viewModel.VisibleHeatMapElementsMultiPeriod where k.timePeriod == myTicker.timePeriod orderby k.timePeriod descending select k);
                    var no = _viewModel.RealTimeHeatMapElementsMultiPeriod.Count();
                    if (gridHeatMapMultiPeriod.Visibility == System.Windows.Visibility.Visible && gridHeatMapMultiPeriod.GridHeaders != null)
                        HighLightGridCell(gridHeatMapMultiPeriod.GridHeaders, cellsForTicker, myTicker, isWeekly);

                }
            }

        }
        /// <summary>
        /// Works in two modes. With isLeft set, it first colours the matching column and row
        /// headers; if a date column was found, it highlights cells on the same date, or the same
        /// week number when isWeekly is true. Without isLeft, it highlights cells in the same
        /// Column as the selected candle.
        /// </summary>
        private void HighLightGridCell(System.Collections.Generic.IEnumerable<DynamicGridHeader> Headers, IEnumerable<HeatMapElement> relevantCells, HeatMapElement SelectedCandle,
                                                                            bool isWeekly, bool? isLeft=null, bool ScrollToCell=false)
        {
           
            if (isLeft!=null)
            {
                if (HighLightChartCellOnGrid(Headers, SelectedCandle, isWeekly)) {
                    if (HighLightChartCellOnGrid(Headers, SelectedCandle, isWeekly))
                    {
                        // Example: if the selected candle has date D, every cell dated D is
                        // highlighted. Every other cell that is currently highlighted is cleared.
                        foreach (var cell in relevantCells)
                        {
                            if ((isWeekly && cell.WeekNumber == SelectedCandle.WeekNumber) || (!isWeekly && cell.ElementDate == SelectedCandle.ElementDate))
                            {
                                cell.IsHighLighted = true;
                            }
                            else if (cell.IsHighLighted)
                            {
                                // Cleared only when currently set, so cells that are already unlit
                                // are not written again.
                                cell.IsHighLighted = false;
                            }
                        }
                    }
                }
                else
                {
                    // No header matched the candle's date, so every highlight in the set is
                    // cleared.
                    int cnt = 0;
                    foreach (var cell in relevantCells)
                    {
                        if (cell.IsHighLighted)
                        {
                            cell.IsHighLighted = false;
                        }
                        cnt++;
                    }
                }
            }
            else
            {
                // Column-based matching for the multi-period grid. Cells in the candle's column
                // are lit and any others are cleared.
                foreach (var cell in relevantCells)
                {
                    if (cell.Column == SelectedCandle.Column)
                    {
                        cell.IsHighLighted = true;
                    }
                    else if (cell.IsHighLighted)
                    {
                        cell.IsHighLighted = false;
                    }
                }
            }
            
        }

        /// <summary>
        /// The sender is the hovered HeatMapElement. Hovers are deduplicated by ElementDate: moving
        /// to another candle on the same date does nothing.
        /// </summary>
        void myGraph_ChartHover(object sender, EventArgs e)
        {
            HeatMapElement myTicker = (HeatMapElement)sender;
            bool isWeekly = false;
        
            // A pending click swallows exactly one hover, so the click's highlight is not
            // overwritten straight away.
            if (isClickScroll == false)
            {
                if (lastHoveredCandle == null || lastHoveredCandle.ElementDate != myTicker.ElementDate)
                {
                    // Remembered so that a later click can highlight the same candle.
                    lastHoveredCandle = myTicker;

                    if (myTicker != null)
                    {
                        if (gridName == "Left")
                        {
                            // Unlike the click path, this query does not sort. HighLightGridCell
                            // does not depend on the order of the cells.
                            var cellsForTicker = (from k in _viewModel.VisibleHeatMapElements where k.Ticker == myTicker.Ticker select k);
                            if (gridHeatMap.Visibility == System.Windows.Visibility.Visible && gridHeatMap.GridHeaders != null) {
                                HighLightGridCell(gridHeatMap.GridHeaders, cellsForTicker, myTicker, isWeekly, true);
                                var no = _viewModel.RealTimeHeatMapElements.Count();
                            }
                        }
                        else if (gridName == "Multi")
                        {
                            var cellsForTicker = (from k in _viewModel.VisibleHeatMapElementsMultiPeriod where k.timePeriod == myTicker.timePeriod orderby k.timePeriod descending select k);
                            if (gridHeatMapMultiPeriod.Visibility == System.Windows.Visibility.Visible && gridHeatMapMultiPeriod.GridHeaders != null) {
                                HighLightGridCell(gridHeatMapMultiPeriod.GridHeaders, cellsForTicker, myTicker, isWeekly);
                            }

                        }
                    }
                }
            }
            else
                isClickScroll = false;
        }
        /// <summary>
        /// Centres the given row in the viewport. Example: with ExtentHeight 3000, RowCount 100,
        /// SelectedRow 40 and ViewportHeight 600, the offset is 3000*40/100 - 300 = 900.
        /// </summary>
        private void ScrollRowIntoView(ScrollViewer scv, int SelectedRow, int RowCount)
        {
            // Row 0 is never scrolled to.
            if (SelectedRow > 0)
            {
                double val = ((scv.ExtentHeight * SelectedRow) / RowCount) - (scv.ViewportHeight / 2);
                // Offsets of 110 or less are skipped, so rows near the top leave the view where it
                // is. NaN and infinity from a zero RowCount or empty sizes are rejected.
                if (val > 110 && val < scv.ExtentHeight && !double.IsNaN(val) && !double.IsInfinity(val))
                    scv.ScrollToVerticalOffset(val);
            }
        }
        /// <summary>
        /// Marks as Sorted the date-column header that equals Sort.SortDate and unmarks the other
        /// date headers. It returns whether any header matched.
        /// </summary>
        static bool HighLightChartSortColumn(IEnumerable<DynamicGridHeader> Headers, SortParameters Sort, bool isWeekly)
        {
            bool FoundSortCell = false;
            foreach (DynamicGridHeader Header in Headers)
            {
                // Only headers whose content is exactly a DateTime take part; row headers keep
                // their Sorted state.
                if (Header.Content != null && Header.Content.GetType() == typeof(DateTime))
                {
                    if ((DateTime)Header.Content == Sort.SortDate) {
                        Header.Sorted = true;
                        FoundSortCell = true;
                    }
                    else
                        Header.Sorted = false;
                }
                // A SortDate of DateTime.MinValue means no sort, so every header is unmarked,
                // including headers that are not dates.
                if (Sort.SortDate == DateTime.MinValue)
                    Header.Sorted = false;
            }

            return FoundSortCell;
        }

        /// <summary>
        /// Same as the overload above, but takes the date directly instead of reading it from
        /// SortParameters.
        /// </summary>
        static bool HighLightChartSortColumn(IEnumerable<DynamicGridHeader> Headers, DateTime SortDate)
        {
            bool FoundSortCell = false;
            foreach (DynamicGridHeader Header in Headers)
            {
                if (Header.Content != null && Header.Content.GetType() == typeof(DateTime))
                {
                    if ((DateTime)Header.Content == SortDate)
                    {
                        Header.Sorted = true;
                        FoundSortCell = true;
                    }
                    else
                        Header.Sorted = false;
                }
                if (SortDate == DateTime.MinValue)
                    Header.Sorted = false;
            }

            return FoundSortCell;
        }
        /// <summary>
        /// Sets Colour 1 on the column header for the candle's date, or for its week number when
        /// weekly, and Colour 0 on the other column headers. The row header for the candle's ticker
        /// gets Colour 2, and other row headers get 0. It returns whether a column header matched.
        /// </summary>
        static bool HighLightChartCellOnGrid(IEnumerable<DynamicGridHeader> Headers, HeatMapElement ChartElement, bool isWeekly)
        {
            bool FoundSortCell = false;
            if (!isWeekly)
            {
                foreach (DynamicGridHeader Header in Headers)
                {
                    if (Header.Content != null && Header.Content.GetType() == typeof(DateTime))
                    {
                        if ((DateTime)Header.Content == ChartElement.ElementDate)
                        {
                            Header.Colour = 1;
                            FoundSortCell = true;
                        }
                        else
                            Header.Colour = 0;
                    }
                }
            }
            else
            {
                foreach (DynamicGridHeader Header in Headers)
                {
                    // Weekly headers hold a boxed int week number, so the exact-type check picks
                    // only those headers.
                    if (Header.Content != null && Header.Content.GetType() == typeof(int))
                    {
                        if ((int)Header.Content == ChartElement.WeekNumber)
                        {
                            Header.Colour = 1;
                            FoundSortCell = true;
                        }
                        else
                            Header.Colour = 0;
                    }
                }
            }
            // This pass runs in both modes and covers only row headers, whose content is a
            // HeatMapElement.
            foreach (DynamicGridHeader Gridheader in Headers)
            {
                if (Gridheader != null && Gridheader.Content != null && Gridheader.Content.GetType() == typeof(HeatMapElement))
                {
                    if ((Gridheader.Content as HeatMapElement).Ticker == ChartElement.Ticker) {
                            Gridheader.Colour = 2;
                    }
                    else
                        Gridheader.Colour = 0;
                }
            }
            return FoundSortCell;
        }
        /// <summary>
        /// Does only the row part of HighLightChartCellOnGrid: Colour 2 on the header whose ticker
        /// matches and Colour 0 on the other row headers. Column headers are left alone.
        /// </summary>
        static void HighLightRow(IEnumerable<DynamicGridHeader> headers, HeatMapElement myTicker)
        {
            foreach (DynamicGridHeader Gridheader in headers)
            {
                if (Gridheader != null)
                {
                    if (Gridheader.Content != null)
                    {
                        if (Gridheader.Content.GetType() == typeof(HeatMapElement))
                        {
                            if (myTicker.Ticker == (Gridheader.Content as HeatMapElement).Ticker)
                                Gridheader.Colour = 2;
                            else
                                Gridheader.Colour = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The sender is a boxed int, the number of candles back from the latest. Nothing happens
        /// unless the grid can scroll more than 100 pixels.
        /// </summary>
        void myGraph_ChartScrolled(object sender, EventArgs e)
        {
            if (sender.GetType() == typeof(int) && scrollGrid.ScrollableWidth > 100)
            {
                int numBack = (int)sender;
                // Stored in the view model even when the grid is hidden.
                _viewModel.NumberOfCandlesBack = numBack;
                if (scrollGrid.Visibility == System.Windows.Visibility.Visible)
                    scrollGrid.ScrollToHorizontalOffset(scrollGrid.ScrollableWidth - (numBack * gridHeatMap.ItemWidth));
            }
        }

        /// <summary>
        /// Does the same for the multi-period grid, but does not update the view model and has no
        /// minimum scrollable width.
        /// </summary>
        void myGraphMulti_ChartScrolled(object sender, EventArgs e)
        {
            if (sender.GetType() == typeof(int))
            {
                double numBack = (int)sender;
                // A value of 1 leaves the scroll position unchanged.
                if (numBack != 1)
                    scrollGridMultiPeriod.ScrollToHorizontalOffset(scrollGridMultiPeriod.ScrollableWidth - (numBack * gridHeatMapMultiPeriod.ItemWidth));  
            }
        }
        /// <summary>
        /// Colours the scroll thumbs to show whether the grid is away from its default position,
        /// and turns user scrolling into a candles-back count.
        /// </summary>
        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scv = (ScrollViewer)sender;
            // Thumb 1 is red whenever the grid is not scrolled fully right, and has a fixed ARGB
            // brush at the right end.
            if (scv.HorizontalOffset != scv.ScrollableWidth)
            {
                _viewModel.ThumbBrush1 = Brushes.Red;
            }
            else
            {
                SolidColorBrush mySolidColorBrush = new SolidColorBrush();
                mySolidColorBrush.Color = Color.FromArgb(255, 96, 125, 139);
                _viewModel.ThumbBrush1 = mySolidColorBrush;
            }
            // Scrolls caused by a chart click are skipped, so they do not feed back into
            // NumberOfCandlesBack.
            if (isClickScroll == false)
            {
                scrollBackNoSquares = 1;
                if (e.HorizontalChange != 0)
                {
                    scv = (ScrollViewer)sender;
                    if (scv.HorizontalOffset != scv.ScrollableWidth)
                    {
                        // Assumes 30 pixels per square. Example: ScrollableWidth 3000 and offset
                        // 2700 give floor(300/30) = 10 squares back. Math.Max keeps the result
                        // from going below zero.
                        scrollBackNoSquares = Math.Max(0, (int)Math.Floor((scv.ScrollableWidth - scv.HorizontalOffset) / 30));
                        // Only counts above 2 reach the view model, so being 0 to 2 squares from
                        // the end does not change NumberOfCandlesBack.
                        if (scrollBackNoSquares > 2)

                            _viewModel.NumberOfCandlesBack = scrollBackNoSquares;
                    }
                    // Fully right with no candles back clears the remembered date to
                    // DateTime.MinValue.
                    if (scv.HorizontalOffset == scv.ScrollableWidth && _viewModel.NumberOfCandlesBack == 0)
                    {
                        NumberOfCandlesBackDate = DateTime.MinValue;
                    }
                }
                if (e.VerticalChange != 0)
                {
                    scv = (ScrollViewer)sender;
                    // Thumb 2 is red whenever the grid is scrolled down from the top.
                    if (scv.VerticalOffset != 0)
                    {
                        _viewModel.ThumbBrush2 = Brushes.Red;
                    }
                    else
                    {
                        SolidColorBrush mySolidColorBrush = new SolidColorBrush();
                        mySolidColorBrush.Color = Color.FromArgb(255, 96, 125, 139);
                        _viewModel.ThumbBrush2 = mySolidColorBrush;
                    }
                    // Measured first so that ComputedVerticalScrollBarVisibility reflects the
                    // current layout before it is read.
                    scrollGrid.Measure(scrollGrid.RenderSize);
                    var y = (scv.ComputedVerticalScrollBarVisibility);
                    // The multi-period grid gets a 30-pixel right margin while the vertical bar
                    // shows and 0 otherwise. The other margins stay fixed.
                    if (y == System.Windows.Visibility.Visible)
                        gridHeatMapMultiPeriod.Margin = new Thickness(0, -28, 30, -10);
                    else if (y != System.Windows.Visibility.Visible)
                        gridHeatMapMultiPeriod.Margin = new Thickness(0, -28, 0, -10);
                }
            }
        }

        public void btnGo_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Shows the progress state, then queues MakePerfTable on the thread pool so that the
        /// statistics are not computed on the UI thread.
        /// </summary>
        private void GridPerformance_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.CompPct = "Calculating Overall...";
            progAnimation.Visibility = Visibility.Visible;
            Trace.WriteLine(string.Format("progAnimation.Visibility = Visibility.Visible ={0}", "GridPerformance_Click"), "INFO");
            ThreadPool.QueueUserWorkItem(MakePerfTable);
        }

        /// <summary>
        /// BackgroundWorker body that only runs CalculateSummryStats on the worker thread.
        /// </summary>
        private void calculateSummaryWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            CalculateSummryStats();
        }

        /// <summary>
        /// Each run of MakePerfTable replaces these three views with new instances: the long, short
        /// and annual performance views.
        /// </summary>
        PerformanceViewNew myPerformance { get; set; }
        PerformanceViewNew myPerformanceShort { get; set; }
        PerformanceViewNew myPerformanceAnnual { get; set; }

        /// <summary>
        /// Runs on a thread-pool thread. It gathers annual numbers and then summary statistics
        /// before any view reads perfCounters, perfCountersShort or perfCountersAnnual. The
        /// controls are then built through Dispatcher.BeginInvoke, because WPF elements must be
        /// created and changed on the UI thread.
        /// </summary>
        private void MakePerfTable(object state)
        {
            _viewModel.GetAnnualPerfNumbers();
            CalculateSummryStats();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var myPerfGrid = new Grid();
                var myPerColourBrush = new SolidColorBrush();
                myPerColourBrush.Color = Color.FromArgb(255, 58, 75, 84);
                myPerfGrid.Background = myPerColourBrush;

                var PerfGridColDef = new ColumnDefinition();
                myPerfGrid.ColumnDefinitions.Add(PerfGridColDef);

                var PerfGridRowDef = new RowDefinition();
                myPerfGrid.RowDefinitions.Add(PerfGridRowDef);

                var myCell = new DataGridCell();
                // Long-side table, bound to perfCounters. TradeSelected is wired on each new
                // instance, so picking a trade drives the chart.
                myPerformance = new PerformanceViewNew() {timePeriod = _viewModel.LeftPortfolio.TimePeriod, IsLongStats = PerformanceViewNew.PerformanceType.Long, PerfStats=this._viewModel.perfCounters };
                myPerformance.TradeSelected += MyPerformance_TradeSelected;
                myCell.Content = myPerformance;

                Grid.SetRow(myCell, 0);
                Grid.SetColumn(myCell, 0);
                myPerfGrid.Children.Add(myCell);

                ccOverallPerformance.Content = myPerfGrid;
                ccOverallPerformance.Visibility = Visibility.Visible;

                var myPerfGridEquity = new Grid() { Background = myPerColourBrush };

                var PerfGridShortColDef = new ColumnDefinition();
                myPerfGridEquity.ColumnDefinitions.Add(PerfGridShortColDef);

                var PerfGridShortRowDef = new RowDefinition();
                myPerfGridEquity.RowDefinitions.Add(PerfGridShortRowDef);

                var myCellEquity = new DataGridCell();
                // Short-side table, bound to perfCountersShort. Unlike the long table, it also
                // carries IsInTraderMode.
                myPerformanceShort = new PerformanceViewNew() { timePeriod = _viewModel.LeftPortfolio.TimePeriod, IsLongStats = PerformanceViewNew.PerformanceType.Short, PerfStats = _viewModel.perfCountersShort, IsInTraderMode = _viewModel.IsInTraderMode };
                myPerformanceShort.TradeSelected += MyPerformance_TradeSelected;
                myCellEquity.Content = myPerformanceShort;

                Grid.SetRow(myCellEquity, 0);
                Grid.SetColumn(myCellEquity, 0);
                myPerfGridEquity.Children.Add(myCellEquity);

                // A second row of a fixed 36 pixels sits under the short table.
                var ExportButtonRowDef = new RowDefinition() { Height = new GridLength(36) };
                myPerfGridEquity.RowDefinitions.Add(ExportButtonRowDef);


                var btnCSVOut = new Button();
                btnCSVOut.Style = this.Resources["PortfolioButtonStyle"] as Style;
                btnCSVOut.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                var uriSource1 = new Uri(@"pack://application:,,,/SectorRotationApp;component/Images/export_csv.png");
                BitmapImage bi2 = new BitmapImage();
                bi2.BeginInit();
                bi2.UriSource = uriSource1;
                bi2.EndInit();
                var image = new System.Windows.Controls.Image();
                image.ToolTip = "Export Performance to CSV";
                image.Source = bi2;

                ccOverallPerformanceShort.Content = myPerfGridEquity;
                ccOverallPerformanceShort.Visibility = Visibility.Visible;

                // The annual table is built only when TimePeriod is 2, 3 or 4. For other periods,
                // ccAnnualPerformance keeps its earlier content and visibility.
                if (_viewModel.LeftPortfolio.TimePeriod < 5 && _viewModel.LeftPortfolio.TimePeriod > 1)  {

                    var myPerfGridAnnual = new Grid() { Background = myPerColourBrush };

                    var PerfGridShortColDef1 = new ColumnDefinition();
                    myPerfGridAnnual.ColumnDefinitions.Add(PerfGridShortColDef1);

                    var PerfGridShortRowDef1 = new RowDefinition();
                    myPerfGridAnnual.RowDefinitions.Add(PerfGridShortRowDef1);

                    var myCellAnnual = new DataGridCell();
                    myPerformanceAnnual = new PerformanceViewNew() { timePeriod = _viewModel.LeftPortfolio.TimePeriod, IsLongStats = PerformanceViewNew.PerformanceType.AnnualLong, IsInTraderMode = _viewModel.IsInTraderMode };
                    // Bound to perfCountersAnnual, which GetAnnualPerfNumbers filled at the start
                    // of this method.
                    myPerformanceAnnual.PerfStats = _viewModel.perfCountersAnnual;
                    myPerformanceAnnual.TradeSelected += MyPerformance_TradeSelected;
                    myCellAnnual.Content = myPerformanceAnnual;

                    Grid.SetRow(myCellAnnual, 0);
                    Grid.SetColumn(myCellAnnual, 0);
                    myPerfGridAnnual.Children.Add(myCellAnnual);

                    myCellAnnual.Content = myPerformanceAnnual;

                    Grid.SetRow(myCellEquity, 0);
                    Grid.SetColumn(myCellEquity, 0);

                    var ExportButtonRowForAnnual = new RowDefinition() { Height = new GridLength(36) };
                    myPerfGridAnnual.RowDefinitions.Add(ExportButtonRowForAnnual);

                    var btnCSVOut1 = new Button();
                    btnCSVOut1.Style = this.Resources["PortfolioButtonStyle"] as Style;
                    btnCSVOut1.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                    var uriSource2 = new Uri(@"pack://application:,,,/SectorRotationApp;component/Images/export_csv.png");
                    BitmapImage bi1 = new BitmapImage();
                    bi1.BeginInit();
                    bi1.UriSource = uriSource2;
                    bi1.EndInit();
                    var image1 = new System.Windows.Controls.Image();
                    image1.ToolTip = "Export Performance to CSV";
                    image1.Source = bi1;

                    ccAnnualPerformance.Content = myPerfGridAnnual;
                    ccAnnualPerformance.Visibility = Visibility.Visible;
                }
                // Placed at 20,20 and shown only after all the tables are built. The progress
                // indicator is then hidden and the status text reset.
                MonthlyPerformanceWindow.Visibility = Visibility.Visible;
                MonthlyPerformanceWindow.Left = 20;
                MonthlyPerformanceWindow.Top = 20;

                MonthlyPerformanceWindow.Show();
                _viewModel.CompPct = "Initialising...";
                progAnimation.Visibility = Visibility.Hidden;
                Trace.WriteLine(string.Format("Hide Animation {0}", "calculateSummaryWorker_RunWorkerCompleted"), "INFO");

            }));
        }
        /// <summary>
        /// Moves the charts to a trade picked in a performance table. It selects the trade's
        /// basket, rebuilds the graph, sets the trade markers and scrolls to the trade start.
        /// </summary>
        private void MyPerformance_TradeSelected(TradeStats obj)
        {
            // The basket changes only when the ticker differs. The lookup must match both Ticker
            // and Pair, and FirstOrDefault gives null when no basket fits.
            if (_viewModel.SelectedBasket.Ticker != obj.Ticker)  {
                _viewModel.SelectedBasket = _viewModel.baskets.FirstOrDefault(k => k.Ticker == obj.Ticker && k.Pair == obj.Pair);
            }
            // The graph is rebuilt before the markers are set, so the markers apply to the chart
            // of the chosen basket.
            MakeGraph();
            myBottomChart.ShowTradeMarkers();
            // The entry and exit marker sources both take the trade's start and end point from the
            // first item of their collections. Each collection must already hold at least one
            // item.
            _viewModel.EntryMarkerDS.Collection[0].StartDate = obj.StartDate;
            _viewModel.EntryMarkerDS.Collection[0].StartPrice = obj.StartPrice;
            _viewModel.EntryMarkerDS.Collection[0].EndDate = obj.EndDate;
            _viewModel.EntryMarkerDS.Collection[0].EndPrice = obj.EndPrice;
            _viewModel.ExitMarkerDS.Collection[0].StartDate = obj.StartDate;
            _viewModel.ExitMarkerDS.Collection[0].StartPrice = obj.StartPrice;
            _viewModel.ExitMarkerDS.Collection[0].EndDate = obj.EndDate;
            _viewModel.ExitMarkerDS.Collection[0].EndPrice = obj.EndPrice;
            // The chart scrolls to the trade's start date and shows the markers again.
            myBottomChart.ScrollChartToTrade(obj.StartDate);
            myBottomChart.ShowTradeMarkers();
        }
    }
}
