/*
 * Adds a clickable string column to the node's result tables. For each entity type it creates a
 * dynamic string property and registers it under this node's number. It then fills that property
 * for every stored row with a link value built from the report GUID, the row's WorkflowID and its
 * Id, and writes all values for the type back in one update. AddButtons covers the standard
 * feature, decoy feature and quantification result entities, and AddCrosslinkButtons covers their
 * crosslink counterparts. Both add a "Show Alignment" column only when an alignment entity is
 * present. The crosslink values end with an extra ";1" segment; otherwise the two methods use the
 * same steps, order and grid control GUIDs.
 */
using System.Linq;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Processing;
using Thermo.Magellan.Processing.Workflows;
using Thermo.Magellan.Proteomics;
//apQuant
using GARSANO.apQuant.Utils;
using GARSANO.apQuant.Core;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.Tools.Csv;
//Hyperlexl
using Hlxl;


namespace GARSANO.apQuant.Quantifier
{
    public partial class AqQuantifierNode : ProcessingNode, IReprocessing, IMessageBroker
    {

        /// <summary>
        /// Handles the standard entities in a fixed sequence: features, decoy features,
        /// quantification results, then alignments if present. Each type gets its own accessor,
        /// registration, read loop and single UpdateItems call.
        /// </summary>
        private void AddButtons()
        {
            // Indexes are created for these three entity types only; the alignment entity handled
            // further down gets no CreateIndex call here.
            EntityDataService.CreateIndex<aQFeature>();
            EntityDataService.CreateIndex<aQDecoyFeature>();
            EntityDataService.CreateIndex<aQQuanResult>();
            SendAndLogMessage("Add feature buttons", true);
            // The new property is not a stored field of aQFeature. It is created at runtime as a
            // string column whose grid header reads "Show Spectrum".
            var p_feature = PropertyAccessorFactory
                .CreateDynamicPropertyAccessor<aQFeature, string>(new PropertyDescription { DisplayName = "Show Spectrum" }, null);
            // This GUID selects the grid cell control that renders the column. The same value is
            // reused for CSMAqFeature in AddCrosslinkButtons, so changing one without the other
            // makes the two tables diverge.
            p_feature.GridDisplayOptions.GridCellControlGuid = "2C84728A-4D52-49A3-9D57-61FBBCF39360";
            // Position 2 places the spectrum column near the front of the grid; the alignment
            // columns below use position 1 instead.
            p_feature.GridDisplayOptions.VisiblePosition = 2;
            // Registration happens before any values are collected or written for this accessor.
            // The column belongs to this node through ProcessingNodeNumber.
            EntityDataService.RegisterProperties(ProcessingNodeNumber, p_feature);
            // Values are only buffered per entity in this collection; nothing reaches the report
            // until UpdateItems at the end of the block.
            var modifications_feature = new EntityPropertyValues<aQFeature>(EntityDataService, p_feature);
            // This read passes no reader settings, so full aQFeature rows are loaded. The other
            // loops request only the WorkflowID and Id columns, which are all the link needs.
            foreach (var f in EntityDataService.CreateEntityItemReader().ReadAll<aQFeature>())
            {
                var workflowId = f.WorkflowID;
                var id = f.Id;
                // The link has the form "<report GUID>|<workflow>;<id>". For WorkflowID 3 and Id
                // 17 this gives "<guid>|3;17", the same shape the concatenations below produce.
                var reportLinkInfo = string.Format("{0}|{1}", EntityDataService.ReportFile.ReportGuid.ToString(),
                    string.Join(";", workflowId, id));
                modifications_feature.Add(f, reportLinkInfo);
            }
            // One batched write per entity type stores every buffered link value.
            EntityDataService.UpdateItems(modifications_feature);

            SendAndLogMessage("Add decoy buttons", true);
            var p_d_feature = PropertyAccessorFactory
                .CreateDynamicPropertyAccessor<aQDecoyFeature, string>(new PropertyDescription { DisplayName = "Show Spectrum" }, null);
            p_d_feature.GridDisplayOptions.GridCellControlGuid = "2D1E1FB1-7593-494F-B9A8-2942EB3BCB59";
            p_d_feature.GridDisplayOptions.VisiblePosition = 2;
            EntityDataService.RegisterProperties(ProcessingNodeNumber, p_d_feature);
            // Restricting the reader to WorkflowID and Id keeps the scan narrow, because those are
            // the only fields the loop reads.
            var readerSettings_d_feature = ReaderSettings
                .CreateForProperties(EntityDataService.GetProperty<aQDecoyFeature, int>(p => p.WorkflowID).Name,
                    EntityDataService.GetProperty<aQDecoyFeature, int>(p => p.Id).Name);
            var modifications_d_feature = new EntityPropertyValues<aQDecoyFeature>(EntityDataService, p_d_feature);
            foreach (var f in EntityDataService.CreateEntityItemReader().ReadAll<aQDecoyFeature>(null, null, readerSettings_d_feature))
            {
                var workflowId = f.WorkflowID;
                var id = f.Id;
                // Same format as the string.Format above, built by concatenation. The int values
                // are converted with their default string form.
                var reportLinkInfo = EntityDataService.ReportFile.ReportGuid.ToString() + "|" + workflowId + ";" + id;
                modifications_d_feature.Add(f, reportLinkInfo);
            }
            EntityDataService.UpdateItems(modifications_d_feature);

            SendAndLogMessage("Add quanresult buttons", true);
            var p_quan = PropertyAccessorFactory
                .CreateDynamicPropertyAccessor<aQQuanResult, string>(new PropertyDescription { DisplayName = "Show Spectrum" }, null);
            p_quan.GridDisplayOptions.GridCellControlGuid = "29A165CF-BF94-4D23-AFC8-472C7A9D2397";
            p_quan.GridDisplayOptions.VisiblePosition = 2;
            EntityDataService.RegisterProperties(ProcessingNodeNumber, p_quan);
            var readerSettings_quan = ReaderSettings
                .CreateForProperties(EntityDataService.GetProperty<aQQuanResult, int>(p => p.WorkflowID).Name,
                    EntityDataService.GetProperty<aQQuanResult, int>(p => p.Id).Name);
            var modifications_quan = new EntityPropertyValues<aQQuanResult>(EntityDataService, p_quan);
            foreach (var f in EntityDataService.CreateEntityItemReader().ReadAll<aQQuanResult>(null, null, readerSettings_quan))
            {
                var workflowId = f.WorkflowID;
                var id = f.Id;
                var reportLinkInfo = EntityDataService.ReportFile.ReportGuid.ToString() + "|" + workflowId + ";" + id;
                modifications_quan.Add(f, reportLinkInfo);
            }
            EntityDataService.UpdateItems(modifications_quan);
            // Alignment rows exist only in some reports. Without this check the accessor would
            // still be registered, but there would be no rows to fill.
            if (EntityDataService.ContainsEntity<AqAlignment>())
            {
                SendAndLogMessage("Add Alignment buttons", true);
                var p_aln = PropertyAccessorFactory
                    .CreateDynamicPropertyAccessor<AqAlignment, string>(new PropertyDescription { DisplayName = "Show Alignment" }, null);
                p_aln.GridDisplayOptions.GridCellControlGuid = "C1A2C43D-0769-40B3-8E11-F41A66AD60BC";
                // The alignment column uses position 1 and the "Show Alignment" header, so it
                // sorts ahead of where the spectrum columns go.
                p_aln.GridDisplayOptions.VisiblePosition = 1;
                EntityDataService.RegisterProperties(ProcessingNodeNumber, p_aln);
                var readerSettings_aln = ReaderSettings.CreateForProperties(
                    EntityDataService.GetProperty<AqAlignment, int>(p => p.WorkflowID).Name,
                    EntityDataService.GetProperty<AqAlignment, int>(p => p.Id).Name);
                var modifications_aln = new EntityPropertyValues<AqAlignment>(EntityDataService, p_aln);
                foreach (var a in EntityDataService.CreateEntityItemReader().ReadAll<AqAlignment>(null, null, readerSettings_aln))
                {
                    var workflowId = a.WorkflowID;
                    var id = a.Id;
                    var reportLinkInfo = EntityDataService.ReportFile.ReportGuid.ToString() + "|" + workflowId + ";" + id;
                    modifications_aln.Add(a, reportLinkInfo);
                }
                EntityDataService.UpdateItems(modifications_aln);
            }
            else
            {
                // When no alignment entity exists, only this message is sent; no property is
                // registered for alignments.
                SendAndLogMessage("No Alignment found - no buttons added", true);
            }
        }

        /// <summary>
        /// Mirrors AddButtons for the crosslink entity types, with the same GUIDs and positions.
        /// The one difference is that every link value gets a trailing ";1" segment.
        /// </summary>
        private void AddCrosslinkButtons()
        {
            EntityDataService.CreateIndex<CSMAqFeature>();
            EntityDataService.CreateIndex<CSMAqDecoyFeature>();
            EntityDataService.CreateIndex<CSMAqQuanResult>();
            SendAndLogMessage("Add crosslink feature buttons", true);
            var p_feature = PropertyAccessorFactory
                .CreateDynamicPropertyAccessor<CSMAqFeature, string>(new PropertyDescription { DisplayName = "Show Spectrum" }, null);
            p_feature.GridDisplayOptions.GridCellControlGuid = "2C84728A-4D52-49A3-9D57-61FBBCF39360";
            p_feature.GridDisplayOptions.VisiblePosition = 2;
            EntityDataService.RegisterProperties(ProcessingNodeNumber, p_feature);
            var readerSettings_feature = ReaderSettings
                .CreateForProperties(EntityDataService.GetProperty<CSMAqFeature, int>(p => p.WorkflowID).Name,
                    EntityDataService.GetProperty<CSMAqFeature, int>(p => p.Id).Name);
            var modifications_feature = new EntityPropertyValues<CSMAqFeature>(EntityDataService, p_feature);
            // Unlike the first loop in AddButtons, this feature read is limited to WorkflowID and
            // Id.
            foreach (var f in EntityDataService.CreateEntityItemReader().ReadAll<CSMAqFeature>(null, null, readerSettings_feature))
            {
                var workflowId = f.WorkflowID;
                var id = f.Id;
                // With the suffix, WorkflowID 3 and Id 17 give "<guid>|3;17;1". This is one field
                // longer than the links AddButtons writes, so any consumer splitting on ";" sees
                // three parts here.
                var reportLinkInfo = EntityDataService.ReportFile.ReportGuid.ToString() + "|" + workflowId + ";" + id + ";1";
                modifications_feature.Add(f, reportLinkInfo);
            }
            EntityDataService.UpdateItems(modifications_feature);

            SendAndLogMessage("Add crosslink decoy buttons", true);
            var p_d_feature = PropertyAccessorFactory
                .CreateDynamicPropertyAccessor<CSMAqDecoyFeature, string>(new PropertyDescription { DisplayName = "Show Spectrum" }, null);
            p_d_feature.GridDisplayOptions.GridCellControlGuid = "2D1E1FB1-7593-494F-B9A8-2942EB3BCB59";
            p_d_feature.GridDisplayOptions.VisiblePosition = 2;
            EntityDataService.RegisterProperties(ProcessingNodeNumber, p_d_feature);
            // readerSettings_feature is reassigned for each crosslink type rather than declared
            // anew. Each assignment must name the properties of the entity type read in the loop
            // that follows.
            readerSettings_feature = ReaderSettings
                .CreateForProperties(EntityDataService.GetProperty<CSMAqDecoyFeature, int>(p => p.WorkflowID).Name,
                    EntityDataService.GetProperty<CSMAqDecoyFeature, int>(p => p.Id).Name);
            var modifications_d_feature = new EntityPropertyValues<CSMAqDecoyFeature>(EntityDataService, p_d_feature);
            foreach (var f in EntityDataService.CreateEntityItemReader().ReadAll<CSMAqDecoyFeature>(null, null, readerSettings_feature))
            {
                var workflowId = f.WorkflowID;
                var id = f.Id;
                var reportLinkInfo = EntityDataService.ReportFile.ReportGuid.ToString() + "|" + workflowId + ";" + id + ";1";
                modifications_d_feature.Add(f, reportLinkInfo);
            }
            EntityDataService.UpdateItems(modifications_d_feature);

            SendAndLogMessage("Add crosslink quanresult buttons", true);
            var p_quan = PropertyAccessorFactory
                .CreateDynamicPropertyAccessor<CSMAqQuanResult, string>(new PropertyDescription { DisplayName = "Show Spectrum" }, null);
            p_quan.GridDisplayOptions.GridCellControlGuid = "29A165CF-BF94-4D23-AFC8-472C7A9D2397";
            p_quan.GridDisplayOptions.VisiblePosition = 2;
            EntityDataService.RegisterProperties(ProcessingNodeNumber, p_quan);
            // Reassigned a second time for the quantification result type before its read.
            readerSettings_feature = ReaderSettings
                .CreateForProperties(EntityDataService.GetProperty<CSMAqQuanResult, int>(p => p.WorkflowID).Name,
                    EntityDataService.GetProperty<CSMAqQuanResult, int>(p => p.Id).Name);
            var modifications_quan = new EntityPropertyValues<CSMAqQuanResult>(EntityDataService, p_quan);
            foreach (var f in EntityDataService.CreateEntityItemReader().ReadAll<CSMAqQuanResult>(null, null, readerSettings_feature))
            {
                var workflowId = f.WorkflowID;
                var id = f.Id;
                var reportLinkInfo = EntityDataService.ReportFile.ReportGuid.ToString() + "|" + workflowId + ";" + id + ";1";
                modifications_quan.Add(f, reportLinkInfo);
            }
            EntityDataService.UpdateItems(modifications_quan);
            // The crosslink alignment is checked separately from AqAlignment, so either alignment
            // entity can be present without the other.
            if (EntityDataService.ContainsEntity<CSMAqAlignment>())
            {
                SendAndLogMessage("Add crosslink alignment buttons", true);
                var p_aln = PropertyAccessorFactory
                    .CreateDynamicPropertyAccessor<CSMAqAlignment, string>(new PropertyDescription { DisplayName = "Show Alignment" }, null);
                p_aln.GridDisplayOptions.GridCellControlGuid = "C1A2C43D-0769-40B3-8E11-F41A66AD60BC";
                p_aln.GridDisplayOptions.VisiblePosition = 1;
                EntityDataService.RegisterProperties(ProcessingNodeNumber, p_aln);
                var readerSettings_aln = ReaderSettings.CreateForProperties(
                    EntityDataService.GetProperty<CSMAqAlignment, int>(p => p.WorkflowID).Name,
                    EntityDataService.GetProperty<CSMAqAlignment, int>(p => p.Id).Name);
                var modifications_aln = new EntityPropertyValues<CSMAqAlignment>(EntityDataService, p_aln);
                foreach (var a in EntityDataService.CreateEntityItemReader().ReadAll<CSMAqAlignment>(null, null, readerSettings_aln))
                {
                    var workflowId = a.WorkflowID;
                    var id = a.Id;
                    // The alignment link carries the same ";1" suffix as the other crosslink
                    // values in this method.
                    var reportLinkInfo = EntityDataService.ReportFile.ReportGuid.ToString() + "|" + workflowId + ";" + id + ";1";
                    modifications_aln.Add(a, reportLinkInfo);
                }
                EntityDataService.UpdateItems(modifications_aln);
            }
            else
            {
                // The text matches the message in AddButtons, so the log alone does not show which
                // of the two alignment checks failed.
                SendAndLogMessage("No Alignment found - no buttons added", true);
            }
        }
    }
}
