namespace SectorRotationApp.Interfaces
{
    public interface IDataField
    {
        /// <summary>
        /// Name is matched against the element names of the service's messages.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Value is a double when the text parses as one, else the text, and null until filled.
        /// </summary>
        object Value { get; set; }
    }
}
