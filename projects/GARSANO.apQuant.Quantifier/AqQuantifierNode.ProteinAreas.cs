/*
 * Computes a per-protein, per-sample area for every target protein from the peptide-group areas
 * passed in, and writes the results back as protein properties. QuantifyProteins reads each
 * protein with its peptide groups and builds a matrix with one row per sample and one column per
 * peptide group. Peptides that are low-confidence, carry unselected modifications, or are excluded
 * by the SharedUse setting get an area of 0. The chosen inference method then reduces each row to
 * protein values. The protein loop runs twice: the first pass only records razor assignments in
 * "Unique + Razor" mode, and the second pass infers areas, identifying peptides, identification
 * ids and confidences. All collected values are written in bulk after the loops, followed by the
 * start positions of aQFeature sequences within their proteins.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GARSANO.apQuant.Core;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Utils.Inference;
using Thermo.Magellan.BL.DomainObjects;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Processing.Workflows;
using Thermo.Magellan.StudyManagement.DataObjects;
using Thermo.PD.EntityDataFramework;

namespace GARSANO.apQuant.Quantifier
{
    // ReSharper disable once InheritdocConsiderUsage
    public partial class AqQuantifierNode : ProcessingNode, IReprocessing, IMessageBroker
    {
        /// <summary>
        /// (Re)quantifies proteins based on the emergent peptide areas and the selected quantification method.
        /// </summary>
        /// <param name="pepAreaDictionary">Dictionary from peptide-sample pairs to area values.</param>
        /// <param name="pepIdDictionary">Dictionary from peptide-sample pairs to id values.</param>
        /// <param name="mySamples">Study samples</param>
        private void QuantifyProteins(Dictionary<Tuple<int, Guid>, double> pepAreaDictionary,
                                      Dictionary<Tuple<int, Guid>, int> pepIdDictionary,
                                      List<Sample> mySamples)
        {
            // Short alias for the study samples. Its order defines the sample index used for rows
            // of the peptide matrix, for propsPerSample and for idList.
            List<Sample> s = mySamples;
            // Links proteins and protein groups to their quan results through PSMs, and proteins
            // to aQFeature items through quan results, for this node's number. The
            // protein-to-feature read at the end walks such pairs.
            EntityDataService.ConnectAllHierarchicalEntityItems<TargetProtein, TargetPeptideSpectrumMatch, aQQuanResult>(ProcessingNodeNumber);
            EntityDataService.ConnectAllHierarchicalEntityItems<TargetProtein, aQQuanResult, aQFeature>(ProcessingNodeNumber);
            EntityDataService.ConnectAllHierarchicalEntityItems<TargetProteinGroup, TargetPeptideSpectrumMatch, aQQuanResult>(ProcessingNodeNumber);

            EntityDataService.CreateIndex<TargetProtein>();
            // Picks the last distribution map registered with the area semantic term and treats it
            // as a map of doubles. Its boxes define where each inferred sample value is stored.
            var areaMap = (DataDistributionMap<double>)EntityDataService.ReportFile.DataDistributionMaps.LastOrDefault(m => m.SemanticTerms.Equals("DataDistribution/Area"));
            var idMap = EntityDataService.ReportFile.DataDistributionMaps.LastOrDefault(m => m.SemanticTerms.Equals("aQQuanResult apQuant IDs"));
            // Without the apQuant ID map the method returns before creating or writing any protein
            // property.
            if (idMap == null)
            {
                return;
            }
            // Builds an "Identified by" enum map whose box names are taken from the ID map. The ID
            // map's boxes are then copied onto it, so both maps share the same box layout.
            var idMap2 = PDUtils.MakeEnumMap<PDUtils.Id>("Identified by", idMap.Boxes.Select((box => box.Name)).ToList<string>(), string.Empty, EntityDataService.ReportFile);
            idMap2.SetBoxes(idMap.Boxes);
            // Existing properties are looked up first so that reprocessing reuses them. Each one
            // is created only if it is missing; the area and "Identified by" properties are
            // matched by fixed unique IDs, compared in upper case.
            var props = EntityDataService.GetProperties<TargetProtein>();
            var pepIdList = props.Where(prop => prop.Name.StartsWith("identifying_peptides_")).ToList();
            var confProp = props.FirstOrDefault(prop => prop.Name.Equals("apQuantConfidence"));
            var dataMap = props.FirstOrDefault(prop => prop.PropertyDescription.UniqueId.ToUpper().Equals("878EBB74-AAC1-40E6-A055-3E850A5ACAE6"));
            var identifiedBy = props.FirstOrDefault(prop => prop.PropertyDescription.UniqueId.ToUpper().Equals("F4D2850C-A31A-4509-96E4-F026F977355D"));

            if (!pepIdList.Any())
            {
                // Creates one string property per sample, named with the sample name.
                // propsPerSample[i] is later filled for sample i, so this list is read in sample
                // order.
                pepIdList = s.Select(q => PDUtils.CreateChildProperty<TargetProtein, string>(EntityDataService, ProcessingNodeID, "identifying_peptides_" + q.Name)).ToList();
            }

            if (confProp == null)
            {
                confProp = PDUtils.CreateChildProperty<TargetProtein, MatchConfidence>(EntityDataService, ProcessingNodeID, "apQuant Confidence",
                    hidden: false, dataPurpose: "ResultItemDataPurpose/Annotation");
            }

            if (dataMap == null)
            {
                // Creates the area property from the area map, using the same fixed GUID that the
                // lookup above searches for, so a later run finds it again.
                dataMap = PDUtils.CreatePropertyForMap<TargetProtein>(EntityDataService, ProcessingNodeID, areaMap, true,
                                                                      new Guid("878EBB74-AAC1-40E6-A055-3E850A5ACAE6"), "apQuant Areas", "Areas as calculated by apQuant");
            }

            if (identifiedBy == null)
            {
                identifiedBy = PDUtils.CreatePropertyForMap<TargetProtein>(EntityDataService, ProcessingNodeID, idMap2, showProperty: true, guid: new Guid("F4D2850C-A31A-4509-96E4-F026F977355D"),
                    displayName: "Identified by", description: "Identified by MSMS or MBR");
            }

            EntityPropertyValues<TargetPeptideGroup> emergentExtension = null;
            EntityPropertyValues<TargetPeptideIsoformGroup> emergentExtensionIsoforms = null;
            // In razor mode, each peptide group and isoform group gets a text value listing the
            // accessions of the protein that claimed it. The property is reused if one named
            // "Area" exists; otherwise a "Master Razor Proteins" string property is created.
            if (SharedUse.Value.Equals("Unique + Razor"))
            {
                // ReSharper disable once PossibleInvalidOperationException
                var proteinAreaPeptideGroupProp = EntityDataService.GetProperties<TargetPeptideGroup>().FirstOrDefault(prop => prop.Name.Equals("Area")) ?? 
                                              PDUtils.CreateChildProperty<TargetPeptideGroup, string>(EntityDataService, ProcessingNodeID, "Master Razor Proteins");
                emergentExtension = new EntityPropertyValues<TargetPeptideGroup>(EntityDataService,
                    proteinAreaPeptideGroupProp);
                // Isoform groups are handled only when that entity exists in the result file;
                // otherwise emergentExtensionIsoforms stays null.
                if (EntityDataService.ContainsEntity<TargetPeptideIsoformGroup>())
                {
                    var proteinArea = EntityDataService.GetProperties<TargetPeptideIsoformGroup>().FirstOrDefault(prop => prop.Name.Equals("Area")) ?? 
                                                  PDUtils.CreateChildProperty<TargetPeptideIsoformGroup, string>(EntityDataService, ProcessingNodeID, "Master Razor Proteins");
                    emergentExtensionIsoforms = new EntityPropertyValues<TargetPeptideIsoformGroup>(EntityDataService,
                        proteinArea);
                }
            }
            var propsPerSample = pepIdList.Select(f => new EntityPropertyValues<TargetProtein>(EntityDataService, f)).ToList();
            var confPerProtein = new EntityPropertyValues<TargetProtein>(EntityDataService, confProp);
            // Peptide group confidence is read from the first property whose display name starts
            // with "apQuant Confidence". First throws if no such property exists.
            var seqProp = EntityDataService.GetProperties<TargetPeptideGroup>().First(q => q.Options.PropertyDescription.DisplayName.StartsWith("apQuant Confidence"));
            // Both bags hold pairs of (protein ID array, value array). They are filled once per
            // protein in the second pass and written in bulk after the loops.
            var combValuesEnts = new ConcurrentBag<Tuple<object[], object[]>>();
            var combIdEnts = new ConcurrentBag<Tuple<object[], object[]>>();
            SendAndLogMessage("Combining peptide areas");
            Dictionary<int, IList<TargetProtein>> pepGroupProteinsMapping = null;
            Dictionary<int, IList<TargetPeptideIsoformGroup>> pepGroupIsoformMapping = null;

            if (SharedUse.Value.Equals("Unique + Razor"))
            {
                // Maps each peptide group ID to all proteins containing it, so the razor choice
                // can compare the master proteins sharing a peptide.
                pepGroupProteinsMapping = EntityDataService.CreateEntityItemReader().ReadAllFlat<TargetPeptideGroup, TargetProtein>()
                    .ToDictionary(x => x.Item1.PeptideGroupID, x => x.Item2);
                if (EntityDataService.ContainsEntity<TargetPeptideIsoformGroup>())
                {
                    pepGroupIsoformMapping = EntityDataService.CreateEntityItemReader()
                                                              .ReadAllFlat<TargetPeptideGroup, TargetPeptideIsoformGroup>()
                                                              .ToDictionary(x => x.Item1.PeptideGroupID, x => x.Item2);
                }
            }

            // Holds, for each peptide group ID, the accessions that claimed it as razor peptide in
            // the first pass. It stays empty in every other mode.
            var pepProtMapping = new Dictionary<int, HashSet<string>>();
            // Filled by the inference call with, per sample, the column indices (positions in
            // allPeps) of the peptides that were used.
            List<List<int>> idList = null;
            // Pass 0 fills pepProtMapping and the razor text values. Pass 1 repeats the peptide
            // selection and runs inference, and it relies on the complete razor mapping from pass
            // 0.
            for (int runs = 0; runs < 2; runs++)
            {
                foreach (var (prot, allPeps) in EntityDataService.CreateEntityItemReader().ReadAllFlat<TargetProtein, TargetPeptideGroup>())
                {
                    // peptideList[sample][peptide] holds the areas and pepIdList2 holds matching
                    // "sequence[mass]" labels. Every peptide adds exactly one entry to each list,
                    // even when excluded, so column j always refers to allPeps[j].
                    var peptideList = new List<List<double>>();
                    var pepIdList2 = new List<List<string>>();

                    // A fresh area-map value is created for every protein, even in pass 0, where
                    // it stays unused.
                    var valMap = areaMap.CreateValue();
                    foreach (var sample in s)
                    {
                        var peps = new List<double>();
                        var ids = new List<string>();
                        foreach (var pep in allPeps)
                        {
                            // Low-confidence peptides keep their column with area 0. continue
                            // skips the label added at the end of the loop, because the label was
                            // already added here.
                            if (pep.TryGetValue("apQuant Confidence", out object o) &&
                                (MatchConfidence)o == MatchConfidence.Low)
                            {
                                peps.Add(0);
                                ids.Add($"{pep.Sequence}[{pep.TheoreticalMass.ToString()}]");
                                continue;
                            }

                            // When not all modifications are allowed, a peptide counts only if
                            // each modification on its PSMs is one of the selected dynamic or
                            // static modifications, placed on one of that modification's residues.
                            // Slots with modification ID -1 are unused and left out.
                            if (!UseAllModis.Value)
                            {
                                var specificMods = new List<Tuple<AminoAcidModificationDO, AminoAcidDO[]>>();
                                if (DynMod1.Modification.ID != -1)
                                {
                                    specificMods.Add(new Tuple<AminoAcidModificationDO, AminoAcidDO[]>(DynMod1.Modification, DynMod1.Acids));
                                }
                                if (DynMod2.Modification.ID != -1)
                                {
                                    specificMods.Add(new Tuple<AminoAcidModificationDO, AminoAcidDO[]>(DynMod2.Modification, DynMod2.Acids));
                                }
                                if (DynMod3.Modification.ID != -1)
                                {
                                    specificMods.Add(new Tuple<AminoAcidModificationDO, AminoAcidDO[]>(DynMod3.Modification, DynMod3.Acids));
                                }
                                if (DynMod4.Modification.ID != -1)
                                {
                                    specificMods.Add(new Tuple<AminoAcidModificationDO, AminoAcidDO[]>(DynMod4.Modification, DynMod4.Acids));
                                }
                                if (DynMod5.Modification.ID != -1)
                                {
                                    specificMods.Add(new Tuple<AminoAcidModificationDO, AminoAcidDO[]>(DynMod5.Modification, DynMod5.Acids));
                                }
                                if (StatMod1.Modification.ID != -1)
                                {
                                    specificMods.Add(new Tuple<AminoAcidModificationDO, AminoAcidDO[]>(StatMod1.Modification, StatMod1.Acids));
                                }

                                // Reads the peptide group with its PSMs and their modifications,
                                // including the "Position" connection property of each
                                // modification.
                                var (pepGroup, psms) = EntityDataService.CreateEntityItemReader().ReadHierarchicalWithConnectionProperties<TargetPeptideGroup, TargetPeptideSpectrumMatch, Modification>(pep);
                                var valid = true;
                                foreach (var entity in psms.SelectMany(q => q.Item2))
                                {
                                    // Position is treated as 1-based, so Position 1 selects
                                    // Sequence[0].
                                    var position = pepGroup.Sequence[(int)entity.ConnectionProperties.GetValue("Position") - 1];
                                    // Only the first selected entry with the same Unimod accession
                                    // is checked for the residue. A peptide without modifications
                                    // stays valid, but any modification becomes invalid when no
                                    // slot is set.
                                    if (!specificMods.Any((q => q.Item1.UnimodAccession == entity.EntityItem.UnimodAccession)))
                                    {
                                        valid = false;
                                    }
                                    else if (!specificMods.First(q => q.Item1.UnimodAccession == entity.EntityItem.UnimodAccession).Item2.Any(q => q.OneLetterCode == position))
                                    {
                                        valid = false;
                                    }

                                }

                                if (!valid)
                                {
                                    peps.Add(0);
                                    ids.Add($"{pep.Sequence}[{pep.TheoreticalMass.ToString()}]");
                                    continue;
                                }
                            }

                            if (SharedUse.Value.Equals("Unique per Protein"))
                            {

                                // Only peptides with exactly one parent protein count. TryGetValue
                                // sets area to 0 when the peptide-sample pair has no entry.
                                var cnt = pep.ParentProteinCount;
                                var area = 0d;
                                if (cnt == 1)
                                {
                                    pepAreaDictionary.TryGetValue(Tuple.Create(pep.PeptideGroupID,
                                                                               sample.Id),
                                                                  out area);
                                }
                                peps.Add(area);

                            }
                            else if (SharedUse.Value.Equals("Unique + Razor"))
                            {
                                // Razor rule: among the master proteins sharing this peptide
                                // group, the one with the most peptide groups wins. Ties go to the
                                // highest molecular weight. The area counts only for the protein
                                // whose accession matches the winner.
                                var area = 0d;
                                var masterProteins = new List<TargetProtein>();
                                var allProteins = pepGroupProteinsMapping[pep.PeptideGroupID];
                                foreach (var holder in allProteins)
                                {
                                    holder.TryGetValue("IsMasterProtein", out var m);
                                    if ((MasterProteinAssessment)m == MasterProteinAssessment.Master)
                                    {
                                        masterProteins.Add(holder);
                                    }
                                }
                                if (masterProteins.Count > 0)
                                {
                                    // Example: masters A (5 groups, 50 kDa), B (5 groups, 60 kDa)
                                    // and C (3 groups) give mostPeps 5 and a tie between A and B.
                                    // B is chosen for its weight, so the peptide's area counts
                                    // only for B.
                                    var mostPeps = masterProteins.GroupBy(q => q.PeptideGroupCount).Max(q => q.Key);
                                    var mostPepList = masterProteins.GroupBy(q => q.PeptideGroupCount).First(q => q.Key.Equals(mostPeps)).ToList();
                                    TargetProtein p;
                                    if (mostPepList.Count > 1)
                                    {
                                        var identifyingProteins = masterProteins.Where(q => q.PeptideGroupCount == masterProteins.Max(w => w.PeptideGroupCount));
                                        p = identifyingProteins.Count() > 1 ? identifyingProteins.OrderByDescending(q => q.MolecularWeight).First() : identifyingProteins.First();
                                    }
                                    else
                                    {
                                        p = mostPepList.FirstOrDefault();
                                    }

                                    if (p != null && p.Accession.Equals(prot.Accession))
                                    {
                                        pepAreaDictionary.TryGetValue(Tuple.Create(pep.PeptideGroupID,
                                                                                   sample.Id),
                                                                      out area);
                                        // Assignments are recorded in the first pass only. The
                                        // hash set merges repeats, since this runs once per sample
                                        // for the same peptide.
                                        if (runs == 0)
                                        {
                                            if (!pepProtMapping.TryGetValue(pep.PeptideGroupID, out var hashSet))
                                            {
                                                hashSet = new HashSet<string>();
                                            }

                                            hashSet.Add(prot.Accession);
                                            var added = string.Join("; ", hashSet);
                                            emergentExtension.Add(pep, added);
                                            pepProtMapping[pep.PeptideGroupID] = hashSet;
                                            // Isoform groups of the peptide group receive the same
                                            // accession text as the peptide group.
                                            if (pepGroupIsoformMapping != null)
                                            {
                                                foreach (var isoform in pepGroupIsoformMapping[pep.PeptideGroupID])
                                                {
                                                    emergentExtensionIsoforms.Add(isoform, added);
                                                }
                                            }
                                        }
                                    }
                                }
                                peps.Add(area);
                            }
                            else if (SharedUse.Value.Equals("All"))
                            {
                                // "All" uses every peptide's area, shared or not; a missing pair
                                // gives 0.
                                pepAreaDictionary.TryGetValue(Tuple.Create(pep.PeptideGroupID, sample.Id), out double area);
                                peps.Add(area);
                            }
                            else
                            {
                                // Any other setting counts only peptides that belong to exactly
                                // one protein group, using the protein group count property.
                                int cnt = (int)ProteomicsEntitiesHelper.GetProteinGroupCountProperty<TargetPeptideGroup>(EntityDataService).GetValue(pep);
                                var area = 0d;
                                if (cnt == 1)
                                {
                                    pepAreaDictionary.TryGetValue(Tuple.Create(pep.PeptideGroupID,
                                                                               sample.Id),
                                                                  out area);
                                }

                                peps.Add(area);
                            }
                            ids.Add($"{pep.Sequence}[{pep.TheoreticalMass.ToString()}]");
                        }

                        peptideList.Add(peps);
                        pepIdList2.Add(ids);
                    }

                    // Inference and all per-protein output happen only in the second pass.
                    if (runs != 0)
                    {

                        var cutoffInRows = 0;
                        var advancedMethod = false;
                        IProteinInference method;

                        // The top-x methods and NiBAQ use TopX as the peptide cutoff. The iBAQ
                        // variants, including the default for any unlisted name, derive the cutoff
                        // from an in-silico digest below.
                        switch (InferenceMethod.Value)
                        {
                            case "top x over all samples":
                                method = new Top3RowsumInference();
                                cutoffInRows = TopX.Value;
                                break;
                            case "top x per sample":
                                method = new Top3ColsumInference();
                                cutoffInRows = TopX.Value;
                                break;
                            case "NiBAQ":
                                method = new NibaqInference();
                                cutoffInRows = TopX.Value;
                                break;
                            case "iBAQ + median ratio":
                                method = new IbaqMedRInference();
                                advancedMethod = true;
                                break;
                            case "robust iBAQ":
                                method = new IbaqRobustInference();
                                advancedMethod = true;
                                break;
                            default:
                                method = new IbaqInference();
                                advancedMethod = true;
                                break;

                        }

                        if (advancedMethod)
                        {
                            // Sites start at 0 and end at the sequence length. The distances between
                            // neighbouring sites then cover the whole sequence.
                            var sites = new List<int> { 0 };
                            for (var ind = 0; ind < prot.Sequence.Length; ind++)
                            {
                                // A residue is a cleavage site unless the next residue is a
                                // cleavage inhibitor. The site position is shifted by the enzyme
                                // offset.
                                if (Enzyme.Enzyme.CleavageSites.ToCharArray().Contains(prot.Sequence[ind]))
                                {
                                    var inhibitor = false;
                                    // The last residue has no successor, so no inhibitor can block
                                    // it.
                                    if (ind + 1 < prot.Sequence.Length && Enzyme.Enzyme.CleavageInhibitors.Contains(prot.Sequence[ind + 1]))
                                    {
                                        inhibitor = true;
                                    }
                                    if (!inhibitor)
                                    {
                                        sites.Add(ind + Enzyme.Enzyme.Offset);
                                    }
                                }
                            }
                            sites.Add(prot.Sequence.Length);
                            var distBetween = new List<int>();
                            for (int i = 1; i < sites.Count; i++)
                            {
                                var dist = sites[i] - sites[i - 1];
                                distBetween.Add(dist);
                            }

                            // For the iBAQ-type methods, the cutoff is the number of theoretical
                            // fragments at least NumberOfAAs long, and never less than 1. Example
                            // with sequence length 10, a cleavage residue at index 3 and offset 1:
                            // sites are 0, 4, 10 and distances are 4, 6. With NumberOfAAs 5 the
                            // cutoff is 1.
                            cutoffInRows = Math.Max(distBetween.Count(q => q >= NumberOfAAs.Value), 1);
                        }

                        List<double> inf;
                        // "sum" and "average" select those reductions; any other value uses the
                        // median. Each call also returns the peptides used per sample in idList.
                        switch (GatherMethod.Value)
                        {
                            case "sum":
                                inf = method.InferProteinValuesSum(peptideList, cutoffInRows, out idList);
                                break;
                            case "average":
                                inf = method.InferProteinValuesAverage(peptideList, cutoffInRows, out idList);
                                break;
                            default:
                                inf = method.InferProteinValuesMedian(peptideList, cutoffInRows, out idList);
                                break;
                        }

                        // Holds the per-sample identification ids for this protein, written
                        // through the "Identified by" property.
                        var confidenceValuesMap = idMap2.CreateValue();
                        for (var i = 0; i < s.Count; i++)
                        {
                            // Samples beyond the length of any of the three lists are skipped
                            // rather than indexed.
                            if (propsPerSample.Count <= i || idList.Count <= i || pepIdList2.Count <= i)
                            {
                                continue;
                            }

                            // Stores the labels of the peptides used for sample i as a
                            // comma-separated text. Each index from idList selects a column of
                            // pepIdList2[i].
                            propsPerSample[i].Add(prot, string.Join(",", idList[i].Select(q => pepIdList2[i][q])));
                        }

                        // confList is declared outside the sample loop. The confidence added for
                        // sample i is therefore the minimum over qualifying peptides of samples 0
                        // to i, or Low if none qualify yet.
                        var confList = new List<MatchConfidence>();
                        for (var i = 0; i < idList.Count; i++)
                        {
                            var identIdValues = new List<int>();
                            for (var j = 0; j < idList[i].Count; j++)
                            {
                                var pep = allPeps[idList[i][j]];
                                // A peptide counts toward identification and confidence if it has
                                // no razor assignment, or if its assignment includes this protein.
                                // In non-razor modes pepProtMapping is empty, so every used
                                // peptide counts.
                                if (!pepProtMapping.TryGetValue(pep.PeptideGroupID, out var hashSet) || hashSet.Contains(prot.Accession))
                                {
                                    // Missing peptide-sample pairs yield an id value of 0.
                                    pepIdDictionary.TryGetValue(Tuple.Create(pep.PeptideGroupID,
                                                                             s[i].Id),
                                                                out int algName);
                                    identIdValues.Add(algName);
                                    confList.Add((MatchConfidence)seqProp.GetValue(pep));
                                }
                            }

                            // The sample's box, passed as index i + 1, gets the largest id value
                            // among the qualifying peptides, or 0 when there are none.
                            idMap2.SetValue(confidenceValuesMap, i + 1,
                                            identIdValues.Any() ? identIdValues.Max() : 0);
                            confPerProtein.Add(prot, confList.Any() ? confList.Min() : MatchConfidence.Low);
                        }

                        // Inferred values are stored by box position. Box i receives inf[i] only
                        // if the inference returned that many values; other boxes keep the map's
                        // initial value.
                        for (int i = 0; i < areaMap.Boxes.Length; i++)
                        {
                            if (inf.Count > i)
                            {
                                PDUtils.SetValue(areaMap, valMap, areaMap.Boxes[i].Name, inf[i]);
                            }
                        }

                        // Each protein is keyed by its first ID for the bulk update.
                        combValuesEnts.Add(Tuple.Create(new object[]
                                                        {
                                                            prot.GetIDs().First()
                                                        },
                                                        new object[]
                                                        {
                                                            valMap
                                                        }));
                        combIdEnts.Add(Tuple.Create(new object[]
                        {
                            prot.GetIDs().First()
                        },
                                                    new object[]
                                                    {
                                                        confidenceValuesMap
                                                    }));
                    }
                }
            }
            // Razor text values are written only in razor mode. That is the only mode where
            // emergentExtension is created.
            if (SharedUse.Value.Equals("Unique + Razor"))
            {
                EntityDataService.UpdateItems(emergentExtension);
                if (emergentExtensionIsoforms != null)
                {
                    EntityDataService.UpdateItems(emergentExtensionIsoforms);
                }
            }
            SendAndLogMessage("Write quantifying peptides to file");
            // Writes the identifying-peptide texts, one property per sample.
            foreach (var pair in propsPerSample)
            {
                EntityDataService.UpdateItems(pair);
            }
            SendAndLogMessage("Write areas to file");
            // Writes the collected area maps into the area property, one entry per protein
            // processed in the second pass.
            EntityDataService.UpdateItems(new[]
            {
                dataMap
            }, combValuesEnts);
            SendAndLogMessage("Write id column to file");
            EntityDataService.UpdateItems(new[]
            {
                identifiedBy
            }, combIdEnts);
            // Writes the confidence values gathered per protein during the second pass.
            EntityDataService.UpdateItems(confPerProtein);
            // aQFeature gets a "Starts in protein(s)" text, which is created if missing.
            var peptideDescriptionProperty = EntityDataService.GetProperties<aQFeature>().FirstOrDefault(prop => prop.Name.Equals("Starts in protein(s)"));
            if (peptideDescriptionProperty == null)
            {
                peptideDescriptionProperty = PDUtils.CreateChildProperty<aQFeature, string>(EntityDataService, ProcessingNodeID, "Starts in protein(s)");
            }

            var featureProperty = new EntityPropertyValues<aQFeature>(EntityDataService, peptideDescriptionProperty);
            foreach (var (pr, features2) in EntityDataService.CreateEntityItemReader().ReadAllFlat<TargetProtein, aQFeature>())
            {
                foreach (var item in features2)
                {
                    // Removes everything outside A–Z from the upper-cased feature sequence,
                    // escapes it, and finds every non-overlapping occurrence in the protein
                    // sequence. For example, feature "pep" in "PEPTIDEKPEPT" gives "PEP", with
                    // matches at indices 0 and 8.
                    var indexList = Regex.Matches(pr.Sequence, Regex.Escape(Regex.Replace(item.Sequence.ToUpper(),
                                                                                          "[^A-Z]",
                                                                                          "")))
                                         .Cast<Match>().Select(m => m.Index);
                    // Start indices are 0-based and joined with ";" ("0;8" in the example). A
                    // feature not found in the protein gets an empty string.
                    featureProperty.Add(item, string.Join(";",
                                                          indexList));
                }
            }

            // Writes all feature start positions in one update.
            EntityDataService.UpdateItems(featureProperty);
            SendAndLogMessage("Finished writing");
        }
    }
}
