/*
 * Pairs a protein with its area for each distribution box. IsMasterProtein reads through to the
 * protein's master assessment, so Protein must be set before it is used.
 */
#region namespaces

using System.Collections.Generic;
using Thermo.Magellan.EntityDataFramework;
using Thermo.PD.EntityDataFramework;

#endregion

namespace GARSANO.NormNode
{
    public class AreaData
    {
        public TargetProtein Protein
        {
            get;
            set;
        }

        public Dictionary<DataDistributionBox, double> AreaMap
        {
            get;
            set;
        }

        public bool IsMasterProtein
        {
            get
            {
                return Protein.IsMasterProtein == MasterProteinAssessment.IsMasterProtein;
            }
        }
    }
}
