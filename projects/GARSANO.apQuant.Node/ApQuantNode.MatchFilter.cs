/*
 * Filters peptide or crosslink spectrum matches before quantification. Items whose identifying
 * node is in _clusteringNodeNumber are set aside and appended to the result without filtering. The
 * remaining items must pass confidence and score thresholds taken from the node parameters. Target
 * PSMs must also meet a minimum sequence length and a rank limit, and, when phosphoRS checking is
 * on, their site text must not contain "Too many isoforms". Any other item type is treated as a
 * crosslink match and read through dynamic property or dictionary lookups.
 */
using GARSANO.apQuant.Core;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Quantifier;
using GARSANO.apQuant.Utils;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Thermo.Magellan.BL.DomainObjects;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Services;
using Thermo.Magellan.Services.Interfaces;
using Thermo.Magellan.StudyManagement;
using Thermo.Magellan.Utilities;
using Thermo.PD.EntityDataFramework;

using Thermo.Magellan.Processing.Workflows;


namespace GARSANO.apQuant.Node
{
    public partial class ApQuantNode
        : ProcessingNode, IResultsSink<IList<SpectrumFile>>, IResultsObserver, IMessageBroker {

        /// <summary>
        /// In both branches the unfiltered clustering items are placed after the filtered items in
        /// the returned list.
        /// </summary>
        private List<object> FilterItems<T> (IEnumerable<T> rawItems, PropertyAccessor ptmrsAccessor ) where T : class{
            var itemsToReturn = new List<dynamic>();
            var splitHeavies = new List<dynamic>();
            var lightHeavySplit = new List<dynamic>();
            foreach (dynamic item in rawItems.Cast<dynamic>()) {
                // By operator precedence this reads as (PSM and long enough) or not a PSM. For
                // example, with MinSequenceLength 7 a six-residue PSM is dropped before the split,
                // while crosslink matches skip the length test entirely.
                if (rawItems is IEnumerable<TargetPeptideSpectrumMatch> && (item.Sequence.Length >= MinSequenceLength.Value) || rawItems is not IEnumerable<TargetPeptideSpectrumMatch>) {
                    if (_clusteringNodeNumber.Contains(item.IdentifyingNodeNumber)) {
                        splitHeavies.Add(item);
                    } else {
                        lightHeavySplit.Add(item);
                    }
                }
            }
            var filteredItems = new List<dynamic>();
            #region PSM FILTERING
            if (rawItems is IEnumerable<TargetPeptideSpectrumMatch>) {
                // The parameter holds "node: score". For example, "Search A: Score B" splits into
                // node "Search A" and, once the leading space is trimmed, score "Score B".
                var chooseScore =
                    PeptideScoreName.Value.Split(':');
                var nodeDisplayName = chooseScore[0];
                var scoreDisplayName = chooseScore[1].TrimStart(' ');
                var searchNode =
                _searchNodes.FirstOrDefault(node => node.DisplayName == nodeDisplayName);
                // If no search node has that display name, no light items are kept and only the
                // clustering items are returned.
                if (searchNode != null) {
                    var score =
                    searchNode.Scores.FirstOrDefault(q => q.DisplayName == scoreDisplayName);
                    if (score == null) {
                        throw new Exception($"Could not find chosen score ({scoreDisplayName}) in node {nodeDisplayName}, exiting.");
                    }
                    var scoreProperty =
                    ProcessingServices.Get<IPeptideSpectrumMatchService>()
                        .GetTargetPsmScoreProperty(searchNode, score);
                    if (scoreProperty == null) {
                        throw new Exception("Could not find score Property, exiting.");
                    }

                    foreach (dynamic psm in lightHeavySplit) {
                        var psmScoreValue = 0.0;
                        // If the value cannot be read or cast to double, the score stays at 0.0,
                        // so the PSM fails any positive _minScore.
                        try {
                            psmScoreValue = (double)scoreProperty.GetValue(psm);
                        } catch (Exception) { }
                        // Writing the test as a negated >= also rejects a NaN score, because every
                        // comparison with NaN is false.
                        dynamic rejected = false || (psm.MatchConfidence < ConfidenceLevel.Value) || !(psmScoreValue >= _minScore);
                        if (rejected || psm.SearchEngineRank > SearchEngineRank.Value) {
                            continue;
                        }
                        string checkThePTM = "";
                        if (_currConfig.PhosphoRs && ptmrsAccessor != null) {
                            checkThePTM = ptmrsAccessor.GetValue(psm).ToString();
                        }
                        // With phosphoRS off or no accessor, the text stays empty and the PSM is
                        // kept.
                        if (!checkThePTM.Contains("Too many isoforms")) {
                            filteredItems.Add(psm);
                        }
                    }
                }
                filteredItems.AddRange(splitHeavies);
                return filteredItems;
            }
            #endregion
            #region CSM FILTERING
            else {
                foreach (dynamic csm in lightHeavySplit) {
                    object confidence = null;
                    if (csm.TryGetValue("Confidence", out confidence) && (MatchConfidence)confidence < CrosslinkConfidenceLevel.Value) {
                        continue;
                    }
                    double minScore;
                    // If the parameter does not parse, minScore stays at 0, so only negative
                    // scores are rejected.
                    double.TryParse(
                        CrosslinkMinScoreParameter.Value, out minScore);
                    // A type with a real CLR Score property is judged by that value alone. Other
                    // types fall through to the dictionary-style lookup below.
                    if (csm.GetType().GetProperty("Score") != null) {
                        dynamic scoreInfo = csm.GetType().GetProperty("Score");
                        dynamic scoreValue = scoreInfo != null ? scoreInfo.GetValue(csm, null) : null;
                        if (scoreValue < minScore) {
                            continue;
                        }
                        filteredItems.Add(csm);
                        continue;
                    }
                    object value = null;
                    // CombinedScore is tried before Score. An item with neither key is kept
                    // without any score test.
                    dynamic hasScore = csm.TryGetValue("CombinedScore", out value) || csm.TryGetValue("Score", out value);
                    if (hasScore && (double)value < minScore) {
                        continue;
                    }
                    filteredItems.Add(csm);
                }
                filteredItems.AddRange(splitHeavies);
            }
            #endregion
            return filteredItems;
        }

    }
}
