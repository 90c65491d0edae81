using System;
using System.Collections.Generic;

namespace Valnerel.HTML
{
    public class Attribute
    {
        string value;

        public Attribute(string value)
        {
            this.value = value;
        }

        public string Value { get { return value; } }
    }

    /// <summary>
    /// A tag read by ParseHTML: its name (lower case, "/form" for a closing tag) and its attributes.
    /// </summary>
    public class AttributeList
    {
        Dictionary<string, Attribute> attributes = new Dictionary<string, Attribute>(StringComparer.OrdinalIgnoreCase);
        string name;

        public AttributeList(string name)
        {
            this.name = name;
        }

        public string Name { get { return name; } }

        /// <summary>The attribute, or null when the tag has none of that name.</summary>
        public Attribute this[string name]
        {
            get
            {
                Attribute a;
                attributes.TryGetValue(name, out a);
                return a;
            }
        }

        internal void Add(string name, string value)
        {
            if (!attributes.ContainsKey(name)) attributes.Add(name, new Attribute(value));
        }
    }
}
