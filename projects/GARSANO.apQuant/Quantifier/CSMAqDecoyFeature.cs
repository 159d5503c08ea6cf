/*
 * Registers a separately exported decoy-feature entity type that takes every column from
 * aQDecoyFeatureBase, marked checkable and serializable.
 */
using System;
using Thermo.Magellan.EntityDataFramework;

namespace GARSANO.apQuant.Quantifier
{
    [EntityExport("8596BA22-AD83-4ABB-AAD7-6311F642A981", DisplayName = "CSM apQuant Decoy Features")]
    [PredefinedEntityProperty(PredefinedEntityPropertyNames.Checkable)]
    [Serializable]
    public class CSMAqDecoyFeature : aQDecoyFeatureBase
    {
        
    }
}
