namespace SectorRotationApp.Interfaces
{
    public interface ITicker
    {
        /// <summary>
        /// The security string is sent as it is in history and reference requests.
        /// </summary>
        string Ticker { get; }
    }
}
