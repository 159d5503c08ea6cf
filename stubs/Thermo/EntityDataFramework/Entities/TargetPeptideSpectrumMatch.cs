// Stand-in of the host SDK (not the host's code): the host's peptide-spectrum-match table. The search's PSM
// service writes its persisted PSMs into the entity store as these items; extra values (e.g. precursor m/z
// and charge, site probabilities, scores) are dynamic columns (DynamicEntity.SetValue / RegisterProperty).
using System;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Proteomics;

namespace Thermo.PD.EntityDataFramework
{
    public partial class PeptideSpectrumMatch : DynamicEntity
    {
        [EntityProperty(DataPurpose = ResultItemDataPurpose.WorkflowID, DisplayName = "Workflow ID")]
        [EntityId(1)]
        public int WorkflowID { get; set; }

        [EntityProperty(DataPurpose = ResultItemDataPurpose.UniqueID, DisplayName = "Peptide ID")]
        [EntityId(2)]
        public int PeptideID { get; set; }

        [EntityProperty(DisplayName = "Sequence")] public string Sequence { get; set; }
        [EntityProperty(DisplayName = "Modifications")] public string Modifications { get; set; } = "";
        [EntityProperty(DisplayName = "First Scan")] public int FirstScan { get; set; }
        [EntityProperty(DisplayName = "Last Scan")] public int LastScan { get; set; }
        [EntityProperty(DisplayName = "RT [min]")] public double RetentionTime { get; set; }
        [EntityProperty(DisplayName = "Charge")] public int Charge { get; set; }
        [EntityProperty(DisplayName = "m/z [Da]")] public double MassOverCharge { get; set; }
        [EntityProperty(DisplayName = "Theo. MH+ [Da]")] public double TheoreticalMass { get; set; }
        [EntityProperty(DisplayName = "Intensity")] public double Intensity { get; set; }
        [EntityProperty(DisplayName = "Spectrum File ID")] public int SpectrumFileId { get; set; }
        [EntityProperty(DisplayName = "Identifying Node No")] public int IdentifyingNodeNumber { get; set; }
        [EntityProperty(DisplayName = "Confidence")] public MatchConfidence MatchConfidence { get; set; }
        [EntityProperty(DisplayName = "Search Engine Rank")] public int SearchEngineRank { get; set; }
    }

    [EntityExport("4A4E5F25-3C1B-4F6E-9E0A-4C6F0F9B6B01", DisplayName = "PSMs")]
    public partial class TargetPeptideSpectrumMatch : PeptideSpectrumMatch
    {
    }
}
