/*
 * Drives the main view's startup and shutdown, the saving of default settings, and the clicks on
 * heat-map cells. On load, OnViewsLoaded waits for the service locator and the view model, resets
 * the layout through ShowPortfolios, fills the base currency list, waits on the Loading flag, and
 * picks a portfolio and its period settings. SessionWorker_DoWork polls until the view model
 * reports all services ready; unless it was cancelled, SessionWorker_RunWorkerCompleted then loads
 * the map on the dispatcher and marks the view initialized. bw_DoDefaultSavingWork fills unset
 * defaults into the view model and writes them as a string-valued settings section on a thread of
 * its own. Cell_MouseDown turns a left click into a chart or multi-timeframe load, and any other
 * button into a freshly built context menu whose items route to the drill, chart and function
 * handlers.
 */
using CommonServiceLocator;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared.Code;
using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using SectorRotationApp.Application.Settings;
using ErrorEventArgs = SectorRotationApp.Shared.Models.ErrorEventArgs;
using System.Windows.Media.Animation;
using Talrotrolp.TerminalApiEx;
using SectorRotationApp.Application.Desktop;
using System.Windows.Threading;
using System.Windows.Interop;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using Application = System.Windows.Application;
using DataGrid = System.Windows.Controls.DataGrid;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Button = System.Windows.Controls.Button;

namespace SectorRotationApp.Application.Views
{
    /// <summary>
    ///     Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView
    {

        #region Default Properties and Settings

        /// <summary>
        /// Runs as BackgroundWorker work but only starts a separate thread, so the worker finishes
        /// at once while the save goes on in the background and nobody waits for it. The outer
        /// catch covers only creating and starting that thread; failures during the save are caught
        /// inside the thread and only traced.
        /// </summary>
        private void bw_DoDefaultSavingWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                var t = new Thread(() =>
                {
                    try
                    {
                        SettingsProvider<SectorRotationAppSettings> service;
                        // The provider is looked up again on every save, inside the thread, so a
                        // lookup failure lands in the inner catch.
                        service = SettingsProviderLocator.GetProvider<SectorRotationAppSettings>();

                        // Zero, null or empty values count as unset and are replaced with fixed
                        // fallbacks. The fallbacks are written into the view model itself, not
                        // just into the saved section, so the running UI sees them too.
                        if (_viewModel.DefaultUserId == 0) {
                            _viewModel.DefaultUserId = 11632486;
                        }
                        if (string.IsNullOrEmpty(_viewModel.DefaultPortfolioId)) {
                            _viewModel.DefaultPortfolioId = "1";
                        }
                        if (_viewModel.DefaultPeriod == 0) {
                            _viewModel.DefaultPeriod = 3;
                        }
                        // A null currency becomes an empty string, so the section never carries
                        // null for it.
                        if (_viewModel.DefaultCurrency == null) {
                            _viewModel.DefaultCurrency = string.Empty;
                        }
                        if (_viewModel.DefaultSort == 0) {
                            _viewModel.DefaultSort = 1;
                        }

                        // Joins the function names with '|' and then cuts the last character. For
                        // example, ["GPC","DES3"] builds "GPC|DES3|", which is trimmed to
                        // "GPC|DES3". Any() ensures at least one name, so the Substring length is
                        // never negative.
                        string DefaultCharts = string.Empty;
                        if ((_viewModel.TalrotroFunctions != null) && (_viewModel.TalrotroFunctions.Any()))
                        {
                            for (int i = 0; i < _viewModel.TalrotroFunctions.Count(); i++)
                            {
                                DefaultCharts = DefaultCharts + _viewModel.TalrotroFunctions[i] + "|";
                            }
                            DefaultCharts = DefaultCharts.Substring(0, DefaultCharts.Length - 1);   // remove trailing |
                        }
                        else
                        {
                            // With no functions, the eight-entry fallback list is saved and also
                            // split back into the view model, so the right-click context menu
                            // offers the same entries.
                            DefaultCharts = "PICKLIST1 +|PICKLIST2 +|PICKLIST3 +|PICKLIST4 +|GPC|DES3|ANR|EEO";
                            _viewModel.TalrotroFunctions = DefaultCharts.Split('|');
                        }
                        // Keeps sizes from 4 to 30 inclusive; a size of 3 or 31, for example, is
                        // reset to 11.
                        if (_viewModel.DefaultMomentumFontSize < 4 || _viewModel.DefaultMomentumFontSize > 30)
                        {
                            _viewModel.DefaultMomentumFontSize = 11;
                        }

                        // Every value is stored as a string, so booleans become "True" or "False".
                        // Some keys differ from their source property: DefaultMode comes from
                        // IsInTraderMode, DefaultShowLevels from DefaultViewLevels, and
                        // IsLowTfOneMin from OneMinTraderMode. Keep these pairings when renaming.
                        var mySection = new SectorRotationAppSettings()
                        {
                            UserId = _viewModel.DefaultUserId.ToString(),
                            DefaultPortfolioId = _viewModel.DefaultPortfolioId,
                            DefaultPeriod = _viewModel.DefaultPeriod.ToString(),
                            DefaultLabels = _viewModel.DefaultLabels.ToString(),
                            DefaultSort = _viewModel.DefaultSort.ToString(),
                            DefaultCurrency = _viewModel.DefaultCurrency,
                            DefaultCharts = DefaultCharts,
                            DefaultLiquidity = _viewModel.DefaultLiquidity.ToString(),
                            DefaultNumbers = _viewModel.DefaultNumbers.ToString(),
                            DefaultMode = _viewModel.IsInTraderMode.ToString(),
                            DefaultShowLevels = _viewModel.DefaultViewLevels.ToString(),
                            DefaultSortTopCount = _viewModel.DefaultSortTopCount.ToString(),
                            MomentumFontSize = _viewModel.DefaultMomentumFontSize.ToString(),
                            DefaultTradeStyle = _viewModel.DefaultTradeStyle.ToString(),
                            IsShowMtfRow = _viewModel.IsShowMtfRow.ToString(),
                            IsShowMomentum = _viewModel.IsShowMomentum.ToString(),
                            IsShowCurrentPriceLine = _viewModel.IsShowCurrentPriceLine.ToString(),
                            IsLowTfOneMin = _viewModel.OneMinTraderMode.ToString(),
                            IsIndividualInstrumentCalculation = _viewModel.IsIndividualInstrumentCalculation.ToString(),
                            ShowRestorePortfolioButton = _viewModel.ShowRestorePortfolioButton.ToString(),
                            IsDiagnosticLoggingEnabled = _viewModel.IsDiagnosticLoggingEnabled.ToString()
                        };

                        // Logs both the view-model flag and its serialized form, so a mismatch
                        // between them shows up in the trace.
                        Trace.WriteLine($"SETTINGS_MTF Save viewModel={_viewModel.IsShowMtfRow} payloadIsShowMtfRow='{mySection.IsShowMtfRow}'", "INFO");

                        service.Set(mySection);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(string.Format("App Settings bw_DoDefaultSavingWork Persistence Error {0}", ex.Message), "ERROR");
                    }

                });
                t.Start();
            }
            catch (Exception x)
            {
                Trace.WriteLine(string.Format("App Settings bw_DoDefaultSavingWork Persistence Error {0}", x.Message), "ERROR");
            }
        }

        #endregion

        #region Basket Provider

        private void BasketProvider_ErrorOccurred(object sender, ErrorEventArgs e)
        {
        }

        private void BasketProvider_Initialized(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Registers with BlpApi using the Begin/End pattern. The completion callback may arrive
        /// off the UI thread, so EndRegister and everything after it are marshalled onto this
        /// view's dispatcher. If EndRegister throws, _isRegistered is left unchanged and
        /// registrationCompleteCallback never runs; only the exception message is traced.
        /// </summary>
        private void DoRegistration(Action registrationCompleteCallback)
        {
            // Sets the flag before invoking the caller's callback, so the callback already sees
            // the registered state.
            Action internalComplete = () =>
            {
                _isRegistered = true;
                registrationCompleteCallback?.Invoke();
            };

            BlpApi.BeginRegister(ar =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        BlpApi.EndRegister(ar);
                        internalComplete();
                    }
                    catch (Exception x)
                    {
                        Trace.WriteLine(string.Format(x.Message, "Error"));
                    }
                }));

            }, null);
        }
        #endregion

        #region Dispatcher and Window Closing

        /// <summary>
        /// Static handler that resolves the basket, grid-result and search providers from the
        /// service locator and disposes each of them. The ?. only skips null instances. Any
        /// exception, including a failed IDisposable cast, jumps to the catch, and providers after
        /// the failing one are not disposed.
        /// </summary>
        private static void OnDispatcherShutdownStarted(object sender, EventArgs e)
        {
            try
            {
                var provider = (IBasketProvider)ServiceLocator.Current.GetInstance(typeof(IBasketProvider));
                var provider2 = (IGridResultProvider)ServiceLocator.Current.GetInstance(typeof(IGridResultProvider));
                var provider3 = (ISearchProvider)ServiceLocator.Current.GetInstance(typeof(ISearchProvider));
                ((IDisposable)provider)?.Dispose();
                ((IDisposable)provider2)?.Dispose();
                ((IDisposable)provider3)?.Dispose();
            }
            catch (Exception x)
            {
                Trace.WriteLine(string.Format("OnDispatcherShutdownStarted {0}", x.Message), "ERROR");
            }

        }
        #endregion

        #region  Dynamic Grid and Sort Mode, Order etc

        /// <summary>
        /// Delegates straight to OnViewsLoaded, which blocks its thread while it waits.
        /// </summary>
        private void InitializeViews()  // separate out so Settings can be loaded independently of the main view
        {
            OnViewsLoaded();
        }

        private void OnSettingsWindow_Closed(object sender, EventArgs e) // Settings Window closure not main window
        {

        }

        /// <summary>
        /// Waits for services and the view model, then prepares the portfolio view. The waits use
        /// Thread.Sleep, so the calling thread is blocked for up to 35 seconds for the locator and
        /// then up to 5 seconds for the view model. A missing view model after that ends in
        /// InvalidOperationException.
        /// </summary>
        private void OnViewsLoaded()
        {

            Trace.WriteLine(string.Format("STARTUP Views Loaded"), "INFO");
            _viewModel.CompPct = "Environment Loading...";

            var T2 = new Stopwatch();   // should not have to wait more than 35 seconds for talrotro to load once service checks pass
            T2.Start(); 

            // Checks every 100 ms, so about 350 checks at most before the 35000 ms limit ends the
            // loop.
            while (_locator == null && T2.ElapsedMilliseconds < 35000)
            {
                Thread.Sleep(100); // Adding a small delay to avoid a tight loop
            }

            if (_locator != null)
            {
                _viewModel.CompPct = "Services Loaded...";
            }
            else if (_locator == null)
            {
                try
                {
                    // The dialog is sized 500 by 160 and placed at left 100, top 200 before being
                    // shown modally. Only InvalidOperationException is caught here; any other
                    // exception propagates out of OnViewsLoaded.
                    ShowDialogWhenReady(); // this is the talrotro connection to service error dialogue and process retry
                    WaitForErrorMessageServices();
                    ModalDialog.Instance.Width = 500;
                    ModalDialog.Instance.Height = 160;
                    ModalDialog.Instance.Top = 200;
                    ModalDialog.Instance.Left = 100;
                    ModalDialog.Instance.Title = "Talrotro Service Error";
                    ModalDialog.Instance.ShowDialog(new ErrorMessageServices());
                    Trace.WriteLine($"Failed Initialise Services");
                }
                catch (InvalidOperationException ex)
                {
                    Trace.WriteLine("Failed Initialise Services Dialogue Load: " + ex.Message);
                }
            }

            // Restart resets the elapsed time to zero and starts again, so the 5000 ms wait for
            // the view model is measured from here, not from the start of the method.
            T2.Stop();
            T2.Restart();

            while (_viewModel == null && T2.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(100); // Adding a small delay to avoid a tight loop
            }

            T2.Stop();

            if (_viewModel == null)
            {
                throw new InvalidOperationException("MyMap was not initialized within the timeout period.");
            }

            Trace.WriteLine(string.Format("STARTUP Assigning periods"), "INFO");
            _viewModel.AssignPeriods();
            Trace.WriteLine(string.Format($"STARTUP Periods Assigned... ShowPortfolios after Views Loaded"), "INFO");
            // The OnViewsLoaded source makes ShowPortfolios skip stopping the view-model timer and
            // saving the window settings.
            ShowPortfolios(ShowPortfolioSource.OnViewsLoaded);

            lvTabPortfolios.PreviewMouseLeftButtonDown += DragSource_PreviewMouseLeftButtonDown;
            lvTabPortfolios.PreviewMouseMove += DragSource_PreviewMouseMove;
            initialSizeSet = false;

            _viewModel.IsShowResults = false;
            // The wait cursor set here is cleared in SessionWorker_RunWorkerCompleted, but only
            // when portfolios exist by then.
            Mouse.OverrideCursor = Cursors.Wait;
            _viewModel.sw = new Stopwatch();

            _viewModel.BaseCurrencies = new List<Currency> { new Currency("LOCAL CURRENCY", "") };  // Set the default currency to LOCAL CURRENCY or else it will come out as LOCAL and show RED in portfolio tabs as being changed and will impact calcs on load - setting to blank
            // Fifteen currency codes are passed to AddBaseCurrency after the list has been
            // replaced, so repeated loads do not pile up extra LOCAL CURRENCY entries.
            _viewModel.AddBaseCurrency("USD");
            _viewModel.AddBaseCurrency("GBP");
            _viewModel.AddBaseCurrency("EUR");
            _viewModel.AddBaseCurrency("JPY");
            _viewModel.AddBaseCurrency("BRL");
            _viewModel.AddBaseCurrency("CAD");
            _viewModel.AddBaseCurrency("CHF");
            _viewModel.AddBaseCurrency("CNY");
            _viewModel.AddBaseCurrency("DKK");
            _viewModel.AddBaseCurrency("HKD");
            _viewModel.AddBaseCurrency("KRW");
            _viewModel.AddBaseCurrency("TWD");
            _viewModel.AddBaseCurrency("NOK");
            _viewModel.AddBaseCurrency("SEK");
            _viewModel.AddBaseCurrency("SGD");

            // Loading() value will me loaded asynchronously

            var waitCode = new WaitCode();
            // No overall timeout is passed here; waitingTask.Wait() returns only when the polled
            // condition holds or the task fails.
            var waitingTask = waitCode.WaitForVariableAsync(() => Loading == true, 1000); // Poll every 1000ms

            waitingTask.Wait(); // This will block until bool becomes true
                                // wait for bool to become true to initialise certain methods that call the window

            if (_viewModel.Portfolios == null) // check whether portfolios has loaded
            {
                T2.Restart();

                while (_viewModel == null && T2.ElapsedMilliseconds < 15000)
                {
                    Thread.Sleep(100); // Adding a small delay to avoid a tight loop
                }

                T2.Stop();
                Trace.WriteLine("Error 1 Loading Portfolios", "ERROR");
            }

            T2.Stop();

            // A still-null portfolio list after the load wait shows the persistence-service error
            // dialog, with the same size and position as the services dialog above.
            if (_viewModel.Portfolios == null) // check whether portfolios has loaded
            {
                try
                {
                    ShowDialogWhenReady();  // this is the talrotro persistance to service error dialogue and process retry
                    WaitForErrorMessageServices();
                    ModalDialog.Instance.Width = 500;
                    ModalDialog.Instance.Height = 160;
                    ModalDialog.Instance.Top = 200;
                    ModalDialog.Instance.Left = 100;
                    ModalDialog.Instance.Title = "Talrotro Persistence Service Error";
                    ModalDialog.Instance.ShowDialog(new ErrorMessageServices());
                    Trace.WriteLine($"Failed Initialise Portfolios");
                }
                catch (InvalidOperationException ex)
                {
                    Trace.WriteLine("Failed Initialise Portfolios Dialogue Load: " + ex.Message);
                }
            }

            // Falls back to the first portfolio when none is selected. On an empty list
            // FirstOrDefault gives null, and the warning branch at the end runs instead.
            if (_viewModel.Portfolios != null && _viewModel.LeftPortfolio == null)
            {
                Trace.WriteLine(string.Format($"Assigning first portfolio as no poertfolio selected {"Views Loaded"}"), "INFO");
                _viewModel.LeftPortfolio = _viewModel.Portfolios.FirstOrDefault();
            }

            if (_viewModel.LeftPortfolio != null)   // now Initialise what is needed for load scenario
            {
                // Exactly one PeriodEnum match is accepted. Zero matches or duplicates reset the
                // portfolio to period 3 and take the first period-3 entry; for example, a stored
                // TimePeriod of 7 with no matching entry becomes 3.
                var timePeriod = MainViewModel.PeriodEnum.Where(k => k.periodNumber == _viewModel.LeftPortfolio.TimePeriod);

                if (timePeriod != null && timePeriod.Any() && timePeriod.Count() == 1)
                {
                    _viewModel.AlgoSettingsCurrent = timePeriod.FirstOrDefault();
                }
                else
                {
                    _viewModel.LeftPortfolio.TimePeriod = 3;
                    _viewModel.AlgoSettingsCurrent = MainViewModel.PeriodEnum.FirstOrDefault(k => k.periodNumber == 3);
                }

                // FirstOrDefault may still yield null if PeriodEnum has no period-3 entry, so the
                // subscription is guarded.
                if (_viewModel.AlgoSettingsCurrent != null) 
                {
                    // Any property change on the current algo settings marks the portfolio as
                    // changed. Each call adds another subscription to the same object.
                    _viewModel.AlgoSettingsCurrent.PropertyChanged += AlgoSettingsCurrent_PropertyChanged;
                }
            }
            else
            {
                Trace.WriteLine("Views Loaded: no portfolio available for period assignment.", "WARN");
            }
        }

        /// <summary>
        /// Cancelled runs return early with no UI change. When portfolios are null, nothing is
        /// dispatched either, so the wait cursor stays and IsViewInitialized is not set.
        /// </summary>
        private void SessionWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
                return;

            if (_viewModel.Portfolios != null)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Refreshes the items after setting SelectedValue so the currency combo
                    // redraws with the loaded default.
                    cmbDefaultCurrency.SelectedValue = _viewModel.DefaultCurrency;
                    cmbDefaultCurrency.Items.Refresh();

                    _viewModel.IsWorking = false;
                    if (_viewModel.LeftPortfolio != null)
                        _viewModel.SelectedGroup = _viewModel.LeftPortfolio.Group;  // default all 

                    if (_viewModel.Portfolios != null && _viewModel.LeftPortfolio != null)
                    {
                        // With tickers present, the progress animation shows and LoadMap(false,
                        // false) loads them. Without tickers, the status reads "No Tickers..." and
                        // the animation is hidden.
                        if (_viewModel.LeftPortfolio.Tickers != null && _viewModel.LeftPortfolio.Tickers.Any())
                        {
                            progAnimation.Visibility = Visibility.Visible;
                            Trace.WriteLine($"progAnimation.Visibility = Visibility.Visible ={"SessionWorker_RunWorkerCompleted"}", "INFO");
                            _viewModel.CompPct = "Initialising...";
                            Trace.WriteLine(string.Format("Portal Loaded"), "INFO");
                            LoadMap(false, false); // load tickers
                        }
                        else
                        {
                            _viewModel.CompPct = "No Tickers...";
                            progAnimation.Visibility = Visibility.Hidden;
                            Trace.WriteLine(string.Format("Portal Loaded No Tickers Present"), "INFO");
                            _viewModel.IsWorking = false;
                        }

                        _viewModel.SelectedGroup = _viewModel.LeftPortfolio.Group;  // default all 
                        // tabPortfolio_SelectionChanged skips selections until the view is initialized,
                        // so the open tab's list is filled here.
                        _viewModel.TabSource = _viewModel.Portfolios.Where(port => port.Group == _viewModel.LeftPortfolio.Group).ToList();
                    }
                    else
                    {
                        Trace.WriteLine("Error Loading Portfolios", "ERROR");
                    }

                    // These run last so the cursor is restored and the view is marked initialized
                    // only after the tab list and group are set.
                    Mouse.OverrideCursor = null;
                    IsViewInitialized = true;
                    _viewModel.IsViewLoaded = true;
                }));
            }

        }

        /// <summary>
        /// Polls AreAllServicesReady every 100 ms with no timeout. The loop ends only when services
        /// are ready or cancellation is requested; cancellation sets e.Cancel, which makes
        /// RunWorkerCompleted return early.
        /// </summary>
        private void SessionWorker_DoWork(object sender, DoWorkEventArgs e)
        {

            while (!_viewModel.AreAllServicesReady)
            {
                if (_sessionWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Cancelling lets SessionWorker_DoWork see CancellationPending within about 100 ms and
        /// stop its polling loop.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_sessionWorker != null)
            {
                // Cancel the background worker if it's running
                _sessionWorker.CancelAsync();
                _sessionWorker.Dispose();
            }
        }

        #endregion

        #region Portfolio, Config, Portal, Header 

        /// <summary>
        /// Resets the main view to its portfolio-list layout. Callers other than OnViewsLoaded also
        /// stop the view-model timer and, if the timer has not started, save the window settings in
        /// the background.
        /// </summary>
        private void ShowPortfolios(ShowPortfolioSource source)
        {
            // Spins without sleeping or a timeout until _viewModel is set, holding the calling
            // thread busy meanwhile.
            do
            {
            } while (_viewModel == null);

            if (source != ShowPortfolioSource.OnViewsLoaded)
            {
                _viewModel.StopTimer(nameof(ShowPortfolios), true);

                if (!_viewModel.timerStarted)
                {
                    BackgroundSaveWindowSettings();
                }
            }

            // IsWorking is raised around the IsRelative reset and dropped right after; the same
            // sequence repeats further down.
            _viewModel.IsWorking = true;

            if (_viewModel.LeftPortfolio != null)
            {
                _viewModel.LeftPortfolio.IsRelative = false;
            }

            _viewModel.IsWorking = false;

            if ( _viewModel.LeftPortfolio != null && lvTabPortfolios != null)
            {
                lvTabPortfolios.ScrollIntoView(_viewModel.LeftPortfolio);
            }
            
            // Both slider thumbs share one opaque blue-grey brush.
            var brush1 = new SolidColorBrush(Color.FromArgb(255, 96, 125, 139));
            _viewModel.ThumbBrush1 = brush1;
            _viewModel.ThumbBrush2 = brush1;

            if (grdSettings != null)
            {
                grdSettings.Visibility = Visibility.Visible;   // always gets hidden on a show portfolios go back or mode change
            }

            _viewModel.portfolioHasChanged = true;

            // These row heights are overwritten by the second block below in the same call. The
            // final layout is row 0 at 75 px, rows 1 to 4 at zero, and row 5 taking all remaining
            // space. Both blocks need grdMain to have at least six row definitions.
            if (grdMain != null)
            {
                grdMain.RowDefinitions[1].Height = new GridLength(25, GridUnitType.Pixel);
                grdMain.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                grdMain.RowDefinitions[3].Height = new GridLength(25, GridUnitType.Pixel);
                grdMain.RowDefinitions[4].Height = new GridLength(1, GridUnitType.Star);
                grdMain.RowDefinitions[5].Height = new GridLength(0, GridUnitType.Pixel);
            }

            // Puts the multi-timeframe panel in front when that mode is on, otherwise the bottom
            // chart.
            if (_viewModel.UseMTFNotChart && brdMultiTimeFrame != null)
            {
                SetZindexHighest(brdMultiTimeFrame.Name);
            }
            else if (brdBottomChart != null)
            {
                SetZindexHighest(brdBottomChart.Name);
            }

            if (leftButton != null)
            {
                leftButton.Visibility = Visibility.Visible;
            }
            if (ToggleSettings != null)
            {
                ToggleSettings.Visibility = Visibility.Visible;
            }
            if (txtSettings != null)
            {
                txtSettings.Text = "Reset";
            }
            // ToggleSettings is later given the "Expand" tooltip and hidden, so its final state is
            // hidden with "Expand".
            if (ToggleSettings != null)
            {
                ToggleSettings.ToolTip = "Collapse";
            }
            if (grdDefaults != null)
            {
                grdDefaults.Visibility = Visibility.Hidden;
            }
            if (btnSettings != null)
            {
                btnSettings.ToolTip = "Admin Default Settings";
            }
            if (ToggleChartLeft != null)
            {
                ToggleChartLeft.Visibility = Visibility.Hidden;
            }
            if (txtTopChart != null)
            {
                txtTopChart.Visibility = Visibility.Collapsed;
                txtTopChart.Text = string.Empty;
            }
            if (txtMainGrid != null)
            {
                txtMainGrid.Visibility = Visibility.Visible;
            }
            if (grdTopChart != null)
            {
                grdTopChart.Visibility = Visibility.Hidden;
            }

            if (grdMain != null)
            {
                grdMain.RowDefinitions[0].Height = new GridLength(75, GridUnitType.Pixel);
                grdMain.RowDefinitions[1].Height = new GridLength(0, GridUnitType.Pixel);
                grdMain.RowDefinitions[2].Height = new GridLength(0, GridUnitType.Star);
                grdMain.RowDefinitions[3].Height = new GridLength(0, GridUnitType.Pixel);
                grdMain.RowDefinitions[4].Height = new GridLength(0, GridUnitType.Star);
                grdMain.RowDefinitions[5].Height = new GridLength(1, GridUnitType.Star);
            }
            if (grdSliders != null)
            {
                grdSliders.Visibility = Visibility.Hidden;
            }
            if (ToggleSettings != null)
            {
                ToggleSettings.ToolTip = "Expand";
            }
            if (ToggleSettings != null)
            {
                ToggleSettings.Visibility = Visibility.Hidden;      // only turned on when main window is in base view
            }

            // Repeats the IsRelative reset after the layout change; portfolioHasChanged is set
            // again, so the next build recalculates.
            _viewModel.IsWorking = true;

            if (_viewModel.LeftPortfolio != null)
            {
                _viewModel.LeftPortfolio.IsRelative = false;
            }

            _viewModel.IsWorking = false;
            _viewModel.portfolioHasChanged = true;
            _viewModel.IsShowPortfolios = true;
            if (progAnimation != null)
            {
                // Hides the progress animation, which SessionWorker_RunWorkerCompleted may show
                // again when it starts loading tickers.
                progAnimation.Visibility = Visibility.Hidden; // turn off the initialisation
            }
            Trace.WriteLine($"Show Portfolios {source}", "INFO");
        }

        private void AlgoSettingsCurrent_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _viewModel.portfolioHasChanged = true; // property indicates that a new get ranks and build is required            
        }

        #endregion
        #region Grid View etc

        private void DisplayNotification(string message)
        {
        }

        #endregion
        #region Button Clicks, Menu Items 

        /// <summary>
        /// Outside the designer, spins without sleeping until _locator is set, repeatedly setting
        /// the loading text, then shows the wait cursor. The click handler does not return until
        /// the locator exists.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.sw = new Stopwatch();

            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                while (_locator == null)
                {
                    if (_viewModel != null)
                    {
                        _viewModel.CompPct = "Environment Loading...";
                    }
                }
                Mouse.OverrideCursor = Cursors.Wait;
            }
        }

        /// <summary>
        /// Handles a click on a heat-map cell Grid. The direct cast throws if the sender is not a
        /// Grid. The cell's data must be exactly a HeatMapElement, since subclasses fail the
        /// GetType comparison. The basket is found by matching both Ticker and Pair.
        /// </summary>
        private void Cell_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Grid grd = (Grid)sender;
            // gridName decides below which grid a left click came from; "Left" selects the
            // multi-timeframe path.
            gridName = grd.Name; // this is used to ensure correct open series of timeframe charts and clicked on element same

            if ((grd.DataContext != null) && (grd.DataContext.GetType() == typeof(HeatMapElement)) && (sender.GetType() == typeof(Grid)))
            {
                HeatMapElement hme = (HeatMapElement)grd.DataContext; // the objects inside the items control
                _viewModel.SelectedTimeFrame = hme.timePeriod; // set the time frame of the heatmap element clicked on as the selected time frame - this is used to find the correct element in the time series
                isManualChart = true;   // to ensure the NumberofCandlesBack is correct
                isManualLpadCall = true;
                _viewModel.SelectedBasket = _viewModel.baskets.FirstOrDefault(k => k.Ticker == hme.Ticker && k.Pair == hme.Pair);     // set the selected basket

                if (_viewModel.SelectedBasket != null)
                {
                    if (hme.Ticker != _viewModel.SelectedBasket.Ticker || hme.Pair != _viewModel.SelectedBasket.Pair)
                    {
                        if (_viewModel.NumberOfCandlesBack > 0 && myBottomChart != null)
                        {
                            // Takes the date of the element NumberOfCandlesBack positions from the
                            // end. For example, with 100 elements shown and 20 candles back, it
                            // reads element 80. The result must be greater than zero, so an index
                            // of 0 or below is never read.
                            int currentElementsShown = myBottomChart.SelectedElements.Count();
                            if (currentElementsShown - _viewModel.NumberOfCandlesBack > 0)
                            {
                                NumberOfCandlesBackDate = myBottomChart.SelectedElements[currentElementsShown - _viewModel.NumberOfCandlesBack].ElementDate;
                            }
                        }
                    }
                }

                // Only the left button loads charts; any other button, including the middle one,
                // falls through to the context-menu branch.
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    // The multi-timeframe path syncs the grids and sets component properties
                    // before LoadTimeFrames, which reads the selected time frame set above.
                    if (_viewModel.UseMTFNotChart && gridName == "Left")
                    {
                        SyncGridsWithPortfolios();
                        SetComponentProperties();
                        isManualMTF = true; // handle the MTF clicking chart
                        LoadTimeFrames(); // based on HME assign SecurityEntry
                    }
                    else
                    {
                        if (sender.GetType() == typeof(Grid))
                        {
                            isManualLpadCall = true;                            
                            if (_viewModel.SelectedBasket != null)
                            {
                                StartCharting("Cell_MouseDown");
                            }                            
                        }
                        SetComponentProperties();
                    }
                }
                else
                {
                    
                    // Right mouse button is pressed
                    try
                    {
                        if (sender is Grid grid)
                        {
                            // The menu is rebuilt on every non-left click and assigned at Normal
                            // dispatcher priority. The four fixed items carry the grid name as a
                            // string, and the function items carry their int index.
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                var contextMenu = new ContextMenu();

                                AddMenuItem(contextMenu, "RPro Chart", grid.Name, Graph_Click);
                                AddMenuItem(contextMenu, "View Multiple Timeframes (MTF)", grid.Name, TimeFrame_Click);
                                AddMenuItem(contextMenu, "Drill Down", grid.Name, Drill_Click);
                                AddMenuItem(contextMenu, "Get Members", grid.Name, DrillStock_Click);

                                if (_viewModel.TalrotroFunctions != null)
                                {
                                    for (int i = 0; i < _viewModel.TalrotroFunctions.Length; i++)
                                    {
                                        var menuItemHeader = _viewModel.TalrotroFunctions[i];
                                        // The index is the CommandParameter, so Api1_Click finds
                                        // the function by its position in TalrotroFunctions.
                                        AddTalrotroMenuItem(contextMenu, menuItemHeader, i); // i represents index of each picklist
                                    }
                                }

                                grid.ContextMenu = contextMenu;
                            }), System.Windows.Threading.DispatcherPriority.Normal);                        

                        }
                    }
                    catch (Exception x)
                    {
                        Trace.WriteLine("Error creating context menu: " + x.Message, "ERROR");
                    }
                }
            }
        }

        /// <summary>
        /// The CommandParameter set here is what Drill_Click casts back to a string.
        /// </summary>
        private void AddMenuItem(ContextMenu menu, string header, object commandParam, RoutedEventHandler clickHandler)
        {
            var menuItem = new MenuItem { Header = header, CommandParameter = commandParam, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
            menuItem.Click += clickHandler;
            menu.Items.Add(menuItem);
        }

        /// <summary>
        /// The index is boxed as an int CommandParameter; a handler must not read it as a string.
        /// </summary>
        private void AddTalrotroMenuItem(ContextMenu menu, string header, int index)
        {
            var menuItem = new MenuItem { Header = header, CommandParameter = index, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
            menuItem.Click += Api1_Click;
            menu.Items.Add(menuItem);
        }
        
        private void DrillDown(string ticker)
        {
            _viewModel.GetSectorConstituents(ticker);
        }

        private void DrillStockDown(string ticker)
        {
            _viewModel.GetStockConstituents(ticker);
        }

        /// <summary>
        /// Needs a selected basket, otherwise it returns without changes. A non-empty string
        /// CommandParameter replaces gridName before the grids are synced, and the progress display
        /// is shown before the constituent request starts.
        /// </summary>
        private void Drill_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.SelectedBasket == null)
                return;
            isManualLpadCall = true;
            mi = (MenuItem)sender;

            if (mi != null)
            {
                string grd = (string)mi.CommandParameter;

                if (!string.IsNullOrEmpty(grd))
                {
                    gridName = grd;
                }
            }

            SyncGridsWithPortfolios();
            _viewModel.CompPct = "Getting Members";
            _viewModel.IsWorking = true;
            Trace.WriteLine(string.Format($"progAnimation.Visibility = Visibility.Visible ={"Drill"}"), "INFO"); // change of animation on first initialisation only
            progAnimation.Visibility = Visibility.Visible;
            DrillDown(_viewModel.SelectedBasket.Ticker);

        }

        /// <summary>
        /// IsBreadth is true only while the breadth chart is built; if an exception occurs before
        /// the last line, it stays true. Each BreadthList date yields three elements, so 10 dates
        /// give 30 chart elements.
        /// </summary>
        private void GetBreadth_Click(object sender, RoutedEventArgs e)
        {
            IsBreadth = true;
            _viewModel.CalcBreadth();
            MakeGraph();
            // The bottom chart then shows the breadth: per date a blue, a red and a pale bar, the
            // up, down and grey row counts, each drawn from its count (Open) down to 0 (Close).
            _viewModel.SelectedElements = _viewModel.BreadthList.SelectMany(k => new[] { new HeatMapElement { ElementDate = k.Date, Open = k.Bullish, IsGain = true },
                new HeatMapElement { ElementDate = k.Date, Open = k.Bearish }, new HeatMapElement { ElementDate = k.Date, Open = k.Grey, IsGrey = true, BackColour = 245 } }).ToList();
            // Clearing AlgoSettingsCurrent on the chart keeps the breadth bars from being drawn
            // with the portfolio's period settings.
            myBottomChart.AlgoSettingsCurrent = null;
            // Brings the bottom chart and its title in front of the multi-timeframe panel, whichever
            // grid was hovered last.
            SetZindexHighest(brdBottomChart.Name);
            myBottomChart.BindChart("Breadth");
            // Needs a PeriodEnum entry for the portfolio's TimePeriod; with none, FirstOrDefault
            // gives null and the property access throws.
            var pd = MainViewModel.PeriodEnum.Where(k => k.periodNumber == _viewModel.LeftPortfolio.TimePeriod).FirstOrDefault().periodShortName;
            string rightHeader = "BREADTH OF " + _viewModel.LeftPortfolio.Name;
            // For example, a portfolio "Tech" with period "D", absolute mode and base currency
            // "USD" gives "BREADTH OF Tech D Absolute  in USD". The empty benchmark leaves a
            // double space.
            txtRightChart.Text = rightHeader + " " + pd + " " + (_viewModel.LeftPortfolio.IsRelative ? "Relative" : "Absolute") + " " + (_viewModel.LeftPortfolio.IsRelative ? _viewModel.LeftPortfolio.Benchmark : string.Empty) + " " + (!string.IsNullOrEmpty(_viewModel.LeftPortfolio.BaseCurrency) ? "in " + _viewModel.LeftPortfolio.BaseCurrency : string.Empty);
            IsBreadth = false;
        }

        #endregion
    }
}
