using System;

namespace SectorRotationApp.Shared.Models
{
	/// <summary>
	/// The asset classes settings are kept for; Code is the market sector word of their tickers.
	/// </summary>
	[Serializable]
	public class BbgAssetClass : Enumeration
	{
		/// <summary>
		/// Ids run from 1 to 10 without gaps. Code is the last word of a ticker of the class, such
		/// as Curncy for a cross, and Money Market's code holds a hyphen.
		/// </summary>
		public static readonly BbgAssetClass commonStock = new BbgAssetClass(1, "Common Stock", "Equity");
		public static readonly BbgAssetClass cross = new BbgAssetClass(2, "Cross", "Curncy");
		public static readonly BbgAssetClass index = new BbgAssetClass(3, "Index", "Index");
		public static readonly BbgAssetClass commodity = new BbgAssetClass(4, "Commodity", "Comdty");
		public static readonly BbgAssetClass government = new BbgAssetClass(5, "Government", "Govt");
		public static readonly BbgAssetClass corporate = new BbgAssetClass(6, "Corporate", "Corp");
		public static readonly BbgAssetClass mortgage = new BbgAssetClass(7, "Mortgage", "Mtge");
		public static readonly BbgAssetClass moneyMarket = new BbgAssetClass(8, "Money Market", "M-Mkt");
		public static readonly BbgAssetClass municipal = new BbgAssetClass(9, "Municipal", "Muni");
		public static readonly BbgAssetClass preferred = new BbgAssetClass(10, "Preferred", "Pfd");

		private BbgAssetClass(int id, string name, string code) : base(id, name, code)
		{
		}
	}
}
