/*
 * Picks centered-on-owner or Manual placement for ModalDialog.
 */
namespace SectorRotationApp.Application.Desktop
{
    public enum StartupLocation
    {
        CenterOwner = 0,
        Manual = 1
    }
}
