namespace SectorRotationApp.Application.Views
{
    /// <summary>
    /// Shown when the data requests came back without usable data.
    /// </summary>
    public class NoValidDataMessageDialog : MessageDialog
    {
        public NoValidDataMessageDialog()
            : base("No valid data came back for these instruments: the data allowance may be used up, or they have too little history. Try again later or with fewer instruments.", false)
        {
        }
    }
}
