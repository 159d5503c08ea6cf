// Stand-in of the host SDK (not the host's code): what the workflow knows about one node (attributes, parameters,
// scores, parents), built from the node object by ProcessingNodeInfo.FromNode.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.Processing.Workflows;
using Thermo.Magellan.Proteomics;

namespace Thermo.Magellan.BL.Processing
{
    public partial class ProcessingNodeInfo
    {
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public int MainVersion { get; set; }
        public int MinorVersion { get; set; }
        public int ProcessingNodeNumber { get; set; }
        public int ProcessingNodeID { get; set; }
        /// <summary>The node object itself (the stand-in keeps it, so that later steps can reach it).</summary>
        public ProcessingNode Node { get; set; }
        public IDictionary<string, Parameter> Parameters { get; set; } = new Dictionary<string, Parameter>();
        public List<ProcessingNodeScoreInfo> Scores { get; set; } = new List<ProcessingNodeScoreInfo>();
        public List<ProcessingNodeInfo> ParentNodes { get; set; } = new List<ProcessingNodeInfo>();
        public List<ConnectionPointDataContractAttribute> DataContracts { get; set; } = new List<ConnectionPointDataContractAttribute>();

        /// <summary>Parameters with the given IntendedPurpose; the group purpose AminoAcidModifications gives the
        /// dynamic modification parameters (a static one sits on every residue it names: nothing to choose).</summary>
        public IEnumerable<Parameter> GetParametersForPurpose(string purpose)
        {
            if (purpose == ParameterPurpose.AminoAcidModifications)
                return Parameters.Values.Where(p => p is ModificationParameter &&
                                                    (p.Attribute as ModificationParameterAttribute)?.ModificationType != ModificationType.Static);
            return Parameters.Values.Where(p => p.IntendedPurpose == purpose);
        }

        /// <summary>Builds the info of a node from its class attributes, parameter fields and scores.</summary>
        public static ProcessingNodeInfo FromNode(ProcessingNode node)
        {
            var type = node.GetType();
            var attr = type.GetCustomAttribute<ProcessingNodeAttribute>();
            var info = new ProcessingNodeInfo
            {
                Guid = attr != null ? new Guid(attr.Guid) : Guid.Empty,
                Name = type.Name,
                DisplayName = attr?.DisplayName ?? type.Name,
                Category = attr?.Category,
                Description = attr?.Description,
                MainVersion = attr?.MainVersion ?? 0,
                MinorVersion = attr?.MinorVersion ?? 0,
                ProcessingNodeNumber = node.ProcessingNodeNumber,
                ProcessingNodeID = node.ProcessingNodeID,
                Node = node,
                Scores = node.Scores.Values.ToList(),
                DataContracts = type.GetCustomAttributes<ConnectionPointDataContractAttribute>(true).ToList(),
            };
            foreach (var field in NodeParameters.ParameterFields(type))
                if (field.GetValue(node) is Parameter p)
                    info.Parameters[field.Name] = p;
            return info;
        }
    }
}
