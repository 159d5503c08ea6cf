/*
 * Registers the shared alignment columns as a checkable, serializable entity type under its own
 * export identifier.
 */
using System;
using Thermo.Magellan.EntityDataFramework;

namespace GARSANO.apQuant.Quantifier
{
    [EntityExport("F6D08D72-2A7B-4FA0-91C6-6C3C9EADB931", DisplayName = "apQuant Alignment")]
    [PredefinedEntityProperty(PredefinedEntityPropertyNames.Checkable)]
    [Serializable]
    public class AqAlignment : AqAlignmentBase
    {
    }
}
