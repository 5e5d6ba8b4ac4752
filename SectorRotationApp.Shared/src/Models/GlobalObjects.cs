/*
 * Defines model types for a grid of per-period elements and the helpers around them.
 * HeatMapElement extends Basket with display flags, scores and prices; most flag setters raise
 * property change through Basket so bound views refresh, while the numeric scores are stored
 * silently. Its ElementDate setter derives WeekNumber, its reversal-price setters keep
 * ReversalPriceCurrent in step through SyncReversalPriceCurrent, and its static predicates
 * classify elements by grey state, gain and BackColour. The remaining types are data holders:
 * line-break bar rows, a shared static map of list titles that AddNewListTypes extends,
 * moving-average results, OHLC bars, a value-equal asset-class key, service-status event arguments
 * and an equality comparer for TickerTimeFrame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace SectorRotationApp.Shared.Models
{
    [Serializable]
    public class HeatMapElement : Basket, INotifyPropertyChanged
    {
        /// <summary>
        /// Invariant Gregorian calendar, used only by GetIso8601WeekOfYear; being static, it is
        /// shared by all elements.
        /// </summary>
        static readonly Calendar cal = CultureInfo.InvariantCulture.Calendar;

        /// <summary>
        /// Held by reference: TalrotroFunctions hands out and accepts this same array, so callers
        /// can change its elements in place.
        /// </summary>
        private string[] _talrotroFunctions;
        /// <summary>
        /// Stored exactly as set. UtcElementDate returns it unchanged, while the ElementDate getter
        /// adds the global offset.
        /// </summary>
        private DateTime elementDate;
        private int weekNumber;
        private bool isGain;
        private bool isHighLighted;
        private bool isGrey;
        private bool isRealTimeGrey;
        private bool isGreyContinuation;
        private bool isInsideGrey;
        private bool isIcebergGrey;
        private bool isGreyGain;
        private bool isReversingToUp;
        private bool isFadedUp;
        private int row;
        private int column;
        private int rowNumber;
        private int algoScore;
        private bool isAlgoScoreNegative;
        private bool isAlgoScorePositive;
        private string algoString;
        private string algoShortString;
        private int columnNumber;
        private double trendPower;
        private double trendPowerVelocity;
        private double pivotScore;
        private double momentumScore;
        private double setupStage;
        private double tradePrice;
        private int tradeLength;
        private double maxSizeBeforeSplit;
        private string shortName;
        private int holding;
        private double cash;
        private double totalValue;
        private double positionSize;
        private double algoSize;
        private int backColour;
        private bool isGreyReversalInPlay;
        private double reversalPriceCurrent;
        private double reversalPrice;
        private double greyReversalPrice;
        private bool isSelected;

        public HeatMapElement()
        {
        }

        /// <summary>
        /// Creates a shallow copy of the element from the existing copy
        /// </summary>
        public HeatMapElement ShallowCopy()
        {
            // Reference members such as TalrotroFunctions and Content are shared with the copy,
            // so changing array elements on one is seen by the other.
            return (HeatMapElement)MemberwiseClone();
        }

        public object Content { get; set; }

        public bool Sorted { get; set; }

        public string[] TalrotroFunctions { get { return _talrotroFunctions; } set { _talrotroFunctions = value; } }

        /// <summary>
        /// Sets the position size string, then the real-time grey flag, then the grey flag; a
        /// listener reacting to IsGrey therefore already sees the new size and real-time flag.
        /// </summary>
        public void UpdateGreyStatus(string positionSize, bool isRealTimeGrey, bool isGrey)
        {
            // The size string goes through the base property, which raises its property change, as
            // the grey setters below do.
            base.positionSizeString = (positionSize);
            this.IsRealTimeGrey = (isRealTimeGrey);
            this.IsGrey = (isGrey);
        }

        public void UpdateGainStatus(bool isGain) => IsGain = isGain;

        public static int GetIso8601WeekOfYear(DateTime time)
        {
            // Weeks start on Sunday, and week 1 is the week holding January 1, so the first days
            // of a year are always week 1 even when one of them is a Saturday.
            return cal.GetWeekOfYear(time, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
        }

        public DateTime ElementDate
        {
            // The getter shifts the stored date by GlobalPeriodSettings.tzOffset, so reading
            // ElementDate and assigning the result back would add the offset a second time.
            get { return UtcElementDate + GlobalPeriodSettings.tzOffset; }
            set
            {
                this.elementDate = (value);

                var currentTime = DateTime.UtcNow;
                var year = UtcElementDate.Year;
                var currentYear = currentTime.Year;

                // Here weeks start on Monday, using the calendar from MyCalendar.GetCalendar()
                // rather than GetIso8601WeekOfYear, and they are taken from the stored value, not
                // the offset one.
                var mapWeek = MyCalendar.GetCalendar().GetWeekOfYear(UtcElementDate, CalendarWeekRule.FirstDay, DayOfWeek.Monday);
                // Today's week comes from UTC now cut to midnight, so the comparison is made
                // against the UTC calendar day.
                var currentWeek = MyCalendar.GetCalendar().GetWeekOfYear(new DateTime(currentTime.Year, currentTime.Month, currentTime.Day, 0, 0, 0), CalendarWeekRule.FirstDay, DayOfWeek.Monday);

                // A Sunday to Friday (DayOfWeek below Saturday) in the current week of the current
                // year moves to the next week number; a Saturday in that same week keeps its own
                // week.
                if (value.DayOfWeek < DayOfWeek.Saturday && mapWeek == currentWeek && year == currentYear)
                {
                    // The week number is the year's digits followed by a two-digit week. A
                    // current-week Wednesday in week 9 gives the year followed by 10, and week 53
                    // would give 54.
                    this.WeekNumber = int.Parse(year + (mapWeek + 1).ToString("00"));
                }
                else
                {
                    // Other dates keep their own week, padded to two digits: week 7 becomes the
                    // year followed by 07, so the numbers rise in time order across years.
                    this.WeekNumber = int.Parse(year + mapWeek.ToString("00"));
                }

                // Only ElementDate is announced; the WeekNumber setter raises nothing, so its
                // change is silent.
                OnPropertyChanged(nameof(ElementDate));
            }
        }

        public DateTime UtcElementDate
        {
            get { return elementDate; }
        }

        public int WeekNumber { get => weekNumber; set => weekNumber = value; }

        public bool IsGain
        {
            get { return isGain; }
            set { isGain = value; OnPropertyChanged(nameof(IsGain)); }
        }

        public bool IsHighLighted
        {
            get { return isHighLighted; }
            set { isHighLighted = value; OnPropertyChanged(nameof(IsHighLighted)); }
        }

        public bool IsGrey
        {
            get { return isGrey; }
            set { isGrey = value; OnPropertyChanged(nameof(IsGrey)); }
        }

        public bool IsRealTimeGrey
        {
            get { return isRealTimeGrey; }
            set { isRealTimeGrey = value; OnPropertyChanged(nameof(IsRealTimeGrey)); }
        }

        public bool IsGreyContinuation
        {
            get { return isGreyContinuation; }
            set { isGreyContinuation = value; OnPropertyChanged(nameof(IsGreyContinuation)); }
        }

        public bool IsInsideGrey
        {
            get { return isInsideGrey; }
            set { isInsideGrey = value; OnPropertyChanged(nameof(IsInsideGrey)); }
        }

        public bool IsIcebergGrey
        {
            get { return isIcebergGrey; }
            set { isIcebergGrey = value; OnPropertyChanged(nameof(IsIcebergGrey)); }
        }

        /// <summary>
        /// Unlike the grey flags above, this flag and the two below are stored without raising
        /// property change, so setting them alone will not refresh a bound view.
        /// </summary>
        public bool IsGreyGain
        {
            get { return isGreyGain; }
            set { isGreyGain = value; }
        }

        public bool IsReversingToUp
        {
            get { return isReversingToUp; }
            set { isReversingToUp = value; }
        }

        /// <summary>
        /// This is another name for IsReversingToUp: both read and write the same field, so setting
        /// either one changes the other.
        /// </summary>
        public bool IsReversingToBlue
        {
            get { return isReversingToUp; }
            set { isReversingToUp = value; }
        }

        public bool IsFadedUp
        {
            get { return isFadedUp; }
            set { isFadedUp = value; }
        }

        /// <summary>
        /// This is another name for IsFadedUp and shares its field.
        /// </summary>
        public bool IsFadedBlue
        {
            get { return isFadedUp; }
            set { isFadedUp = value; }
        }

        /// <summary>
        /// Row and RowNumber are separate fields, as are Column and ColumnNumber; of the four, only
        /// Column raises a change notification.
        /// </summary>
        public int Row { get => row; set => row = value; }

        public int Column
        {
            get { return column; }
            set { column = value; OnPropertyChanged("Column"); }
        }

        /// <summary>
        /// These describe the preceding bar for IsReversalCandle, which reads the three flags below
        /// only when PreviousBarExists is true.
        /// </summary>
        public bool PreviousBarExists { get; set; }

        public bool PreviousBarIsGain { get; set; }

        public bool PreviousBarIsGrey { get; set; }

        public bool PreviousBarIsGreyGain { get; set; }

        public int RowNumber
        {
            get { return rowNumber; }
            set { rowNumber = value; }
        }

        public int AlgoScore
        {
            get { return algoScore; }
            // Keeps the sign flags in step with the score: -2 sets negative true and positive
            // false, and 0 clears both. The flags' notifications go out before the one for
            // AlgoScore.
            set { algoScore = value; IsAlgoScoreNegative = value < 0; IsAlgoScorePositive = value > 0; OnPropertyChanged("AlgoScore"); }
        }

        public bool IsAlgoScoreNegative
        {
            get { return isAlgoScoreNegative; }
            set { isAlgoScoreNegative = value; OnPropertyChanged(nameof(IsAlgoScoreNegative)); }
        }

        public bool IsAlgoScorePositive
        {
            get { return isAlgoScorePositive; }
            set { isAlgoScorePositive = value; OnPropertyChanged(nameof(IsAlgoScorePositive)); }
        }

        public bool AlgoScoreSet { get; set; }

        public string AlgoString
        {
            get { return algoString; }
            set { algoString = value; OnPropertyChanged(nameof(AlgoString)); }
        }

        public string AlgoShortString
        {
            get { return algoShortString; }
            set { algoShortString = value; OnPropertyChanged(nameof(AlgoShortString)); }
        }

        public bool IsInsideCandle { get; set; }

        public int ColumnNumber
        {
            get { return columnNumber; }
            set { columnNumber = value; }
        }

        /// <summary>
        /// The scores, prices and sizes from here down are stored without notifications. RRS,
        /// Contract and IsAlive read AlgoSize, ToTriggerPct and PivotScore when called, so nothing
        /// derived from them is cached.
        /// </summary>
        public double TrendPower
        {
            get => trendPower;
            set => trendPower = value;
        }

        public double TrendPowerVelocity
        {
            get => trendPowerVelocity;
            set => trendPowerVelocity = value;
        }

        public double PivotScore
        {
            get => pivotScore;
            set => pivotScore = value;
        }

        public double MomentumScore
        {
            get => momentumScore;
            set => momentumScore = value;
        }

        public double SetupStage
        {
            get => setupStage;
            set => setupStage = value;
        }

        public double TradePrice
        {
            get => tradePrice;
            set => tradePrice = value;
        }

        public int TradeLength
        {
            get => tradeLength;
            set => tradeLength = value;
        }

        public double MaxSizeBeforeSplit
        {
            get => maxSizeBeforeSplit;
            set => maxSizeBeforeSplit = value;
        }

        public string ShortName
        {
            get => shortName;
            set => shortName = value;
        }

        public int Holding
        {
            get => holding;
            set => holding = value;
        }

        public double Cash
        {
            get => cash;
            set => cash = value;
        }

        public double TotalValue
        {
            get => totalValue;
            set => totalValue = value;
        }

        public double PositionSize
        {
            get => positionSize;
            set => positionSize = value;
        }

        public double AlgoSize
        {
            get => algoSize;
            set => algoSize = value;
        }

        /// <summary>
        /// Drives IsWhite and the classifiers below: a value of 245 or more counts as white.
        /// </summary>
        public int BackColour
        {
            get => backColour;
            set { backColour = value; OnPropertyChanged(nameof(BackColour)); }
        }

        public bool IsGreyReversalInPlay
        {
            get => isGreyReversalInPlay;
            set
            {
                isGreyReversalInPlay = value;
                // Each of the three reversal inputs stores its new value and then resyncs
                // ReversalPriceCurrent, so the current price follows whichever input was set last.
                SyncReversalPriceCurrent();
            }
        }

        public double ReversalPriceCurrent
        {
            get { return reversalPriceCurrent; }
            set
            {
                // An equal value returns early, so a resync with an unchanged price raises no
                // notification. The comparison is an exact double comparison.
                if (reversalPriceCurrent == value) return;
                reversalPriceCurrent = value;
                OnPropertyChanged(nameof(ReversalPriceCurrent));
            }
        }

        public double ReversalPrice
        {
            get => reversalPrice;
            set
            {
                reversalPrice = value;
                SyncReversalPriceCurrent();
            }
        }

        public double GreyReversalPrice
        {
            get => greyReversalPrice;
            set
            {
                greyReversalPrice = value;
                SyncReversalPriceCurrent();
            }
        }

        public bool IsSelected
        {
            get => isSelected;
            set { isSelected = value; OnPropertyChanged("IsSelected"); }
        }

        private double _toTriggerPct;

        public double ToTriggerPct
        {
            get => _toTriggerPct;
            set
            {
                // The sync runs before the equality check, so every assignment refreshes
                // ReversalPriceCurrent even when the percentage itself is unchanged.
                SyncReversalPriceCurrent();
                if (value != _toTriggerPct)
                {
                    _toTriggerPct = value;
                    OnPropertyChanged(nameof(ToTriggerPct));
                }
            }
        }

        public void SyncReversalPriceCurrent()
        {
            // The grey reversal price wins only when a grey reversal is in play and that price is
            // non-zero; otherwise the plain reversal price is used if it is non-zero. If both are
            // zero, the current value is left as it was. Example: in play, grey 0, reversal 12.5
            // gives 12.5.
            if (isGreyReversalInPlay && greyReversalPrice != 0)
            {
                ReversalPriceCurrent = greyReversalPrice;
                return;
            }

            if (reversalPrice != 0)
            {
                ReversalPriceCurrent = reversalPrice;
            }
        }

        /// <summary>
        /// A new reversal candle: a solid bar whose direction differs from the previous bar's,
        /// triggered up (green) or down (red).
        /// </summary>
        public bool IsGreenTriggered
        {
            get { return IsReversalCandle() && IsGain; }
        }

        public bool IsRedTriggered
        {
            get { return IsReversalCandle() && !IsGain; }
        }

        private bool IsReversalCandle()
        {
            // Needs a previous bar and a non-grey current bar, and the direction
            // Code.Helpers.GetTrendDirection gives for the previous bar's flags must differ from
            // IsGain. So the first bar and any grey bar never count as a reversal.
            return PreviousBarExists && !IsGrey && Code.Helpers.GetTrendDirection(PreviousBarIsGain, PreviousBarIsGrey, PreviousBarIsGreyGain) != IsGain;
        }

        /// <summary>
        /// Distance to the reversal trigger in algo sizes, or the plain distance without a size;
        /// the reversal sort puts the nearest first.
        /// </summary>
        public double RRS
        {
            // A zero AlgoSize falls back to the plain distance. Example: ToTriggerPct -3 with
            // AlgoSize 1.5 gives 2, and with AlgoSize 0 gives 3; the sign is always dropped.
            get { return AlgoSize == 0 ? Math.Abs(ToTriggerPct) : Math.Abs(ToTriggerPct / AlgoSize); }
        }

        public DateTime Date
        {
            get { return ElementDate; }
        }

        public Contract Contract
        {
            // Builds a new Contract on every read from the current AlgoSize and the absolute pivot
            // score, so changes made to the returned object are not written back.
            get { return new Contract { AlgoSize = AlgoSize, AbsPivotValue = Math.Abs(PivotScore) }; }
        }

        // 245 is the palest colour the converters draw: no trend strength either way.
        private const int NoStrengthColour = 245;
        // Pivot scores from 55 carry the strong and extreme labels.
        private const double AlivePivotScore = 55;

        /// <summary>
        /// Every element fits exactly one of IsNoChange, IsBullish, IsBearish, IsGreyBull and
        /// IsGreyBear. Non-grey elements are split by whiteness and gain; grey ones are split by
        /// IsGreyGain alone, whatever their colour.
        /// </summary>
        public static bool IsWhite(HeatMapElement he) => he.BackColour >= NoStrengthColour;

        /// <summary>
        /// Anything that isn't white is searchable, grey or not.
        /// </summary>
        public static bool IsSearchable(HeatMapElement he) => !IsWhite(he);

        public static bool IsNoChange(HeatMapElement he) => !he.IsGrey && IsWhite(he);

        public static bool IsBullish(HeatMapElement he) => !he.IsGrey && he.IsGain && !IsWhite(he);

        public static bool IsBearish(HeatMapElement he) => !he.IsGrey && !he.IsGain && !IsWhite(he);

        public static bool IsGreyBull(HeatMapElement he) => he.IsGrey && he.IsGreyGain;

        public static bool IsGreyBear(HeatMapElement he) => he.IsGrey && !he.IsGreyGain;

        /// <summary>
        /// Direction up, a grey bar taking its grey direction; IsGreyRed is direction down.
        /// </summary>
        public static bool IsGreyGreen(HeatMapElement he) => Code.Helpers.GetTrendDirection(he.IsGain, he.IsGrey, he.IsGreyGain);

        /// <summary>
        /// The exact complement of IsGreyGreen, so every element is one or the other.
        /// </summary>
        public static bool IsGreyRed(HeatMapElement he) => !IsGreyGreen(he);

        /// <summary>
        /// Compares the raw pivot score, so a score of -60 is not alive even though Contract uses
        /// the absolute value; a grey element is never alive.
        /// </summary>
        public static bool IsAlive(HeatMapElement he) => !he.IsGrey && he.PivotScore >= AlivePivotScore;

        protected override void OnPropertyChanged(string property)
        {
            // Only forwards to Basket, so notifications behave exactly as the base class does.
            base.OnPropertyChanged(property);
        }
    }

    /// <summary>
    /// The sizes an element's position is ranked by.
    /// </summary>
    public class Contract
    {
        public double AlgoSize { get; set; }

        public double AbsPivotValue { get; set; }
    }

    /// <summary>
    /// One bar row keyed by ticker; the ticker setter is the only member that does any work.
    /// </summary>
    public class LineBreakRow
    {
        public LineBreakRow()
        { }

        string ticker;

        public string Ticker
        {
            get => ticker;
            // Upper-cases the ticker on set using the current culture; a null value stays null
            // instead of throwing.
            set => ticker = value?.ToUpper();
        }

        public double BarHigh { get; set; }

        public double BarLow { get; set; }

        public double BarPrice { get; set; }

        public double TradePrice { get; set; }

        public double ReversalPrice { get; set; }

        public double SplitSize { get; set; }

        public DateTime BarStartDate { get; set; }

        public bool IsGain { get; set; }

        public DateTime BarEndDate { get; set; }

        public string TypeTag { get; set; }

        public int PbCounter { get; set; }
    }

    public static class ListTypes
    {
        /// <summary>
        /// Maps list source ids to display titles. The map is static and mutable, so entries added
        /// by AddNewListTypes last for the life of the process and are seen by every reader.
        /// </summary>
        public static Dictionary<string, string> shortToLongListName { get; private set; } = new Dictionary<string, string>
        {
            { "WZ", "Monitor Worksheets" },
            { "SHARED MONITOR", "Shared Monitor" },
            { "EQS", "EQS Equity Search" },
            { "FSRC", "Fund Screening" },
            { "TMSG", "Trade Idea Messages" },
            { "OMSI", "Orders" },
            { "BIDX", "Bids Wanted" },
            { "NW", "NW Monitor" },
            { "SNW", "Shared NW Monitor" },
            { "PORTFOLIO", "Portfolios (PRTU)" },
            { "EQUITYINDEX", "Global Indices" },
            { "CIX", "CIX Constituents" },
            { "PBEN", "Portfolio Benchmarks" },
            { "EMS", "EMS Worksheet" },
            { "SRCH", "Fixed Income Search" },
            { "LP", "Unconverted List" },
        };

        /// <summary>
        /// Ids that AddNewListTypes never adds to shortToLongListName, whatever the sources
        /// contain.
        /// </summary>
        public static Dictionary<string, string> ExcludedListName { get; private set; } = new Dictionary<string, string>
        {
            { "LIST", "List of Lists" },
            { "RECENT", "Recent Securities" },
            { "BPEERS", "Talrotro Peers" },
            { "CURRENCY GROUPS", "Currency Baskets" },
            { "FIINDEX", "Talrotro Indices" },
        };

        public static bool DefaultTradeStyle { private get; set; }

        public static void AddNewListTypes(List<ListSource> AllSources)
        {
            foreach (ListSource listType in AllSources)
            {
                // A source whose id is already known or excluded is skipped, so the first title
                // seen for an id wins, including between duplicates within AllSources. A null
                // SourceId makes ContainsKey throw.
                if (!shortToLongListName.ContainsKey(listType.SourceId) && !ExcludedListName.ContainsKey(listType.SourceId))
                {
                    shortToLongListName.Add(listType.SourceId, listType.SourceTitle);
                }
            }
        }
    }

    public class MovingAverageResult
    {
        public MovingAverageResult()
        {
        }

        /// <summary>
        /// The computed series, stored together with the period it was computed for.
        /// </summary>
        public DateValue[] ResultDateValues { get; set; }

        public int MovingAveragePeriod { get; set; }
    }

    /// <summary>
    /// Holds one bar's open, high, low, close, volume and PricePowerDate. The properties only store
    /// and return their fields, with no check that High is at least Low.
    /// </summary>
    public class Ohlc
    {
        #region Constructor

        public Ohlc()
        { }

        #endregion

        #region Public Properties

        public double Open
        {
            get
            {
                return this.open;
            }
            set
            {
                this.open = value;
            }
        }

        public double High
        {
            get
            {
                return this.high;
            }
            set
            {
                this.high = value;
            }
        }

        public double Low
        {
            get
            {
                return this.low;
            }
            set
            {
                this.low = value;
            }
        }

        public double Close
        {
            get
            {
                return this.close;
            }
            set
            {
                this.close = value;
            }
        }

        public double Volume
        {
            get
            {
                return this.volume;
            }
            set
            {
                this.volume = value;
            }
        }

        public DateTime PricePowerDate
        {
            get
            {
                return this.pricePowerDate;
            }
            set
            {
                this.pricePowerDate = value;
            }
        }

        #endregion

        #region Private Fields

        private double open;
        private double high;
        private double low;
        private double close;
        private double volume;
        private DateTime pricePowerDate;

        #endregion
    }

    /// <summary>
    /// Asset class and whether it is relative
    /// </summary>
    public class AssetClassIsRelative : IEquatable<AssetClassIsRelative>
    {
        /// <summary>
        /// These are public mutable fields: changing one while an instance is a key in a dictionary
        /// or set leaves it in the wrong hash bucket.
        /// </summary>
        public int? AssetClass;
        public bool IsRelative;

        public AssetClassIsRelative(int? assetClass, bool isRelative)
        {
            AssetClass = assetClass;
            IsRelative = isRelative;
        }

        public bool Equals(AssetClassIsRelative other)
        {
            // Uses lifted int? comparison, so a null AssetClass equals only another null: (null,
            // true) equals (null, true) but not (0, true).
            return AssetClass == other.AssetClass && IsRelative == other.IsRelative;
        }

        public int GetHashCode(AssetClassIsRelative obj)
        {
            // Hashes the object passed in rather than this one, combining the same two fields as
            // the parameterless override.
            return new { obj.AssetClass, obj.IsRelative }.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var other = obj as AssetClassIsRelative;
            return other != null && Equals(other);
        }

        public override int GetHashCode()
        {
            // The anonymous type's hash combines both fields that Equals compares, so equal
            // instances hash alike.
            return new { AssetClass, IsRelative }.GetHashCode();
        }
    }

    public class ServiceStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Fixed at construction; Status has no setter.
        /// </summary>
        public ServiceStatus Status { get; }

        public ServiceStatusEventArgs(ServiceStatus status)
        {
            Status = status;
        }
    }

    public class TickerTimeFrameComparer : IEqualityComparer<TickerTimeFrame>
    {
        public bool Equals(TickerTimeFrame x, TickerTimeFrame y)
        {
            if (x == null && y == null)
                return true;
            if (x == null || y == null)
                return false;
            // Pairs are compared after NormalizePair, so two pairs that normalize to the same
            // value count as equal. Ticker, TimeFrame and Setup compare exactly, and a null Setup
            // differs from an empty one.
            return x.Ticker == y.Ticker
                && TickerTimeFrame.NormalizePair(x.Pair) == TickerTimeFrame.NormalizePair(y.Pair)
                && x.TimeFrame == y.TimeFrame
                && x.Setup == y.Setup;
        }

        public int GetHashCode(TickerTimeFrame obj)
        {
            if (obj == null) return 0;
            // Combines the same four members that Equals compares, with Pair normalized in both
            // places, so equal items always hash alike. A null Setup hashes as the empty string,
            // which only adds a collision with an empty Setup.
            return obj.Ticker.GetHashCode()
                ^ TickerTimeFrame.NormalizePair(obj.Pair).GetHashCode()
                ^ obj.TimeFrame.GetHashCode()
                ^ (obj.Setup ?? string.Empty).GetHashCode();
        }
    }
}
