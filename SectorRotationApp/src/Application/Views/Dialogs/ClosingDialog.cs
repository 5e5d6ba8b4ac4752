namespace SectorRotationApp.Application.Views
{
    /// <summary>
    /// Asks to confirm the shut-down; Yes closes the dialog with true, which lets the window close.
    /// </summary>
    public class ClosingDialog : MessageDialog
    {
        public ClosingDialog()
            : base("Close TorriZa? Your portfolios and settings will be saved.", true)
        {
        }
    }
}
