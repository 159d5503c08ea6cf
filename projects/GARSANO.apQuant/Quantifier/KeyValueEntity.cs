/*
 * A serializable key/value record exported to the Magellan entity data framework, with typed slots
 * for an integer, string, double, bool and byte-array value stored under a string key.
 */
using System;

using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Utilities;

namespace GARSANO.apQuant.Quantifier {
    [System.Serializable]
    [EntityExport(
    "06D105D3-4363-49BF-86B0-A576F080C70F", DisplayName = "KeyValueEntity", Visibility = GridVisibility.Default)]
    public class KeyValueEntity {
        /// <summary>
        /// WorkflowID and ID together form the entity's two-part identity, in the order given by
        /// their EntityId numbers.
        /// </summary>
        [EntityProperty(DataPurpose = "ResultItemDataPurpose/WorkflowID")]
        [EntityId(1)]
        public int WorkflowID { get; set; }

        [EntityProperty(DataPurpose = "UniqueID")]
        [EntityId(2)]
        public int ID { get; set; }

        [EntityProperty]
        public string Key { get; set; }

        [EntityProperty]
        public long IntValue { get; set; }

        [EntityProperty]
        public string StringValue { get; set; }

        [EntityProperty]
        public double DoubleValue { get; set; }

        [EntityProperty]
        public bool BoolValue { get; set; }

        [EntityProperty]
        public byte[] BytesValue { get; set; }
    }
}
