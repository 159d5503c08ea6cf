// Stand-in of the host SDK (not the host's code): the table of the workflow's input (raw) files.
using Thermo.Magellan.EntityDataFramework;

namespace Thermo.Magellan.Proteomics
{
    [EntityExport("4A4E5F25-3C1B-4F6E-9E0A-4C6F0F9B6B0A", DisplayName = "Input Files")]
    public partial class WorkflowInputFile : DynamicEntity
    {
        [EntityProperty(DataPurpose = ResultItemDataPurpose.WorkflowID)] [EntityId(1)] public int WorkflowID { get; set; }
        [EntityProperty(DataPurpose = ResultItemDataPurpose.UniqueID, DisplayName = "File ID")] [EntityId(2)] public int FileID { get; set; }
        [EntityProperty(DisplayName = "File Name")] public string FileName { get; set; }
    }
}
