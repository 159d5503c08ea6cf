/*
 * Registers a second, separately identified alignment entity type with the same inherited columns,
 * checkable and serializable, under a CSM display name.
 */
using System;
using Thermo.Magellan.EntityDataFramework;

namespace GARSANO.apQuant.Quantifier
{
    [EntityExport("983F8051-D864-423F-B00D-A6B922B82FBD", DisplayName = "CSM apQuant Alignment")]
    [PredefinedEntityProperty(PredefinedEntityPropertyNames.Checkable)]
    [Serializable]
    public class CSMAqAlignment : AqAlignmentBase
    {

    }
}
