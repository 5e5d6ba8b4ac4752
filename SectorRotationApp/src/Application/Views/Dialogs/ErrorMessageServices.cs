namespace SectorRotationApp.Application.Views
{
    /// <summary>
    /// Shown when the market-data services or the portfolio store did not start.
    /// </summary>
    public class ErrorMessageServices : MessageDialog
    {
        public ErrorMessageServices()
            : base("TorriZa's services did not start: the market-data terminal could not be reached or the portfolios could not be loaded. Check that the terminal is running and signed in, then start TorriZa again.", false)
        {
        }
    }
}
