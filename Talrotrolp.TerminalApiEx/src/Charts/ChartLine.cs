namespace Talrotrolp.TerminalApiEx.Charts
{
    /// <summary>
    /// One line of a chart component: a data field of a security, priced from PCS in Currency.
    /// </summary>
    public class ChartLine
    {
        public int Id { get; set; }

        public string Security { get; set; }

        public string DataField { get; set; }

        public string PCS { get; set; }

        public string Currency { get; set; }
    }
}
