// Part of the replacement for the vendor's market-data client library (see README.md beside this
// file): names, correlation ids, and the events, messages and elements the session hands to its
// handler. Elements are built by the replacement's data service from the data folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Talrotrolp.Blpapi
{
    public class Name
    {
        private readonly string _value;

        public Name(string value)
        {
            _value = value;
        }

        public static Name GetName(string value)
        {
            return new Name(value);
        }

        public override string ToString()
        {
            return _value;
        }
    }

    public class CorrelationID
    {
        public CorrelationID(object value)
        {
            Object = value;
        }

        public object Object { get; private set; }
    }

    /// <summary>
    /// An element is a named value, a sequence of named sub-elements, or an array of values
    /// (values may themselves be elements).
    /// </summary>
    public class Element
    {
        private readonly string _name;
        private readonly List<Element> _elements = new List<Element>();
        private readonly List<object> _values = new List<object>();

        internal Element(string name, params object[] values)
        {
            _name = name;
            _values.AddRange(values);
        }

        internal Element Add(Element element)
        {
            _elements.Add(element);
            return this;
        }

        internal Element AppendValue(object value)
        {
            _values.Add(value);
            return this;
        }

        public int NumValues
        {
            get { return _values.Count; }
        }

        public Element GetValueAsElement(int index)
        {
            return (Element)_values[index];
        }

        public string GetElementAsString(Name name)
        {
            return Convert.ToString(GetElement(name)._values[0], CultureInfo.InvariantCulture);
        }

        public double GetElementAsFloat64(Name name)
        {
            return Convert.ToDouble(GetElement(name)._values[0], CultureInfo.InvariantCulture);
        }

        public DateTime GetElementAsDatetime(Name name)
        {
            return Convert.ToDateTime(GetElement(name)._values[0], CultureInfo.InvariantCulture);
        }

        public bool HasElement(string name)
        {
            return _elements.Exists(e => e._name == name);
        }

        public Element GetElement(Name name)
        {
            var element = _elements.Find(e => e._name == name.ToString());
            if (element == null)
            {
                throw new KeyNotFoundException("No element " + name + " in " + _name);
            }
            return element;
        }
    }

    public class Message
    {
        private readonly Element _root;

        internal Message(string messageType, CorrelationID correlationId, params Element[] elements)
        {
            MessageType = new Name(messageType);
            CorrelationID = correlationId;
            _root = new Element(messageType);
            foreach (var element in elements)
            {
                _root.Add(element);
            }
        }

        public Name MessageType { get; private set; }
        public CorrelationID CorrelationID { get; private set; }

        public bool HasElement(string name)
        {
            return _root.HasElement(name);
        }

        public bool HasElement(Name name)
        {
            return _root.HasElement(name.ToString());
        }

        public Element GetElement(Name name)
        {
            return _root.GetElement(name);
        }

        public string GetElementAsString(Name name)
        {
            return _root.GetElementAsString(name);
        }
    }

    public class Event : IEnumerable<Message>
    {
        private readonly List<Message> _messages;

        internal Event(params Message[] messages)
        {
            _messages = new List<Message>(messages);
        }

        public IEnumerator<Message> GetEnumerator()
        {
            return _messages.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
