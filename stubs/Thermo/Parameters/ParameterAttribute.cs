// Stand-in of the host SDK (not the host's code): attributes that declare a node's parameter fields.
using System;
using Thermo.Magellan.Proteomics;

namespace Thermo.Magellan.BL.Processing
{
    [AttributeUsage(AttributeTargets.Field)]
    public abstract partial class ParameterAttribute : Attribute
    {
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public int Position { get; set; }
        public bool ValueRequired { get; set; }
        /// <summary>Text form of the default value.</summary>
        public string DefaultValue { get; set; }
        public bool IsAdvanced { get; set; }
        public bool IsHidden { get; set; }
        public bool IsConfig { get; set; }
        public string IntendedPurpose { get; set; }
        public string PurposeDetails { get; set; }
        public string MinimumValue { get; set; }
        public string MaximumValue { get; set; }
        public bool IsMultiSelect { get; set; }
        public string Subset { get; set; }
    }

    public partial class IntegerParameterAttribute : ParameterAttribute { }
    public partial class DoubleParameterAttribute : ParameterAttribute { }
    public partial class BooleanParameterAttribute : ParameterAttribute { }
    public partial class StringParameterAttribute : ParameterAttribute { }
    public partial class MassToleranceParameterAttribute : ParameterAttribute { }
    public partial class FastaFileParameterAttribute : ParameterAttribute { }
    public partial class EnzymeParameterAttribute : ParameterAttribute { }

    public partial class EnumParameterAttribute : ParameterAttribute
    {
        public Type UnderlyingType { get; set; }
    }

    public partial class ModificationParameterAttribute : ParameterAttribute
    {
        public ModificationType ModificationType { get; set; }
        public AminoAcidModificationPositionType PositionType { get; set; }
    }

    public partial class StringSelectionParameterAttribute : ParameterAttribute
    {
        public string[] SelectionValues { get; set; }
    }

    public partial class DynamicSelectionParameterAttribute : ParameterAttribute
    {
        public DynamicSelectionParameterAttribute(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        /// <summary>Name of the data the node's IDataProvider serves as selection values.</summary>
        public string DataDescriptor { get; set; }
    }

    public partial class MultilineStringParameterAttribute : ParameterAttribute
    {
        public string FileExtension { get; set; }
        public string FileExtensionDescription { get; set; }
        public string EditorGuid { get; set; }
        public bool EditorReadOnly { get; set; }
    }

    /// <summary>Groups parameters in the host's editor (no effect on values).</summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public partial class ParameterGroupAttribute : Attribute
    {
        public string GroupName { get; set; }
        public bool IsControlledValueUnique { get; set; }
        public bool IsDominant { get; set; }
        public bool IsValueUnique { get; set; }
    }
}
