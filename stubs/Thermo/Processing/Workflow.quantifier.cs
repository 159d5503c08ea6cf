// Stand-in of the host SDK (not the host's code): the study and input files of the workflow run.
using Thermo.Magellan.StudyManagement.DataObjects;

namespace Thermo.Magellan.BL.Processing
{
    public partial class Workflow
    {
        public AnalysisDefinition AnalysisDefinition { get; set; } = new AnalysisDefinition();
    }
}

namespace Thermo.Magellan.BL.Processing.Interfaces
{
    public partial interface IWorkflow
    {
        AnalysisDefinition AnalysisDefinition { get; }
    }
}
