// Stand-in of the host SDK (not the host's code): a node that the host can run again on an existing result
// (reprocessing); the host sets IsReprocessing before it calls the node's entry methods.
namespace Thermo.Magellan.BL.Processing.Interfaces
{
    public partial interface IReprocessing
    {
        bool IsReprocessing { get; set; }
    }
}
