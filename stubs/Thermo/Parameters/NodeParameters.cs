// Stand-in of the host SDK (not the host's code): what the host does with a node's declared parameters and
// scores before it runs the node: one Parameter object per field, valued from the attribute's DefaultValue or
// from an override (by field name or DisplayName), and a ScoreID per [Score] field.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.Processing.Workflows;

namespace Thermo.Magellan.BL.Processing
{
    public static partial class NodeParameters
    {
        private static int s_nextScoreId = 1;

        /// <summary>The node's public instance fields of a Parameter type that carry a ParameterAttribute.</summary>
        public static IEnumerable<FieldInfo> ParameterFields(Type nodeType)
        {
            return nodeType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(f => typeof(Parameter).IsAssignableFrom(f.FieldType) && f.GetCustomAttributes<ParameterAttribute>(true).Any());
        }

        /// <summary>Creates and values every parameter field of the node. An override is found by field name or by
        /// DisplayName (trimmed, case-insensitive); without one the attribute's DefaultValue is used; a parameter
        /// with neither stays unset (IsValueSet false, value the type's default).</summary>
        public static void Fill(ProcessingNode node, IDictionary<string, string> overrides = null)
        {
            overrides = overrides ?? new Dictionary<string, string>();
            foreach (var field in ParameterFields(node.GetType()))
            {
                var attr = field.GetCustomAttributes<ParameterAttribute>(true).First();
                var p = (Parameter)Activator.CreateInstance(field.FieldType);
                p.Name = field.Name;
                p.DisplayName = attr.DisplayName ?? field.Name;
                p.Category = attr.Category;
                p.Description = attr.Description;
                p.IntendedPurpose = attr.IntendedPurpose;
                p.PurposeDetails = attr.PurposeDetails;
                p.Attribute = attr;
                var value = Lookup(overrides, field.Name, p.DisplayName) ?? attr.DefaultValue;
                if (value != null)
                    p.SetValueFromString(value);
                field.SetValue(node, p);
            }
            RegisterScores(node);
        }

        private static string Lookup(IDictionary<string, string> overrides, string name, string displayName)
        {
            foreach (var kv in overrides)
                if (string.Equals(kv.Key.Trim(), name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(kv.Key.Trim(), displayName.Trim(), StringComparison.OrdinalIgnoreCase))
                    return kv.Value;
            return null;
        }

        /// <summary>Registers the node's [Score] fields: each gets a unique ScoreID; the first main score becomes MainPsmScore.</summary>
        public static void RegisterScores(ProcessingNode node)
        {
            node.Scores.Clear();
            foreach (var field in node.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                var attr = field.GetCustomAttribute<ScoreAttribute>(true);
                if (attr == null) continue;
                var info = new ProcessingNodeScoreInfo
                {
                    ScoreID = s_nextScoreId++,
                    Name = field.Name,
                    DisplayName = attr.DisplayName ?? field.Name,
                    Description = attr.Description,
                    Guid = attr.Guid != null ? new Guid(attr.Guid) : Guid.NewGuid(),
                    DataType = attr.DataType,
                    IsMainScore = attr.IsMainScore,
                    Category = attr.Category,
                    FormatString = attr.FormatString,
                };
                node.Scores[field.Name] = info;
                if (typeof(Score).IsAssignableFrom(field.FieldType))
                    field.SetValue(node, new Score { Name = field.Name });
                if (node is PeptideAndProteinIdentificationNode search && attr.IsMainScore && search.MainPsmScore == null)
                    search.MainPsmScore = info;
            }
        }
    }
}
