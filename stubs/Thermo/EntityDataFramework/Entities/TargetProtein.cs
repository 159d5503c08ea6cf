// Stand-in of the host SDK (not the host's code): protein, protein group, peptide group and modification tables
// of the host's result, filled by the host's grouping of PSMs for the consensus step.
using System;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Proteomics;

namespace Thermo.PD.EntityDataFramework
{
    [EntityExport("4A4E5F25-3C1B-4F6E-9E0A-4C6F0F9B6B02", DisplayName = "Proteins")]
    public partial class TargetProtein : DynamicEntity
    {
        [EntityProperty(DataPurpose = ResultItemDataPurpose.UniqueID, DisplayName = "Unique Sequence ID")]
        [EntityId(1)]
        public long UniqueSequenceID { get; set; }

        [EntityProperty(DisplayName = "Accession")] public string Accession { get; set; }
        [EntityProperty(DisplayName = "Description")] public string Description { get; set; }
        [EntityProperty(DisplayName = "Sequence")] public string Sequence { get; set; }
        [EntityProperty(DisplayName = "MW [kDa]")] public double MolecularWeight { get; set; }
        [EntityProperty(DisplayName = "# Peptides")] public int PeptideGroupCount { get; set; }
        [EntityProperty(DisplayName = "Master")] public MasterProteinAssessment IsMasterProtein { get; set; }
    }

    public enum MasterProteinAssessment { None, IsMasterProtein, IsMasterProteinCandidate, Master = IsMasterProtein }

    [EntityExport("4A4E5F25-3C1B-4F6E-9E0A-4C6F0F9B6B03", DisplayName = "Protein Groups")]
    public partial class TargetProteinGroup : DynamicEntity
    {
        [EntityProperty(DataPurpose = ResultItemDataPurpose.UniqueID, DisplayName = "Protein Group ID")]
        [EntityId(1)]
        public int ProteinGroupID { get; set; }
    }

    [EntityExport("4A4E5F25-3C1B-4F6E-9E0A-4C6F0F9B6B04", DisplayName = "Peptide Groups")]
    public partial class TargetPeptideGroup : DynamicEntity
    {
        [EntityProperty(DataPurpose = ResultItemDataPurpose.UniqueID, DisplayName = "Peptide Group ID")]
        [EntityId(1)]
        public int PeptideGroupID { get; set; }

        [EntityProperty(DisplayName = "Sequence")] public string Sequence { get; set; }
        [EntityProperty(DisplayName = "Modifications")] public string Modifications { get; set; } = "";
        [EntityProperty(DisplayName = "Theo. MH+ [Da]")] public double TheoreticalMass { get; set; }
        [EntityProperty(DisplayName = "# Proteins")] public int ParentProteinCount { get; set; }
    }

    [EntityExport("4A4E5F25-3C1B-4F6E-9E0A-4C6F0F9B6B05", DisplayName = "Peptide Isoform Groups")]
    public partial class TargetPeptideIsoformGroup : DynamicEntity
    {
        [EntityProperty(DataPurpose = ResultItemDataPurpose.UniqueID, DisplayName = "Peptide Isoform Group ID")]
        [EntityId(1)]
        public int PeptideIsoformGroupID { get; set; }

        [EntityProperty(DisplayName = "Sequence")] public string Sequence { get; set; }
    }

    /// <summary>A modification (by Unimod accession); connected to PSMs with the connection property "Position".</summary>
    [EntityExport("4A4E5F25-3C1B-4F6E-9E0A-4C6F0F9B6B06", DisplayName = "Modifications")]
    public partial class Modification : DynamicEntity
    {
        [EntityProperty(DataPurpose = ResultItemDataPurpose.UniqueID, DisplayName = "Modification ID")]
        [EntityId(1)]
        public int ModificationID { get; set; }

        [EntityProperty(DisplayName = "Name")] public string Name { get; set; }
        [EntityProperty(DisplayName = "Unimod Accession")] public int UnimodAccession { get; set; }
    }
}
