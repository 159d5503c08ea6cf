// Stand-in of the host SDK (not the host's code): the number of protein groups a peptide group belongs to, which the
// host's grouping of PSMs fills.
using Thermo.Magellan.EntityDataFramework;

namespace Thermo.PD.EntityDataFramework
{
    public partial class TargetPeptideGroup
    {
        [EntityProperty(DisplayName = "# Protein Groups")] public int ProteinGroupCount { get; set; }
    }
}
