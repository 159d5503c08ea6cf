// Stand-in of the host SDK (not the host's code): cross-link tables (only read when a cross-link search ran).
using System;
using Thermo.Magellan.EntityDataFramework;

namespace Thermo.PD.EntityDataFramework
{
    [EntityExport("4A4E5F25-3C1B-4F6E-9E0A-4C6F0F9B6B07", DisplayName = "CSMs")]
    public partial class CrosslinkSpectrumMatch : DynamicEntity
    {
        [EntityProperty(DataPurpose = ResultItemDataPurpose.WorkflowID)] [EntityId(1)] public int WorkflowID { get; set; }
        [EntityProperty(DataPurpose = ResultItemDataPurpose.UniqueID)] [EntityId(2)] public int ID { get; set; }
        [EntityProperty] public string Sequence { get; set; }
        [EntityProperty] public int FirstScan { get; set; }
        [EntityProperty] public double RetentionTime { get; set; }
        [EntityProperty] public int ChargeState { get; set; }
        [EntityProperty] public double Mz { get; set; }
        [EntityProperty] public int SpectrumFileId { get; set; }
        [EntityProperty] public double TheoreticalGroupingMass { get; set; }
        [EntityProperty] public int IdentifyingNodeNumber { get; set; }
    }

    [EntityExport("4A4E5F25-3C1B-4F6E-9E0A-4C6F0F9B6B08", DisplayName = "Crosslinks")]
    public partial class Crosslinks : DynamicEntity
    {
        [EntityProperty(DataPurpose = ResultItemDataPurpose.WorkflowID)] [EntityId(1)] public int WorkflowID { get; set; }
        [EntityProperty(DataPurpose = ResultItemDataPurpose.UniqueID)] [EntityId(2)] public int ID { get; set; }
    }

    [EntityExport("4A4E5F25-3C1B-4F6E-9E0A-4C6F0F9B6B09", DisplayName = "MS/MS Spectrum Info")]
    public partial class MSnSpectrumInfo : DynamicEntity
    {
        [EntityProperty(DataPurpose = ResultItemDataPurpose.WorkflowID)] [EntityId(1)] public int WorkflowID { get; set; }
        [EntityProperty(DataPurpose = ResultItemDataPurpose.UniqueID)] [EntityId(2)] public int SpectrumID { get; set; }
    }
}
