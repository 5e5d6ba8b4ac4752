namespace SectorRotationApp.Application.Views
{
    /// <summary>
    /// Shown when a request comes while the grid is still working.
    /// </summary>
    public class PleaseWaitMessage : MessageDialog
    {
        public PleaseWaitMessage()
            : base("The grid is updating. Please try again in a few seconds.", false)
        {
        }
    }
}
