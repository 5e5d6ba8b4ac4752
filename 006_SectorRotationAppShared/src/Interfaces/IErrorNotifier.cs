namespace SectorRotationApp.Interfaces
{
    public interface IErrorNotifier
    {
    }
}
