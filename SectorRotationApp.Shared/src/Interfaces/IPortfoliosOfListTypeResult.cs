namespace SectorRotationApp.Interfaces
{
    public interface IPortfoliosOfListTypeResult
    {
    }
}
