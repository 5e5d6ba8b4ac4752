/*
 * Handles grid scrolling and resetting, plus the portfolio add, import, restore and import-dialog
 * buttons of the main view. Scrolling to the newest column is done twice: once at once, and again
 * from a 25 ms polling timer that waits for the grid to report a usable width. The reset methods
 * put the selected row back on the element for the selected basket's Ticker and Pair. They then
 * scroll, and ResetGrids also hides the busy animation and sets isResetFinished. The portfolio
 * handlers go through the view model and then refresh the tab and list controls, because the lists
 * are not refreshed on their own.
 */
using SectorRotationApp.Application.Desktop;
using SectorRotationApp.Controls.DynamicGrid;
using SectorRotationApp.Providers.Data;
using SectorRotationApp.Shared.Models;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SectorRotationApp.Application.Views
{

    // This class is predominantly GridClick events
    //
    public partial class MainView
    {
        /// <summary>
        /// Does nothing unless both controls exist and the viewer is Visible. When resetCandlesBack
        /// is true it first clears the candles-back offset and its date. It then forces a layout
        /// pass and queues the column selection.
        /// </summary>
        private void ScrollHeatMapToMostRecent(ScrollViewer scv, ScrollableControl grid, string reason, bool resetCandlesBack = true)
        {

            if (scv == null || grid == null || scv.Visibility != System.Windows.Visibility.Visible)
            {
                return;  // This is not called when Hidden so exit
            }


            if (resetCandlesBack)
            {
                _viewModel.NumberOfCandlesBack = 0;
                NumberOfCandlesBackDate = DateTime.MinValue;
            }


            scv.UpdateLayout();

            // Loaded priority makes the selection run after the pending layout and render work on
            // the dispatcher, so ColumncWidth and the extent are current when it scrolls.
            scv.Dispatcher.BeginInvoke(
                (Action)(() =>
                {
                    grid.SelectColumnAndScrollIntoView(grid.ColumncWidth);
                }),
                DispatcherPriority.Loaded);

            System.Diagnostics.Trace.WriteLine($"ScrollHeatMapToMostRecent ({reason})", "INFO");
        }


        /// <summary>
        /// The first scroll may come too early to have any effect, so a timer keeps re-measuring
        /// until the content has width and then scrolls again.
        /// </summary>
        private void GridReset(ScrollViewer scv, ScrollableControl grid)
        {

            ScrollHeatMapToMostRecent(scv, grid, "GridReset", false); // This will get an early attempt at Scrolling To most Recent

            // At 25 ms a tick, the limit of 101 ticks means the timer gives up after about 2.5
            // seconds.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
            var counter = 0;

            timer.Tick += (s, args) =>
            {
                counter++;

                scv.Measure(scv.RenderSize);

                // Polling stops either when the extent exceeds 100 units or on tick 101. Both
                // cases still scroll and raise LateRender.
                if (counter > 100 || scv.ExtentWidth > 100)
                {
                    timer.Stop();

                    ScrollHeatMapToMostRecent(scv, grid, "GridReset-timer", false); // This will get the second Scrolling To most Recent

                    LateRender.Invoke($"Scroll to Right End Timer", new EventArgs());

                    // A counter of 100 or less means the width appeared before the limit, so the
                    // success message is traced. Reaching 101 means the timer ran out and is
                    // logged as an error.
                    if (counter < 101)
                    {
                        System.Diagnostics.Trace.WriteLine($"Scrolled to Right End With Delay {counter} ", "INFO");
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine($"Bad Render Scrolled to Right End With Delay{counter}", "ERROR");
                    }
                }
            };

            timer.Start();




        }

        /// <summary>
        /// If no element matches the selected basket, SelectedRow and the stored counts keep their
        /// old values. The real-time grid is only reset while it is visible. The animation is
        /// hidden and isResetFinished is set even when both collections are empty.
        /// </summary>
        private void ResetGrids(bool isChart)
        {
            if (_viewModel.RealTimeHeatMapElements.Count > 0)
            {
                // The match needs both Ticker and Pair to be equal, so the same ticker with a
                // different pair does not count.
                var resetMe = _viewModel.RealTimeHeatMapElements.FirstOrDefault(k => k.Ticker == _viewModel.SelectedBasket.Ticker && k.Pair == _viewModel.SelectedBasket.Pair);

                if (resetMe != null)
                {
                    _viewModel.SelectedRow = resetMe.Row;
                    _viewModel.rtCount = _viewModel.RealTimeHeatMapElements.Count();
                }

                if (scrollGrid.Visibility == System.Windows.Visibility.Visible)
                {

                    GridReset(scrollGrid, gridHeatMap);
                }
            }




            if (_viewModel.RealTimeHeatMapElementsMultiPeriod != null && _viewModel.RealTimeHeatMapElementsMultiPeriod.Count > 0)
            {
                var resetMe = _viewModel.RealTimeHeatMapElementsMultiPeriod.FirstOrDefault(k => k.Ticker == _viewModel.SelectedBasket.Ticker && k.Pair == _viewModel.SelectedBasket.Pair);

                if (resetMe != null)
                {
                    _viewModel.SelectedRow = resetMe.Row;
                    _viewModel.rtMultiPeriodCount = _viewModel.RealTimeHeatMapElementsMultiPeriod.Count();
                }


                // GridReset runs before the grid is made Visible, so its first scroll attempt
                // returns early. The timer's scroll runs on a later tick, after Visibility has
                // been set.
                GridReset(scrollGridMultiPeriod, gridHeatMapMultiPeriod);
                scrollGridMultiPeriod.Visibility = System.Windows.Visibility.Visible;

            }
            HideAnimation(SourceOfHideRequest.ResetGrids);
            isResetFinished = true;
        }

        /// <summary>
        /// Does the same as the multi-period half of ResetGrids, but does not hide the animation or
        /// set isResetFinished.
        /// </summary>
        private void ResetMTF(bool isChart)
        {

            if (_viewModel.RealTimeHeatMapElementsMultiPeriod != null && _viewModel.RealTimeHeatMapElementsMultiPeriod.Count > 0)
            {
                var resetMe = _viewModel.RealTimeHeatMapElementsMultiPeriod.FirstOrDefault(k => k.Ticker == _viewModel.SelectedBasket.Ticker && k.Pair == _viewModel.SelectedBasket.Pair);

                if (resetMe != null)

                {
                    _viewModel.SelectedRow = resetMe.Row;
                    _viewModel.rtMultiPeriodCount = _viewModel.RealTimeHeatMapElementsMultiPeriod.Count();
                }

                GridReset(scrollGridMultiPeriod, gridHeatMapMultiPeriod);
                scrollGridMultiPeriod.Visibility = System.Windows.Visibility.Visible;

            }
        }


        /// <summary>
        /// When the settings toggle reads "Expand", or the call was not manual, a changed portfolio
        /// with tickers reloads the map. An unchanged portfolio just shows results and clears
        /// IsSorting. Otherwise it only shows the right chart caption, and only when nothing
        /// changed, the right grid is active and the bottom chart is visible.
        /// </summary>
        private void Toggle1And2()
        {



            if (ToggleSettings.ToolTip.ToString() == "Expand" || isManualLpadCall == false)
            {

                // A changed portfolio with no tickers does nothing here.
                if (_viewModel.portfolioHasChanged == true)
                {
                    if (_viewModel.LeftPortfolio != null && _viewModel.LeftPortfolio.Tickers != null && _viewModel.LeftPortfolio.Tickers.Any())
                    {
                        LoadMap();
                    }
                }
                else
                {
                    ShowResults("Toggle1And2 !portfolioHasChanged");
                    if (_viewModel.LeftPortfolio != null)
                    {
                        _viewModel.LeftPortfolio.IsSorting = false;
                    }
                }



            }
            else
            {

                if (_viewModel.portfolioHasChanged == false)
                {
                    if (_viewModel.IsLeftGrid == false && grdBottomChart.Visibility == Visibility.Visible)
                    {
                        txtRightChart.Visibility = Visibility.Visible;
                    }
                }
            }


        }

        /// <summary>
        /// Loops until _locator is assigned, showing a loading message in CompPct. It then switches
        /// to the left-grid results for the left portfolio's group.
        /// </summary>
        private void leftButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            while (_locator == null)
            {
                if (_viewModel != null)
                {
                    _viewModel.CompPct = "Environment Loading...";
                }
            }


            _viewModel.IsShowResults = true;
            _viewModel.IsLeftGrid = true;
            if (_viewModel.LeftPortfolio != null)
            {
                _viewModel.SelectedGroup = _viewModel.LeftPortfolio.Group;
            }

            Toggle1And2();
        }


        private void btnAddPortfolio_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AddPortfolio();
        }

        /// <summary>
        /// Creates an empty-named portfolio in the group of the selected tab, with a new GUID id
        /// and the default currency. The tab index read before the add is written back afterwards.
        /// The tab list is then rebuilt for that group and the new item selected, with focus in the
        /// name box so it can be typed.
        /// </summary>
        private void AddPortfolio()
        {
            var currentIndex = tabPortfolio.SelectedIndex;
            var SelectedGroup = (string)tabPortfolio.SelectedValue;

            _viewModel.IsLeftGrid = true;
            var newPortfolio = new Portfolio
            {
                Name = string.Empty,
                Group = SelectedGroup
            };

            _viewModel.SelectedGroup = SelectedGroup;

            newPortfolio.Id = Guid.NewGuid().ToString();
            newPortfolio.BaseCurrency = _viewModel.DefaultCurrency;
            _viewModel.AddPortfolio(newPortfolio);
            tabPortfolio.SelectedIndex = currentIndex;

            // TabSource is rebuilt from Portfolios, so the new portfolio appears only if
            // AddPortfolio put it in that collection with this group.
            _viewModel.TabSource = _viewModel.Portfolios.Where(port => port.Group == SelectedGroup).ToList();
            lvTabPortfolios.Items.Refresh();
            lvTabPortfolios.SelectedItem = newPortfolio;
            txtPortfolio.Focus();
        }


        /// <summary>
        /// Adds every generated example portfolio and refreshes both lists. Unlike
        /// btnImportDefault_Click, it does not save.
        /// </summary>
        private void btnImportExamplePortfolios_Click(object sender, RoutedEventArgs e)
        {


            foreach (var portfolio in DefaultPortfolioGenerator.CreatePortfolios())
            {
                _viewModel.AddPortfolio(portfolio);
            }

            tabPortfolio.Items.Refresh();
            lvTabPortfolios.Items.Refresh();
        }

        /// <summary>
        /// On success the restored portfolios are saved and the defaults stored before showing the
        /// portfolio view. On failure the reason is traced, and a message box appears only when a
        /// non-blank reason came back.
        /// </summary>
        private void RestoreLocalPortfolios_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.TryRestoreLocalCachedPortfolios(out var failureReason))
            {
                tabPortfolio.Items.Refresh();
                lvTabPortfolios.Items.Refresh();
                OnSavePortfoliosNow("After local restore", new System.EventArgs());
                SaveDefaults();
                ShowPortfolios(ShowPortfolioSource.Import);
            }
            else
            {
                System.Diagnostics.Trace.WriteLine(
                    "RestoreLocalPortfolios: legacy restore failed (no source, incomplete data, or portfolio load error)."
                    + (string.IsNullOrWhiteSpace(failureReason) ? string.Empty : " " + failureReason), "INFO");
                tabPortfolio.Items.Refresh();
                lvTabPortfolios.Items.Refresh();
                if (!string.IsNullOrWhiteSpace(failureReason))
                {
                    System.Windows.MessageBox.Show(
                        failureReason,
                        "Restore Portfolios",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// isAutoImport is cleared to mark a manual import. Only InvalidOperationException is
        /// caught, but the finally block shows and focuses the import dialog whether
        /// InitialiseSources succeeds or throws.
        /// </summary>
        private void ImportPortfolios_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.isAutoImport = false;
            try
            {


                _viewModel.InitialiseSources();

                tabPortfolio.Items.Refresh();
                lvTabPortfolios.Items.Refresh();
                lbListSources.Items.Refresh();
            }
            catch (System.InvalidOperationException ex)
            {

                System.Diagnostics.Trace.WriteLine($"ImportPortfolios_Click Error {ex.Message}", "ERROR");
            }
            finally
            {
                cwPortfolioImport.Visibility = Visibility.Visible;
                cwPortfolioImport.Focus();
            }


        }

        /// <summary>
        /// Makes sure Portfolios exists and adds the generated defaults. A left grid is chosen only
        /// if some portfolio exists, preferring one with IsDefaultId and otherwise the first. It
        /// then saves, runs the settings click with null arguments and shows the portfolio view.
        /// </summary>
        private void btnImportDefault_Click(object sender, RoutedEventArgs e)
        {
            var defaultPortfolios = DefaultPortfolioGenerator.CreatePortfolios();

            if (_viewModel.Portfolios == null)
            {
                _viewModel.Portfolios = new System.Collections.ObjectModel.ObservableCollection<Portfolio>();
            }

            foreach (var portfolio in defaultPortfolios)
            {
                _viewModel.AddPortfolio(portfolio);
            }

            // Assigning the collection to its own property runs the Portfolios setter again with
            // the same instance.
            _viewModel.Portfolios = _viewModel.Portfolios;
            var defaultPortfolio = _viewModel.Portfolios.Where(ports => ports.IsDefaultId).FirstOrDefault();

            if (defaultPortfolio == null)
            {
                defaultPortfolio = _viewModel.Portfolios.FirstOrDefault();
            }

            if (defaultPortfolio != null)
            {
                _viewModel.IsLeftGrid = true;

            }

            OnSavePortfoliosNow("After Import", new System.EventArgs());
            settings_Click(null, null);
            ShowPortfolios(ShowPortfolioSource.Import);
        }




        /// <summary>
        /// A collapsed filter row clears UuIdFilter to its default pair, with a null key and 0. If
        /// no source is ticked nothing else happens and the dialog stays open. Otherwise the
        /// portfolios are fetched, the dialog is closed and the portfolio is marked changed.
        /// </summary>
        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            if (rowUuIdFilter.Visibility == System.Windows.Visibility.Collapsed)
            {
                _viewModel.UuIdFilter = default(KeyValuePair<string, int>);
            }

            // The query is deferred, so Count() is what runs the ImportChecked filter over
            // SourceList.
            var checkedItem = _viewModel.SourceList.Where(k => k.ImportChecked == true);

            if (checkedItem != null && checkedItem.Count() > 0)
            {
                progAnimation.Visibility = Visibility.Visible;
                System.Diagnostics.Trace.WriteLine($"progAnimation.Visibility = Visibility.Visible ={"btnYes_Click();"}", "INFO");
                _viewModel.CompPct = "Importing Portfolios";

                _viewModel.IsWorking = true;
                {
                    _viewModel.GetPortfolioByList();
                    cwPortfolioImport.Visibility = Visibility.Collapsed;
                    _viewModel.portfolioHasChanged = true;
                    _viewModel.IsWorking = false;
                }
            }
        }
        /// <summary>
        /// Closes the shared modal with a false result and hides the import panel.
        /// </summary>
        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            ModalDialog.Instance.Close(false);

            cwPortfolioImport.Visibility = Visibility.Collapsed;
        }

        private void btnCancelGroupDelete_Click(object sender, RoutedEventArgs e)
        {
            cwGroupDelete.Visibility = Visibility.Collapsed;
        }
    }
}
