namespace SectorRotationApp.Application.Views
{
    /// <summary>
    /// Confirms a deletion; the caller's title names what is deleted.
    /// </summary>
    public class YesOrNoDialog : MessageDialog
    {
        public YesOrNoDialog()
            : base("Are you sure?", true)
        {
        }
    }
}
