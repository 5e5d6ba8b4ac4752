namespace Talrotrolp.TerminalApiEx.Charts
{
    /// <summary>
    /// Bar period of a chart component, passed to the terminal as an int property.
    /// </summary>
    public enum ChartPeriodicity
    {
        OneMinute,
        ThreeMinutes,
        FiveMinutes,
        TenMinutes,
        FifteenMinutes,
        ThirtyMinutes,
        OneHour,
        FourHours,
        Daily,
        Weekly,
        Monthly
    }

    /// <summary>
    /// The time frames the program charts in the terminal.
    /// </summary>
    public static class TalrotroTimeFrames
    {
        public const ChartPeriodicity OneMinute = ChartPeriodicity.OneMinute;
        public const ChartPeriodicity ThreeMinutes = ChartPeriodicity.ThreeMinutes;
        public const ChartPeriodicity FiveMinutes = ChartPeriodicity.FiveMinutes;
        public const ChartPeriodicity TenMinutes = ChartPeriodicity.TenMinutes;
        public const ChartPeriodicity FifteenMinutes = ChartPeriodicity.FifteenMinutes;
        public const ChartPeriodicity ThirtyMinutes = ChartPeriodicity.ThirtyMinutes;
        public const ChartPeriodicity OneHour = ChartPeriodicity.OneHour;
        public const ChartPeriodicity FourHours = ChartPeriodicity.FourHours;
        public const ChartPeriodicity Daily = ChartPeriodicity.Daily;
        public const ChartPeriodicity Weekly = ChartPeriodicity.Weekly;
        public const ChartPeriodicity Monthly = ChartPeriodicity.Monthly;
    }
}
