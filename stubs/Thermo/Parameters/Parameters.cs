// Stand-in of the host SDK (not the host's code): the parameter value classes of the node fields.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Proteomics.FastaFileHandling;

namespace Thermo.Magellan.BL.Processing
{
    public partial class IntegerParameter : Parameter
    {
        public int Value { get; set; }
        protected override void ParseValue(string text) => Value = int.Parse(text.Trim(), CultureInfo.InvariantCulture);
        public override string ValueToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public partial class DoubleParameter : Parameter
    {
        public double Value { get; set; }
        protected override void ParseValue(string text) => Value = double.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        public override string ValueToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public partial class BooleanParameter : Parameter
    {
        public bool Value { get; set; }
        protected override void ParseValue(string text) => Value = bool.Parse(text.Trim());
        public override string ValueToString() => Value ? "True" : "False";
    }

    public partial class StringParameter : Parameter
    {
        public string Value { get; set; }
        protected override void ParseValue(string text) => Value = text;
        public override string ValueToString() => Value ?? "";
    }

    /// <summary>Text over several lines; ValueLines are its non-empty lines (a ';' also ends a line).</summary>
    public partial class MultilineStringParameter : Parameter
    {
        public string Value { get; set; }
        public IEnumerable<string> ValueLines =>
            (Value ?? "").Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        protected override void ParseValue(string text) => Value = text;
        public override string ValueToString() => Value ?? "";
    }

    /// <summary>A value of an enum type (attribute UnderlyingType); Value is the boxed enum member.</summary>
    public partial class EnumParameter : Parameter
    {
        public dynamic Value { get; set; }
        public Type UnderlyingType => (Attribute as EnumParameterAttribute)?.UnderlyingType ?? ((object)Value)?.GetType();
        protected override void ParseValue(string text) => Value = Enum.Parse(UnderlyingType, text.Trim(), true);
        public override string ValueToString() => ((object)Value)?.ToString() ?? "";
    }

    /// <summary>One value chosen from a list.</summary>
    public partial class SelectionParameter<T> : Parameter
    {
        public T Value { get; set; }
        /// <summary>The chosen values (one unless the attribute allows several).</summary>
        public T[] Values { get; set; } = new T[0];
        protected override void ParseValue(string text)
        {
            var parts = (Attribute as ParameterAttribute)?.IsMultiSelect == true ? text.Split(';') : new[] { text };
            Values = parts.Select(p => (T)Convert.ChangeType(p.Trim(), typeof(T), CultureInfo.InvariantCulture)).ToArray();
            Value = Values.FirstOrDefault();
        }
        public override string ValueToString() => string.Join(";", Values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)));
    }

    public partial class SimpleSelectionParameter<T> : SelectionParameter<T> { }

    public partial class DynamicSelectionParameter<T> : SelectionParameter<T> { }

    /// <summary>A mass tolerance, text form "5 ppm", "0.02 Da" or "0.5 mmu".</summary>
    public partial class MassToleranceParameter : Parameter
    {
        public MassTolerance Value { get; set; }
        protected override void ParseValue(string text) => Value = MassTolerance.Parse(text);
        public override string ValueToString() => Value?.ToString() ?? "";
    }

    /// <summary>One or more FASTA files, text form: paths separated by ';'.</summary>
    public partial class FastaFileParameter : Parameter
    {
        public IEnumerable<FastaFile> Values { get; set; } = new FastaFile[0];
        public FastaFile Value => Values.FirstOrDefault();
        protected override void ParseValue(string text) =>
            Values = text.Split(';').Select(p => p.Trim()).Where(p => p.Length > 0).Select(p => new FastaFile(p)).ToList();
        public override string ValueToString() => string.Join(";", Values.Select(f => f.FullPhysicalFileName));
    }

    /// <summary>An enzyme of the host's list and its specificity, text form "Trypsin (Full)".</summary>
    public partial class EnzymeParameter : Parameter
    {
        public Enzyme Enzyme { get; set; }
        public CleavageSpecificity CleavageSpecificity { get; set; }
        protected override void ParseValue(string text)
        {
            var m = Regex.Match(text.Trim(), @"^(.*?)\s*(?:\((\w+)\))?$");
            Enzyme = Enzyme.Find(m.Groups[1].Value);
            CleavageSpecificity = m.Groups[2].Success ? Enzyme.ParseSpecificity(m.Groups[2].Value) : CleavageSpecificity.BothEnds;
        }
        public override string ValueToString() => Enzyme == null ? "" : Enzyme.Name + " (" + Enzyme.SpecificityName(CleavageSpecificity) + ")";
    }

    /// <summary>A modification of the host's list on some of its target residues; text form "Phospho" or
    /// "Phospho (S,T)"; empty or "None" = not set (Modification is the placeholder with ID -1, no Acids).</summary>
    public partial class ModificationParameter : Parameter
    {
        public static readonly AminoAcidModificationDO None =
            new AminoAcidModificationDO("None", 0, 0, "", "", new AminoAcidModificationTarget[0], "None", AminoAcidModificationPositionType.Any, false, 0, false);

        public AminoAcidModificationDO Modification { get; set; } = None;
        public AminoAcidDO[] Acids { get; set; } = new AminoAcidDO[0];
        protected override void ParseValue(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0 || text.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                Modification = None;
                Acids = new AminoAcidDO[0];
                return;
            }
            var m = Regex.Match(text, @"^([^(]+?)\s*(?:\(([^)]*)\))?$");
            Modification = Modifications.Find(m.Groups[1].Value);
            var targets = Modification.ModificationTargets.Select(t => t.AminoAcid).ToArray();
            if (m.Groups[2].Success)
            {
                var letters = m.Groups[2].Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Select(s => s[0]).ToList();
                targets = targets.Where(a => letters.Contains(a.OneLetterCode)).ToArray();
            }
            Acids = targets;
        }
        public override string ValueToString() => Modification == null || Modification.ID == -1 ? "None" : Modification.Name;
        public override string ValueDescription => Modification == null || Modification.ID == -1 ? "None"
            : Modification.Name + " / " + Modification.DeltaMonoisotopicMass.ToString("+0.000;-0.000", CultureInfo.InvariantCulture) + " Da (" +
              string.Join(", ", Acids.Select(a => a.OneLetterCode)) + ")";
    }
}
