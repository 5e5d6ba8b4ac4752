/*
 * Handles the main window's lifecycle, launches terminal functions, and loads and saves the window
 * layout and user defaults. MainViewLoaded starts the session worker. SetInitialSizeAndLocation
 * and SaveWindowSizeAndLocation share one comma-separated grid-height string format.
 * SetInitialDefaults fills the view model from stored settings, falling back to a default for each
 * one. Menu commands index into TalrotroFunctions and run through ExecuteApiCall, which registers
 * first whenever _isRegistered is false; BlpApi_Disconnected clears that flag. Closing the window
 * needs a confirmed dialog, then saves portfolios and defaults; SaveDefaults also runs when
 * IsShowMtfRow changes outside loading.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using Microsoft.Win32;
using SectorRotationApp.Application.Desktop;
using SectorRotationApp.Application.Settings;
using SectorRotationApp.Code;
using SectorRotationApp.Controls.DynamicGrid;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Providers;
using SectorRotationApp.Shared;
using Unity;
using SectorRotationApp.Shared.Code;
using SectorRotationApp.Shared.Models;
using SectorRotationApp.Controls;
using Talrotrolp.TerminalApiEx;
using System.Data;
using System.Data.SQLite;
using SectorRotationApp.DynamicDataDisplay;
using SectorRotationApp.DynamicDataDisplay.DataSources;
using System.Text;
using System.Text.RegularExpressions;
using Talrotrolp.TerminalApiEx.Charts;
using System.Windows.Media.Animation;
using System.Collections;
using System.Xml.Schema;

// Suppress stylecop warning CA1304 - The behavior of System.String.ToLower() could vary based on the current users locale settings.
// We're not interested in localisation at the moment and we're willing to take the performance hit to simplify the code.

[module: SuppressMessage("Globalization", "CA1304:SpecifyCultureInfo", Scope = "member", Target = "SectorRotationApp.Adc.Views.Parameters.Adc.TickerInformationBoxNoMouseEvents.#warningHyperlink_RequestNavigate(System.Object,System.Windows.Navigation.RequestNavigateEventArgs)", MessageId = "System.String.ToLower()")]
namespace SectorRotationApp.Application.Views
{
    /// <summary>
    /// Represents the main view.
    /// </summary>
    public partial class MainView
    {
        /// <summary>
        /// Starts charting at most once per chartReadyState reset, once more than 32 heat map
        /// elements are visible. The flag is set before StartCharting so later calls take the
        /// waiting branch. The state object is cast directly to Basket, so any other type throws
        /// InvalidCastException.
        /// </summary>
        private void CheckChartStatus(object State)
        {
            var value = (Basket)State;
            var HMEs = _viewModel.VisibleHeatMapElements.Where(elements => elements.Ticker == value.Ticker && elements.Pair == value.Pair).OrderByDescending(elements => elements.ElementDate).OrderBy(k=>k.ElementDate);
            // Strictly greater than 32, so 33 visible elements with chartReadyState false start
            // charting, while exactly 32 only logs the wait message.
            if (_viewModel.VisibleHeatMapElements.Count() > 32 && chartReadyState == false)
            {
                chartReadyState = true;
                gridName = "Left";
                StartCharting("CheckChartStatus");
                Trace.WriteLine("Starting charting");
            }
            else
            {
                Trace.WriteLine("Waiting for HMEs to start charting");
            }
        }

        /// <summary>
        /// Raised off the UI thread as well, so every UI change is queued through
        /// Dispatcher.BeginInvoke rather than touching controls directly.
        /// </summary>
        private void MyMap_StartSort(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                _viewModel.CompPct = "Sorting...";
                progAnimation.Visibility = Visibility.Visible;
                Trace.WriteLine($"progAnimation.Visibility = Visibility.Visible Start Sort {_viewModel.sw.Elapsed}", "INFO");
                // The exact-type comparison means a subclass of SortParameters would not match
                // here, unlike an is check.
                if (sender.GetType() == typeof(SortParameters))
                {
                    var item2 = sender as SortParameters;
                    // Any value of IsleftGrid, true or false, copies the sort date; only a null
                    // value skips it.
                    if (item2.IsleftGrid.HasValue)
                    {
                        gridHeatMap.sortDate = item2.SortDate;
                    }
                }
            }));
            
        }

        private void BlpApi_Disconnected(object sender, EventArgs e)
        {
            // With the flag cleared, the next ExecuteApiCall goes through DoRegistration instead
            // of running the operation straight away.
            _isRegistered = false;
            Trace.WriteLine($"BLP API DISCONNECTED {e.ToString()}", "WARNING");
        }

        /// <summary>
        /// Shows the same insufficient-data dialog as FireInsufficientDialogue; an
        /// InvalidOperationException from showing it is logged instead of propagating.
        /// </summary>
        private void OnAnotherUnhandledExcception(object sender)
        {
            try
            {
                // ModalDialog.Instance is one shared dialog that other callers, such as
                // OnHostWindowClosing, size differently, so its size limits are cleared before
                // each use.
                ModalDialog.Instance.ClearMaxHeight();
                ModalDialog.Instance.ClearMaxWidth();
                ModalDialog.Instance.ClearMinHeight();
                ModalDialog.Instance.ClearMinWidth();
                ModalDialog.Instance.Title = "Insufficient Data Allowance";
                ModalDialog.Instance.ShowDialog(new NoValidDataMessageDialog());
            }
            catch (InvalidOperationException ex)
            {
                Trace.WriteLine($"OnAnotherUnhandledExcception {ex.Message}", "ERROR");
            }
        }

        /// <summary>
        /// Same dialog and error handling as OnAnotherUnhandledExcception; the string argument is
        /// not used.
        /// </summary>
        private void FireInsufficientDialogue(string sender)
        {
            try
            {
                ModalDialog.Instance.ClearMaxHeight();
                ModalDialog.Instance.ClearMaxWidth();
                ModalDialog.Instance.ClearMinHeight();
                ModalDialog.Instance.ClearMinWidth();
                ModalDialog.Instance.Title = "Insufficient Data Allowance";
                ModalDialog.Instance.ShowDialog(new NoValidDataMessageDialog());
            }
            catch (InvalidOperationException ex)
            {
                Trace.WriteLine($"OnAnotherUnhandledExcception {ex.Message}", "ERROR");
            }
        }

        /// <summary>
        /// Logs a UI-thread exception and marks it handled, which stops WPF from applying its
        /// default handling that shuts the application down.
        /// </summary>
        private void OnUnhandledExcception(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Serialises logging so that concurrent exceptions do not interleave their message and
            // stack trace lines.
            lock (errorlock)
            {
                Trace.WriteLine($"Dispatcher Unhandled Exception {e.Exception}", "ERROR");
                Trace.WriteLine("Dispatcher Unhandled Exception: " + e.Exception.Message);
                Trace.WriteLine("Dispatcher Unhandled Exception: " + e.Exception.StackTrace);

                // Only the first level of inner exception is logged; deeper inner exceptions
                // appear only in the full ToString output on the first line.
                if (e.Exception.InnerException != null)
                {
                    Trace.WriteLine("Dispatcher Unhandled Exceptionn: " + e.Exception.InnerException.Message);
                    Trace.WriteLine("Dispatcher Unhandled Exception: " + e.Exception.InnerException.StackTrace);
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks the visual tree depth first and yields every descendant of type T, excluding
        /// depObj itself. Matching elements are still searched, so a T nested inside another T is
        /// returned after its parent. A null root yields nothing.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj == null) yield break;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                DependencyObject ithChild = VisualTreeHelper.GetChild(depObj, i);
                if (ithChild == null) continue;
                if (ithChild is T t) yield return t;
                foreach (T childOfChild in FindVisualChildren<T>(ithChild)) yield return childOfChild;
            }
        }
        
        /// <summary>
        /// The session work runs on a BackgroundWorker so it does not block the UI thread while the
        /// view loads; cancellation is enabled so the worker can be stopped later.
        /// </summary>
        private void MainViewLoaded(object sender, RoutedEventArgs e)
        {
            Trace.WriteLine("STARTUP Providers Loading");
            _sessionWorker = new BackgroundWorker();
            _sessionWorker.DoWork += SessionWorker_DoWork;
            _sessionWorker.RunWorkerCompleted += SessionWorker_RunWorkerCompleted;
            _sessionWorker.WorkerSupportsCancellation = true;
            _sessionWorker.RunWorkerAsync();

            myBottomChart.ChartScrolled += myGraph_ChartScrolled;
            isManualLpadCall = false;

        }


        private void Current_ComponentChanged(object args)
        {
        }

        /// <summary>
        /// Builds a fixed two-entry property list. If adding fails, the exception is logged and
        /// whatever was added so far is returned.
        /// </summary>
        private List<BlpProperty> GetCreationProperties()
        {
            var properties = new List<BlpProperty>();

            try
            {
                properties.Add(new BlpProperty("ChartId", 1));
                properties.Add(new BlpProperty("PrimarySecurity", "MSFT US Equity"));
            }
            catch (Exception)
            {
                Trace.WriteLine("Dodgy Chart Properties");
            }
            return properties;
        }


        private void GetAllChartProperies()
        {
        }

        /// <summary>
        /// Maps an integer timeframe code onto the chart's periodicity. For example, the H4 value
        /// gives FourHours, while any code with no matching case, such as an out-of-range number,
        /// keeps the Daily default.
        /// </summary>
        public static ChartPeriodicity TalrotroTfFromRpro(int InputTf)
        {
            var ChartTfToUse = TalrotroTimeFrames.Daily;

            switch (InputTf)
            {
                case (int)SectorRotationApp.Shared.Models.TimeFrameDisplayNameEnum.M1:
                    ChartTfToUse = TalrotroTimeFrames.OneMinute;
                    break;
                case (int)SectorRotationApp.Shared.Models.TimeFrameDisplayNameEnum.M3:
                    ChartTfToUse = TalrotroTimeFrames.ThreeMinutes;
                    break;
                case (int)SectorRotationApp.Shared.Models.TimeFrameDisplayNameEnum.M5:
                    ChartTfToUse = TalrotroTimeFrames.FiveMinutes;
                    break;
                case (int)SectorRotationApp.Shared.Models.TimeFrameDisplayNameEnum.M10:
                    ChartTfToUse = TalrotroTimeFrames.TenMinutes;
                    break;
                case (int)SectorRotationApp.Shared.Models.TimeFrameDisplayNameEnum.M15:
                    ChartTfToUse = TalrotroTimeFrames.FifteenMinutes;
                    break;
                case (int)SectorRotationApp.Shared.Models.TimeFrameDisplayNameEnum.M30:
                    ChartTfToUse = TalrotroTimeFrames.ThirtyMinutes;
                    break;
                case (int)SectorRotationApp.Shared.Models.TimeFrameDisplayNameEnum.H1:
                    ChartTfToUse = TalrotroTimeFrames.OneHour;
                    break;
                case (int)SectorRotationApp.Shared.Models.TimeFrameDisplayNameEnum.H4:
                    ChartTfToUse = TalrotroTimeFrames.FourHours;
                    break;
                case (int)SectorRotationApp.Shared.Models.TimeFrameDisplayNameEnum.D:
                    ChartTfToUse = TalrotroTimeFrames.Daily;
                    break;
                case (int)SectorRotationApp.Shared.Models.TimeFrameDisplayNameEnum.W:
                    ChartTfToUse = TalrotroTimeFrames.Weekly;
                    break;
                case (int)SectorRotationApp.Shared.Models.TimeFrameDisplayNameEnum.M:
                    ChartTfToUse = TalrotroTimeFrames.Monthly;
                    break;
              }
            return ChartTfToUse;
        }

        private void SetComponentProperties()
        {
            // Only marks the next terminal call as manually triggered; no properties are set here.
            isManualLpadCall = true;
        }

        /// <summary>
        /// Wraps the operation so that any exception it throws is logged rather than propagated. It
        /// runs at once on the calling thread when already registered; otherwise the wrapped
        /// operation is handed to DoRegistration as its continuation.
        /// </summary>
        private void ExecuteApiCall(Action operation)
        {
            Action DoOperation = new Action(() =>
            {
                try
                {
                    operation();
                }
                catch (Exception message)
                {
                    Trace.WriteLine(message.Message, "Error");
                }
            });

            if (_isRegistered)
            {
                DoOperation();
            }
            else
            {
                DoRegistration(new Action(() => DoOperation()));
            }
        }


        /// <summary>
        /// Apis the 1_ click.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">E</param>
        public void Api1_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's CommandParameter is an index into TalrotroFunctions; a parameter
            // that does not parse as an integer makes the click do nothing.
            int commandNumber = 0;
            isManualLpadCall = true;
            if (int.TryParse(((MenuItem)sender).CommandParameter.ToString(), out commandNumber))
            {
                // Entries containing "+", such as the PICKLIST defaults, are added to a list
                // through AddToList instead of being run as terminal functions.
                if (_viewModel.TalrotroFunctions[commandNumber].Contains("+") == true)
                {
                    AddToList(_viewModel.TalrotroFunctions[commandNumber]);
                    return;
                }
                ExecuteApiCall(new Action(() =>
                {
                    var securities = new List<string>();
                    // The selected basket's ticker goes in only when the converted ticker is
                    // non-empty; in relative mode the left portfolio's benchmark is added as a
                    // second security.
                    if(string.IsNullOrEmpty(SectorRotationApp.Shared.Code.Helpers.ChangeSuffix(_viewModel.SelectedBasket.Ticker))==false)
                    securities.Add(SectorRotationApp.Shared.Code.Helpers.ChangeSuffix(_viewModel.SelectedBasket.Ticker));
                    if (_viewModel.LeftPortfolio.IsRelative)
                        securities.Add(SectorRotationApp.Shared.Code.Helpers.ChangeSuffix(_viewModel.LeftPortfolio.Benchmark));

                    var properties = new List<BlpProperty>();
                            // Starts the function asynchronously; the completion callback marshals
                            // to the UI thread to call EndRunFunction, and any error it raises is
                            // logged there, apart from the wrapper in ExecuteApiCall.
                            BlpTerminal.BeginRunFunction(_viewModel.TalrotroFunctions[commandNumber], "1", securities, properties, "", ar =>
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    try
                                    {
                                        BlpTerminal.EndRunFunction(ar);
                                    }
                                    catch (Exception ex)
                                    {
                                        Trace.WriteLine(ex.Message, "Error");
                                    }
                                }));
                            }, null);
                }));
            }
        }

        
        private void SetPropertyStatusUpdate(IAsyncResult asyncResult)
        {
        }

   

        /// <summary>
        /// Ordinal is one-based, so the editor with Ordinal 1 writes TalrotroFunctions[0]; the text
        /// is upper-cased before storing.
        /// </summary>
        private void Update_Array_Click(object sender, EventArgs e)
        {
            if (IsViewInitialized == true)
            {
                var s = (SectorRotationApp.Controls.ClickToEditTextBoxControl)sender;
                _viewModel.TalrotroFunctions[s.Ordinal - 1] = s.Text.ToUpper();
                // Assigns the same array back so that the change passes through the property's
                // setter; changing one element alone does not go through the setter.
                _viewModel.TalrotroFunctions = _viewModel.TalrotroFunctions;
            }
        }

        /// <summary>
        /// Runs only once the view is initialised. Closing goes ahead only when the dialog returns
        /// true; false or null cancels the close, and nothing is saved.
        /// </summary>
        public void OnHostWindowClosing(object sender, CancelEventArgs e)
        {
            if (!IsViewInitialized)
            {
                return;
            }
            
            var closeDlg = new ClosingDialog();
            
            ModalDialog.Instance.Title = "Shutting Down";
            ModalDialog.Instance.ClearMaxHeight();
            ModalDialog.Instance.ClearMaxWidth();
            ModalDialog.Instance.ClearMinHeight();
            ModalDialog.Instance.ClearMinWidth();
            // Fixed 650 by 250 size for the shutdown dialog, set after the limits are cleared so
            // that leftover limits do not constrain it.
            ModalDialog.Instance.Width = 650;
            ModalDialog.Instance.Height = 250;
            
            var result = ModalDialog.Instance.ShowDialog(closeDlg);

            // Capture any current changes made to the model and control state into settngs when
            // the main window is closing.
            if (result != true)
            {
                e.Cancel = true;
                return;
            }
            
            // Portfolios are saved before the defaults; SaveDefaults returns at once because its
            // work runs on a background worker.
            OnSavePortfoliosNow("On Close", new EventArgs());

            SaveDefaults();
        }


        public void OnHostWindowClosed(object sender, EventArgs e)
        {
            if (!IsViewInitialized)
            {
                return;
            }
        }


        /// <summary>
        /// Waits up to 20 seconds for the stored window settings, then restores position, size and
        /// the relative heights of grid rows 2 and 4. Any failure is logged, and whatever was
        /// applied before it stays.
        /// </summary>
        private void SetInitialSizeAndLocation()
        {
            try
            {
                var oParameters = SettingsProviderLocator.GetProvider<WindowSettings>().Get(TimeSpan.FromSeconds(20));
                if (oParameters != null)
                {
                    // Position and size are restored only when the stored height is finite and
                    // non-zero and the app is not embedded in the host terminal.
                    if (!(double.IsInfinity(oParameters.Height) || oParameters.Height == 0.0) && !BlpEnvironment.IsEmbedded)
                    {
                        AppPortalChrome.SetInitialLocation(this, new Point(oParameters.Left, oParameters.Top));
                        AppPortalChrome.SetInitialSize(this, new Size(oParameters.Width, oParameters.Height));
                    }

                    firstShow = oParameters.FirstShow;

                    if (firstShow == true)
                    {
                        grdMain.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                        grdMain.RowDefinitions[4].Height = new GridLength(1, GridUnitType.Star);
                    }

                    if (!string.IsNullOrEmpty(oParameters.GridHeights))
                    {
                        // This is the string's character count, not its number of fields. A string
                        // longer than one character but with fewer than six fields throws on the
                        // index below, and the outer catch logs it.
                        var GridHeightsC = oParameters.GridHeights.Length;
                        if (GridHeightsC >1)
                        {
                            // The string comes from SaveWindowSizeAndLocation: the total grid
                            // height first, then each row's height, so field 3 is row 2 and field
                            // 5 is row 4. For example, "600,0,40,280.5,5,270.25" gives Top 280 and
                            // Bottom 270 after the fractional part is dropped.
                            var GridHeights = oParameters.GridHeights.Split(',');
                            TopGridHeight = int.Parse(GridHeights[3].Split('.')[0]);
                            BottomGridHeight = int.Parse(GridHeights[5].Split('.')[0]);

                            // A top height under 10 is treated as collapsed, and both rows are
                            // reset to equal star sizes; otherwise the saved pixel heights become
                            // star weights, such as 280:270.
                            if(TopGridHeight < 10)
                            {
                                grdMain.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                                grdMain.RowDefinitions[4].Height = new GridLength(1, GridUnitType.Star);
                            }
                            else
                            {
                                grdMain.RowDefinitions[2].Height = new GridLength(TopGridHeight, GridUnitType.Star);
                                grdMain.RowDefinitions[4].Height = new GridLength(BottomGridHeight, GridUnitType.Star);
                            }
                        }
                        else
                        {
                            grdMain.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                            grdMain.RowDefinitions[4].Height = new GridLength(1, GridUnitType.Star);
                        }
                    }

                    // Applied again after the saved heights so that a first show always ends with
                    // equal rows, whatever was stored.
                    if (firstShow == true)
                    {
                        grdMain.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                        grdMain.RowDefinitions[4].Height = new GridLength(1, GridUnitType.Star);
                    }
                    // ActualHeight reflects the last layout pass, so this log may show the old
                    // heights rather than the ones just assigned.
                    Trace.WriteLine("Grid heights set Top " + grdMain.RowDefinitions[2].ActualHeight.ToString() + " Bottom " + grdMain.RowDefinitions[4].ActualHeight.ToString());
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("MainView.SetInitialSizeAndLocation() raised an exception: " + ex.ToString(), "ERROR");
            }
        }

        /// <summary>
        /// Reads the layout on the UI thread, then writes the settings on a separate thread so the
        /// provider's Set call does not block the UI.
        /// </summary>
        private void SaveWindowSizeAndLocation()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                var size = AppPortalChrome.GetWindowSize(this);
                var location = AppPortalChrome.GetWindowPosition(this);

                // Builds the string that SetInitialSizeAndLocation parses: the grid's total
                // height, then every row's ActualHeight, each followed by a comma. The final
                // trailing comma is removed below.
                StringBuilder sb = new StringBuilder((grdMain.ActualHeight).ToString());
                    sb.Append(",");
                foreach (var element in grdMain.RowDefinitions)
                {
                    sb.Append(element.ActualHeight);
                    sb.Append(",");
                }
                string _gridHeights = sb.ToString().Substring(0, (sb.Length - 1));
                string visibilities = grdBottomChart.Visibility.ToString();

                // Settings are written only while the portfolios panel is hidden; otherwise
                // nothing is saved on this call.
                if (_viewModel.IsShowPortfolios == false)
                {
                    // Width and height come from the SectorTorriZa element rather than the window
                    // size read above. They are captured here because WPF elements can only be
                    // read on their own thread.
                    var windowWidth = SectorTorriZa.ActualWidth;
                    var windowHeight = SectorTorriZa.ActualHeight;
                    var setter = new Thread(() =>
                    {
                        var oParameters = new WindowSettings
                        {
                            Top = location.Y,
                            Left = location.X,
                            Width = windowWidth,
                            Height = windowHeight,
                            FirstShow = this.firstShow,
                            GridHeights = _gridHeights,
                            Visibilities = visibilities
                        };
                        SettingsProviderLocator.GetProvider<SectorRotationApp.Application.Settings.WindowSettings>().Set(oParameters);
                    });
                    setter.Start();
                }
            }));
        }

        /// <summary>
        /// Loads stored user defaults into the view model, waiting up to 20 seconds for the
        /// settings. Each value falls back to a default when it is missing or does not parse. A
        /// Convert call that throws on bad text skips every later setting, including the logging
        /// setup at the end.
        /// </summary>
        private void SetInitialDefaults()
        {
            try
            {
                Trace.WriteLine("Version Set Initial Defaults 1.0.1.1");

                var defaults = SettingsProviderLocator.GetProvider<SectorRotationAppSettings>().Get(TimeSpan.FromSeconds(20));

                if (!string.IsNullOrEmpty(defaults.DefaultPortfolioId))
                {
                    _viewModel.DefaultPortfolioId = defaults.DefaultPortfolioId;
                }

                // Period defaults to 3 and is replaced only by a stored value that parses as an
                // integer.
                _viewModel.DefaultPeriod = 3;

                int intVal;

                if (int.TryParse(defaults.DefaultPeriod, out intVal))
                {
                    // A stored period that parses replaces the 3 above.
                    _viewModel.DefaultPeriod = intVal;
                }

                // Parsed again with Convert after TryParse succeeds on the same string, so the
                // result matches intVal; the user id is left unchanged when parsing fails.
                if (int.TryParse(defaults.UserId, out intVal))
                {
                    _viewModel.DefaultUserId = Convert.ToInt32(defaults.UserId);
                }

                if (int.TryParse(defaults.DefaultLiquidity, out intVal))
                {
                    _viewModel.DefaultLiquidity = Convert.ToInt32(defaults.DefaultLiquidity);
                }

                if (int.TryParse(defaults.DefaultSort, out intVal))
                {
                    _viewModel.DefaultSort = Convert.ToInt32(defaults.DefaultSort);
                }
                else
                {
                    _viewModel.DefaultSort = 1;
                }

                if (!string.IsNullOrEmpty(defaults.DefaultLabels))
                {
                    _viewModel.DefaultLabels = Convert.ToBoolean(defaults.DefaultLabels.ToString());
                }
                else
                {
                    _viewModel.DefaultLabels = false;
                }

                if (!string.IsNullOrEmpty(defaults.DefaultNumbers))
                {
                    _viewModel.DefaultNumbers = Convert.ToBoolean(defaults.DefaultNumbers.ToString());
                }
                else
                {
                    _viewModel.DefaultNumbers = false;
                }

                if (!string.IsNullOrEmpty(defaults.DefaultShowLevels))
                {
                    _viewModel.DefaultViewLevels = Convert.ToBoolean(defaults.DefaultShowLevels.ToString());
                }
                else
                {
                    _viewModel.DefaultViewLevels = false;
                }

                if (!string.IsNullOrEmpty(defaults.DefaultSortTopCount))
                {
                    // Unlike the TryParse branches, text that is not a number here throws, and the
                    // outer catch abandons the remaining settings.
                    _viewModel.DefaultSortTopCount = Convert.ToInt16(defaults.DefaultSortTopCount.ToString());
                }
                else
                {
                    _viewModel.DefaultSortTopCount = 0;
                }

                // Font size falls back to 7 for missing or non-numeric text.
                if (!string.IsNullOrEmpty(defaults.MomentumFontSize) && int.TryParse(defaults.MomentumFontSize.ToString(),out intVal))
                {
                    _viewModel.DefaultMomentumFontSize = intVal;
                }
                else
                {
                    _viewModel.DefaultMomentumFontSize = 7;
                }

                if (!string.IsNullOrEmpty(defaults.DefaultCurrency))
                {
                    _viewModel.DefaultCurrency = defaults.DefaultCurrency;
                }
                else
                {
                    _viewModel.DefaultCurrency = null;
                }

                if (string.IsNullOrEmpty(defaults.DefaultCharts))
                {
                    // Fallback function list of eight pipe-separated entries: four list-adding
                    // PICKLIST entries, then four terminal functions.
                    defaults.DefaultCharts = "PICKLIST1 +|PICKLIST2 +|PICKLIST3 +|PICKLIST4 +|GPC|DES3|ANR|EEO";
                }

                if (!string.IsNullOrEmpty(defaults.DefaultMode))
                {
                    _viewModel.IsInTraderMode = Convert.ToBoolean(defaults.DefaultMode.ToString());
                }
                else
                {
                    _viewModel.IsInTraderMode = false;
                }

                if (!string.IsNullOrEmpty(defaults.DefaultTradeStyle))
                {
                    _viewModel.DefaultTradeStyle = Convert.ToBoolean(defaults.DefaultTradeStyle.ToString());
                }
                else
                {
                    _viewModel.DefaultTradeStyle = false;
                }

                if (!string.IsNullOrEmpty(defaults.IsShowCurrentPriceLine))
                {
                    _viewModel.IsShowCurrentPriceLine = Convert.ToBoolean(defaults.IsShowCurrentPriceLine.ToString());
                }
                else
                {
                    _viewModel.IsShowCurrentPriceLine = false;
                }

                Trace.WriteLine(
                    $"SETTINGS_MTF Load IsShowMtfRow raw='{defaults.IsShowMtfRow ?? "<null>"}' viewModelBefore={_viewModel.IsShowMtfRow}",
                    "INFO");
                // Invalid text falls back here instead of throwing, and the row defaults to shown,
                // unlike most flags in this method, which default to false.
                if (!string.IsNullOrEmpty(defaults.IsShowMtfRow) && bool.TryParse(defaults.IsShowMtfRow, out bool showMtfRow))
                {
                    _viewModel.IsShowMtfRow = showMtfRow;
                }
                else
                {
                    _viewModel.IsShowMtfRow = true;
                }
                Trace.WriteLine(
                    $"SETTINGS_MTF Load applied viewModelAfter={_viewModel.IsShowMtfRow}",
                    "INFO");

                if (!string.IsNullOrEmpty(defaults.IsShowMomentum) && bool.TryParse(defaults.IsShowMomentum, out bool showMomentum))
                {
                    _viewModel.IsShowMomentum = showMomentum;
                }
                else
                {
                    _viewModel.IsShowMomentum = false;
                }

                if (!string.IsNullOrEmpty(defaults.IsLowTfOneMin))
                {
                    _viewModel.OneMinTraderMode = Convert.ToBoolean(defaults.IsLowTfOneMin.ToString());
                }
                else
                {
                    _viewModel.OneMinTraderMode = false;
                }
                // Populate the talrotro functions

                _viewModel.TalrotroFunctions = defaults.DefaultCharts.Split('|');

                // A list with fewer than five entries is rebuilt into eight slots: the stored
                // entries move to slots 4 onward and the four PICKLIST entries fill slots 0 to 3.
                // For example, "GPC|DES3" becomes four PICKLIST entries, GPC, DES3 and two nulls.
                // Split never returns null or an empty array, so at most four entries are copied.
                if (_viewModel.TalrotroFunctions == null || _viewModel.TalrotroFunctions.Any() == false || _viewModel.TalrotroFunctions.Count() < 5)
                {
                    var temp = new string[8];
                    if (_viewModel.TalrotroFunctions == null)
                    {
                        _viewModel.TalrotroFunctions = new string[8];
                    }
                    else
                    {
                        for (var i = 0; i < _viewModel.TalrotroFunctions.Count(); ++i)
                        {
                            temp[i + 4] = _viewModel.TalrotroFunctions[i];
                        }
                    }

                    //Then attach our default functions to the first four slots

                    temp[0] = "PICKLIST1 +";
                    temp[1] = "PICKLIST2 +";
                    temp[2] = "PICKLIST3 +";
                    temp[3] = "PICKLIST4 +";

                    _viewModel.TalrotroFunctions = temp;
                }

                // Ends as true both when the value is missing and when it is not a valid boolean;
                // only valid text can set it to false.
                if (!string.IsNullOrEmpty(defaults.IsIndividualInstrumentCalculation))
                {
                    if (bool.TryParse(defaults.IsIndividualInstrumentCalculation, out var isIndividualInstrumentCalculation))
                    {
                        _viewModel.IsIndividualInstrumentCalculation = isIndividualInstrumentCalculation;
                    }
                    else
                    {
                        _viewModel.IsIndividualInstrumentCalculation = true;
                        Trace.WriteLine("MainView.sectorRotationAppSettings() IsIndividualInstrumentCalculation is not a valid boolean value set to false ", "ERROR");
                    }
                }
                else
                {
                    _viewModel.IsIndividualInstrumentCalculation = true;
                    Trace.WriteLine("MainView.sectorRotationAppSettings() NO MyMap.IsIndividualInstrumentCalculation set to false ", "ERROR");
                }
                if (!string.IsNullOrEmpty(defaults.ShowRestorePortfolioButton))
                {
                    _viewModel.ShowRestorePortfolioButton = Convert.ToBoolean(defaults.ShowRestorePortfolioButton.ToString());
                }
                else
                {
                    _viewModel.ShowRestorePortfolioButton = true;
                }
                if (!string.IsNullOrEmpty(defaults.IsDiagnosticLoggingEnabled))
                {
                    _viewModel.IsDiagnosticLoggingEnabled = Convert.ToBoolean(defaults.IsDiagnosticLoggingEnabled.ToString());
                }
                else
                {
                    _viewModel.IsDiagnosticLoggingEnabled = false;
                }

                // Applies the logging mode only after every setting has loaded successfully,
                // because an exception earlier jumps past this call.
                MainViewModel.TraceLoggingModeStartup(_viewModel.IsDiagnosticLoggingEnabled);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("MainView.sectorRotationAppSettings() Raised exception: " + ex.Message, "ERROR");
            }
        }

        /// <summary>
        /// Persists defaults each time IsShowMtfRow changes, except while Loading is set, so values
        /// applied during loading are not written straight back.
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.IsShowMtfRow) && !Loading)
            {
                Trace.WriteLine(
                    $"SETTINGS_MTF Toggle changed IsShowMtfRow={_viewModel.IsShowMtfRow}",
                    "INFO");
                SaveDefaults();
            }
        }

        /// <summary>
        /// Sets the defaults.
        /// </summary>
        private void SaveDefaults()
        {
            // A new worker is created on every call, so rapid calls can run several saves at the
            // same time.
            var setter = new BackgroundWorker();
            setter.DoWork += bw_DoDefaultSavingWork;
            setter.RunWorkerAsync();
        }
    }
}
