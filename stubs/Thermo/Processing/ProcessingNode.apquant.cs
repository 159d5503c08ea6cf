// Stand-in of the host SDK (not the host's code): what a node sees of the entity store and of its identity.
using System;
using Thermo.Magellan.EntityDataFramework;

namespace Thermo.Magellan.BL.Processing
{
    public abstract partial class ProcessingNode
    {
        /// <summary>The entity store of the workflow's result (set by the host).</summary>
        public IEntityDataService EntityDataService { get; set; }

        /// <summary>The node's GUID: the same value as ProcessingNodeInfo.Guid.</summary>
        public Guid ProcessingNodeGuid => ProcessingNodeInfo?.Guid ?? Guid.Empty;
    }
}

namespace Thermo.Magellan.BL.Processing.Interfaces
{
    public partial interface IProcessingNode
    {
        Guid ProcessingNodeGuid { get; }
    }
}
