using System;

namespace SectorRotationApp.Shared.Models
{
	public class PricePowerResult
	{
		public double Ff { get; set; }
		public double Vk { get; set; }
		public double Vd { get; set; }
		public double Vj { get; set; }
		public DateTime PricePowerDate { get; set; }
	}
}
