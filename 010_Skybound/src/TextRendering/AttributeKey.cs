namespace Skybound.TextRendering
{
    /// <summary>Uniquely identifies a type of font/text effect for a range of text. This class cannot be inherited.</summary>
    /// <typeparam name="T">The type of attribute specified by this key.</typeparam>
    public sealed class AttributeKey<T>
    {
        private readonly string _Name;

        /// <summary>Creates a new instance of the <see cref="AttributeKey&lt;T&gt;"/> class and specifies its name.</summary>
        public AttributeKey(string name)
        {
            // A null name is stored as empty, so Name and ToString never return null. Names do not
            // take part in key identity.
            _Name = name ?? "";
        }


        /// <summary>Gets the name of this key.</summary>
        public string Name => _Name;

        /// <summary>Returns the name of this key.</summary>
        public override string ToString()
        {
            return _Name ?? "";
        }
    }
}
