/*
 * Plain data models: parameterScore groups four period readings, each a PivotScoreIsGainPair
 * holding a pivot score and a gain flag, with an integer score and an optional description.
 * TickerPair is a ticker/pair key with value equality.
 */
namespace SectorRotationApp.Shared.Models
{
    public class parameterScore
    {
        public parameterScore(PivotScoreIsGainPair currentPeriod, PivotScoreIsGainPair twoPeriodsBack, PivotScoreIsGainPair onePeriodBack, PivotScoreIsGainPair onePeriodForward, int parameterScore)
        {
            this.CurrentPeriod = currentPeriod;
            this.TwoPeriodsBack = twoPeriodsBack;
            this.OnePeriodBack = onePeriodBack;
            this.OnePeriodForward = onePeriodForward;
            this.ParameterScore = parameterScore;
        }

        public PivotScoreIsGainPair CurrentPeriod { set; get; }
        public PivotScoreIsGainPair TwoPeriodsBack { set; get; }
        public PivotScoreIsGainPair OnePeriodBack  { set; get; }
        public PivotScoreIsGainPair OnePeriodForward { set; get; }
        public int ParameterScore { get; set; }
        /// <summary>
        /// The constructor leaves this unset, so it stays null until assigned.
        /// </summary>
        public string ResultDescription { get; set; }

    }

    public class TickerPair
    {
        public TickerPair( string ticker, string pair)
        {
            this.Ticker = ticker;
            this.Pair = pair;
        }

        public string Ticker { get; set; }
        public string Pair { get; set; }

        public bool Equals(TickerPair other)
        {
            if (this.Ticker == other.Ticker && this.Pair == other.Pair)
                return true;
            else
                return false;
        }

        /// <summary>
        /// This overload is not an override and hashes the argument's fields rather than this
        /// instance's; hash-based collections call the parameterless override below.
        /// </summary>
        public int GetHashCode(TickerPair obj)
        {
            return (obj.Ticker, obj.Pair).GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // A null argument or one of another type gives null here, so it compares unequal.
            var item = obj as TickerPair;

            if (item == null)
            {
                return false;
            }

            return this.Equals(item);
        }
        public override int GetHashCode()
        {
            // Uses the same two fields as Equals, so equal pairs hash alike and work as dictionary
            // or set keys.
            return (this.Ticker, this.Pair).GetHashCode();
        }

    }

    public class PivotScoreIsGainPair
    {
        public PivotScoreIsGainPair(int pivotScore, bool isGain)
        {
            // PivotSvore stores the constructor's pivotScore argument.
            this.PivotSvore = pivotScore;
            this.IsGain = isGain;
        }
        public int PivotSvore { get; set; }
        public bool IsGain { get; set; }

    
    }
}
