/*
 * Checks that each settings type MainView uses survives a save and a fresh read, that empty
 * folders give defaults, and that portfolios saved in older locations or layouts are found. Two
 * MainViewModel behaviours are checked as well: a property notification and tab updates. The
 * static constructor registers the four providers with SettingsProviderLocator. Tests save through
 * the locator and read back with a newly built provider, so a value only passes if it reached
 * disk. Each test gets fresh temporary home and XDG folders from TempVariables, and the
 * constructor refuses to continue unless the application-data, local-data and profile folders all
 * resolve under them.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using SectorRotationApp.Application.Settings;
using SectorRotationApp.Application.Views;
using SectorRotationApp.Shared.Models;
using Xunit;

namespace SectorRotationApp.Tests
{
    /// <summary>
    /// SectorRotationApp's settings providers as MainView registers them, with the user's application-data
    /// folders (XDG_CONFIG_HOME, XDG_DATA_HOME, HOME) in a temporary folder.
    /// </summary>
    public class SettingsPersistenceTests : IDisposable
    {
        /// <summary>
        /// Passed to every provider Get as the wait allowed for each read.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(1);
        private readonly TempVariables _temp = new TempVariables("HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME");

        /// <summary>
        /// Static, so the providers are registered once for the class however many tests run.
        /// </summary>
        static SettingsPersistenceTests()
        {
            SettingsProviderLocator.RegisterProvider(new WindowSettingsProvider());
            SettingsProviderLocator.RegisterProvider(new SectorRotationAppSettingsProvider());
            SettingsProviderLocator.RegisterProvider(new SetupSettingsProvider());
            SettingsProviderLocator.RegisterProvider(new PortfolioAppSettingsProvider());
        }

        public SettingsPersistenceTests()
        {
            // Never touch the user's real settings (these variables move them only on Linux).
            Assert.StartsWith(_temp.Root, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            // Local data and the profile are checked too, because the legacy test writes under
            // UserProfile.
            Assert.StartsWith(_temp.Root, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            Assert.StartsWith(_temp.Root, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        }

        public void Dispose()
        {
            _temp.Dispose();
        }

        /// <summary>
        /// Current layout: portfolios are separated by commas, and a portfolio's tickers and names
        /// by '|'. Used for the round trip and as the legacy data in both restore sources.
        /// </summary>
        private const string Portfolios =
            "PortfolioIds:1,2;PortfolioBenchmarks:SPX Index,SX5E Index;PortfolioNames:US,EU;PortfolioCount:2;" +
            "PortfolioTickers:AAPL US Equity|MSFT US Equity,SAP GY Equity;PortfolioTickerNames:Apple|Microsoft,SAP;" +
            "PortfolioGroup:;IsDefaultId:1;PortfolioCurrencies:USD,EUR;PortfolioIsDailies:True,False;" +
            "PortfolioIsRelatives:False,True;PortfolioSorts:1,2;PortfolioIsAutoUpdateables:True,True";

        [Fact]
        public void EachSettingsType_SavedThroughLocator_LoadsBackEqualAtNextStart()
        {
            // Mixes a fractional position, star grid heights and visibility names, so each kind of
            // value must round-trip.
            var window = WindowSettings.FromString("Top:10.5;Left:20;Width:1200;Height:800;FirstShow:False;GridHeights:1*,2*;Visibilities:Visible,Collapsed");
            SettingsProviderLocator.GetProvider<WindowSettings>().Set(window);
            // ToString is compared, so every field the settings serialize must come back
            // unchanged.
            Assert.Equal(window.ToString(), new WindowSettingsProvider().Get(Timeout).ToString());

            // Starts from the provider's own defaults and changes four values, so both the
            // defaults and the edits must survive.
            var app = new SectorRotationAppSettingsProvider().Get(Timeout);
            app.DefaultPeriod = "7";
            app.DefaultCurrency = "EUR";
            app.IsShowMtfRow = "False";
            app.IsDiagnosticLoggingEnabled = "True";
            SettingsProviderLocator.GetProvider<SectorRotationAppSettings>().Set(app);
            Assert.Equal(app.ToString(), new SectorRotationAppSettingsProvider().Get(Timeout).ToString());

            var portfolios = PortfolioAppSettings.FromString(Portfolios);
            SettingsProviderLocator.GetProvider<PortfolioAppSettings>().Set(portfolios);
            var provider = new PortfolioAppSettingsProvider();
            // GetWithLocalCacheFallback reads the portfolios and also records where they came
            // from.
            Assert.Equal(portfolios.ToString(), provider.GetWithLocalCacheFallback(Timeout).ToString());
            // Data saved through the locator is reported as coming from the current settings
            // store, not from a legacy source.
            Assert.Equal("TorriZaSettings", provider.LastRestoreSourceKind);

            // The two elements set different fields, including negative, fractional and false
            // values, so defaults cannot pass for saved values.
            var stages = new List<HeatMapTestElement>
            {
                new HeatMapTestElement { SetupName = "Breakout", SetupStage = 2, IsGain = true, MaxPivotScore = 40, MinNumCandles = 3, MaxTrendPowerVelocity = 1.5, CreatesLongPosition = false, TrueTillTrendChange = true, MaxDistanceToReversal = 0.25 },
                new HeatMapTestElement { SetupName = "Pullback", SetupStage = 1, IsGrey = false, MinPivotScore = -5, NumCandles2 = 8, IsNextTfBlue = true, IsPreviousTfBlue = false },
            };
            string saved = SetupSettings.SerializeTestStage(stages);
            SettingsProviderLocator.GetProvider<SetupSettings>().Set(new SetupSettings { setupData = saved });
            var loaded = SetupSettings.DeSerializeTestStage(new SetupSettingsProvider().Get(Timeout).setupData);
            // Re-serializing what was read must give the exact saved string, which checks every
            // serialized field of both elements.
            Assert.Equal(saved, SetupSettings.SerializeTestStage(loaded));
        }

        [Fact]
        public void NothingSaved_GivesDefaults()
        {
            var provider = new PortfolioAppSettingsProvider();
            // With nothing written in the fresh folders, every provider must fall back to its
            // defaults.
            var portfolios = provider.GetWithLocalCacheFallback(Timeout);

            Assert.False(PortfolioAppSettings.HasSavedPortfolios(portfolios));
            // The kind is "Default", and no legacy source is claimed when no store held data.
            Assert.Equal("Default", provider.LastRestoreSourceKind);
            Assert.False(provider.LastRestoreUsedLegacySource);
            Assert.True(new WindowSettingsProvider().Get(Timeout).FirstShow);
            // DefaultPeriod is kept as a string, and "3" is its value when nothing is saved.
            Assert.Equal("3", new SectorRotationAppSettingsProvider().Get(Timeout).DefaultPeriod);
            // Default setup data deserializes to null rather than to an empty list.
            Assert.Null(SetupSettings.DeSerializeTestStage(new SetupSettingsProvider().Get(Timeout).setupData));
        }

        [Theory]
        [InlineData(true, "SQLiteMainDb")]
        [InlineData(false, "LegacyPortfolioDat")]
        public void LegacyPortfolios_AreRestoredOnce_AndTheSourceReported(bool sqlite, string kind)
        {
            string path;
            // sqlite true builds a SQLite database in the per-user cache layout; false writes the
            // older flat .dat file.
            if (sqlite)
            {
                // Built under the temporary UserProfile, so the provider's search for this
                // database stays inside the test folders.
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "talrotro", "data", "__AppData__", "user1", "main.db");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var connection = new SQLiteConnection("Data Source=" + path + ";Version=3;"))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        // One row, keyed by the settings type name, holds the settings string that
                        // the provider must find.
                        command.CommandText = "CREATE TABLE Cache (objectId TEXT PRIMARY KEY, data TEXT)";
                        command.ExecuteNonQuery();
                        command.CommandText = "INSERT INTO Cache (objectId, data) VALUES (@objectId, @data)";
                        // Parameters carry the settings string, so its colons and semicolons need
                        // no quoting in the SQL.
                        command.Parameters.AddWithValue("@objectId", "PortfolioAppSettings");
                        command.Parameters.AddWithValue("@data", Portfolios);
                        command.ExecuteNonQuery();
                    }
                }
            }
            else
            {
                // The older .dat layout sits in its own directory under the application-data
                // folder.
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sector Rotation App", "Settings", "PortfolioAppSettings.dat");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, Portfolios);
            }

            var provider = new PortfolioAppSettingsProvider();
            var restored = provider.GetWithLocalCacheFallback(Timeout);

            // Compared with a parse-and-print of the constant, so only content counts, not any
            // formatting the provider normalizes.
            Assert.Equal(PortfolioAppSettings.FromString(Portfolios).ToString(), restored.ToString());
            Assert.Equal(kind, provider.LastRestoreSourceKind);
            // The exact file or database path that was read must be reported along with its kind.
            Assert.Equal(path, provider.LastRestoreSourcePath);
            Assert.True(provider.LastRestoreUsedLegacySource);

            // A second provider finds the restored data in the current store, which shows the
            // first restore wrote it there and the legacy source is not read again.
            var next = new PortfolioAppSettingsProvider();
            next.GetWithLocalCacheFallback(Timeout);
            Assert.Equal("TorriZaSettings", next.LastRestoreSourceKind);
        }

        [Fact]
        public void OlderSectorRotationAppSettings_ShiftFlagsIntoTheirSlots()
        {
            // An older file with no IsShowMtfRow or IsDiagnosticLoggingEnabled entry.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorriZa", "Settings", "SectorRotationAppSettings.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path,
                "UserId:00000000;DefaultPortfolioId:2;DefaultPeriod:5;DefaultSort:1;DefaultLabels:True;DefaultCurrency:;" +
                "DefaultCharts:GPC;DefaultLiquidity:0;DefaultNumbers:True;DefaultMode:False;DefaultShowLevels:True;" +
                "DefaultSortTopCount:10;MomentumFontSize:12;IsShowMomentum:True;IsShowCurrentPriceLine:False;" +
                "IsLowTfOneMin:False;IsIndividualInstrumentCalculation:True;ShowRestorePortfolioButton:False");

            var settings = new SectorRotationAppSettingsProvider().Get(Timeout);

            // DefaultPeriod is read back as saved.
            Assert.Equal("5", settings.DefaultPeriod);
            // The five saved flags, True, False, False, True, False, come back in that order
            // starting at IsShowMtfRow, each one slot earlier than its saved name.
            // ShowRestorePortfolioButton and IsDiagnosticLoggingEnabled then read False.
            Assert.Equal(
                new[] { "True", "False", "False", "True", "False", "False", "False" },
                new[] { settings.IsShowMtfRow, settings.IsShowMomentum, settings.IsShowCurrentPriceLine, settings.IsLowTfOneMin,
                        settings.IsIndividualInstrumentCalculation, settings.ShowRestorePortfolioButton, settings.IsDiagnosticLoggingEnabled });
        }

        /// <summary>
        /// The view model is made without its WPF constructor, as MainViewModelTests makes it.
        /// </summary>
        [Fact]
        public void OneMinTraderMode_RaisesItsPropertyName()
        {
            // No constructor runs, so the setter must raise PropertyChanged with no other fields
            // set.
            var viewModel = (MainViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainViewModel));
            var names = new List<string>();
            viewModel.PropertyChanged += (sender, e) => names.Add(e.PropertyName);

            viewModel.OneMinTraderMode = true;

            // Exactly one notification, so the setter raises no other property names.
            Assert.Equal(new[] { "OneMinTraderMode" }, names);
        }

        [Fact]
        public void AddedAndDeletedPortfolios_ReachTheTabsAndTheList_AndTheLeftPortfolioStays()
        {
            // Also built without a constructor; AddPortfolio and the list properties work on it as
            // it is.
            var viewModel = (MainViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainViewModel));
            var kept = new Portfolio { Id = "A", Group = "Tab 1" };
            var deleted = new Portfolio { Id = "B", Group = "Tab 2" };
            viewModel.AddPortfolio(kept);
            viewModel.AddPortfolio(deleted);
            // Groups lists each group once, in the order the portfolios were added.
            Assert.Equal(new[] { "Tab 1", "Tab 2" }, viewModel.Groups);

            // TabSource gets its own copy, so the removal showing up in it proves RemovePortfolio
            // updates the tabs as well as Portfolios.
            viewModel.TabSource = viewModel.Portfolios.ToList();
            viewModel.LeftPortfolio = kept;
            viewModel.RemovePortfolio(deleted);
            // Setting null leaves the current portfolio in place, as the final assertion shows.
            viewModel.LeftPortfolio = null;

            Assert.Equal(new[] { kept }, viewModel.TabSource);
            Assert.Same(kept, viewModel.LeftPortfolio);
        }
    }
}
