/*
 * Exports a checkable, serializable feature entity type whose columns all come from aQFeatureBase,
 * distinct from aQFeature by identifier.
 */
using System;
using Thermo.Magellan.EntityDataFramework;

namespace GARSANO.apQuant.Quantifier
{
    [EntityExport("1D5F8F93-8D8F-41EC-B045-E401CF20806D", DisplayName = "CSM apQuant Features")]
    [PredefinedEntityProperty(PredefinedEntityPropertyNames.Checkable)]
    [Serializable]
    public class CSMAqFeature : aQFeatureBase
    {
    }
}
