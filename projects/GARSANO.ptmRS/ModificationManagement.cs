/*
 * Decides which modifications are scored and what each one is scored as. The constructor reads
 * every <modification> element of the configuration root into a new AminoAcidModification with ids
 * counting down from -1000. It records each <equivalentmodification> child as an entry that points
 * to that configured modification. Each non-null search modification is then replaced by the first
 * equivalent with factor 1 whose name matches ignoring case, and the results form
 * ScoredModifications. IsScored and GetScored compare by ID, GetEquivalent repeats the name lookup
 * but honours the avoided residues, and GetIsoformPeptideGroups groups peptides that differ only
 * in where their modifications sit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace GARSANO.ptmRS
{
    /// <summary>
    /// The modifications the processor scores, mapped through the configuration: a search modification named in an
    /// &lt;equivalentmodification factor="1"&gt; of a configured &lt;modification&gt; is scored as that modification
    /// (unless the residue is in avoidTarget).
    /// </summary>
    public class ModificationManagement
    {
        /// <summary>
        /// One entry per equivalentmodification element; several entries may point to the same
        /// configured modification.
        /// </summary>
        private class Equivalent
        {
            public string Name;
            public int Factor;
            public string AvoidTargets;
            public AminoAcidModification Modification;
        }

        /// <summary>
        /// Kept in configuration order; FindEquivalent takes the first match, so when a name
        /// appears twice the earlier element wins.
        /// </summary>
        private readonly List<Equivalent> equivalents = new List<Equivalent>();
        private readonly List<AminoAcidModification> scoredModifications = new List<AminoAcidModification>();

        public ModificationManagement(XDocument configuration, IEnumerable<AminoAcidModification> modifications)
        {
            // ids of configured modifications: negative, far from host ids (-1 = not registered)
            int configurationId = -1000;
            // Without a configuration or root there are no equivalents, and every search
            // modification is scored as itself.
            if (configuration != null && configuration.Root != null)
            {
                foreach (XElement modificationElement in configuration.Root.Elements("modification"))
                {
                    // Post-decrement: the first configured modification gets -1000, the second
                    // -1001, and so on.
                    AminoAcidModification modification = ReadModification(modificationElement, configurationId--);
                    foreach (XElement equivalentElement in modificationElement.Elements("equivalentmodification"))
                    {
                        // A missing factor counts as 1. AvoidTargets is upper-cased so that
                        // GetEquivalent can match it against the upper-cased residue.
                        equivalents.Add(new Equivalent
                        {
                            Name = (string)equivalentElement.Attribute("name"),
                            Factor = (int?)equivalentElement.Attribute("factor") ?? 1,
                            AvoidTargets = ((string)equivalentElement.Attribute("avoidTarget") ?? string.Empty).ToUpperInvariant(),
                            Modification = modification
                        });
                    }
                }
            }

            foreach (AminoAcidModification modification in modifications.Where(w => w != null))
            {
                Equivalent equivalent = FindEquivalent(modification);
                // For example a search modification whose name is listed under a configured
                // modification with factor 1 is replaced by that configured object; otherwise it
                // is kept as it is.
                AminoAcidModification scored = equivalent != null ? equivalent.Modification : modification;
                // Several search names that map to the same configured object add it only once.
                if (!scoredModifications.Contains(scored))
                    scoredModifications.Add(scored);
            }
        }

        /// <summary>The modifications whose positions are scored.</summary>
        public IEnumerable<AminoAcidModification> ScoredModifications
        {
            get { return scoredModifications; }
        }

        public bool IsScored(AminoAcidModification modification)
        {
            // Matched by ID, not by reference; null gives false.
            return modification != null && scoredModifications.Any(w => w.ID == modification.ID);
        }

        /// <summary>The scored modification with the same id (it carries all targets), else the given one.</summary>
        public AminoAcidModification GetScored(AminoAcidModification modification)
        {
            return scoredModifications.FirstOrDefault(w => w.ID == modification.ID) ?? modification;
        }

        /// <summary>The modification that the given one on this residue is scored as (the given one when none is configured).</summary>
        public AminoAcidModification GetEquivalent(AminoAcidModification modification, char residue)
        {
            if (modification == null)
                return null;
            Equivalent equivalent = FindEquivalent(modification);
            // The residue is ignored when ScoredModifications is built and applied only here: with
            // avoidTarget "y" and residue 's', 'S' is not in "Y", so the configured modification
            // is returned; for residue 'y' the given one is.
            if (equivalent == null || equivalent.AvoidTargets.IndexOf(char.ToUpperInvariant(residue)) >= 0)
                return modification;
            return equivalent.Modification;
        }

        /// <summary>Peptides that differ only in where their modifications sit, in order of appearance.</summary>
        public IEnumerable<List<AminoAcidSequence>> GetIsoformPeptideGroups(IEnumerable<AminoAcidSequence> peptides)
        {
            Dictionary<string, List<AminoAcidSequence>> groups = new Dictionary<string, List<AminoAcidSequence>>();
            List<List<AminoAcidSequence>> result = new List<List<AminoAcidSequence>>();
            foreach (AminoAcidSequence peptide in peptides)
            {
                // The key is the bare sequence plus the sorted modification ids, so residue
                // positions drop out and the isoforms of one peptide share a key. Position 0 is
                // marked N and positions past the last residue are marked C, so a terminal
                // placement forms its own group. For example ids 21 on a residue and 1 at the
                // N-terminus of PEPTSK give "PEPTSK|21,N1".
                string key = peptide.UnmodifiedSequence + "|" +
                             string.Join(",", peptide.GetModificationAASeqPosPairs(false)
                                 .Select(w => w.Item1 == 0 ? "N" + w.Item2.ID : w.Item1 > peptide.AminoAcids.Count ? "C" + w.Item2.ID : w.Item2.ID.ToString(CultureInfo.InvariantCulture))
                                 .OrderBy(w => w, StringComparer.Ordinal));
                List<AminoAcidSequence> group;
                // The dictionary finds the group, and the list keeps the groups in order of first
                // appearance.
                if (!groups.TryGetValue(key, out group))
                {
                    groups.Add(key, group = new List<AminoAcidSequence>());
                    result.Add(group);
                }
                group.Add(peptide);
            }
            return result;
        }

        private Equivalent FindEquivalent(AminoAcidModification modification)
        {
            // Only factor 1 is ever matched; entries with any other factor are never used.
            return equivalents.FirstOrDefault(w => w.Factor == 1 && string.Equals(w.Name, modification.Name, StringComparison.OrdinalIgnoreCase));
        }

        private static AminoAcidModification ReadModification(XElement element, int id)
        {
            // Takes the first non-blank character of each target's aminoacid attribute; a missing
            // attribute trims to an empty string, whose FirstOrDefault is '\0' and is left to
            // IsAminoAcid to filter. Distinct drops repeated residues.
            List<AminoAcid> targets = AminoAcidSequence.ParseAASequence(
                element.Elements("target").Select(w => ((string)w.Attribute("aminoacid") ?? " ").Trim().FirstOrDefault()).Where(AminoAcid.IsAminoAcid).Distinct());
            // Starts empty and is filled from the neutralloss elements below, after the object
            // exists.
            Dictionary<AminoAcidModification.TargetInformation, List<AminoAcidModification.NeutralLoss>> losses =
                new Dictionary<AminoAcidModification.TargetInformation, List<AminoAcidModification.NeutralLoss>>();
            AminoAcidModification modification = new AminoAcidModification(id, (string)element.Attribute("name"), (string)element.Attribute("abbreviation"),
                ParseDouble((string)element.Attribute("mass")), targets, losses)
            {
                // A missing unimodId attribute gives 0.
                UnimodAccession = (long?)element.Attribute("unimodId") ?? 0
            };
            foreach (XElement lossElement in element.Elements("neutralloss"))
            {
                AminoAcidModification.NeutralLoss loss = new AminoAcidModification.NeutralLoss((string)lossElement.Attribute("abbreviation"),
                    ParseDouble((string)lossElement.Attribute("mass")));
                // Each loss is added once for every distinct target residue named inside its own
                // neutralloss element.
                foreach (char residue in lossElement.Elements("target").Select(w => ((string)w.Attribute("aminoacid") ?? " ").Trim().FirstOrDefault()).Where(AminoAcid.IsAminoAcid).Distinct())
                    modification.AddNeutralLosses(new AminoAcidModification.TargetInformation(-1, residue), loss);
            }
            return modification;
        }

        private static double ParseDouble(string value)
        {
            double result;
            // A missing or unparsable mass gives 0; the invariant culture makes "79.966" parse the
            // same on any system locale.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0;
        }
    }
}
