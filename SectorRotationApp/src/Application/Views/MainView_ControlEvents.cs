/*
 * Handles the main view's control events: toggling the default-settings layout, sorting the heat
 * map by column, keeping the heat-map scroll area and splitter sizes in step, and responding to
 * trades picked in the test window. Each handler changes named XAML elements directly and hands
 * data work to `_viewModel`, whose `portfolioHasChanged` flag, `NumberOfCandlesBack` and marker
 * collections act as state shared with the rest of `MainView`. Several child windows cancel their
 * own `Closing` event and only hide themselves, so the same instances can be shown again.
 */
using Talrotrolp.TerminalApiEx;
using Unity;
using Microsoft.Windows.Controls;
using SectorRotationApp.DynamicDataDisplay.DataSources;
using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;


namespace SectorRotationApp.Application.Views
{

    /// <summary>
    /// partial class MainView.
    /// </summary>
    public partial class MainView: UserControl
    {
        #region Private Methods

        /// <summary>
        /// Uses the settings button's tooltip text as the mode flag, so the tooltip strings set
        /// below must match the comparison exactly or the toggle stops switching. Opening the
        /// settings view collapses rows 1, 2, 3 and 5 to zero and gives row 4 all the star space.
        /// </summary>
        private void SettingsClick()
        {
            if (btnSettings.ToolTip.ToString() == "Admin Default Settings")
            {
                _viewModel.StopTimer("Relative", false);
                ShowPortfolios(ShowPortfolioSource.SettingsClick);
                grdDefaults.Visibility = Visibility.Visible;
                btnSettings.ToolTip = "Admin Default Settings Close";
                grdMain.RowDefinitions[1].Height = new GridLength(0, GridUnitType.Pixel);
                grdMain.RowDefinitions[2].Height = new GridLength(0, GridUnitType.Star);
                grdMain.RowDefinitions[3].Height = new GridLength(0, GridUnitType.Pixel);
                grdMain.RowDefinitions[4].Height = new GridLength(1, GridUnitType.Star);
                grdMain.RowDefinitions[5].Height = new GridLength(0, GridUnitType.Pixel);
                leftButton.Visibility = Visibility.Hidden;
                ToggleSettings.Visibility = Visibility.Hidden;
                ToggleSettings.ToolTip = "Collapse";
                txtSettings.Text = "Close";
            }
            else
            {
                // switching back to default view, save the defaults
                SaveDefaults();
                // Restores the normal layout: rows 1 and 3 get 25 px each, and rows 2 and 4 share
                // the remaining height equally as 1* each.
                grdMain.RowDefinitions[5].Height = new GridLength(0, GridUnitType.Pixel);
                grdMain.RowDefinitions[1].Height = new GridLength(25, GridUnitType.Pixel);
                grdMain.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                grdMain.RowDefinitions[3].Height = new GridLength(25, GridUnitType.Pixel);
                grdMain.RowDefinitions[4].Height = new GridLength(1, GridUnitType.Star);
                leftButton.Visibility = Visibility.Visible;
                ToggleSettings.Visibility = Visibility.Visible;
                txtSettings.Text = "Reset";
                ToggleSettings.ToolTip = "Collapse";
                grdDefaults.Visibility = Visibility.Hidden;
                btnSettings.ToolTip = "Admin Default Settings";
                _viewModel.portfolioHasChanged = true; // force the portfolio grid to be recalculated
                ShowPortfolios(ShowPortfolioSource.SettingsClose);
                _viewModel.IsWorking = false;
                progAnimation.Visibility = Visibility.Hidden;



            }
        }
        private void settings_Click(object sender, RoutedEventArgs e)
        {
            // Spins until `_locator` and then `_viewModel` are set, showing a loading message on
            // the view model if it exists meanwhile, so `SettingsClick` never runs against an
            // uninitialised view model.
            while (_locator == null) { if (_viewModel != null) { _viewModel.CompPct = "Environment Loading..."; } } // wait for Environment.Loaded();
            while (_viewModel == null) ;
            _viewModel.StopTimer("settings_Click" , true);
            SettingsClick();
        }

        private void cmbBaseCurrency_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes raised while the view is still loading, so only a user's
            // currency change marks the portfolio for recalculation.
            if (IsViewInitialized)
            {
                _viewModel.portfolioHasChanged = true;
            }
        }

        private void btnGo_Click(object sender, RoutedEventArgs e)
        {
            LoadMap();
        }

        private void SectorTorriZa_MouseDown(object sender, MouseButtonEventArgs e)
        {
            grdMain.Focus();
        }

        private void SettingsWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close and hiding the window keeps the same instance alive so it can
            // be reopened; the performance window below works the same way.
            SettingsWindow.Visibility = Visibility.Hidden;
            e.Cancel = true;
        }

        private void PerformanceWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            PerformanceWindow.Visibility = Visibility.Hidden;
            e.Cancel = true;
        }

        private void MonthlyPerformanceWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MonthlyPerformanceWindow.Visibility = Visibility.Hidden;
            tradeEntry = null;
            tradeExit = null;
            myBottomChart.HideTradeMarkers();
            NumberOfCandlesBackDate = DateTime.Now;
            ResetGrids(false);
            MakeGraph();
            e.Cancel = true;
        }

        private void scrollGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var grid = (ScrollViewer)sender;
            grid.Measure(grid.RenderSize);
            if (grid.Visibility == Visibility.Visible)
            {
                scrollGrid.Measure(scrollGrid.RenderSize);
                var visibility = scrollGrid.ComputedVerticalScrollBarVisibility;
                if (visibility == Visibility.Visible)
                {
                    // Adds a 30 px right margin when the vertical scrollbar is showing, so the
                    // multi-period heat map lines up with the columns beside the scrollbar; with
                    // no scrollbar the margin is 0.
                    gridHeatMapMultiPeriod.Margin = new Thickness(0, -28, 30, -10);
                }
                else if (visibility != Visibility.Visible)
                {
                    gridHeatMapMultiPeriod.Margin = new Thickness(0, -28, 0, -10);
                }
            }


            // if the height of the top grid is not larger than 10 then the grid has been closed by a previous splitter move, do not save, save previous heights
            if (grdMain.RowDefinitions[2].ActualHeight > 10)
            {
                // The heights are truncated to whole pixels, e.g. 312.7 becomes 312.
                BottomGridHeight = (int)grdMain.RowDefinitions[4].ActualHeight;
                TopGridHeight = (int)grdMain.RowDefinitions[2].ActualHeight;
            }
        }

        private void Column_Sort(object sender, RoutedEventArgs e)
        {
            // Only an exact `Grid` sender is handled; subclasses of `Grid` are ignored.
            if (sender != null && sender.GetType() == typeof(Grid))
            {
                var grid = sender as Grid;
                SortParameters sortParameters = new SortParameters();
                // A sort request always starts as `both`; left-grid details are added below only
                // when the grid's name contains "Left".
                sortParameters.SortType = Shared.Models.sortType.both;

                try
                {
                    if (sender is Grid && !String.IsNullOrEmpty(grid.Name) && grid.DataContext != null)
                    {
                        string gridName = grid.Name;
                        // get the header associated with the sorted column
                        var type = grid.DataContext.GetType();
                        // Only header or item cells trigger a sort; any other data context leaves
                        // the heat map unchanged.
                        if ((type == typeof(Controls.DynamicGrid.DynamicGridHeader)) || (type == typeof(Controls.DynamicGrid.DynamicGridItem)))
                        {
                            if (gridName.Contains("Left"))
                            {
                                sortParameters.IsleftGrid = true;
                                sortParameters.InitialRealTimeElements = _viewModel.RealTimeHeatMapElements;
                                {


                                    // A DynamicGridHeader is a DynamicGridItem; a column header's
                                    // Content is its date.
                                    if (
                                        (((Controls.DynamicGrid.DynamicGridItem)(grid.DataContext)).Content).GetType()
                                        == typeof(DateTime))
                                    {
                                        // When the clicked cell's content is a date, that date
                                        // becomes the sort key and the matching column is
                                        // highlighted. For a left grid whose content is not a
                                        // date, the sort still runs without a `SortDate`.
                                        var date = (DateTime)(((Controls.DynamicGrid.DynamicGridItem)(grid.DataContext)).Content);
                                        sortParameters.SortDate = date;
                                        HighLightChartSortColumn(gridHeatMap.GridHeaders, sortParameters, false);
                                    }
                                }
                            }
                            // resort the heatmap
                            _viewModel.SortHeatMap(sortParameters, "Column_Sort");
                        }
                    }
                }
                catch (InvalidCastException ex)
                {
                    // A failed cast is logged through `Trace` with the "ERROR" category and the
                    // sort is skipped.
                    System.Diagnostics.Trace.WriteLine(String.Format("InvalidCastException from Column_Sort {0}", ex.Message), "ERROR");

                }
            }
        }

        private void chkSource_IsChecked(object sender, RoutedEventArgs e)
        {

            // Only the source with id "PORTFOLIO" controls the filter row: checking it shows the
            // row.
            if (((ListSource)((CheckBox)sender).DataContext).SourceId == "PORTFOLIO" && ((CheckBox)sender).IsChecked == true)
            {
                rowUuIdFilter.Visibility = Visibility.Visible;
            }
            if (((ListSource)((CheckBox)sender).DataContext).SourceId == "PORTFOLIO" && ((CheckBox)sender).IsChecked == false)
            {
                // Unchecking resets the filter to a default pair (null key, value 0) before hiding
                // the row, so no stale filter stays active.
                _viewModel.UuIdFilter = new KeyValuePair<string, int>();
                rowUuIdFilter.Visibility = Visibility.Collapsed;
            }
        }

        private void cmbPeriod_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void btnTestSettings_Click(object sender, RoutedEventArgs e)
        {
            cwTestSettings.Visibility = Visibility.Visible;

            cwTestSettings.Show();
        }

        private void cwTestSettings_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Saves the setup settings and lets the close go ahead, unlike the hide-only windows
            // above.
            _viewModel.SaveSetupSettings();
            e.Cancel = false;
            e.Cancel = false;
            cwTestSettings.Close();
            cwTestSettings.Visibility = Visibility.Hidden;
        }
        private void MyTestWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }
        private void MyTestWindow_TradeSelected(TradeStats obj)
        {
            // The basket is only switched, and the graph rebuilt, when the ticker differs. The new
            // basket must match both ticker and pair, and `FirstOrDefault` yields null when none
            // does.
            if (_viewModel.SelectedBasket.Ticker != obj.Ticker)
            {
                _viewModel.SelectedBasket = _viewModel.baskets.FirstOrDefault(k => k.Ticker == obj.Ticker && k.Pair == obj.Pair); ;
                MakeGraph();
            }

            // Entry and exit markers both take the trade's start and end points; only the first
            // element of each marker collection is updated.
            _viewModel.EntryMarkerDS.Collection[0].StartDate = obj.StartDate;
            _viewModel.EntryMarkerDS.Collection[0].StartPrice = obj.StartPrice;
            _viewModel.EntryMarkerDS.Collection[0].EndDate = obj.EndDate;
            _viewModel.EntryMarkerDS.Collection[0].EndPrice = obj.EndPrice;
            _viewModel.ExitMarkerDS.Collection[0].StartDate = obj.StartDate;
            _viewModel.ExitMarkerDS.Collection[0].StartPrice = obj.StartPrice;
            _viewModel.ExitMarkerDS.Collection[0].EndDate = obj.EndDate;
            _viewModel.ExitMarkerDS.Collection[0].EndPrice = obj.EndPrice;

            if (scrollGrid.Visibility == Visibility.Visible)
            {
                // Scrolls the heat map to the trade start: the chart's x-axis position for the
                // date times the cell width. For example, a position of 40 with 20 px cells gives
                // an offset of 800.
                scrollGrid.ScrollToHorizontalOffset(gridHeatMap.ItemWidth * myBottomChart.DateToXAxisDouble(obj.StartDate));
            }
        }

        private void btnChat_Click(object sender, RoutedEventArgs e)
        {

            // Runs a fixed terminal function through `ExecuteApiCall`.
            ExecuteApiCall(() => BlpTerminal.RunFunction("IB", "1", ">12345678"));

        }

        private void txtPortfolio_KeyDown(object sender, KeyEventArgs e)
        {
            {
                // Escape clears the text box and ends handling.
                if (e.Key == Key.Escape)
                {
                    txtPortfolio.Text = string.Empty;
                    return;
                }
                if (e.Key == Key.Return || e.Key == Key.Tab)
                {
                    var portfolioName = txtPortfolio.Text;
                    // A blank name is ignored. Otherwise the left portfolio is renamed, focus
                    // stays on the box and the caret moves to the end of the text.
                    if (!string.IsNullOrWhiteSpace(portfolioName))
                    {
                        _viewModel.LeftPortfolio.Name = portfolioName;
                        txtPortfolio.Focus();
                        txtPortfolio.SelectionStart = txtPortfolio.Text.Length;
                        txtPortfolio.SelectionLength = 0;
                    }
                }
            }
        }

        private void GridSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // record the sizes of the splitter
            TopGridHeight = (int)grdMain.RowDefinitions[2].ActualHeight;
            BottomGridHeight = (int)grdMain.RowDefinitions[4].ActualHeight;
            BackgroundSaveWindowSettings();
        }

        private void scrollGrid_KeyUp(object sender, MouseButtonEventArgs e)
        {
            var grid = (ScrollViewer)sender;
            // Counts the cells between the current view and the right end. For example, with a
            // scrollable width of 1000, an offset of 700 and 20 px cells, this gives 15 candles
            // back.
            var newBack = (grid.ScrollableWidth - grid.HorizontalOffset) / gridHeatMap.ItemWidth;
            var nn = (int)Math.Floor(newBack);
            var n = Math.Max(0, nn);
            // Values of 100 or more leave `NumberOfCandlesBack` unchanged. Below 11 the view snaps
            // to the right end: an offset of 850 in the example gives 7, so it snaps.
            if (n < 100)
            {
                _viewModel.NumberOfCandlesBack = n;
                if (n < 11)
                {
                    grid.ScrollToRightEnd();
                }
            }
        }

        private void TestResultsWindow_Closing(object sender, CancelEventArgs e)
        {
            // Saves the setup settings, then hides the window.
            _viewModel.SaveSetupSettings();
            e.Cancel = false;
            TestResultsWindow.Visibility = Visibility.Hidden;
        }

        private void lbCurrentPortfolioItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void btnresetSetups_Click(object sender, RoutedEventArgs e)
        {
            // Clears the test elements before `SetInitialSetups(true)` rebuilds the initial
            // setups.
            _viewModel.testElements = null;
            _viewModel.SetInitialSetups(true);
        }

        #endregion
    }
}
