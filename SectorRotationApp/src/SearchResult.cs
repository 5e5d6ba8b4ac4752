namespace SectorRotationApp
{
    /// <summary>
    /// One search hit: a security and its description, compared by value.
    /// </summary>
    public record SearchResult
    {
        public string Security { get; set; }

        public string Description { get; set; }
    }
}
