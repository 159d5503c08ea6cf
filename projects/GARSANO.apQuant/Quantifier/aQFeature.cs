/*
 * Exports a checkable, serializable feature entity type whose columns all come from aQFeatureBase.
 */
using System;
using Thermo.Magellan.EntityDataFramework;

namespace GARSANO.apQuant.Quantifier
{
    [EntityExport("14FDCBCB-E5FD-422F-B851-9CB2702D3F7B", DisplayName = "apQuant Features")]
    [PredefinedEntityProperty(PredefinedEntityPropertyNames.Checkable)]
    [Serializable]
    public class aQFeature : aQFeatureBase
    {
    }
}
