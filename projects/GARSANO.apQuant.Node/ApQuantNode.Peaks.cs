/*
 * Turns identification results (crosslink spectrum matches and target peptide-spectrum matches)
 * into Peak objects for quantification. FilterItems<T> filters the raw items through another
 * overload. It then picks a builder by T: the matching MakePeaks overload, or MakePeaksXlinkx for
 * any other type. Each peak carries retention time, charge, m/z, sequence, spectrum file id, first
 * scan, a score and a compensation voltage, and is tagged as the M isotope. PhosphoRS
 * modifications are attached from the given accessor. For peptide matches, modifications above the
 * probability threshold are also marked in the sequence itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Quantifier;
using GARSANO.apQuant.Utils;
using GARSANO.apQuant.Utils.FileTypes;
using Modification = GARSANO.apQuant.Utils.FileTypes.Modification;
using GARSANO.apQuant.Utils.Xic;
using Thermo.Magellan.BL.DomainObjects;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Processing.Workflows;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Utilities;
using Thermo.PD.EntityDataFramework;

namespace GARSANO.apQuant.Node {
    public partial class ApQuantNode : ProcessingNode,
        IResultsSink<IList<SpectrumFile>>, IResultsObserver, IMessageBroker {

        /// <summary>
        /// A list of peaks that represent crosslinkSpectrumMatches can be constructed with this method
        /// </summary>
        /// <param name="items">All Crosslinks, that will be converted into peaks/pseudopeaks</param>
        /// <param name="modifications">All known Modificatoins</param>
        /// <param name="ptmrsAccessor">The phosphorRs accessor</param>
        /// <returns></returns>
        private List<Peak> MakePeaks(IEnumerable<CrosslinkSpectrumMatch> items,
            IEnumerable<string> modifications, PropertyAccessor ptmrsAccessor) {
            // The reader follows each match to its linked MSnSpectrumInfo records, which hold the
            // compensation voltage.
            var reader = EntityDataService.CreateEntityItemReader();
            List<Peak> peaks = new List<Peak>();
            object cs;

            foreach (CrosslinkSpectrumMatch row in items) {
                // If the match has no CombinedScore value, cs is checked against null below and
                // the peak's score becomes 0.
                row.TryGetValue("CombinedScore", out cs);

                object comp;
                // Only the first linked spectrum record is consulted; when it has no CompVoltageV
                // value, the voltage is 0.
                double cv = reader.ReadFlat<CrosslinkSpectrumMatch, MSnSpectrumInfo>(row).Item2.First().TryGetValue("CompVoltageV", out comp) ? (double)comp : 0;
                Peak p = new Peak(row.RetentionTime, (int)row.ChargeState, row.Mz,
                    row.Sequence, row.SpectrumFileId, 0, 0, row.FirstScan, string.Empty, cs != null ? (double)cs : 0,
                    row.ID, "MS/MS", row.TheoreticalGroupingMass, cv) {
                        Isotope = Static.Isotope.M
                    };

                // With phosphoRS disabled, the empty string is what gets passed to
                // AddPhosphoRsModifications.
                string ptmrs = String.Empty;
                if (_currConfig.PhosphoRs) {
                    ptmrs = ptmrsAccessor.GetValue(row).ToString();
                }

                if (ptmrs != null) {
                    p.AddPhosphoRsModifications(ptmrs);
                }


                peaks.Add(p);
            }
            return peaks;
        }


        /// <summary>
        /// A list of peaks that represent PSMtarget can be constructed with this method
        /// </summary>
        /// <param name="items">All PSMTargets that will be converted into peaks/pseudopeaks</param>
        /// <param name="modifications">All known Modificatoins</param>
        /// <param name="ptmrsAccessor">The phosphorRs accessor</param>
        /// <returns></returns>
        private List<Peak> MakePeaks(IEnumerable<TargetPeptideSpectrumMatch> items,
            List<string> modifications, PropertyAccessor ptmrsAccessor) {
            // The score accessor comes from the first registered search node's main score, so
            // there must be at least one search node.
            ProcessingNodeInfo searchNode = _searchNodes.FirstOrDefault();
            if (searchNode == null) {
                throw new Exception("Could not find Search Node, aborting...");
            }

            PropertyAccessor<TargetPeptideSpectrumMatch> fdrAccessor = ProcessingServices
                .Get<IPeptideSpectrumMatchService>()
                .GetTargetPsmScoreProperty(searchNode,
                    searchNode.Scores.First(q => q.IsMainScore));

            List<Peak> peaks = new List<Peak>();

            foreach (TargetPeptideSpectrumMatch row in items) {
                // If reading the main score fails for a row, its score stays 0 and the row is
                // still converted.
                double q = 0;
                try {
                    q = (double)fdrAccessor.GetValue(row);
                }
                catch (Exception) {
                    // ignored
                }

                // Only matches whose first and last scan are the same become peaks; all others are
                // skipped without notice.
                if (row.FirstScan == row.LastScan) {
                    object pmz;
                    row.TryGetValue("Precursormz", out pmz);

                    object charge;
                    row.TryGetValue("PrecursorCharge", out charge);

                    // Numbered fallbacks (Precursormz1, PrecursorCharge1, Precursormz2, …) fill
                    // whichever value is still missing, until both are positive or no further name
                    // exists. Example: Precursormz is 0, Precursormz1 is 0, and Precursormz2 is
                    // 512.3 with PrecursorCharge2 of 2; the loop stops after reading index 2.
                    int num = 1;
                    while (row.AdditionalValues.PropertyNames.Contains("Precursormz" + num)) {
                        if (pmz == null || Math.Abs((double)pmz) < double.Epsilon) {
                            row.TryGetValue("Precursormz" + num, out pmz);
                        }

                        if (charge == null || (int)charge == 0) {
                            row.TryGetValue("PrecursorCharge" + num, out charge);
                        }

                        num += 1;

                        if (pmz != null && charge != null && (double)pmz > 0 && (int)charge > 0) {
                            break;
                        }
                    }

                    // A missing or non-positive precursor charge or m/z makes the constructor fall
                    // back to the row's own Charge and MassOverCharge.
                    int c = charge != null ? (int)charge : 0;
                    double m = pmz != null ? (double)pmz : 0;

                    object comp;
                    double cv = row.TryGetValue("CompVoltageV", out comp) ? (double)comp : 0;

                    Peak p = new Peak(row.RetentionTime, c > 0 ? c : row.Charge,
                            m > 0 ? m : row.MassOverCharge, row.Sequence, row.SpectrumFileId, row.Intensity,
                            0, row.FirstScan, string.Empty, q, row.PeptideID, "MS/MS",
                            row.TheoreticalMass, cv) {
                                Isotope = Static.Isotope.M
                            };

                    string ptmrs = String.Empty;
                    if (_currConfig.PhosphoRs) {
                        ptmrs = ptmrsAccessor.GetValue(row).ToString();
                    }

                    // Search-engine modifications are added before the phosphoRS ones. The
                    // phosphoRS flag and the known-modification list are passed on with them.
                    if (row.Modifications.Length > 0) {
                        p.AddMascotModifications(row.Modifications, _currConfig.PhosphoRs, modifications);
                    }

                    p.AddPhosphoRsModifications(ptmrs);

                    bool prepend = false;
                    bool append = false;
                    //Mark fixation of PTMs
                    foreach (Modification mod in p.Modifications.Where(m => m.Probability > ProbabilityThreshold.Value)){
                        if (mod.Position > -1 && mod.Position <= p.Sequence.Length) {
                            p.Sequence = p.Sequence.Substring(0, mod.Position - 1)
                                         + p.Sequence[mod.Position - 1].ToString().ToLower() +
                                         p.Sequence.Substring(mod.Position);
                        } else if (mod.Position == -1) {
                            prepend = true;
                        }
                        else {
                            append = true;
                        }
                    }
                    
                    // A single underscore is added per end, however many terminal modifications
                    // passed the threshold.
                    if (prepend) {
                        p.Sequence = "_" + p.Sequence;
                    }

                    if (append) {
                        p.Sequence = p.Sequence + "_";
                    }
                    peaks.Add(p);
                }
            }

            return peaks;
        }


        /// <summary>
        /// Include only valid Peaks, make peaks out of raw items
        /// </summary>
        /// <param name="rawItems">Items to be converted, e.g.: CSM</param>
        /// <param name="modifications">All known Modifications</param>
        /// <param name="ptmrsAccessor">The phosphorRs accessor</param>
        /// <returns></returns>
        private List<Peak> FilterItems<T>(IEnumerable<T> rawItems,
            List<string> modifications, PropertyAccessor ptmrsAccessor) where T : class {
            // The non-generic overload decides which raw items count as valid; only those become
            // peaks.
            List<object> items = FilterItems(rawItems, ptmrsAccessor);
            var peaks = new List<Peak>();

            // The builder is chosen by the exact generic type, so a subclass of either match type
            // would go to MakePeaksXlinkx.
            if (typeof(T) == typeof(CrosslinkSpectrumMatch)) {
                peaks = MakePeaks(items.Cast<CrosslinkSpectrumMatch>(), modifications, ptmrsAccessor);
            }
            else if (typeof(T) == typeof(TargetPeptideSpectrumMatch)) {
                peaks = MakePeaks(items.Cast<TargetPeptideSpectrumMatch>(), modifications, ptmrsAccessor);
            }
            else {
                peaks = MakePeaksXlinkx(items, modifications, ptmrsAccessor);
            }

            return peaks;
        }


        /// <summary>
        /// True when the description's UniqueId equals the given string, as decided by that
        /// UniqueId's own Equals.
        /// </summary>
        private static bool CompareGuids(PropertyDescription description, string guid) {
            return description.UniqueId.Equals(guid);
        }
    }
}
