namespace SectorRotationApp.Application.Views
{
    /// <summary>
    /// Shown when the portfolio to delete is the one in the grid.
    /// </summary>
    public class NoDeletionWhileActiveGrid : MessageDialog
    {
        public NoDeletionWhileActiveGrid()
            : base("This portfolio is showing in the grid and cannot be deleted. Load another portfolio first.", false)
        {
        }
    }
}
