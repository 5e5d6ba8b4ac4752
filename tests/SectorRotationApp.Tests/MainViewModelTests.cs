/*
 * Runs MainViewModel's start-up, portfolio save and load, and setup jobs against settings kept in
 * per-test temporary folders. Each test gets its view model from NewViewModel, which skips the
 * constructor and uses reflection to fill in only the fields these jobs read. LoadPortfolios
 * copies the portfolio list at the first LeftPortfolio change, which is as far as
 * SetInitialPortfolios gets here. Portfolios saved by one view model are read by a second one over
 * the same folders, playing the next start. xUnit builds a new instance, and so new folders, for
 * each test, and Dispose deletes them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using SectorRotationApp.Application.Settings;
using SectorRotationApp.Application.Views;
using SectorRotationApp.Shared.Models;
using Unity;
using Xunit;

namespace SectorRotationApp.Tests
{
    /// <summary>
    /// The view model's start, portfolio and settings jobs as MainView calls them, with the user's
    /// folders and the market-data folder in a temporary folder.
    /// </summary>
    public class MainViewModelTests : IDisposable
    {
        /// <summary>
        /// TALROTRO_DATA_DIR sits beside the home and XDG variables so the market-data folder
        /// written below is also under the temporary root and goes away in Dispose.
        /// </summary>
        private readonly TempVariables _temp = new TempVariables("HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME", "TALROTRO_DATA_DIR");

        public MainViewModelTests()
        {
            // One tab-separated line, ticker then name, for the benchmark that every NewPortfolio
            // uses. The folder already exists because TempVariables created it when it set the
            // variable.
            File.WriteAllText(Path.Combine(_temp.Root, "TALROTRO_DATA_DIR", "securities.txt"), "SPX Index\tS&P 500 Index\n");
            // Fails before anything is saved if the application-data folder did not resolve under
            // the temporary root, so a run never writes into the real user profile.
            Assert.StartsWith(_temp.Root, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        }

        public void Dispose()
        {
            _temp.Dispose();
        }

        /// <summary>
        /// MainViewModel's constructor takes and stores a Dispatcher, from WindowsBase, which the
        /// test runtime lacks. So the view model is made without it and given what its
        /// constructor sets that these jobs use: the container and the save lock.
        /// </summary>
        private static MainViewModel NewViewModel()
        {
            // Allocates the object without running any constructor, so every field is null, zero
            // or false until it is set below.
            var viewModel = (MainViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainViewModel));
            // The keys are private field names. If one is renamed, GetField returns null and
            // SetValue throws a NullReferenceException instead of a clear failure.
            foreach (var field in new Dictionary<string, object> { { "_container", new UnityContainer() }, { "saveLock", new object() } })
            {
                typeof(MainViewModel).GetField(field.Key, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(viewModel, field.Value);
            }
            // Called on every view model before its portfolio jobs.
            // LegacyCountBasedPortfolios_AreSplitByTheirCounts writes through
            // SettingsProviderLocator's portfolio provider straight after NewViewModel returns.
            viewModel.RegisterPortfolioSettings();
            viewModel.DefaultPeriod = 3;
            // DefaultSort 1 matches the sort that LegacyCountBasedPortfolios_AreSplitByTheirCounts
            // expects for its unparsable "x".
            viewModel.DefaultSort = 1;
            return viewModel;
        }

        /// <summary>
        /// The portfolios SetInitialPortfolios has read when it selects the left one. On Linux it
        /// stops right after: the next portfolio change reaches the view model's change handler,
        /// which posts to the WPF dispatcher and so cannot run here.
        /// </summary>
        private static List<Portfolio> LoadPortfolios(MainViewModel viewModel)
        {
            // If LeftPortfolio is never raised, this stays null and the callers fail on it.
            List<Portfolio> loaded = null;
            viewModel.PropertyChanged += (sender, e) =>
            {
                // The null check keeps the first snapshot, so later LeftPortfolio changes during
                // the same call cannot overwrite it.
                if (e.PropertyName == "LeftPortfolio" && loaded == null)
                {
                    // ToList copies the list at that moment rather than keeping a live reference
                    // to Portfolios.
                    loaded = viewModel.Portfolios.ToList();
                }
            };
            // The handler above fills loaded during this call, so loaded is ready as soon as it
            // returns.
            viewModel.SetInitialPortfolios();
            return loaded;
        }

        /// <summary>
        /// Every field Describe compares is set to a non-default value. Only B is the default
        /// portfolio and only A auto-updates, so each flag is checked both true and false.
        /// </summary>
        private static Portfolio NewPortfolio(string id, string group, params NamedValuePair[] tickers)
        {
            return new Portfolio
            {
                Id = id, Name = "Name " + id, Group = group, Benchmark = "SPX Index", BaseCurrency = "USD", TimePeriod = 5,
                Sort = 2, IsRelative = true, IsDefaultId = id == "B", IsAutoUpdatable = id == "A",
                Tickers = new ObservableCollection<NamedValuePair>(tickers)
            };
        }

        /// <summary>
        /// Flattens every compared field, tickers included, into one string so Assert.Equal
        /// compares contents rather than references and prints any difference.
        /// </summary>
        private static string Describe(Portfolio p)
        {
            return string.Join("|", p.Id, p.Name, p.Group, p.Benchmark, p.BaseCurrency, p.TimePeriod, p.Sort, p.IsDefaultId, p.IsAutoUpdatable,
                string.Join(";", p.Tickers.Select(t => t.Ticker + "/" + t.ShortName + "/" + t.Pair)));
        }

        [Fact]
        public void Initialize_FollowsTheSessionUntilAllServicesAreReady()
        {
            var viewModel = NewViewModel();

            // Both flags are read straight after Initialize returns, so its session work must be
            // finished by then.
            viewModel.Initialize();

            Assert.True(viewModel.AreAllServicesReady);
            Assert.True(viewModel.IsSessionActive);
        }

        [Fact]
        public void SavedPortfolios_AreReadBackAtTheNextStart()
        {
            // Covers a portfolio with two tickers, one whose ticker has a Pair, and one with no
            // tickers, with two of them sharing the group "Tab 2".
            var saved = new[]
            {
                NewPortfolio("A", "Tab 1", new NamedValuePair { Ticker = "AAPL US Equity", ShortName = "Apple, Inc" }, new NamedValuePair { Ticker = "MSFT US Equity", ShortName = "Microsoft" }),
                NewPortfolio("B", "Tab 2", new NamedValuePair { Ticker = "EURUSD Curncy", ShortName = "EURUSD Curncy", Pair = "GBPUSD Curncy" }),
                NewPortfolio("C", "Tab 2")
            };
            var viewModel = NewViewModel();
            foreach (var portfolio in saved)
            {
                viewModel.AddPortfolio(portfolio);
            }
            // The restarted view model reads right after this, so the save must be on disk when
            // this call returns.
            viewModel.BackgroundSavePortfolios(null);

            // A second view model over the same temporary folders plays the next start.
            var restarted = NewViewModel();
            var loaded = LoadPortfolios(restarted);

            // The short name saved with a comma comes back with a space in its place, "Apple, Inc"
            // as "Apple  Inc", so the expected value is edited before comparing.
            saved[0].Tickers[0].ShortName = "Apple  Inc";
            Assert.Equal(saved.Select(Describe), loaded.Select(Describe));
            // B has IsDefaultId set, so it becomes the left portfolio even though A was added
            // first.
            Assert.Equal("B", restarted.LeftPortfolio.Id);
        }

        [Fact]
        public void LegacyCountBasedPortfolios_AreSplitByTheirCounts()
        {
            var viewModel = NewViewModel();
            // Older layout: one flat ticker list, with PortfolioCount saying how many tickers
            // belong to each portfolio in order.
            SettingsProviderLocator.GetProvider<PortfolioAppSettings>().Set(PortfolioAppSettings.FromString(
                "PortfolioIds:1,2;PortfolioNames:US,EU;PortfolioBenchmarks:SPX Index,SX5E Index;PortfolioCount:2,1;" +
                "PortfolioTickers:AAPL US Equity,MSFT US Equity,SAP GY Equity;PortfolioTickerNames:Apple,,SAP;PortfolioGroup:G,G;" +
                "IsDefaultId:false,true;PortfolioSorts:2,x"));

            var loaded = LoadPortfolios(viewModel);

            // Counts 2,1 give the first portfolio AAPL and MSFT and the second SAP. Tickers come
            // back upper-cased, and MSFT's empty name falls back to its ticker.
            Assert.Equal(new[] { "AAPL US EQUITY/Apple", "MSFT US EQUITY/MSFT US EQUITY" }, loaded[0].Tickers.Select(t => t.Ticker + "/" + t.ShortName));
            Assert.Equal(new[] { "SAP GY EQUITY" }, loaded[1].Tickers.Select(t => t.Ticker));
            // Sorts "2,x" come back as 2 and 1: the unparsable entry ends up as 1.
            Assert.Equal(new[] { 2, 1 }, loaded.Select(p => p.Sort));
            // IsDefaultId "false,true" makes portfolio 2 the left one.
            Assert.Equal("2", viewModel.LeftPortfolio.Id);
        }

        [Fact]
        public void SetInitialSetups_LoadsTheSavedSetupsAndResetsToTheBuiltInOnes()
        {
            // Registered before saving, since Set and the view model below reach the setup
            // settings through the locator.
            SettingsProviderLocator.RegisterProvider(new SetupSettingsProvider());
            var saved = new List<HeatMapTestElement> { new HeatMapTestElement { SetupName = "~Mine", SetupStage = 1, IsGain = true, MinPivotScore = 40 } };
            SettingsProviderLocator.GetProvider<SetupSettings>().Set(new SetupSettings { setupData = SetupSettings.SerializeTestStage(saved) });

            var viewModel = NewViewModel();
            // false reads the saved setups back with their fields, such as MinPivotScore 40.
            viewModel.SetInitialSetups(false);
            Assert.Equal(new[] { "~Mine" }, viewModel.testElements.Select(k => k.SetupName));
            Assert.Equal(40, viewModel.testElements[0].MinPivotScore);

            // true replaces the saved list with the two built-in setups.
            viewModel.SetInitialSetups(true);
            Assert.Equal(new[] { "~Blue", "@Red" }, viewModel.testElements.Select(k => k.SetupName));
        }
    }
}
