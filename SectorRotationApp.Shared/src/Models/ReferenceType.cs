namespace SectorRotationApp.Shared.Models
{
	public static class ReferenceType
	{
		/// <summary>
		/// What a reference data answer holds: plain fields, an index's member weights
		/// (INDX_MWEIGHT) or its group weights (INDX_GWEIGHT).
		/// </summary>
		public enum refType
		{
			fields,
			members,
			sectors
		}
	}
}
