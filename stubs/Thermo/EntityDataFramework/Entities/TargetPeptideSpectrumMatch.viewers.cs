// Stand-in of the host SDK (not the host's code): the PSM column the XIC viewers read (which node identified it;
// "Spectral Cluster" PSMs are drawn apart from the others).
using Thermo.Magellan.EntityDataFramework;

namespace Thermo.PD.EntityDataFramework
{
    public partial class TargetPeptideSpectrumMatch
    {
        [EntityProperty(DisplayName = "Identifying Node")] public string IdentifyingNodeName { get; set; } = "";
    }
}
