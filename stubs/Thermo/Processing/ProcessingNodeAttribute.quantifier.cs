// Stand-in of the host SDK (not the host's code): the workflow kind a node belongs to ("Processing" or "Consensus").
namespace Thermo.Magellan.BL.Processing
{
    public partial class ProcessingNodeAttribute
    {
        public string WorkflowType { get; set; }
    }
}
