/*
 * Holds one value of a fixed set of kinds. Each public constructor pins Type to one
 * BlpPropertyValueType and stores its argument as an object. The IsX properties test that tag, and
 * the AsX properties cast the stored object back. The converter switches on Type to decide which
 * AsX to read, so Type and the stored object must agree, and only the constructors make them
 * agree.
 */
using System;
using System.Collections.Generic;

namespace Talrotrolp.TerminalApiEx
{
    /// <summary>
    /// The converter writes these member names as XML element names and matches them as strings
    /// when reading, so renaming a member changes the text format.
    /// </summary>
    internal enum BlpPropertyValueType
    {
        Int,
        Double,
        String,
        DateTime,
        ListOfInts,
        ListOfDoubles,
        ListOfProperties,
        ListOfValues
    }

    /// <summary>
    /// A property value of one of the types the terminal takes.
    /// </summary>
    internal class BlpPropertyValue
    {
        /// <summary>
        /// Value types are boxed here, and lists are kept as the reference that was passed in.
        /// </summary>
        private readonly object _value;

        public BlpPropertyValue(int value) : this(BlpPropertyValueType.Int, value) {}

        public BlpPropertyValue(double value) : this(BlpPropertyValueType.Double, value) {}

        /// <summary>
        /// A null string is accepted and stored, and AsString then returns null.
        /// </summary>
        public BlpPropertyValue(string value) : this(BlpPropertyValueType.String, value) {}

        public BlpPropertyValue(DateTime value) : this(BlpPropertyValueType.DateTime, value) {}

        public BlpPropertyValue(IList<int> value) : this(BlpPropertyValueType.ListOfInts, value) {}

        public BlpPropertyValue(IList<double> value) : this(BlpPropertyValueType.ListOfDoubles, value) {}

        public BlpPropertyValue(IList<BlpPropertyBag> value) : this(BlpPropertyValueType.ListOfProperties, value) {}

        public BlpPropertyValue(IList<BlpPropertyValue> value) : this(BlpPropertyValueType.ListOfValues, value) {}

        /// <summary>
        /// Kept private so that no caller can pair a tag with an object of another type.
        /// </summary>
        private BlpPropertyValue(BlpPropertyValueType type, object value)
        {
            Type = type;
            _value = value;
        }

        public BlpPropertyValueType Type { get; }

        public bool IsInt => Type == BlpPropertyValueType.Int;
        /// <summary>
        /// Reading the wrong kind throws InvalidCastException: AsInt on a Double value fails
        /// because a boxed double cannot be unboxed to int.
        /// </summary>
        public int AsInt => (int)_value;

        public bool IsDouble => Type == BlpPropertyValueType.Double;
        public double AsDouble => (double)_value;

        public bool IsString => Type == BlpPropertyValueType.String;
        public string AsString => (string)_value;

        public bool IsDateTime => Type == BlpPropertyValueType.DateTime;
        public DateTime AsDateTime => (DateTime)_value;

        public bool IsListOfInts => Type == BlpPropertyValueType.ListOfInts;
        public IList<int> AsListOfInts => (IList<int>)_value;

        public bool IsListOfDoubles => Type == BlpPropertyValueType.ListOfDoubles;
        public IList<double> AsListOfDoubles => (IList<double>)_value;

        public bool IsListOfProperties => Type == BlpPropertyValueType.ListOfProperties;
        public IList<BlpPropertyBag> AsListOfProperties => (IList<BlpPropertyBag>)_value;

        public bool IsListOfValues => Type == BlpPropertyValueType.ListOfValues;
        public IList<BlpPropertyValue> AsListOfValues => (IList<BlpPropertyValue>)_value;
    }
}
