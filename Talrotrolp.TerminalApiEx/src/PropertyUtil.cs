/*
 * Translates between plain .NET values and BlpPropertyValue trees in both directions, recursing
 * through nested property lists. On the way out, types are tested in a fixed order and the first
 * match wins; on the way back, the value's type flags are tested the same way. A list of ChartLine
 * is flattened into lists of named properties, so it comes back as IList<IList<BlpProperty>>, not
 * as ChartLine.
 */
using System;
using System.Collections.Generic;
using Talrotrolp.TerminalApiEx.Charts;

namespace Talrotrolp.TerminalApiEx
{
    internal class PropertyUtil
    {
        /// <summary>
        /// A null value matches none of the type tests and reaches the last line, where
        /// value.GetType() throws NullReferenceException, not ArgumentException.
        /// </summary>
        public static BlpPropertyValue Convert(object value)
        {
            // ChartPeriodicity values are unboxed to int and sent as plain ints, so
            // Convert(BlpPropertyValue) returns them as int.
            if (value is int || value is ChartPeriodicity)
                return new BlpPropertyValue((int)value);
            if (value is double)
                return new BlpPropertyValue((double)value);
            if (value is string)
                return new BlpPropertyValue((string)value);
            if (value is DateTime)
                return new BlpPropertyValue((DateTime)value);
            if (value is IList<int>)
                return new BlpPropertyValue((IList<int>)value);
            if (value is IList<double>)
                return new BlpPropertyValue((IList<double>)value);
            // Each property's value is converted recursively, so a property whose value is itself
            // a list of properties nests another bag list.
            if (value is IList<BlpProperty>)
            {
                var propList = (IList<BlpProperty>)value;
                var bagList = new List<BlpPropertyBag>();

                foreach (BlpProperty prop in propList)
                    bagList.Add(new BlpPropertyBag(prop.Name, Convert(prop.Value)));

                return new BlpPropertyValue(bagList);
            }
            // The test needs the declared element type IList<BlpProperty>. Because IList<T> is
            // invariant, a List<List<BlpProperty>> does not match and falls through to the
            // exception.
            if (value is IList<IList<BlpProperty>>)
            {
                var propListList = (IList<IList<BlpProperty>>)value;
                var valueList = new List<BlpPropertyValue>();

                // The cast to object picks the object overload, not Convert(IList<BlpProperty>),
                // so each inner list becomes one BlpPropertyValue instead of a list of bags.
                foreach (IList<BlpProperty> propList in propListList)
                    valueList.Add(Convert((object)propList));

                return new BlpPropertyValue(valueList);
            }
            if (value is IList<ChartLine>)
            {
                var lineList = (IList<ChartLine>)value;
                var valueList = new List<BlpPropertyValue>();

                foreach (ChartLine line in lineList)
                {
                    var propList = new List<BlpPropertyBag>();

                    // Convert(BlpPropertyValue) returns these five names as the property names for
                    // each line.
                    propList.Add(new BlpPropertyBag("Id", new BlpPropertyValue(line.Id)));
                    propList.Add(new BlpPropertyBag("Security", new BlpPropertyValue(line.Security)));
                    propList.Add(new BlpPropertyBag("DataField", new BlpPropertyValue(line.DataField)));
                    propList.Add(new BlpPropertyBag("PCS", new BlpPropertyValue(line.PCS)));
                    propList.Add(new BlpPropertyBag("Currency", new BlpPropertyValue(line.Currency)));

                    valueList.Add(new BlpPropertyValue(propList));
                }

                return new BlpPropertyValue(valueList);
            }

            throw new ArgumentException(String.Format("Unsupported property value type: {0}.", value.GetType()));
        }

        public static object Convert(BlpPropertyValue value)
        {
            if (value.IsInt)
                return value.AsInt;
            if (value.IsDouble)
                return value.AsDouble;
            if (value.IsString)
                return value.AsString;
            if (value.IsDateTime)
                return value.AsDateTime;
            if (value.IsListOfInts)
                return value.AsListOfInts;
            if (value.IsListOfDoubles)
                return value.AsListOfDoubles;
            if (value.IsListOfProperties)
            {
                IList<BlpPropertyBag> bagList = value.AsListOfProperties;
                var propList = new List<BlpProperty>();

                foreach (BlpPropertyBag propertyBag in bagList)
                    propList.Add(new BlpProperty(propertyBag.Name, Convert(propertyBag.Value)));

                return propList;
            }
            if (value.IsListOfValues)
            {
                IList<BlpPropertyValue> valueList = value.AsListOfValues;
                var propListList = new List<IList<BlpProperty>>();

                foreach (BlpPropertyValue listValue in valueList)
                {
                    // Each element is read as a list of properties, which matches what the
                    // IList<IList<BlpProperty>> and ChartLine branches produce.
                    IList<BlpPropertyBag> bagList = listValue.AsListOfProperties;
                    var propList = new List<BlpProperty>();

                    foreach (BlpPropertyBag propertyBag in bagList)
                        propList.Add(new BlpProperty(propertyBag.Name, Convert(propertyBag.Value)));

                    propListList.Add(propList);
                }

                return propListList;
            }

            throw new ArgumentException(String.Format("Unsupported property value type: {0}.", value.Type));
        }

        public static IList<BlpPropertyBag> Convert(IList<BlpProperty> properties)
        {
            var bagList = new List<BlpPropertyBag>();

            // A null input gives an empty list, not null; Convert(IList<BlpPropertyBag>) below
            // does the same.
            if (properties != null)
            {
                foreach (BlpProperty property in properties)
                    bagList.Add(property.PropertyBag);
            }

            return bagList;
        }

        public static IList<BlpProperty> Convert(IList<BlpPropertyBag> propertyBags)
        {
            var propList = new List<BlpProperty>();

            if (propertyBags != null)
            {
                foreach (BlpPropertyBag propertyBag in propertyBags)
                    propList.Add(new BlpProperty(propertyBag.Name, Convert(propertyBag.Value)));
            }

            return propList;
        }
    }
}
