using System.Collections.Generic;

namespace SectorRotationApp.Shared.Models
{
	/// <summary>
	/// A period with its calculation settings per asset class, absolute and relative.
	/// </summary>
	public class PeriodSettings : PeriodBase
	{
		public Dictionary<AssetClassIsRelative, SettingsClass> periodSettings = new Dictionary<AssetClassIsRelative, SettingsClass>();
	}
}
