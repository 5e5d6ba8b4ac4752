using System;
using System.Collections.Generic;
using SectorRotationApp.Interfaces;
using SectorRotationApp.BelreLiaCalcType;
using System.ComponentModel;

namespace SectorRotationApp.Shared.Models
{
    /// <summary>
    /// Holds one instrument's settings, its historical price arrays and its live quotes, and turns
    /// incoming live prices into either an adjusted absolute price or a price relative to a
    /// benchmark. Each live-price or factor setter recalculates through GetAbsolute or GetRelative,
    /// depending on isRelative. The result then flows into High, Low and Close, and change
    /// notifications go to PropertyChanged.
    /// </summary>
    [Serializable]
    public class Basket : ITicker, INotifyPropertyChanged
    {
        public DateTime timeCalled { get; set; }

        public int CallCompletedCount{ get; set;}

        public Basket()
        {
        }

        /// <summary>
        /// The setter does not recalculate; the new method takes effect at the next price or factor
        /// assignment that calls GetAbsolute or GetRelative.
        /// </summary>
        public CalcType CalculationMethod
        {
            get { return _CalculationMethod; }
            set { _CalculationMethod = value; }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        public bool isRequestRealTime { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Stored upper-cased; null stays null, unlike Pair.
        /// </summary>
        public string Ticker
        {
            get { return _ticker; }
            set
            {
                if (value != null)
                {
                    _ticker = value.ToUpper();
                }
                else
                {
                    _ticker = null;
                }

                OnPropertyChanged("Ticker");
            }
        }

        /// <summary>
        /// Stored upper-cased, and null is turned into an empty string, so readers never see null
        /// after an assignment.
        /// </summary>
        public string Pair
        {
            get { return _pair; }
            set
            {
                if (value != null)
                {
                    _pair = value.ToUpper();
                }
                else
                {
                    _pair = String.Empty;
                }

                OnPropertyChanged("Pair");
            }
        }
        public int timePeriod
        {
            get { return _timePeriod; }
            set { _timePeriod = value; }
        }

        public bool isInTraderMode
        {
            get { return _isInTraderMode; }
            set { _isInTraderMode = value; }
        }

        /// <summary>
        /// Returns an empty string instead of null, and caches it in the backing field on the first
        /// read.
        /// </summary>
        public string setupTypeString
        {
            get
            {
                if (_setupTypeString == null)
                {
                    _setupTypeString = String.Empty;

                }

                return _setupTypeString;
            }
            set
            {
                _setupTypeString = value;
                OnPropertyChanged("setupTypeString");
            }
        }

        public string positionSizeString
        {
            get
            {
                return _positionSizeString;
            }
            set
            {
                _positionSizeString = value;
                OnPropertyChanged("positionSizeString");

            }
        }

        public string Category { get; set; }

        public int PbCount { get; set; }
        public int PbDiff { get; set; }
        public int LastPbDiff { get; set; }
        public int SecondLastPbDiff { get; set; }
        public double WinSize { get; set; }
        public bool IsCounted { get; set; }

        public bool IsCountedShort { get; set; }


        /// <summary>
        /// Selects whether the price and factor setters call GetAbsolute or GetRelative; changing
        /// it raises a notification but does not recalculate by itself.
        /// </summary>
        public bool isRelative
        {
            get { return _isRelative; }
            set
            {
                _isRelative = value;
                OnPropertyChanged("isRelative");
            }
        }

        /// <summary>
        /// Unlike most flags here, changing this raises no PropertyChanged event.
        /// </summary>
        public bool? isValid
        {
            get { return _isValid; }
            set
            {
                _isValid = value;
            }
        }
        public bool? isLeft { get; set; }
        public double AvgVolume { get; set; }

        /// <summary>
        /// This and the counters below have no setters, so they can only be changed through their
        /// public backing fields at the bottom of the class.
        /// </summary>
        public int isAllCalculated
        {
            get { return _isAllCalculated; }
        }

        public bool isCalculated { get; set; }
        public bool isCalled { get; set; }


        public bool[] isAllCalled { get; set; }
        public bool[] isLocalAllCalled { get; set; }

        public int callsCompleted
        {
            get { return _callsCompleted; }
        }

        public int filledTimeFrameCount { get { return _filledTimeFrameCount; } }

        public int errorTimeFrameCount { get { return _errorTimeFrameCount; } }

        public int errorTimeFrameCountRelative { get { return _errorTimeFrameCountRelative; } }


        public int filledTimeFrameCountRelative { get { return _filledTimeFrameCountRelative; } }

        public int basketProviderFillTimeFrameAttempts { get { return _basketProviderFillTimeFrameAttempts; } }
        public int basketProviderFillTimeFrameAttemptsRelative { get { return _basketProviderFillTimeFrameAttemptsRelative; } }

        public bool isPartial { get; set; }
        public bool isFirstCallMade { get; set; }

        public bool isRealTimeFx { get; set; }

        public BasketType RpBasketType { get; set; }

        public bool[] hasSufficientBasketData { get; set; }

        public Dictionary<DateTime, bool> fxApplied { get { return _fxApplied; } set { _fxApplied = value; } }

        public bool[] hasSufficientBenchData { get; set; }

        public bool[] hasSufficientBenchCcyData { get; set; }

        public bool[] hasSufficientCurrencyData { get; set; }

        public double[,] Prices
        {
            get { return _prices; }
            set { _prices = value; }
        }

        public double[][,] allTimeFramePrices
        {
            get { return _allTimeFramePrices; }
            set { _allTimeFramePrices = value; }
        }

        public double[][,] allTimeFramePricesRelative
        {
            get { return _allTimeFramePricesRelative; }
            set { _allTimeFramePricesRelative = value; }
        }

        /// <summary>
        /// Reads default to common stock when the backing field compares equal to null; the setter
        /// raises a change notification even when the value is unchanged.
        /// </summary>
        public Models.BbgAssetClass assetClass
        {
            get
            {
                if (_assetClass == null)
                {
                    _assetClass = Models.BbgAssetClass.commonStock;
                }

                return _assetClass;
            }
            set
            {
                if (value != _assetClass)
                {
                    _assetClass = value;
                }

                OnPropertyChanged("assetClass");
            }

        }


        public string CurncyUpper
        {
            get { return _curncyUpper; }
            private set { _curncyUpper = value; }
        }

        /// <summary>
        /// CurncyUpper is only refreshed for non-empty values, so assigning null or empty clears
        /// _curncy but keeps the previous upper-case copy.
        /// </summary>
        public string Curncy
        {
            get { return _curncy; }
            set
            {
                // a lower-case third letter marks a price quoted in hundredths of the currency
                if (!string.IsNullOrEmpty(value) && value != _curncy && value.Length > 2 && value.Substring(2, 1) != value.Substring(2, 1).ToUpper())
                {
                    // Going through the BSKT_MULT_FACTOR setter also recalculates the live price
                    // at once. Example: a quote of 2500 is divided by 100, giving 25 in the price
                    // formulas.
                    BSKT_MULT_FACTOR = 100;
                }

                if (!string.IsNullOrEmpty(value))
                {
                    CurncyUpper = value.ToUpper();
                }

                _curncy = value;
            }
        }

        public string BenchCurncy 
        {
            get { return _benchCurncy; }
            set {
                if (value != null)
                {
                    _benchCurncy = value;
                }
                else
                {
                    _benchCurncy = null;
                }
            }
        }

        public string PortfolioCurncy 
        {
            get { return _PortfolioCurncy; }
            set
            {
                if (value != null)
                {
                    _PortfolioCurncy = value;
                }
                else
                {
                    _PortfolioCurncy= null;
                }
            }
        }
        /// <summary>
        /// Zero means unset: the getter then returns 1 and the setter ignores 0, so once a factor
        /// is set it cannot be cleared back to the default. A non-zero assignment recalculates at
        /// once in the current mode. Before any price or close exists, GetAbsolute returns early
        /// and GetRelative's guard skips the work.
        /// </summary>
        public double CCY_MULT_FACTOR
        {
            get
            {
                if(_CCY_MULT_FACTOR != 0)
                {
                    return _CCY_MULT_FACTOR;
                }
                return 1;
            }
            set
            {
                if (value != 0)
                {
                    _CCY_MULT_FACTOR = value;
                    if (isRelative == true)
                    {
                        GetRelative();
                    }
                    else
                    {
                        GetAbsolute();
                    }
                }
            }
        }
        /// <summary>
        /// Same zero-means-one rule and recalculation as CCY_MULT_FACTOR, applied to the
        /// benchmark's currency quote in MULTI_CURRENCY and BENCH_CURRENCY.
        /// </summary>
        public double BENCH_CCY_MULT_FACTOR
        {
            get
            {
                if (_BENCH_CCY_MULT_FACTOR != 0) // defaulted to 1
                {
                    return _BENCH_CCY_MULT_FACTOR;
                }
                return 1;
            }
            set
            {
                if (value != 0)
                {
                    _BENCH_CCY_MULT_FACTOR = value;
                    if (isRelative == true)
                    {
                        GetRelative();
                    }
                    else
                    {
                        GetAbsolute();
                    }
                }
            }
        }
        /// <summary>
        /// Divides the instrument's own price in every formula; it follows the same zero-means-one
        /// rule and immediate recalculation as the other factors.
        /// </summary>
        public double BSKT_MULT_FACTOR
        {
            get
            {
                if (_BSKT_MULT_FACTOR != 0)
                {
                    return _BSKT_MULT_FACTOR;
                }
                return 1;
            }
            set
            {
                if (value != 0)
                {
                    _BSKT_MULT_FACTOR = value;

                    if (isRelative == true)
                    {
                        GetRelative();
                    }
                    else
                    {
                        GetAbsolute();
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the other factors, the getter returns the raw field, which stays 0 until
        /// something is assigned; assigning 0 stores 1. While it is 0, the benchmark term in
        /// GetRelative becomes infinite, the output becomes 0 and the guard discards it.
        /// </summary>
        public double BENCH_INSTRUMENT_MULTIPLIER
        {
            get { return _BENCH_INSTRUMENT_MULTIPLIER; }
            set
            {
                if (value != 0)
                {
                    _BENCH_INSTRUMENT_MULTIPLIER = value;
                }
                else
                {
                    _BENCH_INSTRUMENT_MULTIPLIER = 1;
                }
            }
        }

        public double High
        {
            get { return high; }
            set
            {
                high = value;
            }

        }

        /// <summary>
        /// An unset low of 0 reads as the current close, and assigning 0 is ignored, so a stored
        /// low is never reset through this setter.
        /// </summary>
        public double Low
        {
            get
            {
                if (low != 0)
                {
                    return low;
                }
                return close;
            }
            set
            {
                if (value != 0)
                {
                    low = value;
                }
            }
        }

        /// <summary>
        /// Every Close assignment raises a notification, including the ones GetAbsolute and
        /// GetRelative make on each update.
        /// </summary>
        public double Close
        {
            set { close = value;
                OnPropertyChanged("Close");
            }
            get { return close; }
        }

        public double Open
        {
            get { return open; }
            set
            {
                open = value;
            }


        }


        /// <summary>
        /// The factor is stored for any non-zero value, but recalculation and the notification only
        /// happen once a live price has arrived through PX_LAST.
        /// </summary>
        public double PX_POS_MULT_FACTOR
        {
            get
            {
                if (_PX_POS_MULT_FACTOR != 0)
                {
                    return _PX_POS_MULT_FACTOR;
                }
                return 1;
            }
            set
            {
                if (value != 0)
                {
                    _PX_POS_MULT_FACTOR = value;
                    if (_rtPrice != 0 && _PX_POS_MULT_FACTOR != 0)
                    {
                        if (isRelative == false)
                        {
                            GetAbsolute();
                        }
                        else
                        {
                            GetRelative();
                        }
                        OnPropertyChanged("PX_POS_MULT_FACTOR");
                    }

                }
            }
        }

        /// <summary>
        /// Zero quotes are ignored. A non-zero quote is stored and recalculated at once;
        /// GetAbsolute may also assign this property from close, which re-enters this setter.
        /// </summary>
        public double PX_LAST
        {
            set
            {
                if (value != 0)
                {
                    _rtPrice = value;
                    if (this.isRelative == false)
                    {
                        GetAbsolute();
                    }
                    else
                    {
                        GetRelative();

                    }
                    OnPropertyChanged("PX_LAST");
                }
            }
            get { return _rtPrice; }
        }

        /// <summary>
        /// Zero is ignored, so a calculation that yields 0 leaves the previous adjusted price in
        /// place.
        /// </summary>
        public double PX_LAST_ADJUSTED
        {
            get
            {
                return _rtPriceAdjusted;
            }
            set
            {
                if (value != 0)
                {
                    this._rtPriceAdjusted = value;
                    OnPropertyChanged("PX_LAST_ADJUSTED");
                }
            }
        }

        /// <summary>
        /// Only a changed, non-zero benchmark quote triggers work, and it always goes to
        /// GetRelative, even when isRelative is false. The getter reports 1 while the quote is
        /// unset, and GetRelative treats that 1 as "no benchmark yet".
        /// </summary>
        public double PX_LAST_BENCH
        {
            set
            {
                if (value != 0)
                {
                    if (this._rtPriceBench != value)
                    {
                        _rtPriceBench = value;

                        GetRelative();

                    }

                }
            }
            get
            {
                if (_rtPriceBench != 0)
                {
                    return _rtPriceBench;
                }
                return 1;
            }
        }
        /// <summary>
        /// Recalculates the relative price on any non-zero value, even an unchanged one. The
        /// getter's default of 1 leaves the benchmark-currency term neutral while both this quote
        /// and BENCH_CCY_MULT_FACTOR are unset.
        /// </summary>
        public double PX_LAST_BENCH_CCY
        {
            set
            {
                if (value != 0)
                {
                    _rtPriceBenchCcy = value;

                    GetRelative();
                }
            }
            get
            {
                if (_rtPriceBenchCcy != 0)
                {
                    return _rtPriceBenchCcy;
                }
                return 1;
            }
        }

        /// <summary>
        /// Besides storing the value, this pushes it into Close and widens High or Low; when
        /// GetRelative is the caller it has already moved both, so the comparisons here change
        /// nothing.
        /// </summary>
        public double PX_LAST_RELATIVE
        {
            set
            {
                if (value != 0)
                {
                    _rtPriceRelative = value;
                    Close = value;
                    if (value > high)
                    {
                        High = value;
                    }
                    if (value < low)
                    {
                        Low = value;
                    }
                    OnPropertyChanged("PX_LAST_RELATIVE");
                }
            }
            get
            {

                return _rtPriceRelative;

            }
        }

        /// <summary>
        /// Unlike the other quote setters, this one accepts and stores 0. The getter then reports
        /// 1, which GetAbsolute's currency case and SINGLE_CURRENCY both treat as no quote and
        /// skip.
        /// </summary>
        public double PX_LAST_CCY
        {
            set
            {
                _rtPriceCcy = value;
                if (this.isRelative == false)
                {
                    GetAbsolute();
                }
                else
                {
                    GetRelative();
                }
                OnPropertyChanged("PX_LAST_CCY");
            }
            get
            {
                if (_rtPriceCcy != 0)
                {
                    return _rtPriceCcy;
                }
                return 1;
            }
        }

        /// <summary>
        /// Zero and repeated values are dropped, so a notification fires only on a real change.
        /// </summary>
        public long Volume
        {
            set
            {
                if (value != 0)
                {
                    if (_volume != value)
                    {
                        _volume = value;
                        OnPropertyChanged("Volume");
                    }

                }
            }
            get { return _volume; }
        }
        /// <summary>
        /// for rt delayed
        /// </summary>
        public bool? IS_DELAYED
        {
            get
            {
                return _IS_DELAYED;
            }
            set
            {
                _IS_DELAYED = value;
                OnPropertyChanged("IS_DELAYED");
            }

        }


        /// <summary>
        /// Array of dates corresponding to price dates
        /// </summary>
        public DateTime[] Dates
        {
            get { return _date; }
            set { _date = value;
                OnPropertyChanged("Dates");
            }
        }

        // real list of dates for split frame data
        public DateTime[][] allTimeFrameDates { get { return _allTimeFrameDates; } set { _allTimeFrameDates = value; } }

        // real list of dates for split frame data
        public DateTime[][] allTimeFrameDatesRelative
        {
            get { return _allTimeFrameDatesRelative; }
            set { _allTimeFrameDatesRelative = value; }
        }




        // METHODS

        public void GetAbsolute()
        {

            // Without a live quote, the last close stands in. Assigning PX_LAST re-enters this
            // method through the setter, or GetRelative when isRelative is true, and then this
            // call carries on with the same price. With neither value there is nothing to adjust.
            if (_rtPrice == 0)
            {
                if (this.close != 0)
                {
                    PX_LAST = close;
                }
                else
                {
                    return;
                }
            }
            // Both factors are inverted once so the formula can multiply; the getters never return
            // 0, so neither inversion divides by zero.
            double bmf = (1 / this.BSKT_MULT_FACTOR);

            double cmf = 1 / CCY_MULT_FACTOR;
            // Only the two absolute methods are handled here. For any other CalcType,
            // PX_LAST_ADJUSTED keeps its previous value and is still copied to Close below.
            switch (_CalculationMethod)
            {
                case CalcType.ABSOLUTE_NO_CURRENCY:
                    PX_LAST_ADJUSTED = _rtPrice;
                    
                    break;
                case CalcType.ABSOLUTE_CURRENCY:
                {
                    // Skips the conversion while the currency quote is missing (0) or exactly 1.
                    // Example: a 2500 quote with BSKT_MULT_FACTOR 100, CCY_MULT_FACTOR 1 and a
                    // currency quote of 1.25 gives 2500 × 0.01 × 1 / 1.25 = 20.
                    if (_rtPriceCcy != 0 && _rtPriceCcy != 1)
                    {
                        PX_LAST_ADJUSTED = (_rtPrice * (bmf )* cmf )/ (_rtPriceCcy );
                    }
                    break;
                }
            }

            // Compared against the stored high and low fields; the Low setter drops zeros, and
            // Close then takes the adjusted price and raises its notification.
            if (PX_LAST_ADJUSTED > high)
            {
                this.High = PX_LAST_ADJUSTED;
            }
            if (PX_LAST_ADJUSTED < low)
            {
                this.Low = PX_LAST_ADJUSTED;
            }

           Close = PX_LAST_ADJUSTED;
            
        }

        /// <summary>
        /// Computes the price relative to the benchmark, with each quote first divided by its own
        /// factor, and on a usable result updates High, Low and Close. Nothing changes until both a
        /// live price and a benchmark quote are known.
        /// </summary>
        public void GetRelative()
        {

            // PX_LAST_BENCH reads 1 while unset, so the != 1 test is what makes this wait for a
            // benchmark quote.
            if (PX_LAST != 0 && PX_LAST_BENCH != 1 && PX_LAST_BENCH != 0)
            {
                double output = 0;
                // The two absolute methods match no case here, so output stays 0 and the guard
                // below discards it.
                switch (_CalculationMethod)
                {
                    case CalcType.NO_CURRENCY:
                        // r(t) = p(t) / p`(t)
                        output = (PX_LAST / BSKT_MULT_FACTOR) / (PX_LAST_BENCH / BENCH_INSTRUMENT_MULTIPLIER);
                        break;
                    case CalcType.SINGLE_CURRENCY:
                        {
                            // r(t) = p(t)  / q(t) / p`(t) 
                            if (PX_LAST_CCY != 0 && PX_LAST_CCY != 1)
                            {
                                // Runs only once a currency quote other than the default 1 is
                                // present. Example: a price of 2500 with BSKT_MULT_FACTOR 100
                                // gives 25; a currency quote of 1.25 turns that into 20; a
                                // benchmark of 50 with multiplier 1 gives 20 / 50 = 0.4.
                                output = (PX_LAST / BSKT_MULT_FACTOR) / (PX_LAST_CCY / CCY_MULT_FACTOR) / (PX_LAST_BENCH / BENCH_INSTRUMENT_MULTIPLIER);
                            }
                            break;
                        }
                    case CalcType.MULTI_CURRENCY:
                        {
                            // The benchmark is first converted by its own currency quote, and
                            // missing quotes are not checked; unset ones read as 1. Example with
                            // all factors 1: price 100, currency 2, benchmark 50 and benchmark
                            // currency 4 give (100 / 2) / (50 / 4) = 50 / 12.5 = 4.
                            output = (PX_LAST / BSKT_MULT_FACTOR) / (PX_LAST_CCY / CCY_MULT_FACTOR) / ((PX_LAST_BENCH / BENCH_INSTRUMENT_MULTIPLIER)/ (PX_LAST_BENCH_CCY / BENCH_CCY_MULT_FACTOR));
                            break;

                        }

                    case CalcType.BENCH_CURRENCY:
                        {
                            // Same as MULTI_CURRENCY but without dividing by the instrument's
                            // currency quote. Example: price 100, benchmark 50 and benchmark
                            // currency 4 give 100 / 12.5 = 8.
                            output = (PX_LAST / BSKT_MULT_FACTOR) / (PX_LAST_BENCH / BENCH_INSTRUMENT_MULTIPLIER / (PX_LAST_BENCH_CCY / BENCH_CCY_MULT_FACTOR));
                            break;
                        }


                }
                // Rejects NaN, infinities and zero, so an incomplete calculation never overwrites
                // the previous values. A High or Low of 0 counts as unset and is replaced by the
                // first result.
                if (!double.IsNaN(output) && !double.IsInfinity(output) && Math.Abs(output) > 0)
                {
                    if (output > high || high == 0)
                    {
                        High = output;
                    }
                    if (output < low || low == 0)
                    {
                        Low = output;
                    }
                    // The close field is set directly; PX_LAST_RELATIVE then stores the output and
                    // assigns Close again, which raises the Close notification.
                    close = output;
                    PX_LAST_RELATIVE = output;

                }
            }
        }

        private string _benchmark;

        /// <summary>
        /// Stored upper-cased with null kept as null; no notification is raised.
        /// </summary>
        public string Benchmark
        {
            get { return _benchmark; }
            set
            {
                if (value != null)
                {
                    _benchmark = value.ToUpper();

                }
                else
                {
                    _benchmark = null;
                }
            }
        }

        public DateTime startDate { get; set; }

        public DateTime endDate { get; set; }

        public TimeSpan LengthOfTradingDay { get; set; }
        private double[,] _prices;
        private double[][,] _allTimeFramePrices;
        private double[][,] _allTimeFramePricesRelative;
        private System.DateTime[][] _allTimeFrameDates;
        private System.DateTime[][] _allTimeFrameDatesRelative;
        private System.DateTime[] _date;
        /// <summary>
        /// Live quotes, where 0 means not yet received; their setters refuse to store 0, except
        /// PX_LAST_CCY.
        /// </summary>
        double _rtPrice;
        double _rtPriceAdjusted;
        double _rtPriceBench;
        double _rtPriceBenchCcy;
        double _rtPriceRelative;

        double _rtPriceCcy;
        long _volume;
        string _name;
        string _ticker;
        string _pair;
        string _curncy;
        string _curncyUpper;
        double _PX_POS_MULT_FACTOR;
        bool? _IS_DELAYED;
        public event PropertyChangedEventHandler PropertyChanged;
        private BbgAssetClass _assetClass;
        private string _benchCurncy;
        private string _PortfolioCurncy;
        /// <summary>
        /// A factor field of 0 means unset, and its property reports 1 in its place;
        /// _BENCH_INSTRUMENT_MULTIPLIER is reported as stored.
        /// </summary>
        double _CCY_MULT_FACTOR;
        double _BENCH_CCY_MULT_FACTOR;
        double _BSKT_MULT_FACTOR;
        private double _BENCH_INSTRUMENT_MULTIPLIER;
        bool _isRelative;
        bool? _isValid;

        CalcType _CalculationMethod;

        int _timePeriod;
        bool _isInTraderMode;
        private string _setupTypeString;
        private string _positionSizeString;

        public int _callsCompleted;
        public int _isAllCalculated;
        public int _filledTimeFrameCount;
        public int _errorTimeFrameCount;

        public int _errorTimeFrameCountRelative;
        public int _filledTimeFrameCountRelative;

        public int _basketProviderFillTimeFrameAttempts;
        public int _basketProviderFillTimeFrameAttemptsRelative;
        private Dictionary<DateTime, bool> _fxApplied;
        /// <summary>
        /// Running range and last value; GetRelative treats a high or low of 0 as unset.
        /// </summary>
        private double high;
        private double low;
        private double close;
        private double open;


        /// <summary>
        /// Raises the event only when a handler is attached. Property names are passed as literal
        /// strings, so renaming a property means updating its string too.
        /// </summary>
        protected virtual void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
