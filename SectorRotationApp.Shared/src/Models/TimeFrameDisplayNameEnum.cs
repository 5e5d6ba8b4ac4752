namespace SectorRotationApp.Shared.Models
{
	/// <summary>
	/// Values are period numbers. The short chart names are aliases of the periods with the same
	/// bar; M3 and M10 have no period.
	/// </summary>
	public enum TimeFrameDisplayNameEnum
	{
		Monthly = 1,
		Weekly = 2,
		Daily = 3,
		FourEightyMin = 4,
		TwoFortyMin = 5,
		OneTwentyMin = 6,
		SixtyMin = 7,
		ThirtyMin = 8,
		FifteenMin = 9,
		FiveMin = 10,
		OneMin = 11,
		M3 = 12,
		M10 = 13,
		M = Monthly,
		W = Weekly,
		D = Daily,
		H4 = TwoFortyMin,
		H1 = SixtyMin,
		M30 = ThirtyMin,
		M15 = FifteenMin,
		M5 = FiveMin,
		M1 = OneMin
	}
}
