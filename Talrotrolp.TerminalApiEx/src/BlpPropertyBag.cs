/*
 * Pairs a property name with its BlpPropertyValue, both fixed once the constructor sets them.
 */
using System.Xml.Serialization;

namespace Talrotrolp.TerminalApiEx
{
    internal class BlpPropertyBag
    {
        public BlpPropertyBag(string name, BlpPropertyValue value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public BlpPropertyValue Value { get; }
    }
}
