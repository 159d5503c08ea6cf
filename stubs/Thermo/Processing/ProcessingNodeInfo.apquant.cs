// Stand-in of the host SDK (not the host's code): the data types a node generates (e.g. a PSM validator generates
// PSMs with the attribute Validated); the host sets them for the nodes it stands in for.
using System.Collections.Generic;

namespace Thermo.Magellan.BL.Processing
{
    public partial class ProcessingNodeInfo
    {
        public List<ConnectionPointDataContractAttribute> GeneratedDataContracts { get; set; } = new List<ConnectionPointDataContractAttribute>();

        public IEnumerable<ConnectionPointDataContractAttribute> GetDataContractsForGeneratedDataTypeAttributes() => GeneratedDataContracts;
    }
}
