// Stand-in of the host SDK (not the host's code): base of a node parameter value.
using System;

namespace Thermo.Magellan.BL.Data
{
    /// <summary>A node parameter: the host creates one per parameter field and sets its value from text
    /// (the attribute's DefaultValue or a value the user gave).</summary>
    public abstract partial class Parameter
    {
        /// <summary>Name of the node's field.</summary>
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public string IntendedPurpose { get; set; }
        public string PurposeDetails { get; set; }
        /// <summary>The attribute the parameter was declared with.</summary>
        public Attribute Attribute { get; set; }
        /// <summary>True once a value (default or given) was set.</summary>
        public bool IsValueSet { get; set; }

        /// <summary>Sets the value from its text form.</summary>
        public void SetValueFromString(string text)
        {
            ParseValue(text);
            IsValueSet = true;
        }

        protected abstract void ParseValue(string text);
        public abstract string ValueToString();
        public virtual string ValueDescription => ValueToString();
        public override string ToString() => Name + " = " + ValueToString();
    }
}
