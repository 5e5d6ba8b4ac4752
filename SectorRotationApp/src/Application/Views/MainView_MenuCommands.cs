/*
 * Context-menu and hyperlink handlers for the main view. Each menu handler reads a grid name from
 * the clicked MenuItem's CommandParameter into gridName and calls SyncGridsWithPortfolios. It then
 * sets state flags such as isManualLpadCall and starts a drill-down, a time-frame load or a chart.
 * AddToList files the selected basket's ticker into a watch-list portfolio, creating that
 * portfolio on first use. The hyperlink handlers pass their CommandParameter text to terminal
 * functions through ExecuteApiCall.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using SectorRotationApp.Application.Desktop;
using SectorRotationApp.Shared.Models;
using Color = System.Drawing.Color;
using System.Dynamic;
using System.Windows.Documents;
using Talrotrolp.TerminalApiEx;
using Unity;
using SectorRotationApp.Providers;
using System.Collections.ObjectModel;

namespace SectorRotationApp.Application.Views
{
	/// <summary>
	/// Interaction logic for MainView.xaml
	/// </summary>
	public partial class MainView : UserControl
	{
        private void DrillStock_Click(object sender, RoutedEventArgs e)
        {
            // With no selected basket the click does nothing, and gridName stays unchanged.
            if (_viewModel.SelectedBasket == null)
                return;
            mi = (MenuItem)sender;


            if (mi != null)
            {
                string grid = (string)mi.CommandParameter;

                // A null or empty parameter leaves the gridName from the previous click in place.
                if (!String.IsNullOrEmpty(grid))
                {

                    gridName = grid;
                }
            }
            this.SyncGridsWithPortfolios();
            // The status text and progress animation are set before DrillStockDown starts.
            _viewModel.CompPct = "Getting Members";
            _viewModel.IsWorking = true;
            progAnimation.Visibility = Visibility.Visible;
            DrillStockDown(_viewModel.SelectedBasket.Ticker);
        }

        private void TimeFrame_Click(object sender, RoutedEventArgs e)
        {
            isManualLpadCall = true;
            isFinished = false;
            triedAgain = false;
            triedAgainMTF = false;
            mi = (MenuItem)sender;
            if (mi != null)
            {
                string grid = (string)mi.CommandParameter;
                if (!String.IsNullOrEmpty(grid))
                {
                    gridName = grid;
                }
            }
            this.SyncGridsWithPortfolios();
            if (_viewModel.IsWorking || _viewModel.timerStarted)
            {
                // Because && binds tighter than ||, loading is blocked when IsWorking is true, or
                // when the UTC second is past 49 and the next period boundary is under 5 seconds
                // away. For example, with LastTimeRtFired at 10:00:00, MinutesInPeriod 5 and a
                // time of 10:04:57, 57 > 49 and the gap is 3 s, so the click is refused.
                if (_viewModel.IsWorking || DateTime.UtcNow.Second > 49 && Math.Abs((_viewModel.LastTimeRtFired.AddMinutes(_viewModel.MinutesInPeriod) - DateTime.UtcNow).TotalSeconds) < 5)
                {
                    // The busy dialog is queued at Background priority, and the handler returns at
                    // once without calling LoadTimeFrames.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            ModalDialog.Instance.ClearMaxHeight();
                            ModalDialog.Instance.ClearMaxWidth();
                            ModalDialog.Instance.ClearMinHeight();
                            ModalDialog.Instance.ClearMinWidth();
                            ModalDialog.Instance.Title = "Busy...";
                            ModalDialog.Instance.ShowDialog(new PleaseWaitMessage());
                        }
                        catch (InvalidOperationException exc1)
                        {
                            // An InvalidOperationException from showing the dialog is written to
                            // the trace under the INFO category rather than raised.
                            Trace.WriteLine(String.Format("Insufficient Data for all instruments {0}", exc1.Message), "INFO");
                        }
                    }), DispatcherPriority.Background
                    );
                    return;
                }
            }
            // isManualMTF is set only on the path that actually loads time frames.
            isManualMTF = true;
            LoadTimeFrames();
        }
        void AddToList(string listName)
        {
            if (_viewModel.SelectedBasket == null)
                return;
            isManualLpadCall = true;
            NamedValuePair pair;
            // Plus signs are stripped, so "+Tech" and "Tech" resolve to the same watch list.
            listName = listName.Replace("+", "");
            // The lookup matches on name only among portfolios whose Group is "WatchLists".
            Portfolio selList = _viewModel.Portfolios.FirstOrDefault(k => k.Name == listName && k.Group == "WatchLists");
            if(selList == null)
            {
                // A new list gets a fresh GUID id. It is registered with the view model before
                // WatchListTab is called.
                selList = new Portfolio() { Id = Guid.NewGuid().ToString(), Name = listName, Group = "WatchLists" };
                _viewModel.AddPortfolio(selList);
                _viewModel.WatchListTab();
            }
            if(selList.Tickers == null)
            {
                selList.Tickers = new ObservableCollection<NamedValuePair>();
            }
            pair = new NamedValuePair() { Ticker = _viewModel.SelectedBasket.Ticker, Pair = _viewModel.SelectedBasket.Pair };       
            // The pair copies Ticker and Pair from the selected basket.
            selList.AddTicker(pair, true);
            // A TimePeriod below 1, such as 0 on a newly created list, falls back to
            // DefaultPeriod. A blank BaseCurrency likewise falls back to DefaultCurrency.
            if(selList.TimePeriod < 1)
            {
                selList.TimePeriod = _viewModel.DefaultPeriod;
            }
            if (String.IsNullOrEmpty(selList.BaseCurrency))
            {
                selList.BaseCurrency = _viewModel.DefaultCurrency;
            }

        }

        public void Graph_Click(object sender, RoutedEventArgs e)
        {
            isManualChart = true;
            isManualLpadCall = true;
            isFinished = false;
            mi = (MenuItem)sender;
            if (mi != null)
            {
                string grid = (string)mi.CommandParameter;

                if (!String.IsNullOrEmpty(grid))
                {
                    gridName = grid;
                }
            }
            this.SyncGridsWithPortfolios();
            // The cast to double keeps the fraction. When the top pane is tiny relative to the
            // bottom, for example 30/500 = 0.06, rows 2 and 4 are reset to equal star heights so
            // the chart area becomes visible.
            if ((double)TopGridHeight / BottomGridHeight < .075)
            {
                grdMain.RowDefinitions[4].Height = new GridLength(1, GridUnitType.Star);
                grdMain.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
            }
            StartCharting("Graph_Click");
        }
        public void vodLnk_Click(object sender, RoutedEventArgs e)
        {
            Hyperlink h = (Hyperlink)sender;
            // FIFW VOD runs with "1" and the parameter text only when that text is non-empty.
            if (!String.IsNullOrEmpty(h.CommandParameter.ToString()))
            {
                ExecuteApiCall(() => BlpTerminal.RunFunction("FIFW VOD", "1", h.CommandParameter.ToString()));
            }
        }
        public void docLnk_Click(object sender, RoutedEventArgs e)
        {
            Hyperlink h = (Hyperlink)sender;
            if (!String.IsNullOrEmpty(h.CommandParameter.ToString()))
            {
                // Same pattern as vodLnk_Click, but it runs FIFW IDOC.
                ExecuteApiCall(() => BlpTerminal.RunFunction("FIFW IDOC", "1", h.CommandParameter.ToString()));
            }
        }
        private void StartCharting(string Source)
        {
            // A failure in MakeGraph is logged under ERROR, and the layout step below still runs.
            try
            {
                MakeGraph();
            }
            catch (Exception e1)
            {
                Trace.WriteLine(String.Format("Failed to Create Chart InitializeGraph {0}", e1.Message), "ERROR");
            }
            if (isManualChart)
            {
                // For user-started charts, row 5 collapses to zero height before SetPanelSizes
                // recalculates the panels.
                grdMain.RowDefinitions[5].Height = new GridLength(0, GridUnitType.Star);               
                SetPanelSizes();
            }
        }

		private void bw_DoWork(object sender, DoWorkEventArgs e)
		{
        }
        private void SyncGridsWithPortfolios()
		{
            
		}

    }



}
