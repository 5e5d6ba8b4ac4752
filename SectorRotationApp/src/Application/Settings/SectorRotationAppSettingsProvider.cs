/*
 * Names the entry under which the application-wide settings are kept and supplies their default
 * values, leaving reading and writing to the shared SettingsProvider base.
 */
namespace SectorRotationApp.Application.Settings
{

    using SectorRotationApp.Interfaces;

    internal class SectorRotationAppSettingsProvider : SettingsProvider<SectorRotationAppSettings>
    {
        /// <summary>
        /// Fixed text identifying this settings set; the portfolio provider passes its own Key the
        /// same way to TryGetFromSettingsStore and TryGetFromLocalCache.
        /// </summary>
        public override string Key => "SectorRotationAppSettings";

        /// <summary>
        /// Values are stored as strings, for example "True"/"False" flags and numeric text.
        /// DefaultPortfolioId "1" matches the single default id given by the portfolio settings
        /// defaults.
        /// </summary>
        protected override SectorRotationAppSettings GetDefaultSettings()
        {
            // DefaultCharts packs its entries into one '|'-separated string, and DefaultCurrency
            // is an empty string rather than null, so code reading these defaults gets text for
            // every property.
            return new SectorRotationAppSettings
                   {
                       UserId = "00000000",
                       DefaultPortfolioId = "1",
                       DefaultPeriod = "3",
                       DefaultCurrency = "",
                       DefaultLabels = "True",
                       DefaultSort = "1",
						DefaultCharts = "PICKLIST1 +|PICKLIST2 +|PICKLIST3 +|PICKLIST4 +|GPC|DES3|ANR|EEO",
                       DefaultLiquidity = "0",
                       DefaultMode = "False",
                       DefaultShowLevels = "True",
                       DefaultNumbers = "True",
                       DefaultSortTopCount = "10",
                       MomentumFontSize = "12",
                       DefaultTradeStyle = "False",
                       IsShowMomentum = "False",
                       IsShowCurrentPriceLine = "True",
                       IsLowTfOneMin = "False",
                       IsShowMtfRow = "True",
                       IsIndividualInstrumentCalculation = "True",
                       ShowRestorePortfolioButton = "True",
                       IsDiagnosticLoggingEnabled = "False"

                   };
        }

    }
}
