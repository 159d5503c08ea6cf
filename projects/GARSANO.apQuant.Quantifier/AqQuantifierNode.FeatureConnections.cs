/*
 * Links quantification features to the spectrum matches they came from, copies each feature's area
 * and FWHM onto those matches, and then propagates the links up the result hierarchy.
 * ConnectEntitiesWithFeatures indexes the target matches by a (id, spectrum file, workflow) key.
 * It then resolves each feature's semicolon-separated id lists against that index and writes the
 * property values and connections in batches. IsSufficientConfident compares a match confidence
 * with the node's threshold for a given identification type.
 */
using System.Collections.Generic;
using System.Linq;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Utils;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Processing.Workflows;
using Thermo.Magellan.Proteomics;
using Thermo.PD.EntityDataFramework;
using Thermo.Magellan.Utilities;
using System;

namespace GARSANO.apQuant.Quantifier
{
    public partial class AqQuantifierNode : ProcessingNode, IReprocessing, IMessageBroker
    {
        /// <summary>
        /// Only CrosslinkSpectrumMatch and TargetPeptideSpectrumMatch targets get a real key; any
        /// other TTarget ends with an empty target map, so features are still connected but without
        /// links or copied values.
        /// </summary>
        private void ConnectEntitiesWithFeatures<TTarget, TFeature>()
             where TTarget : class
             where TFeature : aQFeatureBase
        {
            base.EntityDataService.RegisterEntityConnection<TTarget, TFeature>(ProcessingNodeNumber);
            //get all properties with identifiers in the features table
            var featureIDProperties = EntityDataService.GetProperties<TFeature>().Where(q => q.Options.PropertyDescription.DisplayName.Equals("PeptideIds")).ToList();
            
            var connents = new List<EntityConnectionItemList<TFeature, TTarget>>();

            //target properties to update
            var areaProp = EntityDataService.GetProperties<TTarget>().FirstOrDefault(prop => prop.Name.Equals("Area"));
            var fwhmProp = EntityDataService.GetProperties<TTarget>().FirstOrDefault(prop => prop.Name.Equals("FWHM"));
            // Missing Area or FWHM target properties are created first, because the batched
            // updates below need an existing property to write into.
            if (areaProp == null)
            {
                areaProp = PDUtils.CreateChildProperty<TTarget, double>(EntityDataService, ProcessingNodeID, "Area", false, "ResultItemDataPurpose/QuanArea", "0.00E+00");
            }
            if (fwhmProp == null)
            {
                fwhmProp = PDUtils.CreateChildProperty<TTarget, double>(EntityDataService, ProcessingNodeID, "FWHM", false, "LcmsPeak/Fwhm", "0.00");
            }

            var propertyValuesArea = new EntityPropertyValues<TTarget>(EntityDataService, new[] { areaProp });
            var propertyValuesFwhm = new EntityPropertyValues<TTarget>(EntityDataService, new[] { fwhmProp });

            //map for matching corresponding entities
            var targetMap = new Dictionary<(int, int, int), TTarget>();
            foreach (var target in EntityDataService.CreateEntityItemReader().ReadAll<TTarget>())
            {
                (int, int, int) key = (-1, -1, -1);
                if (typeof(TTarget) == typeof(CrosslinkSpectrumMatch))
                {
                    // Crosslink matches are keyed by their own ID, whereas peptide matches are
                    // keyed by PeptideID, so a feature's ids are read as match ids or peptide ids
                    // depending on TTarget.
                    key = (((CrosslinkSpectrumMatch)(target as CrosslinkSpectrumMatch)).ID, ((CrosslinkSpectrumMatch)(target as CrosslinkSpectrumMatch)).SpectrumFileId, ((CrosslinkSpectrumMatch)(target as CrosslinkSpectrumMatch)).WorkflowID);
                }
                else if (typeof(TTarget) == typeof(TargetPeptideSpectrumMatch))
                {
                    key = (((PeptideSpectrumMatch)(target as TargetPeptideSpectrumMatch)).PeptideID, ((PeptideSpectrumMatch)(target as TargetPeptideSpectrumMatch)).SpectrumFileId, ((PeptideSpectrumMatch)(target as TargetPeptideSpectrumMatch)).WorkflowID);
                }

                // Only the first target per key is kept, and entries with a negative id or file id
                // are skipped, so later duplicates never receive values.
                if (key.Item2 > -1 && key.Item1 > -1 && !targetMap.ContainsKey(key))
                {
                    targetMap.Add(key, target);
                }
            }
            foreach (var feature in EntityDataService.CreateEntityItemReader().ReadAll<TFeature>())
            {
                // Each feature gets a connection list even when none of its ids resolve, and the
                // list is passed to ConnectItems as is.
                var connent = new EntityConnectionItemList<TFeature, TTarget>(feature, 1);
                foreach (var idProp in featureIDProperties)
                {
                    foreach (var s in (idProp.GetValue(feature) as string).Split(';'))
                    {
                        //check if valid peptideID
                        if (int.TryParse(s, out int id) && id != 0 && targetMap.ContainsKey((id, feature.SpectrumFileID, feature.WorkflowID)))
                        {
                            connent.AddConnection(feature.WorkflowID, id);
                            propertyValuesArea.Add(targetMap[(id, feature.SpectrumFileID, feature.WorkflowID)], feature.Area);
                            // FWHM is optional on a feature, so targets of features without one
                            // get an area but no FWHM value.
                            if (feature.FWHM != null)
                            {
                                propertyValuesFwhm.Add(targetMap[(id, feature.SpectrumFileID, feature.WorkflowID)], feature.FWHM);
                            }
                        }
                    }
                }
                connents.Add(connent);
            }
            // Values and connections are written only after all features are read, in one batch
            // per property plus one for the connections.
            EntityDataService.UpdateItems(propertyValuesArea);
            EntityDataService.UpdateItems(propertyValuesFwhm);
            EntityDataService.ConnectItems(connents);

            var entityDataService = EntityDataService;
            // The link to the quantification result entity is made first, and the higher levels
            // (crosslinks, or peptide and protein groups) are then linked through it.
            if (typeof(TTarget) == typeof(CrosslinkSpectrumMatch))
            {
                entityDataService.ConnectAllHierarchicalEntityItems<TTarget, TFeature, CSMAqQuanResult>(ProcessingNodeNumber);
                entityDataService.ConnectAllHierarchicalEntityItems<Crosslinks, CSMAqQuanResult, TFeature>(ProcessingNodeNumber);
            }
            else if (typeof(TTarget) == typeof(TargetPeptideSpectrumMatch))
            {
                entityDataService.ConnectAllHierarchicalEntityItems<TTarget, TFeature, aQQuanResult>(ProcessingNodeNumber);
                entityDataService.ConnectAllHierarchicalEntityItems<TargetPeptideGroup, aQQuanResult, TFeature>(ProcessingNodeNumber);
                entityDataService.ConnectAllHierarchicalEntityItems<TargetProteinGroup, aQQuanResult, TFeature>(ProcessingNodeNumber);
                // Isoform groups are linked only when that entity exists in the result.
                if (EntityDataService.ContainsEntity<TargetPeptideIsoformGroup>())
                {
                    entityDataService.ConnectAllHierarchicalEntityItems<TargetPeptideIsoformGroup, aQQuanResult, TFeature>(ProcessingNodeNumber);
                }
            }
        }


        /// <summary>
        /// idType 1 is checked against the MBR threshold and 2 against the ID threshold; any other
        /// or missing idType returns false.
        /// </summary>
        private bool IsSufficientConfident(MatchConfidence? conf, int? idType)
        {
            // A null confidence is replaced by the enum's default value before comparison.
            conf = conf ?? default;
            if (idType.HasValue)
            {
                switch (idType.Value)
                {
                    case 1: return conf >= ((MatchConfidence)ConfidenceLevel_MBR.Value);
                    case 2: return conf >= ((MatchConfidence)ConfidenceLevel_ID.Value);
                    default:
                        break;
                }
                
            }
            return false;
        }
    }
}
