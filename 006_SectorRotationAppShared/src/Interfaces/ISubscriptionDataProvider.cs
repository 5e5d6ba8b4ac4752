namespace SectorRotationApp.Interfaces
{
    public interface ISubscriptionDataProvider
    {
    }
}
