namespace Talrotrolp.TerminalApiEx
{
    /// <summary>
    /// A named property of a terminal component or function. The value is converted when the
    /// property is made, so an unsupported value type throws ArgumentException here.
    /// </summary>
    public class BlpProperty
    {
        public BlpProperty(string name, object value)
        {
            Name = name;
            Value = value;
            PropertyBag = new BlpPropertyBag(name, PropertyUtil.Convert(value));
        }

        public string Name { get; }

        public object Value { get; }

        internal BlpPropertyBag PropertyBag { get; }
    }
}
