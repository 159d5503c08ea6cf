// Stand-in of the host SDK (not the host's code): where in a workflow a node may be placed.
using System;

namespace Thermo.Magellan.BL.Processing
{
    public enum UsageConstraint { None, OnlyAsSubNode, OnlyOncePerWorkflow, ReportProcessing }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class ProcessingNodeConstraintsAttribute : Attribute
    {
        public UsageConstraint UsageConstraint { get; set; }
    }
}
