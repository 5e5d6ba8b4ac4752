/*
 * Handles the end of background work for the heat-map view, plus the portfolio tab and
 * drag-and-drop interactions. Two completion handlers, one for the multi-period grid and one for
 * the main grid, build grid titles from the selected basket and left portfolio, restore the
 * selected row, adjust panel z-order and visibility, and set completion flags such as
 * isMtfFinished and isManualLpadCall before hiding the progress animation. Tab handlers filter
 * _viewModel.Portfolios by group into TabSource and choose LeftPortfolio, while drops move the
 * selected portfolios to another group or remove them. Small helpers walk up the visual tree for
 * an ancestor of a given type and step timeframe numbers.
 */
using Unity;
using SectorRotationApp.AutoComp;
using SectorRotationApp.Code;
using SectorRotationApp.Controls.DynamicGrid;
using SectorRotationApp.DynamicDataDisplay.DataSources;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;
using Timer = System.Timers.Timer;

namespace SectorRotationApp.Application.Views
{
	/// <summary>
	///     Interaction logic for MainView.xaml
	/// </summary>
	public partial class MainView : UserControl
	{
		/// <summary>
		/// Runs when multi-period work finishes. The title, margin and selected row are set only
		/// when multi-period tiles exist, while the panel sizing, visibility changes and flag
		/// updates further down run in either case.
		/// </summary>
		private void OnWorkEndedMtf(object sender, EventArgs e)
		{
			if (_viewModel.RealTimeHeatMapElementsMultiPeriod.Count() > 0)
			{
				var title = string.Empty;
				var tickerName = _viewModel.SelectedBasket.Ticker;
				var name = _viewModel.SelectedBasket.Name;
				var displayName = string.Empty;
				if (name != null)
				{
					displayName = name;
				}
				// The ticker replaces the name when the name is null or empty, or when
				// IsTickerFirst is set.
				if (string.IsNullOrEmpty(displayName) || _viewModel.IsTickerFirst) displayName = tickerName;
				// The title is the display name, then Relative or Absolute, then the basket's pair
				// (or the benchmark ticker for a relative basket with no pair), then "in" plus the
				// base currency. For example, a relative basket named Tech with no pair, benchmark
				// SPX and currency USD gives "Tech Relative SPX in USD".
				title = displayName + " " + (_viewModel.SelectedBasket.isRelative
					? "Relative"
					: "Absolute") + " " + (!string.IsNullOrEmpty(_viewModel.SelectedBasket.Pair)
					? _viewModel.SelectedBasket.Pair
					: (_viewModel.SelectedBasket.isRelative ? _viewModel.BenchmarkBasket.Ticker : string.Empty)) + " " + (!string.IsNullOrEmpty(_viewModel.LeftPortfolio.BaseCurrency) ? "in " + _viewModel.LeftPortfolio.BaseCurrency : string.Empty);

				_viewModel.MultiTitle = title;

				gridName = "Multi";
				// Measure is called first so that ComputedVerticalScrollBarVisibility reflects the
				// current content before the margin is chosen.
				scrollGrid.Measure(scrollGrid.RenderSize);
				var vbar = scrollGrid.ComputedVerticalScrollBarVisibility;
				switch (vbar)
				{
					// The extra right margin of 30 keeps the multi-period grid clear of the
					// scrollbar. Both cases share the same negative top and bottom margins.
					case Visibility.Visible:
						// there's a vertical scrollbar

						gridHeatMapMultiPeriod.Margin = new Thickness(
							0, -28, 30, -10);

						break;
					default:
						// no vertical scrollbar
						gridHeatMapMultiPeriod.Margin = new Thickness(
							0, -28, 0, -10);
						break;
				}
				HeatMapElement tile = null;
				//if the selectedBasket is not in the group
				if (_viewModel.LeftPortfolio.Tickers.Where(k => k.Ticker == _viewModel.SelectedBasket.Ticker && k.Pair == _viewModel.SelectedBasket.Pair).Count() == 0)
				{
					// A Sort value of 2 takes the last tile and any other value takes the first.
					// That tile's Row becomes SelectedRow.
					if (_viewModel.LeftPortfolio.Sort == 2)
					{
						//get the last tile if sorted descending
						tile = _viewModel.RealTimeHeatMapElementsMultiPeriod.LastOrDefault();
					}
					else
					{
						tile = _viewModel.RealTimeHeatMapElementsMultiPeriod.FirstOrDefault();
					}

					_viewModel.SelectedRow = tile.Row;
				}
				else
				{
					// A match needs both ticker and pair to be equal, so the same ticker with a
					// different pair is a different tile. SelectedRow changes only when a match is
					// found.
					tile = _viewModel.RealTimeHeatMapElementsMultiPeriod.FirstOrDefault(k => k.Ticker == _viewModel.SelectedBasket.Ticker && k.Pair == _viewModel.SelectedBasket.Pair);
				if (tile is object) _viewModel.SelectedRow = tile.Row;
				}
			}

			SetPanelSizes();

			grdSliders.Visibility = Visibility.Visible;
			scrollGridMultiPeriod.Visibility = Visibility.Visible;

			if (isManualMTF)
			{
				// In manual mode the multi-timeframe border is raised above the other panels.
				SetZindexHighest(brdMultiTimeFrame.Name);
			}

			Trace.WriteLine($"ANIMATION GONE Chart Height Bottom {grdMain.RowDefinitions[4].ActualHeight} Top {grdMain.RowDefinitions[2].ActualHeight} ", "Info");

			// Both flags are updated before the animation is hidden, so they already hold their
			// new values when HideAnimation runs.
			isManualLpadCall = false;
			isMtfFinished = true;

			if (isManualMTF)
			{
				//hide it straight away so the user can look at the report
				//as the report should be generated in milliseconds
				progAnimation.Visibility = Visibility.Hidden;
			}
			else
			{
				// Outside manual mode, HideAnimation is told the request came from the end of the
				// multi-timeframe step.
				HideAnimation(SourceOfHideRequest.EndMtf);
			}
		}

		/// <summary>
		/// Completion handler for main-grid work, which does nothing once the background token has
		/// been cancelled. The sender's string form selects the path: "Insufficient" hides the
		/// progress animation, marks sorting finished and shows portfolios. Any other value closes
		/// the settings panels and refreshes titles, selection and chart layout.
		/// </summary>
		private void OnWorkEnded(object sender, EventArgs e)
		{
			if (!_viewModel.bgTokenSource.IsCancellationRequested)
			{
				var strSender = string.Empty;
				if (sender != null)
				{
					strSender = sender.ToString();
				}

				if (!string.IsNullOrEmpty(strSender) && (strSender) == "Insufficient")
				{
					progAnimation.Visibility = Visibility.Hidden;

					isSortFinished = true;
					_viewModel.IsWorking = false;
					_viewModel.LeftPortfolio.IsSorting = false;

					ShowPortfolios(ShowPortfolioSource.Insufficient);
				}
				else
				{
					// If the defaults panel was open, it is closed and the normal settings
					// controls come back with the "Reset" label.
					if (grdDefaults.Visibility == Visibility.Visible)
					{
						leftButton.Visibility = Visibility.Visible;
						ToggleSettings.Visibility = Visibility.Visible;
						txtSettings.Text = "Reset";
						grdDefaults.Visibility = Visibility.Hidden;
						btnSettings.ToolTip = "Admin Default Settings";
					}
					grdSettings.Visibility = Visibility.Hidden;

					if (strSender == "ReferenceError")
					{
						// A "ReferenceError" sender is reported here, and processing then carries
						// on into the refresh below.
						OnAnotherUnhandledExcception("Data Limit Reached?");
					}
					// A "Finished Import" sender skips the title, selection and chart refresh
					// entirely.
					if (_viewModel.LeftPortfolio != null && strSender != "Insufficient" && strSender != "Finished Import")
					{
						var period = string.Empty;
						var leftTitle = string.Empty;
						if (_viewModel.CalculationPortfolio.IsLeftPortfolio != null)
						{
							// The period short name comes from the PeriodEnum entry whose
							// periodNumber equals TimePeriod. The left title is then period, name,
							// Relative or Absolute, the benchmark when relative, and the currency,
							// for example "1M Tech Relative SPX in USD".
							period = MainViewModel.PeriodEnum.FirstOrDefault(k => k.periodNumber == _viewModel.LeftPortfolio.TimePeriod).periodShortName;
							leftTitle = period + " " + _viewModel.LeftPortfolio.Name + " " + (_viewModel.LeftPortfolio.IsRelative ? "Relative" : "Absolute") + " " + (_viewModel.LeftPortfolio.IsRelative ? _viewModel.LeftPortfolio.Benchmark : string.Empty) + " " + (!string.IsNullOrEmpty(_viewModel.LeftPortfolio.BaseCurrency) ? "in " + _viewModel.LeftPortfolio.BaseCurrency : string.Empty);
						}

						if (!string.IsNullOrEmpty(_viewModel.CalculationPortfolio.Id))
						{
							lblLeftId.Content = _viewModel.CalculationPortfolio.Id;
						}

						// Only while the timer is not running are staged values swapped in. The
						// swap also requires temp heat-map elements to exist; the temp baskets,
						// benchmark, portfolio and currency baskets then become the live ones.
						if (!_viewModel.timerStarted)
						{
							Trace.WriteLine($"Performance Called {isPerformanceLongCompleted} Short {isPerformanceShortCompleted} Annualised {isPerformanceShortCompleted}");

							_viewModel.Calculating = "Calculating...";
							if (_viewModel.tempHeatMapElements != null && _viewModel.tempHeatMapElements.Count() > 0)
							{
								_viewModel.baskets = _viewModel.TempBaskets;
								_viewModel.BenchmarkBasket = _viewModel.tempBenchBaskets;
								_viewModel.LeftPortfolio = _viewModel.tempPortfolio;
								// CalculationPortfolio is a shallow copy of the new LeftPortfolio
								// and is detached from Portfolio_Changed, so its own property
								// changes do not reach that view-model handler.
								_viewModel.CalculationPortfolio = _viewModel.LeftPortfolio.ShallowCopy();
								_viewModel.CalculationPortfolio.PropertyChanged -= _viewModel.Portfolio_Changed;
								_viewModel.CurrencyBaskets = _viewModel.tempCurrencyBaskets;
							}
						}
						_viewModel.MainGridTitle = leftTitle;
						gridName = "Left";
						if (_viewModel.RealTimeHeatMapElements.Count() > 0)
						{
							HeatMapElement tile = null;
							//pick up selectedrow from left or right grid
							if (_viewModel.LeftPortfolio.Tickers != null && _viewModel.LeftPortfolio is object)
							{
								HeatMapElement _base = null;
								// The row is restored only when the selected basket matches a tile
								// by both ticker and pair. Otherwise SelectedRow keeps its
								// previous value.
								if (_viewModel.SelectedBasket is object) _base = _viewModel.RealTimeHeatMapElements.FirstOrDefault(k => k.Ticker == _viewModel.SelectedBasket.Ticker && k.Pair == _viewModel.SelectedBasket.Pair);
								if (_base is object)
								{
									tile = _base;
									if (tile is object) _viewModel.SelectedRow = tile.Row;
								}
							}
							// When the chart was requested outside the multi-timeframe flow, the
							// graph is marked as unfinished and the bottom chart border is raised
							// to the top.
							if (isChartCalledNotMtf)
							{
								Trace.WriteLine($"Calling Chart. Timer? {_viewModel.timerStarted.ToString()} Sender {strSender}", "INFO");
								isMtfFinished = true;
								isGraphFinished = false;
								isManualChart = false;
								gridName = "Left";
								SetZindexHighest(brdBottomChart.Name);
							}

							// With the top chart not visible and no timer running, the grid is
							// placed above it (z-index 4 against 0) and the top chart and its
							// caption are hidden.
							if (!grdTopChart.IsVisible && !_viewModel.timerStarted)
							{
								Panel.SetZIndex(scrollGrid, 4);
								Panel.SetZIndex(grdTopChart, 0);
								grdTopChart.Visibility = Visibility.Hidden;
								txtTopChart.Visibility = Visibility.Hidden;
							}
							if (_viewModel.LeftPortfolio.IsLeftPortfolio != null && (bool) _viewModel.LeftPortfolio.IsLeftPortfolio) Trace.WriteLine($"Work Ended Timer Started {_viewModel.timerStarted.ToString()} Sender {strSender}", "INFO");
						}
						// Refresh makes the list re-read its items so property changes made above
						// are shown.
						lbCurrentPortfolioItems.Items.Refresh();
						//loop forever fix for crash
						if (_viewModel.LeftPortfolio != null && _viewModel.LeftPortfolio.TimePeriod < 1)
						{
							// Any TimePeriod below 1, such as 0, falls back to DefaultPeriod.
							_viewModel.LeftPortfolio.TimePeriod = _viewModel.DefaultPeriod;
						}
						if (_viewModel.LeftPortfolio != null)
						{
							_viewModel.LeftPortfolio.IsSorting = false;
							txtTopChart.Visibility = Visibility.Collapsed;
							txtMainGrid.Visibility = Visibility.Visible;
						}
						// Senders whose text contains "import" in any letter case skip
						// ShowResults. Other senders are passed on with their name appended.
						if (!strSender.ToLower().Contains("import"))
						{
							ShowResults("OnWorkEnded " + strSender);
						}

						// A new timeframe resets the finished and retry flags before hiding the
						// animation, so the next run starts from a clean state.
						if (strSender == "GetNewTimeFrame")
						{
							isFinished = false;
							triedAgain = false;
							triedAgainMTF = false;
							HideAnimation(SourceOfHideRequest.NewGridFromData);
						}

						_viewModel.IsWorking = false;
						// The stopwatch is stopped and reset so the next timing starts from zero.
						_viewModel.sw.Stop();
						_viewModel.sw.Reset();

						if (sender != null)
						{
							strSender = sender.ToString();
						}

						if (!string.IsNullOrEmpty(strSender) && (strSender) == "Insufficient")
						{
							progAnimation.Visibility = Visibility.Hidden;

							isSortFinished = true;

							HideAnimation(SourceOfHideRequest.EndSort);
						}
						isManualLpadCall = false;
					}
				}
			}
		}

		/// <summary>
		/// The long and short statistics events each set their own flag, and TestAllComplete checks
		/// both of them.
		/// </summary>
		private void MyMap_LongStatsComplete(object sender, EventArgs e)
		{
			isPerformanceCompleted = true;
		}

		private void MyMap_ShortStatsComplete(object sender, EventArgs e)
		{
			isPerformanceShortCompleted = true;
		}

		private void TestAllComplete()
		{
			if (isPerformanceShortCompleted && isPerformanceCompleted)
			{
			}
		}

		#region Panel Picker events and code
		/// <summary>
		/// The portfolio is marked as changed only when the view is initialized and no work is
		/// running. A selected Portfolio then takes the view model's IsTickerFirst setting.
		/// </summary>
		private void lvTabPortfolios_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if ((!_viewModel.IsWorking) && (IsViewInitialized))
			{
				_viewModel.portfolioHasChanged = true;
			}

			if ((lvTabPortfolios.SelectedItem != null) && (lvTabPortfolios.SelectedItem.GetType() == typeof(Portfolio)))
			{
				((Portfolio)lvTabPortfolios.SelectedItem).IsTickerFirst = _viewModel.IsTickerFirst;
			}
		}

		/// <summary>
		/// A drag starts only while the left button is held, no drag is in progress, and the
		/// pointer has moved beyond the system minimum drag distance from the point recorded on
		/// mouse down.
		/// </summary>
		private void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			if ((e.LeftButton == MouseButtonState.Pressed) && !IsDragging)
			{
				var position = e.GetPosition(null);

				if ((Math.Abs(position.X - _startPoint.X) > SystemParameters.MinimumHorizontalDragDistance) || (Math.Abs(position.Y - _startPoint.Y) > SystemParameters.MinimumVerticalDragDistance))
				{
					StartDrag(e);
				}
			}
		}

		private void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			_startPoint = e.GetPosition(null);
		}

		/// <summary>
		/// DoDragDrop returns only after the drop completes, so IsDragging stays true for the whole
		/// drag and is cleared afterwards.
		/// </summary>
		private void StartDrag(MouseEventArgs e)
		{
			IsDragging = true;
			var data = new DataObject(DataFormats.Text, "abcd");
			DragDrop.DoDragDrop(lvTabPortfolios, data, DragDropEffects.Move);
			IsDragging = false;
		}
		#endregion
		private void chkRelative_Checked(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Recursively returns the nearest ancestor of type T, or null once the root is passed. The
		/// child itself is never tested.
		/// </summary>
		public static T FindParent<T>(DependencyObject child) where T : DependencyObject
		{
			var parentObject = VisualTreeHelper.GetParent(child);

			if (parentObject == null)
				return null;

			if (parentObject is T parent)
				return parent;
			return FindParent<T>(parentObject);
		}

		private void Export_Stats_Click(object sender, RoutedEventArgs e)
		{
			ExportToCsv.ExportStatsToCsv(myPerformance.PerformanceStats.ToList(), "Long Performance");
		}

		private void Export_Short_Stats_Click(object sender, RoutedEventArgs e)
		{
			ExportToCsv.ExportStatsToCsv(myPerformanceShort.PerformanceStats.ToList(), "Short Performance");
		}
		private void Export_Annual_Stats_Click(object sender, RoutedEventArgs e)
		{
			ExportToCsv.ExportStatsToCsv(_viewModel.perfCountersAnnual.Select(k => k.Value).ToList(), "Annual Performance");
		}

		private void Export_Click(object sender, RoutedEventArgs e)
		{
			ExportToCsv.ExportGridToCsv(_viewModel.VisibleHeatMapElements);
		}

		private void btnHelp_Click(object sender, RoutedEventArgs e)
		{
			cwHelpScreen.Visibility = Visibility.Visible;
			cwHelpScreen.Show();
		}

		/// <summary>
		/// Adds addend to timeframe and, for non-currency values, skips over 4 in both directions.
		/// For example, 3 plus 1 gives 5, 5 minus 1 gives 3, and 4 plus 1 gives 6. Currency values
		/// are returned as the plain sum.
		/// </summary>
		private static int TimeFrameMaths(int timeframe, int addend, bool isCurrency)
		{
			int retVal = timeframe + addend;

			if (!isCurrency)
			{
				// A positive addend counts up, a zero or negative addend takes the decrementing
				// branch, so addend 0 from timeframe 4 gives 3.
				if (retVal > timeframe)
				{
					//test for 3 month to 6 month
					if ((timeframe <= 4) && (retVal >= 4))
					{
						retVal = retVal + 1;
					}
				}
				else
				{
					//the time counter is decrementing
					if ((timeframe >= 4) && (retVal <= 4))
					{
						retVal = retVal - 1;
					}
				}
			}

			return retVal;
		}
		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			// The link's address is opened through the shell so the system's default handler takes
			// it. Marking the event handled stops any further navigation.
			Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
			e.Handled = true;
		}

		private void btnHelpMode_Click(object sender, RoutedEventArgs e)
		{
			cwHelpScreen.Visibility = Visibility.Hidden;
			// Clearing firstShow records that the help screen has been dismissed.
			firstShow = false;
		}

		/// <summary>
		/// Hit-tests the point under the mouse and climbs to its ListBoxItem, returning early when
		/// there is no element or item. It then starts a move drag that carries the ListBox itself
		/// as its data.
		/// </summary>
		private void lbBuildPortfolio_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			var parent = (ListBox)sender;
			var element = parent.InputHitTest(Mouse.GetPosition(parent));

			if (element == null)
				return;

			var item = FindParent<ListBoxItem>((FrameworkElement)element);
			if (item == null)
				return;

			parent.ItemContainerGenerator.IndexFromContainer(item);

			var dragdropeffects = DragDropEffects.Move;
			DragDrop.DoDragDrop(gridHeatMap, parent, dragdropeffects);
		}

		/// <summary>
		/// Iterative version for FrameworkElement children, which the compiler prefers over the
		/// DependencyObject overload for such arguments. It returns default, meaning null, when no
		/// ancestor of type T exists.
		/// </summary>
		public static T FindParent<T>(FrameworkElement child) where T : DependencyObject
		{
			T parent = default(T);

			for (DependencyObject v = VisualTreeHelper.GetParent(child); v != null; v = VisualTreeHelper.GetParent(v))
			{
				if (v is T)
				{
					parent = (T)v;

					break;
				}
			}

			return parent;
		}

		#region TabPortFolio
		private void EditableTab_OnKeyDownHandler(object sender,KeyEventArgs e)
		{
			// Return or Tab commits the edit. The text box is collapsed and its text is copied
			// into the TextBlock that is the second child of the same Grid, which is then shown.
			if (e.Key == Key.Return  || e.Key ==Key.Tab)
			{
				TextBox tb = (TextBox)sender;
				tb.Visibility = Visibility.Collapsed;

				TextBlock tl = ((TextBlock)((Grid)tb.Parent).Children[1]) ;

				tl.Text = tb.Text;
				tl.Visibility = Visibility.Visible;
			}
		}
		void TabItemMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			Console.WriteLine("header double click");
		}

		private void rbRelative_Checked(object sender, RoutedEventArgs e)
		{
			// Switching to relative resets every completion and retry flag and replaces
			// finishSequence with ten empty slots at count zero.
			isGraphFinished = false;
			isResetFinished = false;
			isRenderFinished = false;
			isSortFinished = false;
			triedAgain = false;
			triedAgainMTF = false;
			isMtfFinished = false;
			isFinished = false;
			finishSequence = new string[10];
			sequenceCount = 0;
		}

		#endregion 
		#region ScrollViewer Events

		public void scrollGrid_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
		{
			// Overrides default bring-into-view behavior
			e.Handled = true;
		}

		#endregion //end of ScrollViewer Events

		#region EditableTabHeaderControl Events
		/// <summary>
		/// Selecting the add-portfolio tab calls NewTab, but only when portfolios exist. Any other
		/// tab filters portfolios whose Group equals the selected item's text and makes the
		/// default-id portfolio, or else the first one, the LeftPortfolio. The delete tab runs
		/// through that filtering branch as well, then opens the group-delete window.
		/// </summary>
		public void tabPortfolio_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (IsViewInitialized)
			{
				TabControl myTab = (TabControl)sender;
				if (myTab.SelectedValue is object && myTab.SelectedValue.ToString().EndsWith("add_portfolio.png") && IsViewInitialized && _viewModel.Portfolios is object && _viewModel.Portfolios.Count() > 0)
				{
					lvTabPortfolios.Items.Refresh();

					_viewModel.NewTab();
				}

				if (myTab.SelectedValue is object && !myTab.SelectedValue.ToString().EndsWith("add_portfolio.png"))
				{
					_viewModel.TabSource = _viewModel.Portfolios.Where(port => port.Group == myTab.SelectedItem.ToString()).ToList();
					if (_viewModel.TabSource.Any())
					{
						//select the default id
						if (_viewModel.TabSource.Where(k => k.IsDefaultId).Count() > 0)
						{
							_viewModel.LeftPortfolio = _viewModel.TabSource.FirstOrDefault(k => k.IsDefaultId);
						}
						else
						{
							_viewModel.LeftPortfolio = _viewModel.TabSource.FirstOrDefault();
						}
					}
				}

				if (myTab.SelectedValue is object && myTab.SelectedValue.ToString().EndsWith("delete_portfolio.png") && IsViewInitialized)
				{
					cwGroupDelete.Visibility = Visibility.Visible;
					lbGroups.Items.Refresh();
					cwGroupDelete.Focus();
				}
			}
		}

		public void EditableTabHeaderControl_TabEdited(object sender, RoutedEventArgs e)
		{
			if (IsViewInitialized)
			{
				// The selected index is saved so the same tab can be reselected after TabEdited
				// renames the group.
				int index = tabPortfolio.SelectedIndex;

				EditableTabHeaderControl tabHeaderControl = (EditableTabHeaderControl)e.Source;
				_viewModel.SelectedGroup = tabHeaderControl.textBox.Text;
				if (!string.IsNullOrEmpty(tabHeaderControl.textBox.Text))
				{
					// The old header text and the new text are both passed on so the group can be
					// renamed. An empty new name skips the rename but has already been stored as
					// SelectedGroup.
					_viewModel.TabEdited(tabHeaderControl.textBlock.Text, tabHeaderControl.textBox.Text);

					tabPortfolio.SelectedIndex = index;
					lvTabPortfolios.Items.Refresh();
				}
			}
		}

		private void TabHeader_Drop(object sender, DragEventArgs e)
		{
			// Only drops on a TextBlock header move portfolios; any other drop is marked handled.
			if (e.Source.GetType() == typeof(TextBlock))
			{
				var tabHeader = ((TextBlock)e.Source).Text;
				
				// Every selected portfolio moves to the header's group. The view then switches to
				// that tab and scrolls to the last selected portfolio, and the portfolios are
				// saved on a thread-pool thread.
				var selection = lvTabPortfolios.SelectedItems.Cast<Portfolio>();

				var port = selection.Last();
				foreach (var item in selection)
				{
					item.Group = tabHeader;
				}
				tabPortfolio.SelectedValue = tabHeader;
				lvTabPortfolios.ScrollIntoView(port);

				ThreadPool.QueueUserWorkItem(_viewModel.BackgroundSavePortfolios);
			}
			else
			{
				e.Handled = true;
			}
		}

		/// <summary>
		/// Dropping on the bin removes the selected portfolio and rebuilds TabSource for the group
		/// of the current tab.
		/// </summary>
		private void imgPortfolioBin_Drop(object sender, DragEventArgs e)
		{
			Portfolio selection = (Portfolio)lvTabPortfolios.SelectedItem;

			_viewModel.RemovePortfolio(selection);

			_viewModel.TabSource = _viewModel.Portfolios.Where(port => port.Group == tabPortfolio.SelectedValue.ToString())
				.ToList();
		}

		private void DataGridCell_MouseEnter(object sender, MouseEventArgs e)
		{
			Grid grid = (Grid)sender;
			// The hovered grid's name is recorded, and it decides below whether the timeframe is
			// taken from LeftPortfolio.
			gridName = grid.Name;
			if (grid.DataContext != null && grid.DataContext.GetType() == typeof(HeatMapElement))
			{
				HeatMapElement tile = (HeatMapElement)(grid.DataContext);
				if (gridHeatMap.GridHeaders != null && gridHeatMap.Visibility == Visibility.Visible)
				{
					MouseEnterGridCell(tile, gridHeatMap.GridHeaders, false);
				}
				
				// Chart hover is shown only when a last hovered cell exists and the tile matches
				// the selected basket's ticker, pair and timeframe. In that case the tile's gain,
				// open, close and column are copied into the first hovered point; otherwise hover
				// is turned off on both charts.
				if (_viewModel.LastHoveredCell == null)
				{
					var ods = new ObservableDataSource<HeatMapElement>(new List<HeatMapElement> { tile });
				}
				else
				{
					if (gridName == "Left")
					{
						_viewModel.SelectedTimeFrame = _viewModel.LeftPortfolio.TimePeriod;
					}

					if (_viewModel.SelectedBasket != null && tile.timePeriod == _viewModel.SelectedTimeFrame &&
						_viewModel.SelectedBasket.Ticker == tile.Ticker && _viewModel.SelectedBasket.Pair == tile.Pair)
					{
						myBottomChart.HoverVisibility = true;
						if (myTopChart != null)
						{
							myTopChart.HoverVisibility = true;
							_viewModel.LastHoveredCell.Collection[0].IsGain = tile.IsGain;
							_viewModel.LastHoveredCell.Collection[0].Open = tile.Open;
							_viewModel.LastHoveredCell.Collection[0].Close = tile.Close;
							_viewModel.LastHoveredCell.Collection[0].Column = tile.Column;
						}
					}
					else
					{
						if (myBottomChart != null)
						{
							myBottomChart.HoverVisibility = false;
							if (myTopChart != null)
							{
								myTopChart.HoverVisibility = false;
							}
						}
					}
				}
			}
		}
		#endregion
	}
}
