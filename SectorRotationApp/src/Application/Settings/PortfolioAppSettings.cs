/*
 * Holds a saved portfolio list as fourteen string properties and turns it into one flat text and
 * back. ToString writes every property as "Name:value" joined by ';', FromString splits that text
 * into a new object, and the type converter calls FromString whenever it converts from a string.
 * HasSavedPortfolios and IsCompleteEnoughForRestore then read the parsed strings: the first tells
 * real data apart from the bare single-id default, and the second adds the checks needed before
 * the data may replace what is already stored.
 */
namespace SectorRotationApp.Application.Settings
{
    using System.ComponentModel;

    using System;
    using System.Globalization;

    /// <summary>
    /// The type converter lets the settings store rebuild this object from the string that ToString
    /// produces.
    /// </summary>
    [TypeConverter(typeof(PortfolioAppSettingsTypeConverter))]
    public class PortfolioAppSettings
    {
        /// <summary>
        /// Comma-separated list; the checks below split it on ',' and drop empty entries, so "1,,2"
        /// counts as two ids.
        /// </summary>
        public string PortfolioIds { get; set; }

        public string PortfolioBenchmarks { get; set; }

        /// <summary>
        /// Split like the ids; only its entry count is ever compared with theirs.
        /// </summary>
        public string PortfolioNames { get; set; }

        /// <summary>
        /// Kept as text; IsCompleteEnoughForRestore only requires it to be non-blank and never
        /// parses it.
        /// </summary>
        public string PortfolioCount { get; set; }

        /// <summary>
        /// Any non-blank value here makes HasSavedPortfolios true without looking at the ids.
        /// </summary>
        public string PortfolioTickers { get; set; }

        public string PortfolioTickerNames { get; set; }

        public string PortfolioGroup { get; set; }

        public string IsDefaultId { get; set; }

        public string PortfolioCurrencies { get; set; }

        public string PortfolioIsDailies { get; set; }

        public string PortfolioIsRelatives { get; set; }
        public string PortfolioSorts { get; set; }

        public string PortfolioIsAutoUpdateables { get; set; }

        public string PortfolioTickerPairs { get; set; }

        /// <summary>
        /// True when tickers exist, or when the ids are anything other than the single default id
        /// "1". Examples: "1" gives false, "1,2" gives true, "3" gives true.
        /// </summary>
        public static bool HasSavedPortfolios(PortfolioAppSettings settings)
        {
            if (settings == null)
            {
                // A null object counts as having nothing saved, and IsCompleteEnoughForRestore
                // relies on this to reject null as well.
                return false;
            }

            // Tickers are checked before ids, so ids "1" with tickers "X" still count as saved.
            if (!string.IsNullOrWhiteSpace(settings.PortfolioTickers))
            {
                return true;
            }

            // With no tickers and blank ids there is nothing saved, and this also covers null ids.
            if (string.IsNullOrWhiteSpace(settings.PortfolioIds))
            {
                return false;
            }

            string[] ids = settings.PortfolioIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (ids.Length > 1)
            {
                return true;
            }

            // Trim lets " 1" match the default id too, giving false.
            return ids.Length == 1 && !string.Equals(ids[0].Trim(), "1", StringComparison.Ordinal);
        }

        /// <summary>
        /// Also requires tickers and a count. A non-empty name list must have at least one entry
        /// per id: ids "1,2,3" with names "A,B" fail, while ids "1,2,3" with no names pass.
        /// </summary>
        public static bool IsCompleteEnoughForRestore(PortfolioAppSettings settings)
        {
            if (!HasSavedPortfolios(settings))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(settings.PortfolioTickers) ||
                string.IsNullOrWhiteSpace(settings.PortfolioCount))
            {
                return false;
            }

            string[] ids = settings.PortfolioIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // A null name list is read as empty, which passes the count check below.
            string[] names = (settings.PortfolioNames ?? string.Empty).Split(
                new[] { ',' },
                StringSplitOptions.RemoveEmptyEntries);

            // More names than ids is accepted: ids "1" with names "A,B" pass.
            if (names.Length > 0 && names.Length < ids.Length)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Field format is "Name:value" separated by ';', so values must not contain ';'.
        /// </summary>
        public override string ToString()
        {
            // A null property prints as nothing, so after FromString it comes back as an empty
            // string, not null.
            return
                $"PortfolioIds:{PortfolioIds};PortfolioBenchmarks:{PortfolioBenchmarks};PortfolioNames:{PortfolioNames};PortfolioCount:{PortfolioCount};PortfolioTickers:{PortfolioTickers};PortfolioTickerNames:{PortfolioTickerNames};PortfolioGroup:{PortfolioGroup};IsDefaultId:{IsDefaultId};PortfolioCurrencies:{PortfolioCurrencies};PortfolioIsDailies:{PortfolioIsDailies};PortfolioIsRelatives:{PortfolioIsRelatives};PortfolioSorts:{PortfolioSorts};PortfolioIsAutoUpdateables:{PortfolioIsAutoUpdateables};PortfolioTickerPairs:{PortfolioTickerPairs}";
        }

        /// <summary>
        /// Parses the ';'-separated "Name:value" fields. Each Substring length equals its prefix
        /// length, for example "PortfolioIds:" is 13 characters. Unknown fields are ignored, a
        /// missing field stays null, and a repeated field keeps its last value. Throws when data is
        /// null.
        /// </summary>
        public static PortfolioAppSettings FromString(string data)
        {
            var settings = new PortfolioAppSettings();
            // Input with no ';' is a single segment; if it matches no prefix, every property stays
            // null.
            var dataArray = data.Split(';');
            // Every segment is tested against every prefix; each prefix ends in ':' and none is
            // the start of another, so at most one matches.
            foreach (var d in dataArray)
            {
                if (d.StartsWith("PortfolioIds:"))
                {
                    // Substring(13) on "PortfolioIds:1,2" gives "1,2".
                    settings.PortfolioIds = d.Substring(13);
                }

                if (d.StartsWith("PortfolioCount:"))
                {
                    settings.PortfolioCount = d.Substring(15);
                }


                if (d.StartsWith("PortfolioTickers:"))
                { settings.PortfolioTickers = d.Substring(17); }

                if (d.StartsWith("PortfolioBenchmarks:"))
                {
                    settings.PortfolioBenchmarks = d.Substring(20);
                }
                if (d.StartsWith("PortfolioNames:"))
                {
                    settings.PortfolioNames = d.Substring(15);
                }
                if (d.StartsWith("PortfolioTickerNames:"))
                {
                    settings.PortfolioTickerNames= d.Substring(21);
                }
                if (d.StartsWith("PortfolioTickerPairs:"))
                {
                    settings.PortfolioTickerPairs = d.Substring(21);
                }
                if (d.StartsWith("PortfolioGroup:"))
                {
                    settings.PortfolioGroup = d.Substring(15);
                }
                if (d.StartsWith("IsDefaultId:"))
                {
                    settings.IsDefaultId = d.Substring(12);
                }
                if (d.StartsWith("PortfolioCurrencies:"))
                {
                    settings.PortfolioCurrencies = d.Substring(20);
                }
                if (d.StartsWith("PortfolioIsDailies:"))
                {
                    settings.PortfolioIsDailies = d.Substring(19);
                }
                if (d.StartsWith("PortfolioIsRelatives:"))
                {
                    settings.PortfolioIsRelatives = d.Substring(21);
                }
                if (d.StartsWith("PortfolioSorts:"))
                {
                    settings.PortfolioSorts = d.Substring(15);
                }
                if(d.StartsWith("PortfolioIsAutoUpdateables:"))
                {
                    // Substring(27) on a bare "PortfolioIsAutoUpdateables:" gives an empty string,
                    // since a start index equal to the length is allowed.
                    settings.PortfolioIsAutoUpdateables = d.Substring(27);
                }
            }

            return settings;
        }

    }


    /// <summary>
    /// Only conversion from string is overridden; converting the other way is left to the base
    /// TypeConverter.
    /// </summary>
    public class PortfolioAppSettingsTypeConverter : TypeConverter
    {

        /// <summary>
        /// Returning true for string lets callers reach ConvertFrom; other source types get the
        /// base answer.
        /// </summary>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
            {
                return true;
            }

            return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture,
            object value)
        {
            // value.GetType() throws when value is null.
            if (value.GetType() == typeof(string))
            {
                // The context and culture arguments are not passed on.
                return PortfolioAppSettings.FromString((string)value);
            }

            return base.ConvertFrom(context, culture, value);
        }
    }
}
