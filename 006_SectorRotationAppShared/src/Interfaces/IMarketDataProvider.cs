namespace SectorRotationApp.Interfaces
{
    public interface IMarketDataProvider
    {
    }
}
