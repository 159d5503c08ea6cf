/*
 * Declares a serializable result entity for crosslink quantification that the Magellan entity
 * framework exports and shows in a grid, with a checkable flag, a two-part key and a sequence
 * string.
 */
using System;
using Thermo.Magellan;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.BL.Processing;


namespace GARSANO.apQuant.Quantifier
{
    [Serializable()]
    [EntityExport("C5D49D4C-D37E-4EFE-A309-C104FF5B41AF",
       DisplayName = "Crosslink QuanResult"
    )]
    [PredefinedEntityProperty(PredefinedEntityPropertyNames.Checkable)]
    public class CrosslinkQuanRes : DynamicEntity
    {
        /// <summary>
        /// Sets nothing, so Sequence starts null and both key parts start at zero.
        /// </summary>
        public CrosslinkQuanRes()
        {
        }

        /// <summary>
        /// EntityId(1) and EntityId(2) make WorkflowID and Id a composite key in that order.
        /// </summary>
        [EntityProperty(DataPurpose = EntityPropertyDataPurpose.ResultItemDataPurpose_WorkflowID, DisplayName = "WorkflowId")]
        [EntityId(1)]
        public int WorkflowID { get; set; }

        [EntityProperty(DataPurpose = EntityPropertyDataPurpose.UniqueID, DisplayName = "Id")]
        [EntityId(2)]
        public int Id { get; set; }

        [EntityProperty(DisplayName = "Sequence")]
        [GridDisplayOptions()]
        public string Sequence { get; set; }
    }
}
