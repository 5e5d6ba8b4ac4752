namespace SectorRotationApp.Shared.Models
{
	/// <summary>
	/// One security of a reference data answer, such as an index member.
	/// </summary>
	public class StaticData
	{
		public string Ticker { get; set; }
	}
}
