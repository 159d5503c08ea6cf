/*
 * Declares a result table with one alignment row per pair of spectrum files. The fitted
 * coefficients and an HTML rendering are both held as plain strings.
 */
using System;
using System.Linq;
using Thermo.Magellan.EntityDataFramework;

namespace GARSANO.Peakjuggler.Quantifier
{
    [Serializable]
    [EntityExport("F6D08D72-2A7B-4FA0-91C6-6C3C9EADB931", DisplayName = "apQuant Alignment")]
    [PredefinedEntityProperty(PredefinedEntityPropertyNames.Checkable)]
    public class PjAlignment : DynamicEntity
    {
        /// <summary>
        /// WorkflowID and Id together form the entity's two-part key, in EntityId order 1 then 2,
        /// so a row is identified by the pair.
        /// </summary>
        [EntityProperty(DataPurpose = "ResultItemDataPurpose/WorkflowID")]
        [EntityId(1)]
        public int WorkflowID { get; set; }

        [EntityProperty(DataPurpose = "UniqueID")]
        [EntityId(2)]
        public int Id { get; set; }

        [EntityProperty(DisplayName = "File from")]
        [GridDisplayOptions(VisiblePosition = 1)]
        public string FileFrom { get; set; }

        [EntityProperty(DisplayName = "File to")]
        [GridDisplayOptions(VisiblePosition = 2)]
        public string FileTo { get; set; }

        [EntityProperty(DisplayName = "Coefficients", DataPurpose = "ResultItemDataPurpose/Annotation")]
        [GridDisplayOptions(VisiblePosition = 3)]
        public string Coefficients { get; set; }

        /// <summary>
        /// Stored with the row but hidden from the grid by DataVisibility None.
        /// </summary>
        [EntityProperty(DisplayName = "HtmlString", DataPurpose = "ResultItemDataPurpose/Annotation")]
        [GridDisplayOptions(VisiblePosition = 4, DataVisibility = GridVisibility.None)]
        public string HtmlString { get; set; }
    }
}
