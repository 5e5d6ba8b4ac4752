namespace SectorRotationApp.Shared.Models
{
	/// <summary>
	/// One stage of a test setup: the bounds an element must meet. Zero bounds and null flags are
	/// not tested; IsGain and IsGrey hide the element's own flags with nullable ones.
	/// </summary>
	public class HeatMapTestElement : HeatMapElement
	{
		public string SetupName { get; set; }
		public new bool? IsGain { get; set; }
		public new bool? IsGrey { get; set; }
		public int MaxPivotScore { get; set; }
		public int MinPivotScore { get; set; }
		public int MinNumCandles { get; set; }
		public int MaxNumCandles { get; set; }
		public double MinTrendPowerVelocity { get; set; }
		public double MaxTrendPowerVelocity { get; set; }
		public int NumCandles { get; set; }
		public int NumCandles2 { get; set; }
		public bool? CreatesLongPosition { get; set; }
		public bool? IsNextTfBlue { get; set; }
		public bool? IsPreviousTfBlue { get; set; }
		public bool TrueTillTrendChange { get; set; }
		public double MaxDistanceToReversal { get; set; }
	}
}
