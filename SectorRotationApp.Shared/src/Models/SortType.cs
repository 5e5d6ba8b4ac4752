namespace SectorRotationApp.Shared.Models
{
    /// <summary>
    /// What a sort request asks of the grids. A first load sorts everything (UpdateAll), an update
    /// only the legacy grid (UpdateLegacyOnly), the multi-time-frame grid alone (UpdateMtfOnly),
    /// keeps the rows in place (UpdateMode), or sorts both grids on a column (both).
    /// </summary>
    public enum sortType
    {
        BaseSort = 0,
        UpdateMode = 1,
        UpdateAll = 2,
        UpdateLegacyOnly = 3,
        UpdateMtfOnly = 4,
        both = 5
    }

    /// <summary>
    /// Sort methods the view asks for, cast to sortType by value: sorting by metric is the first
    /// load's full sort, sorting by trigger name the update's.
    /// </summary>
    public enum SortMethod
    {
        SortMetricsDesc = (int)sortType.UpdateAll,
        SortTriggerNameAlpha = (int)sortType.UpdateLegacyOnly
    }
}
