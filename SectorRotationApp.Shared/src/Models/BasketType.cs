namespace SectorRotationApp.Shared.Models
{
	/// <summary>
	/// A portfolio row is the numerator the completion counts and the basket the grid results are
	/// stored for, so those four names are one value. A pair basket is the swapped row of a pair.
	/// </summary>
	public enum BasketType
	{
		portfolio = 0,
		Numerator = portfolio,
		Risk = portfolio,
		Basket = portfolio,
		pair = 1,
		benchmark = 2
	}
}
