// Stand-in of the host SDK (not the host's code): the data types a node generates (its "Outgoing…" connection points).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Thermo.Magellan.BL.Processing
{
    public partial class ProcessingNodeInfo
    {
        public DataContractCollection GetDataContractsForGeneratedDataTypes() =>
            new DataContractCollection(DataContracts.Where(c => c.Name.StartsWith("Outgoing", StringComparison.OrdinalIgnoreCase)));
    }

    public partial class DataContractCollection : List<ConnectionPointDataContractAttribute>
    {
        public DataContractCollection(IEnumerable<ConnectionPointDataContractAttribute> contracts) : base(contracts) { }

        /// <summary>True when one of the contracts has this data type.</summary>
        public bool MatchedBy(string dataType) => this.Any(c => string.Equals(c.DataType, dataType, StringComparison.OrdinalIgnoreCase));
    }
}
