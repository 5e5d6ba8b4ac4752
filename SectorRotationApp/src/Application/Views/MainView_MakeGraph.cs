/*
 * Builds or refreshes the price chart for the selected basket in the MainView partial class. It
 * first looks up the selected basket's heat map element for the portfolio's time period. If there
 * is none, it falls back to the first element of that period, starts a background wait for the
 * baskets, re-sorts the heat map and stops. Otherwise the gridName field chooses the bottom chart
 * ("Left") or the multi-period top chart ("Multi"). For that chart it fills the view model's
 * hovered-cell, last-price and selected-element sources, writes the chart title, picks algorithm
 * settings, creates trade markers and binds the chart. Many fields are shared with the rest of the
 * view, among them gridName, isManualChart, NumberOfCandlesBackDate and EntryMarker/ExitMarker.
 */
namespace SectorRotationApp.Application.Views
{
    using SectorRotationApp.DynamicDataDisplay.DataSources;
    using SectorRotationApp.AutoComp;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using Shared.Code;
    using Shared.Models;
    using SectorRotationApp.Shared;

    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView
    {
        /// <summary>
        /// Works from the current SelectedBasket, LeftPortfolio, SelectedTimeFrame and gridName, so
        /// these must be set before the call.
        /// </summary>
        public void MakeGraph()
        {
            // This called after the _availableInstruments has been added and updates/initilizes the graph controls
            isMtfFinished = true; //since this is an MTF will be called.
            // No line of this method sets isGraphFinished to true, so it stays false after every
            // path through here.
            isGraphFinished = false;
            HeatMapElement myElement = null;
            HeatMapElement myMultiElement = null;
            HeatMapElement hoveredHeatMapElement = null;

            // With no selected basket the method returns at once, leaving only the two flags above
            // changed.
            if (_viewModel.SelectedBasket != null)
            {
                // The basket counts as relative when the portfolio is relative or when the basket
                // has a pair, and that flag drives the rest of the method.
                _viewModel.SelectedBasket.isRelative = _viewModel.LeftPortfolio.IsRelative || !string.IsNullOrEmpty(_viewModel.SelectedBasket.Pair);
                TickerTimeFrame myTtf = new TickerTimeFrame(_viewModel.SelectedBasket.Ticker, _viewModel.SelectedBasket.Pair, _viewModel.LeftPortfolio.TimePeriod);

                // A miss on the dictionary key falls back to a scan that compares the ticker, pair
                // and time frame fields one by one.
                if (!_viewModel.AllRealtimeHeatMapElements.TryGetValue(myTtf, out myElement))
                {
                    myElement = _viewModel.AllRealtimeHeatMapElements.Where(k => k.Key.TimeFrame == _viewModel.LeftPortfolio.TimePeriod && k.Key.Ticker == _viewModel.SelectedBasket.Ticker && k.Key.Pair == _viewModel.SelectedBasket.Pair).Select(k => k.Value).FirstOrDefault();
                }

                if (myElement == null)
                {
                    Trace.WriteLine($"MakeGraph NO ELEMENT FOUND on this timeframe for {_viewModel.SelectedBasket.Ticker}", "INFO");
                    // The fallback is the first element of the portfolio's time period, whatever
                    // its ticker, so the graph is not left without an element.
                    myElement = _viewModel.AllRealtimeHeatMapElements.Where(k => k.Key.TimeFrame == _viewModel.LeftPortfolio.TimePeriod).Select(k => k.Value)
                        .FirstOrDefault();

                    // Start a background worker that waits for the baskets and then refreshes the selection
                    BackgroundWorker bw = new BackgroundWorker();
                    // Polls every 100 ms for at most 50 tries, about five seconds in all, until
                    // the view model has its baskets.
                    bw.DoWork += (sender, e) =>
                    {
                        for (var i = 50; _viewModel.baskets == null && i > 0; i--)
                        {
                            System.Threading.Thread.Sleep(100);
                        }
                    };
                    // A BackgroundWorker created on the UI thread raises this handler on that
                    // thread, so the selection can be changed here.
                    bw.RunWorkerCompleted += (sender, e) =>
                    { //refresh
                        if (_viewModel.baskets != null)
                        {
                            myElement = _viewModel.AllRealtimeHeatMapElements.Where(k => k.Key.TimeFrame == _viewModel.LeftPortfolio.TimePeriod).Select(k => k.Value)
                            .FirstOrDefault();

                            if (myElement != null)
                            {
                                // Selects the basket whose ticker and pair match the fallback
                                // element, or null when no basket matches.
                                _viewModel.SelectedBasket = _viewModel.baskets.Where(k => k.Ticker == myElement.Ticker && k.Pair == myElement.Pair).FirstOrDefault();
                            }
                        }
                    };
                    bw.RunWorkerAsync();

                    SortParameters sortParams = null;

                    // A first load sorts by metrics in descending order, and an update sorts by
                    // trigger name in alphabetical order.
                    if (!_viewModel.isUpdate)
                    {
                        sortParams = new SortParameters
                        {
                            IsleftGrid = true,
                            SortType = (sortType)(int)SortMethod.SortMetricsDesc
                        };
                    }
                    else
                    {
                        sortParams = new SortParameters
                        {
                            IsleftGrid = true,
                            SortType = (sortType)(int)SortMethod.SortTriggerNameAlpha
                        };
                    }

                    // The method returns here, before any chart binding and before the row height
                    // at the end is set.
                    _viewModel.SortHeatMap(sortParams, "MakeGraph no TF Element");
                    return;
                }
            }
            else
                return;

            if (myElement != null)
            {
                Trace.WriteLine($"MakeGraph Started Ticker {_viewModel.SelectedBasket.Ticker} TimeFrame {_viewModel.SelectedTimeFrame}  ", "INFO");

                // Unlike the key above, this key uses SelectedTimeFrame, which is the period the
                // multi-period grid is showing.
                TickerTimeFrame myMultiTtf = new TickerTimeFrame(_viewModel.SelectedBasket.Ticker, _viewModel.SelectedBasket.Pair, _viewModel.SelectedTimeFrame);
                if (gridName == "Left")
                {
                    // A chart opened by hand from the left grid is flagged as not coming from the
                    // multi-time-frame path.
                    if (isManualChart)
                    {
                        isChartCalledNotMtf = true;
                    }
                    myBottomChart.HoverVisibility = false;

                    // The hovered cell for the left grid is the first visible element with the
                    // selected ticker and pair.
                    hoveredHeatMapElement = _viewModel.VisibleHeatMapElements.Where(_hoverPrice => _hoverPrice.Ticker == _viewModel.SelectedBasket.Ticker && _hoverPrice.Pair == _viewModel.SelectedBasket.Pair).FirstOrDefault();
                }
                else
                {
                    myTopChart.Visibility = Visibility.Visible;
                    // TryGetValue leaves myMultiElement null on a miss, and the Multi branch below
                    // then skips its price update.
                    _viewModel.AllRealtimeHeatMapElements.TryGetValue(myMultiTtf, out myMultiElement);
                    // In the multi grid the hovered cell is chosen only by the selected time
                    // frame.
                    hoveredHeatMapElement = _viewModel.VisibleHeatMapElementsMultiPeriod.Where(_hoverPrice => _hoverPrice.timePeriod == _viewModel.SelectedTimeFrame).FirstOrDefault();
                }

                // The data source is created once, and later calls reuse it.
                if (_viewModel.LastHoveredCell == null)
                {
                    ObservableDataSource<HeatMapElement> ds = new ObservableDataSource<HeatMapElement>(new List<HeatMapElement>() { hoveredHeatMapElement });

                    _viewModel.LastHoveredCell = ds;
                }
                else
                {
                    _viewModel.ClearLastHovered();

                    // These lines overwrite the fields of the element already held in the source,
                    // not a new one, so that object's time period, ticker and pair change.
                    _viewModel.LastHoveredCell.Collection[0].timePeriod = _viewModel.SelectedTimeFrame;
                    _viewModel.LastHoveredCell.Collection[0].Ticker = _viewModel.SelectedBasket.Ticker;
                    _viewModel.LastHoveredCell.Collection[0].Pair = _viewModel.SelectedBasket.Pair;
                    _viewModel.LastHoveredCell = _viewModel.LastHoveredCell;
                }

                if (gridName == "Multi")
                {
                    if (myMultiElement != null)
                    {
                        Trace.WriteLine($"MakeGraph Started Multi Ticker {myMultiElement.Ticker} TimeFrame {myMultiElement.timePeriod}  ", "INFO");
                        myMultiElement.isRelative = _viewModel.SelectedBasket.isRelative;
                        // Relative and absolute values are computed on the element before it is
                        // handed to the chart source.
                        if (myMultiElement.isRelative)
                        {
                            myMultiElement.GetRelative();
                        }
                        else
                        {
                            myMultiElement.GetAbsolute();
                        }
                        if (_viewModel.LastPriceTop == null)
                        {
                            ObservableDataSource<HeatMapElement> ds = new ObservableDataSource<HeatMapElement>(new List<HeatMapElement>() { myMultiElement });

                            _viewModel.LastPriceTop = ds;
                        }
                        else
                        {
                            // The existing source is cleared and its first item replaced, which
                            // keeps the same data source object bound to the chart.
                            _viewModel.ClearLastPriceTop();
                            _viewModel.LastPriceTop.Collection[0] = myMultiElement;

                            // The handler is removed and then added, so repeated calls attach it
                            // once per element rather than stacking it.
                            myMultiElement.PropertyChanged -= _viewModel.GraphElementChangedTop;
                            myMultiElement.PropertyChanged += _viewModel.GraphElementChangedTop;
                        }

                        // Trigger percentages are recalculated in the portfolio's base currency
                        // after the element's values are set.
                        MainViewModel.CalcTriggerPct(myMultiElement, _viewModel.LeftPortfolio.BaseCurrency);
                    }
                }
                else
                { //this is the LeftGrid
                    if (myElement != null)
                    {
                        Trace.WriteLine($"MakeGraph Started Ticker {myElement.Ticker} TimeFrame {myElement.timePeriod}  ", "INFO");
                        myElement.isRelative = _viewModel.SelectedBasket.isRelative;
                        if (myElement.isRelative)
                        {
                            myElement.GetRelative();
                            // A zero relative last price means the inputs are missing. In that
                            // case PX_LAST is filled from the basket's last price row and
                            // PX_LAST_BENCH from the benchmark's.
                            if (myElement.PX_LAST_RELATIVE == 0)
                            {
                                if (myElement.PX_LAST == 0 && _viewModel.SelectedBasket.PX_LAST != 0)
                                {
                                    // Takes column 0 of the last row of the basket's price matrix
                                    // for its own time period. A 120-row matrix gives row 119.
                                    myElement.PX_LAST = _viewModel.SelectedBasket.allTimeFramePrices[_viewModel.SelectedBasket.timePeriod][_viewModel.SelectedBasket.allTimeFramePrices[_viewModel.SelectedBasket.timePeriod].GetLength(0) - 1, 0];
                                }
                                if (myElement.PX_LAST_BENCH == 0)
                                {
                                    myElement.PX_LAST_BENCH = _viewModel.BenchmarkBasket.allTimeFramePrices[_viewModel.BenchmarkBasket.timePeriod][_viewModel.BenchmarkBasket.allTimeFramePrices[_viewModel.BenchmarkBasket.timePeriod].GetLength(0) - 1, 0];
                                }
                            }
                        }
                        else
                        {
                            myElement.GetAbsolute();
                            // The absolute case fills PX_LAST only when both the adjusted and raw
                            // last prices are zero and the basket itself has a non-zero last
                            // price.
                            if (myElement.PX_LAST_ADJUSTED == 0 && myElement.PX_LAST == 0 && _viewModel.SelectedBasket.PX_LAST != 0)
                            {
                                myElement.PX_LAST = _viewModel.SelectedBasket.allTimeFramePrices[_viewModel.SelectedBasket.timePeriod][_viewModel.SelectedBasket.allTimeFramePrices[_viewModel.SelectedBasket.timePeriod].GetLength(0) - 1, 0];
                            }
                        }
                        if (_viewModel.LastPrice == null)
                        {
                            ObservableDataSource<HeatMapElement> ds = new ObservableDataSource<HeatMapElement>(new List<HeatMapElement>() { myElement });

                            _viewModel.LastPrice = ds;
                        }
                        else
                        {
                            _viewModel.ClearLastPrice();
                            _viewModel.LastPrice.Collection[0] = myElement;

                            // As in the top branch, removing the handler before adding it keeps
                            // one subscription per element.
                            myElement.PropertyChanged -= _viewModel.GraphElementChanged;
                            myElement.PropertyChanged += _viewModel.GraphElementChanged;
                        }
                        MainViewModel.CalcTriggerPct(myElement, _viewModel.LeftPortfolio.BaseCurrency);
                    }
                }
                if (gridName == "Left")
                {
                    myBottomChart.HoverVisibility = false;

                    // The later OrderBy re-sorts the whole sequence, so the list ends up in
                    // ascending date order with the newest candle last.
                    List<HeatMapElement> prices = _viewModel.VisibleHeatMapElements.Where(elements => elements.Ticker == _viewModel.SelectedBasket.Ticker && elements.Pair == _viewModel.SelectedBasket.Pair).OrderByDescending(elements => elements.ElementDate).OrderBy(k => k.ElementDate).ToList();

                    if (prices != null && prices.Any())
                    {
                        // The newest candle is dropped when its date equals the live last-price
                        // element's date, so the same bar is not drawn twice. With dates Mon, Tue,
                        // Wed and a live Wed element, Mon and Tue remain.
                        lock (prices) { lock (prices) { var LastPrice = prices[prices.Count() - 1]; if (_viewModel.LastPrice != null && _viewModel.LastPrice.Collection != null && _viewModel.LastPrice.Collection.Count > 0 && LastPrice.ElementDate == _viewModel.LastPrice.Collection[0].ElementDate) { prices.RemoveAt(prices.Count() - 1); } } }

                        _viewModel.SelectedElements = prices;

                        var index = -1;
                        // When more than two candles back are requested, the count is recomputed
                        // from the stored date, counting from the newest element. With dates Fri,
                        // Thu, Wed and a stored Thu, the count becomes 1. If no date is at or
                        // before the stored one, the count is left unchanged.
                        if (_viewModel.NumberOfCandlesBack > 2)
                        {
                            foreach (var element in _viewModel.SelectedElements.OrderByDescending(k => k.ElementDate))
                            {
                                index++;
                                if (NumberOfCandlesBackDate != DateTime.MinValue && element.ElementDate <= NumberOfCandlesBackDate)
                                {
                                    _viewModel.NumberOfCandlesBack = index;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Two or fewer candles back clears the stored date, so a later call
                            // will not recompute the count from a stale date.
                            NumberOfCandlesBackDate = DateTime.MinValue;
                        }

                        grdBottomChart.Visibility = Visibility.Visible;
                        // Brings the bottom chart's border to the front and puts scrollGrid at
                        // z-index 4.
                        SetZindexHighest(brdBottomChart.Name);
                        Panel.SetZIndex(scrollGrid, 4);
                        // The short period name comes from the PeriodEnum entry whose periodNumber
                        // matches the portfolio's time period.
                        PeriodSettings myPeriodEnum = MainViewModel.PeriodEnum.Where(k => k.periodNumber == _viewModel.LeftPortfolio.TimePeriod).FirstOrDefault();

                        var period = myPeriodEnum.periodShortName;

                        var ticker = string.Empty;
                        // IsTickerFirst shows the basket's name in the title, and otherwise its
                        // ticker.
                        if (_viewModel.IsTickerFirst)
                        {
                            ticker = _viewModel.SelectedBasket.Name;
                        }
                        else
                        {
                            ticker = _viewModel.SelectedBasket.Ticker;
                        }
                        // The title is built as period, ticker, mode, pair or benchmark, currency
                        // and delay. For example, period "W", ticker "ABC", relative, no pair,
                        // benchmark "BM" and base "USD" give "W ABC Relative BM in USD".
                        txtRightChart.Text = period + " " + ticker + " " + (_viewModel.SelectedBasket.isRelative ? "Relative" : "Absolute") + " " + (!string.IsNullOrEmpty(_viewModel.SelectedBasket.Pair) ? _viewModel.SelectedBasket.Pair : _viewModel.SelectedBasket.isRelative ? _viewModel.BenchmarkBasket.Ticker : string.Empty) + " " + (!string.IsNullOrEmpty(_viewModel.LeftPortfolio.BaseCurrency) ? "in " + _viewModel.LeftPortfolio.BaseCurrency : "") + (_viewModel.SelectedBasket.IS_DELAYED != null && (bool)_viewModel.SelectedBasket.IS_DELAYED ? " (Delayed) " : string.Empty);
                    }
                }
                else if (gridName == "Multi")
                {
                    // Multi-period prices keep only the selected time frame and skip MinValue
                    // dates, in ascending date order.
                    List<HeatMapElement> prices = _viewModel.VisibleHeatMapElementsMultiPeriod.Where(elements => elements.timePeriod == _viewModel.SelectedTimeFrame && elements.ElementDate != DateTime.MinValue).OrderBy(elements => elements.ElementDate).ToList();

                    grdTopChart.Visibility = Visibility.Visible;
                    if (prices.Any())
                    {
                        // Unlike the left grid, the newest entry is always removed here whenever
                        // the list has any entries.
                        prices.RemoveAt(prices.Count() - 1);
                    }

                    _viewModel.SelectedElementsMulti = prices;

                    // Puts the top chart above the scroll grid and shows the toggle and top title
                    // in place of the main grid text.
                    Panel.SetZIndex(scrollGrid, 0);
                    Panel.SetZIndex(grdTopChart, 4);
                    grdTopChart.Visibility = Visibility.Visible;
                    ToggleChartLeft.Visibility = Visibility.Visible;
                    txtMainGrid.Visibility = Visibility.Hidden;
                    txtTopChart.Visibility = Visibility.Visible;
                    var period = MainViewModel.PeriodEnum.Where(k => k.periodNumber == _viewModel.SelectedTimeFrame).FirstOrDefault().periodShortName;

                    var ticker = string.Empty;
                    ticker = _viewModel.SelectedBasket.Ticker;

                    // Uses the same title layout as the bottom chart, but always shows the ticker
                    // and never the basket name.
                    txtTopChart.Text = period + " " + ticker + " " + (_viewModel.SelectedBasket.isRelative ? "Relative" : "Absolute") + " " + (!string.IsNullOrEmpty(_viewModel.SelectedBasket.Pair) ? _viewModel.SelectedBasket.Pair : _viewModel.SelectedBasket.isRelative ? _viewModel.BenchmarkBasket.Ticker : string.Empty) + " " + (!string.IsNullOrEmpty(_viewModel.LeftPortfolio.BaseCurrency) ? "in " + _viewModel.LeftPortfolio.BaseCurrency : "") + (_viewModel.SelectedBasket.IS_DELAYED != null && (bool)_viewModel.SelectedBasket.IS_DELAYED ? " (Delayed) " : string.Empty);
                }

                // A basket whose ticker is the upper-cased "no history" message is not bound. The
                // check reads SelectedElements even when the Multi grid is active.
                if (_viewModel.SelectedBasket.Ticker != "Price History Has Not Started At This Date".ToUpper() && _viewModel.SelectedElements != null && _viewModel.SelectedElements.Any())
                {
                    var isRelative = false;
                    isRelative = _viewModel.SelectedBasket.isRelative;

                    // A basket without an asset class logs an error and returns, which also skips
                    // the row height set at the end.
                    if (_viewModel.SelectedBasket != null && _viewModel.SelectedBasket.assetClass == null)
                    {
                        Trace.WriteLine($"Missing Asset Class 3 {_viewModel.SelectedBasket.Ticker} Ticker ", "ERROR");
                        return;
                    }
                    if (gridName == "Left")
                    {
                        // Settings are chosen by the asset class id, the basket's own time period
                        // and the relative flag.
                        SettingsClass mySettings = SettingsSelector.SelectCorrectSettings(_viewModel.SelectedBasket.assetClass?.Id, _viewModel.SelectedBasket.timePeriod, isRelative);

                        if (mySettings == null)
                        {
                            Trace.WriteLine($"Missing Setting Period {_viewModel.SelectedBasket.timePeriod} Asset Class {_viewModel.SelectedBasket.assetClass.Id} IsRelative  " , "ERROR");
                        }

                        // The left chart receives the selected settings even when the lookup
                        // returned null and only logged an error.
                        myBottomChart.AlgoSettingsCurrent = mySettings;
                    }
                    else
                    {
                        SettingsClass mySettings = SettingsSelector.SelectCorrectSettings(_viewModel.SelectedBasket.assetClass?.Id, _viewModel.SelectedBasket.timePeriod, isRelative);
                        if (mySettings == null)
                        {
                            Trace.WriteLine($"Missing Setting Period {_viewModel.SelectedBasket.timePeriod} Asset Class {_viewModel.SelectedBasket.assetClass.Id} IsRelative  ", "ERROR");
                            // The top chart returns instead when no settings are found, and so is
                            // not bound.
                            return;
                        }

                        myTopChart.AlgoSettingsCurrent = mySettings;
                    }

                    if (gridName == "Left")
                    {
                        // The marker sources are built only once. Empty marker lists are first
                        // seeded with one entry whose entry and exit dates are both the current
                        // element's date.
                        if (_viewModel.EntryMarkerDS == null)
                        {
                            if (EntryMarker == null || EntryMarker.Count() == 0)
                            {
                                EntryMarker = new List<TradeStats>();
                                TradeStats eMarker = new TradeStats(_viewModel.SelectedBasket.Ticker, _viewModel.SelectedBasket.Pair, myElement.ElementDate, myElement.ElementDate, true, _viewModel.LeftPortfolio.TimePeriod);
                                EntryMarker.Add(eMarker);
                            }

                            if (ExitMarker == null || ExitMarker.Count() == 0)
                            {
                                ExitMarker = new List<TradeStats>();
                                TradeStats xMarker = new TradeStats(_viewModel.SelectedBasket.Ticker, _viewModel.SelectedBasket.Pair, myElement.ElementDate, myElement.ElementDate, true, _viewModel.LeftPortfolio.TimePeriod);
                                ExitMarker.Add(xMarker);
                            }

                            // Both data sources wrap the EntryMarker and ExitMarker lists, so
                            // later calls skip this block while the sources exist.
                            _viewModel.EntryMarkerDS = new ObservableDataSource<TradeStats>(EntryMarker);
                            _viewModel.ExitMarkerDS = new ObservableDataSource<TradeStats>(ExitMarker);
                        }

                        // The string passed to BindChart tells which caller made the bind. Trade
                        // markers are hidden straight after binding.
                        myBottomChart.BindChart("Make Graph");
                        myBottomChart.HideTradeMarkers();
                    }
                    else
                    {
                        myTopChart.BindChart("MTF Bind");
                        myTopChart.HideTradeMarkers();
                    }
                    // After the first run, a saved bottom height above 10 is restored to row 4 as
                    // a star proportion.
                    if (!isFirstRun && BottomGridHeight > 10)
                    {
                        grdMain.RowDefinitions[4].Height = new GridLength(BottomGridHeight, GridUnitType.Star);
                    }
                }
            }
            // Row 3 is fixed at 25 pixels on every path that reaches the end of the method.
            grdMain.RowDefinitions[3].Height = new GridLength(25, GridUnitType.Pixel);
        }
    }
}
