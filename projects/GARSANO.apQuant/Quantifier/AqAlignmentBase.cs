/*
 * Declares the stored columns for a pairing of two files: the "from" and "to" file names, a
 * coefficients text and an HTML text, keyed by workflow and unique id. The attributes only set
 * each column's role, title and grid order. Nothing here computes or checks values, so whoever
 * fills these must supply consistent text.
 */
using Thermo.Magellan.EntityDataFramework;


namespace GARSANO.apQuant.Quantifier
{
    public class AqAlignmentBase : DynamicEntity
    {
        [EntityProperty(DataPurpose = ResultItemDataPurpose.WorkflowID)]
        [EntityId(1)]
        public int WorkflowID { get; set; }

        [EntityProperty(DataPurpose = ResultItemDataPurpose.UniqueID)]
        [EntityId(2)]
        public int Id { get; set; }

        [EntityProperty(DisplayName = "File from")]
        [GridDisplayOptions(VisiblePosition = 1)]
        public string? FileFrom { get; set; }

        [EntityProperty(DisplayName = "File to")]
        [GridDisplayOptions(VisiblePosition = 2)]
        public string? FileTo { get; set; }

        [EntityProperty(DisplayName = "Coefficients", DataPurpose = ResultItemDataPurpose.Annotation)]
        [GridDisplayOptions(VisiblePosition = 3)]
        public string? Coefficients { get; set; }

        /// <summary>
        /// Grid position 4, but shown only in the data view and not in the main grid.
        /// </summary>
        [EntityProperty(DisplayName = "HtmlString", DataPurpose = ResultItemDataPurpose.Annotation)]
        [GridDisplayOptions(VisiblePosition = 4, DataVisibility = GridVisibility.ShowInDataViewOnly)]
        public string? HtmlString { get; set; }

    }
}
