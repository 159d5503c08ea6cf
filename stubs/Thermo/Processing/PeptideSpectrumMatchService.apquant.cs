// Stand-in of the host SDK (not the host's code): the column of the PSM table that holds a search node's score.
// WriteTargetPsmEntities stores each score as the dynamic value named by the score's display name; this gives the
// column (registered on first use) that reads it.
using System.Linq;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Processing.Workflows;
using Thermo.PD.EntityDataFramework;

namespace Thermo.Magellan.BL.Processing.Interfaces
{
    public partial interface IPeptideSpectrumMatchService
    {
        PropertyAccessor<TargetPeptideSpectrumMatch> GetTargetPsmScoreProperty(ProcessingNodeInfo searchNode, ProcessingNodeScoreInfo score);
    }
}

namespace Thermo.Magellan.BL.Processing
{
    public partial class PeptideSpectrumMatchService
    {
        /// <summary>The entity store the PSM table lives in (set by the host).</summary>
        public IEntityDataService EntityStore { get; set; }

        public PropertyAccessor<TargetPeptideSpectrumMatch> GetTargetPsmScoreProperty(ProcessingNodeInfo searchNode, ProcessingNodeScoreInfo score)
        {
            if (EntityStore == null || score == null)
                return null;
            lock (this)
            {
                var column = EntityStore.GetProperties<TargetPeptideSpectrumMatch>().FirstOrDefault(p => p.IsDynamic && p.Name == score.DisplayName);
                if (column != null)
                    return column;
                column = PropertyAccessorFactory.CreateDynamicPropertyAccessor<TargetPeptideSpectrumMatch, double>(
                    new PropertyDescription { DisplayName = score.DisplayName, Description = score.Description, FormatString = score.FormatString },
                    score.DisplayName);
                EntityStore.RegisterProperty(searchNode.ProcessingNodeNumber, column);
                return column;
            }
        }
    }
}
