/*
 * Reports whether the app runs embedded, which here is always false.
 */
namespace SectorRotationApp.Application.Desktop
{
    public static class BlpEnvironment
    {
        public static bool IsEmbedded
        {
            get { return false; }
        }
    }
}
