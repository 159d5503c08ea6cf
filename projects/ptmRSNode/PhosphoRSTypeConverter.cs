using System;
using System.Linq;
using System.Collections.Generic;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.Utilities;
using GARSANO.ptmRS;
using Thermo.Magellan.Proteomics;
using ptmModificationParameter = GARSANO.ptmRSNode.ptmRSScorerNode.ptmModificationParameter;
using AminoAcid = GARSANO.ptmRS.AminoAcid;

namespace GARSANO.ptmRSNode
{
    internal static class PhosphoRSTypeConverter 
    {
        #region utilities

          /// <summary>
          ///     Converts activation types used by Thermo frontends into ptmRS spectrum fragmentation types.
          /// </summary>
          /// <param name="activationType"></param>
          /// <returns></returns>
          public static ptmRS.SpectrumType ParseType(ActivationTypes activationType)
          {
                
            // Flags are tested in a fixed order, so a value carrying both a CID-family flag and
            // ETD or HCD is reported as CID, and one carrying ETD and HCD as ETD.
            if (((activationType & ActivationTypes.CID) == ActivationTypes.CID) || ((activationType & ActivationTypes.CAD) == ActivationTypes.CAD) || ((activationType & ActivationTypes.IRMPD) == ActivationTypes.IRMPD))
            {
                return ptmRS.SpectrumType.CID;
            } 
            
            if(((activationType & ActivationTypes.ETD) == ActivationTypes.ETD) || ((activationType & ActivationTypes.ECD)  == ActivationTypes.ECD))
            {
                return ptmRS.SpectrumType.ETD;
            }

            if (((activationType & ActivationTypes.HCD) == ActivationTypes.HCD))
            {
                return ptmRS.SpectrumType.HCD;
            }

            // Any activation type without one of the six listed flags set fails here rather than
            // falling back to a default spectrum type.
            throw new ArgumentException("Fragmentation method: \"" + activationType +"\" unequal to \"CID\", \"CAD\", \"ECD\", \"ETD\" and \"HCD\"");
         }

        /// <summary>
        ///     Converts Thermos amino acid modification description into ptmRS modification description.
        /// </summary>
        /// <param name="modifications">Maps each used modification to ptmRS restrictions.</param>
        /// <param name="ptmAAModifications">Maps each Thermo AA modification to an ptmRS modification.</param>
        /// <returns>List of ptmRS modification.</returns>
        public static List<AminoAcidModification> GetPtmScoreModification(Dictionary<AminoAcidModificationDO, ptmModificationParameter> modifications, out Dictionary<AminoAcidModificationDO, AminoAcidModification> ptmAAModifications,bool useAVGMass)
        {

            List<AminoAcidModification> modificationResult = new List<AminoAcidModification>(modifications.Count());
            ptmAAModifications = new Dictionary<AminoAcidModificationDO, AminoAcidModification>();
            
            foreach (KeyValuePair<AminoAcidModificationDO, ptmModificationParameter> modification in modifications)
            {
                AminoAcidModification thePTMModification = GetPtmScoreModification(modification.Key, modification.Value,useAVGMass);
                // Add throws on a duplicate key; here the keys come from a dictionary, so each
                // modification is converted exactly once.
                ptmAAModifications.Add(modification.Key, thePTMModification);
                modificationResult.Add(thePTMModification);
            }

            return modificationResult;
        }

        /// <summary>
        ///     Extracts neutral loss information for one Thermo AA modification.
        /// </summary>
        /// <param name="modificationTargets">Thermo evidences about one modification.</param>
        /// <returns>Formated neutral losses.</returns>
        static public Dictionary<AminoAcidModification.TargetInformation, List<AminoAcidModification.NeutralLoss>> GetNeutralLossInformation(List<AminoAcidModificationTarget> modificationTargets,bool useAvgMass)
        {
            // Null is returned, not an empty dictionary, when no targets are given; callers pass
            // the value on to the ptmRS modification as is.
            if (modificationTargets == null || modificationTargets.Count == 0)
                return null;

            Dictionary<AminoAcidModification.TargetInformation, List<AminoAcidModification.NeutralLoss>> result = new Dictionary<AminoAcidModification.TargetInformation, List<AminoAcidModification.NeutralLoss>>();

            // get all NLs and their target AAs.
            
            var groupedModificationTarget = modificationTargets.GroupBy(w=>w.AminoAcid);
            foreach(var modificationTarget in groupedModificationTarget)
            {
                var targetAminoAcid = modificationTarget.Key;

                // Losses whose mass in the selected mode is zero are dropped, so a target residue
                // that only has zero-mass losses gets no entry in the result.
                List<AminoAcidModification.NeutralLoss> neutraLosses = modificationTarget.SelectMany(w=>w.NeutralLosses).Where(w=> useAvgMass ? Math.Abs(w.AvgMass) > 0 : Math.Abs(w.MonoisotopicMass) >0).Select(w=>GetNeutralLoss(w,useAvgMass)).ToList();
                if(neutraLosses.Count > 0)
                {
                    // Keys are built from the residue letter with -1 as the position, so the
                    // neutral losses are tied to the amino acid only and not to a place in the
                    // peptide.
                    result.Add(new AminoAcidModification.TargetInformation(-1, targetAminoAcid.OneLetterCode), neutraLosses);
                }
            }
            
            return result;
        }

        public static AminoAcidModification.NeutralLoss GetNeutralLoss(NeutralLoss ThermoNL, bool useAvgMass)
        {
            string name;

            if (!string.IsNullOrEmpty(ThermoNL.Name))
            {
                name = ThermoNL.Name;
            }
            else
                if (!string.IsNullOrEmpty(ThermoNL.Description))
                {
                    name = ThermoNL.Description;
                }
                else
                {
                    // Fallback order is name, then description, then this fixed label, so every
                    // loss always gets a non-empty name.
                    name = "NL";
                }

            return new AminoAcidModification.NeutralLoss(name, useAvgMass ? ThermoNL.AvgMass : ThermoNL.MonoisotopicMass);
        }

        /// <summary>
        ///     Converts Thermo evidence about a modification into an ptmRS modification.
        /// </summary>
        /// <param name="modification">Thermos modification definition.</param>
        /// <param name="parameter">Result of inspecting parameters regarding this modification. </param>
        /// <returns>The ptmRS equivalent of <paramref name="modification"/>.</returns>
        static public AminoAcidModification GetPtmScoreModification(AminoAcidModificationDO modification, ptmModificationParameter parameter, bool useAvgMass)
        {
            var neutralLosses = GetNeutralLossInformation(parameter.NeutralLosses, useAvgMass);
            
            // get one letter codes, build amino acids and return modification.
            List<AminoAcid> targets = AminoAcidSequence.ParseAASequence(parameter.targetOneLetter.Distinct().Where(w=>!object.Equals(w,'\0')).ToList());

            // A parameter that leaves no valid one-letter target after the null characters are
            // removed gives null, and the batch method still stores that null for the key.
            if (targets == null || targets.Count <= 0)
                return null;

            // The mass mode has to match the one used for the neutral losses, otherwise delta and
            // losses would be in different mass scales.
            double modificationDelta = useAvgMass ? modification.DeltaAverageMass : modification.DeltaMonoisotopicMass;

            return new AminoAcidModification(modification.ID,modification.ModificationName,modification.Abbreviation, modificationDelta, targets, neutralLosses){UnimodAccession = modification.UnimodAccession};
        }

        /// <summary>
        ///     Creates a ptmRS peptide sequence from Thermo peptide evidences.
        /// </summary>
        /// <param name="peptideItem">Magellan peptide evidences.</param>
        /// <param name="equivalentMods">To transform terminal assigned modifications to amino acids assigned modifications.</param>
        /// <param name="modificationMap">Maps Thermo abbreviations to ptmRS modifications.</param>
        /// <returns>A ptmRS peptide sequence.</returns>
        static public AminoAcidSequence GetPtmScorePeptideSequence(PeptideItem peptideItem, ModificationManagement equivalentMods, IDictionary<AminoAcidModificationDO, AminoAcidModification> modificationMap )
        {
            // parse peptide sequence.
            List<AminoAcid> sequence = AminoAcidSequence.ParseAASequence(peptideItem.Sequence);

            // set modifications to the amino acids
            // for each modification

            AminoAcidModification foundMod;
            Terminus nTerminus = new Terminus(FragmentIonTerminalType.N_Terminal);
            Terminus cTerminus = new Terminus(FragmentIonTerminalType.C_Terminal);

            // Every modification on the peptide needs an entry in the map, or the whole conversion
            // fails at the throw below.
            foreach (Pair<int, AminoAcidModificationDO> modification in peptideItem.GetModificationMap())
            {
                if (modificationMap.TryGetValue(modification.Second, out foundMod))
                {
                    // Only terminal and Anywhere positions are handled; any other position type is
                    // matched in the map but attached nowhere.
                    switch (modification.Second.PositionType)
                    {
                        // set modification to specific aa chain
                        case AminoAcidModificationPositionType.ProteinC:
                        case AminoAcidModificationPositionType.AnyC:                            
                            // C-terminal modifications from the protein or from any peptide both
                            // go to the one peptide C-terminus object.
                            cTerminus.setModification(foundMod, 1);
                            break;
                        // set modification to the N-terminus
                        case AminoAcidModificationPositionType.ProteinN:                            
                        case AminoAcidModificationPositionType.AnyN:
                            nTerminus.setModification(foundMod, 1);
                            break;
                        // assign modification to the respective site
                        case AminoAcidModificationPositionType.Anywhere:
                            // get equivalent modifications
                            sequence[modification.First].setModification(equivalentMods.GetEquivalent(foundMod, sequence[modification.First].OneLetterCode));
                            break;
                    }
                }
                else
                {
                    throw new ArgumentOutOfRangeException("Peptide modification is not available!");
                }
            }

            // Peptide ID and rank are passed through so scored results can be matched back to the
            // source peptide.
            return new AminoAcidSequence(peptideItem.PeptideID, peptideItem.Rank, sequence, nTerminus, cTerminus);
        }

        /// <summary>
        ///     Describes how the search modifications are scored ("search modification (ID) -> scored modification (ID)"
        ///     entries separated by "; "), merged with the node's previous description.
        /// </summary>
        static public string WriteModificationManagementToPD(ModificationManagement equivalentMods, AminoAcidModificationDO[] allMods, AminoAcidModificationDO[] usedModsInSearch, bool useAverageMass, string previousMap)
        {
            List<string> entries = (previousMap ?? string.Empty).Split(new[] { "; " }, StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (AminoAcidModificationDO searchMod in usedModsInSearch)
            {
                AminoAcidModification scored = equivalentMods.GetEquivalent(new AminoAcidModification(searchMod.ID, searchMod.ModificationName, searchMod.Abbreviation,
                    useAverageMass ? searchMod.DeltaAverageMass : searchMod.DeltaMonoisotopicMass, null, null), '\0');
                if (!equivalentMods.IsScored(scored))
                    continue;
                AminoAcidModificationDO scoredMod = allMods.FirstOrDefault(w => w.ModificationName == scored.Name);
                string entry = string.Format("{0} ({1}) -> {2} ({3})", searchMod.ModificationName, searchMod.ID, scored.Name, scoredMod != null ? scoredMod.ID : scored.ID);
                if (!entries.Contains(entry))
                    entries.Add(entry);
            }
            return string.Join("; ", entries);
        }

        #endregion
    }

}
