using System;
using System.Collections;
using System.Collections.Generic;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Shared
{
    public static partial class GlobalPeriodSettings
    {
        /// <summary>
        /// Fills the asset-class tables and the eleven periods. Periods 3, 7 and 10 are fetched
        /// and the others built from them (1 and 2 from 3, 4 to 6 from 7, 8 and 9 from 10), so a
        /// built period looks back as far as the one it comes from.
        /// </summary>
        static GlobalPeriodSettings()
        {
            AllAssetClasses = Enumeration.GetAll<BbgAssetClass>();

            // Market sector words map to the asset class with that Code, in both spellings that
            // Helpers.Clean knows.
            AssetClassMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            AssetClassLookup = new Hashtable();
            foreach (BbgAssetClass assetClass in AllAssetClasses)
            {
                AssetClassMappings.Add(assetClass.Code, assetClass.Code);
                AssetClassLookup.Add(assetClass.Id, assetClass);
            }
            AssetClassMappings.Add("Crncy", BbgAssetClass.cross.Code);
            AssetClassMappings.Add("Cmdty", BbgAssetClass.commodity.Code);

            PeriodEnum = new List<PeriodSettings>
            {
                CreatePeriod(1, "Monthly", 0, -3650),
                CreatePeriod(2, "Weekly", 0, -3650),
                CreatePeriod(3, "Daily", 0, -3650),
                CreatePeriod(4, "480", 480, -140),
                CreatePeriod(5, "240", 240, -140),
                CreatePeriod(6, "120", 120, -140),
                CreatePeriod(7, "60", 60, -140),
                CreatePeriod(8, "30", 30, -20),
                CreatePeriod(9, "15", 15, -20),
                CreatePeriod(10, "5", 5, -20),
                CreatePeriod(11, "1", 1, -5)
            };
        }

        /// <summary>
        /// calendarDaysBack is negative: it is added to today to give the first date fetched.
        /// </summary>
        private static PeriodSettings CreatePeriod(int periodNumber, string periodShortName, int intraMinutes, int calendarDaysBack)
        {
            var period = new PeriodSettings
            {
                periodNumber = periodNumber,
                periodShortName = periodShortName,
                intraMinutes = intraMinutes,
                isIntraDay = intraMinutes > 0,
                calendarDaysBack = calendarDaysBack,
                tradeStyleAggressive = DefaultTradeStyle,
                tzDFOffset = TimeSpan.Zero
            };
            period.periodSettings.Add(new AssetClassIsRelative(BbgAssetClass.commonStock.Id, false), CreateSettings(period));
            period.periodSettings.Add(new AssetClassIsRelative(BbgAssetClass.commonStock.Id, true), CreateSettings(period));
            return period;
        }

        private static SettingsClass CreateSettings(PeriodSettings period)
        {
            return new SettingsClass(period)
            {
                numberOfLinesToBreak = 3,
                sdsFromTheMean = 1,
                SdLookBack = 20,
                sdsFromTheMeanStop = 2,
                greyCandlesLookBack = 3,
                useMA = false,
                useGreyRule = true,
                useGreyRuleTwo = true,
                NumberOfCandlesToAverage = 5,
                UseSuppression = true,
                // The pivot score of the strongest colour band (Helpers.ScoreColour).
                SuppressionTrigger = 55,
                SuppressionSplitMultiple = 1,
                SuppressionFactor = 0.5,
                gap_divisor = 2
            };
        }
    }
}
