namespace SectorRotationApp.Application.Views
{
    /// <summary>
    /// Dialog shown instead of loading a portfolio of more than 250 tickers.
    /// </summary>
    public class TooManyTickers : MessageDialog
    {
        public TooManyTickers()
            : base("This portfolio has more than 250 tickers. Remove some tickers or split it into smaller portfolios.", false)
        {
        }
    }
}
