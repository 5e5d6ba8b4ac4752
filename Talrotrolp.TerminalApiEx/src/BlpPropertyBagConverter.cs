/*
 * Converts a list of named property values to one-line XML text and parses that text back.
 * Serialize wraps each bag in a Property element through the bag overload of ToXml, which nests
 * the element built by the value overload. Lists of properties and lists of values call these same
 * methods again, so values can nest to any depth. Deserialize mirrors this through FromXml and
 * ValueFromXml, which chooses a constructor by the element's local name. All methods are static
 * and keep no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Talrotrolp.TerminalApiEx
{
    /// <summary>
    /// Serializes property bags to the XML text handed to the terminal, and back:
    /// &lt;Properties&gt;&lt;Property Name="ChartId"&gt;&lt;Int&gt;1&lt;/Int&gt;&lt;/Property&gt;&lt;/Properties&gt;,
    /// each value an element named after its type, lists holding their items as elements.
    /// </summary>
    internal static class BlpPropertyBagConverter
    {
        public static string Serialize(IList<BlpPropertyBag> propertyBags)
        {
            // DisableFormatting keeps the text on one line with no indentation, and an empty list
            // gives an empty Properties element.
            return new XElement("Properties", propertyBags.Select(ToXml))
                .ToString(SaveOptions.DisableFormatting);
        }

        public static IList<BlpPropertyBag> Deserialize(string properties)
        {
            // Only direct Property children are read and any other child is skipped, while
            // malformed text makes Parse throw XmlException.
            return XElement.Parse(properties).Elements("Property").Select(FromXml).ToList();
        }

        private static XElement ToXml(BlpPropertyBag propertyBag)
        {
            return new XElement("Property", new XAttribute("Name", propertyBag.Name), ToXml(propertyBag.Value));
        }

        private static BlpPropertyBag FromXml(XElement property)
        {
            // The first child element is taken as the value, so a Property with no child makes
            // First throw InvalidOperationException, and a missing Name attribute gives a null
            // name through the string cast.
            return new BlpPropertyBag((string)property.Attribute("Name"), ValueFromXml(property.Elements().First()));
        }

        private static XElement ToXml(BlpPropertyValue value)
        {
            object content;
            // With the enum as declared, only ListOfValues reaches the default branch.
            switch (value.Type)
            {
                case BlpPropertyValueType.Int: content = value.AsInt; break;
                case BlpPropertyValueType.Double: content = value.AsDouble; break;
                case BlpPropertyValueType.String: content = value.AsString; break;
                case BlpPropertyValueType.DateTime: content = value.AsDateTime; break;
                case BlpPropertyValueType.ListOfInts: content = value.AsListOfInts.Select(i => new XElement("Int", i)); break;
                case BlpPropertyValueType.ListOfDoubles: content = value.AsListOfDoubles.Select(d => new XElement("Double", d)); break;
                // Since the items are bags, this method group resolves to the bag overload, so
                // each bag becomes a nested Property element.
                case BlpPropertyValueType.ListOfProperties: content = value.AsListOfProperties.Select(ToXml); break;
                default: content = value.AsListOfValues.Select(ToXml); break;
            }
            // The element is named after the enum member, so an Int value of 5 becomes an element
            // "Int" holding 5, which ValueFromXml matches by the same name. LINQ to XML writes
            // numbers and dates in XmlConvert form, independent of culture.
            return new XElement(value.Type.ToString(), content);
        }

        private static BlpPropertyValue ValueFromXml(XElement value)
        {
            switch (value.Name.LocalName)
            {
                case "Int": return new BlpPropertyValue((int)value);
                case "Double": return new BlpPropertyValue((double)value);
                case "String": return new BlpPropertyValue((string)value);
                case "DateTime": return new BlpPropertyValue((DateTime)value);
                // The names of the item elements are not checked, so every child is cast to int
                // whatever it is called.
                case "ListOfInts": return new BlpPropertyValue(value.Elements().Select(i => (int)i).ToList());
                case "ListOfDoubles": return new BlpPropertyValue(value.Elements().Select(d => (double)d).ToList());
                case "ListOfProperties": return new BlpPropertyValue(value.Elements().Select(FromXml).ToList());
                case "ListOfValues": return new BlpPropertyValue(value.Elements().Select(ValueFromXml).ToList());
            }
            // Reached for any element name outside the eight above.
            throw new FormatException(string.Format("Unsupported property value type: {0}.", value.Name));
        }
    }
}
