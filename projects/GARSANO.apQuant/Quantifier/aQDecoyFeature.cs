/*
 * Exports the decoy-feature entity type with every column inherited from aQDecoyFeatureBase,
 * marked checkable and serializable.
 */
using System;
using Thermo.Magellan.EntityDataFramework;

namespace GARSANO.apQuant.Quantifier
{
    [EntityExport("4F7645EB-54E5-4A76-B38F-62D1669311B0", DisplayName = "apQuant Decoy Features")]
    [PredefinedEntityProperty(PredefinedEntityPropertyNames.Checkable)]
    [Serializable]
    public class aQDecoyFeature : aQDecoyFeatureBase
    {
    }
}
