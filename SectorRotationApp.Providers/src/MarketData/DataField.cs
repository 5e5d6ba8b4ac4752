/*
 * Holds a named field whose name is set once at construction and whose untyped value can be
 * replaced at any time.
 */
using SectorRotationApp.Interfaces;

namespace SectorRotationApp.Providers.MarketData
{
    // More specific field class
    internal class DataField : IDataField
    {
        public DataField(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public object Value { get; set; }
    }
}
