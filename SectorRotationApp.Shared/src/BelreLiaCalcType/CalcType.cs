namespace SectorRotationApp.BelreLiaCalcType
{
	/// <summary>
	/// How a basket's price is converted: absolute with or without its currency, or relative to
	/// the benchmark converting neither leg, the basket's, both, or only the benchmark's.
	/// </summary>
	public enum CalcType
	{
		ABSOLUTE_NO_CURRENCY,
		ABSOLUTE_CURRENCY,
		NO_CURRENCY,
		SINGLE_CURRENCY,
		MULTI_CURRENCY,
		BENCH_CURRENCY
	}
}
