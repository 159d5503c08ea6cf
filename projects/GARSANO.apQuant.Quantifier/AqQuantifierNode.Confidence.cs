/*
 * Assigns confidence levels to quantified features from score cutoffs that are derived from
 * forward and decoy score lists, and builds per-sample protein properties. CalculateScoreCutoff
 * turns the two score lists into FDR values and picks a score threshold. AddConfidence then uses a
 * medium and a high threshold to grade every feature of one workflow and writes all grades in one
 * batch. ScoreConfig holds a workflow's score components together with its forward and decoy
 * scores.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

using Thermo.Magellan.Proteomics;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.Processing.Workflows;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.Utilities;
using Thermo.Magellan.StudyManagement.DataObjects;
using Thermo.Magellan.EntityDataFramework;
using Thermo.PD.EntityDataFramework;

using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Utils;
using GARSANO.apQuant.Utils.FileTypes;

namespace GARSANO.apQuant.Quantifier
{
    public partial class AqQuantifierNode : ProcessingNode, IReprocessing, IMessageBroker
    {
        public class ScoreConfig
        {
            public int WorkflowID { get; set; }
            public List<ScoreComponent> ScoreComponents { get; set; } = new List<ScoreComponent>();
            public List<double> ForwardScores { get; set; } = new List<double>();
            public List<double> DecoyScores { get; set; } = new List<double>();
        }

        /// <summary>
        /// Sorts the FDR entries by ascending score and returns the lowest score whose FDR is below
        /// the cutoff, or 100 if no entry qualifies. For example, scores 1, 2 and 3 with FDRs 0.2,
        /// 0.05 and 0.01 and a cutoff of 0.1 give 2.
        /// </summary>
        private static double CalculateScoreCutoff (IEnumerable<double> forwardScores, IEnumerable<double> decoyScores, double cutoff)
        {
            var fdrObjects = CalculateFdrValues(forwardScores, decoyScores).OrderBy(x => x.Score).ToList();
            if (!fdrObjects.Any(q => q.Fdr < cutoff))
            {
                return 100;
            }
            return fdrObjects.First(q => q.Fdr < cutoff).Score;
        }
        /// <summary>
        /// Only features whose WorkflowID matches are graded. The area check comes first, so a
        /// feature with no positive area is never High or Medium, whatever its score. Among the
        /// score checks the high cutoff is tested before the medium one.
        /// </summary>
        private void AddConfidence<T>(int workflowId, double scoreCutoffMedium, double scoreCutoffHigh, bool noAreaLow) where T : aQFeatureBase
        {
            var confidenceProperty = EntityDataService.GetProperty<T, MatchConfidence>(p => p.Confidence);
            var features = new EntityPropertyValues<T>(this.EntityDataService, new [] { confidenceProperty });
            foreach (var feature in EntityDataService.CreateEntityItemReader().ReadAll<T>())
            {
                if (feature.WorkflowID == workflowId)
                {
                    var conf = MatchConfidence.Low;
                    if (feature.Area <= 0)
                    {
                        conf = noAreaLow ? MatchConfidence.Low : MatchConfidence.Unknown;
                    }
                    else if (feature.Score >= scoreCutoffHigh)
                    {
                        conf = MatchConfidence.High;
                    }
                    else if (feature.Score >= scoreCutoffMedium)
                    {
                        conf = MatchConfidence.Medium;
                    }
                    // Values are collected during the loop and written in a single UpdateItems
                    // call after it.
                    features.Add(feature, new object[] {conf});
                }
            }
            EntityDataService.UpdateItems(features);
        }

        private PropertyAccessor<TargetProtein> CreateIdentifyingPeptidesPropertyAccessor(Sample sample)
        {
            // The property name includes the sample name, so each sample gets its own
            // identifying-peptides property on TargetProtein.
            return PDUtils.CreateChildProperty<TargetProtein, string>(EntityDataService, ProcessingNodeID, "identifying_peptides_" + sample.Name, true, null, "0.00E+00");
        }
        private EntityPropertyValues<TargetProtein> GetEntityPropertyValues(PropertyAccessor<TargetProtein> identifyingPeptidesProperty)
        {
            return new EntityPropertyValues<TargetProtein>(EntityDataService, new []
                {
                    identifyingPeptidesProperty
                });
        }
        /// <summary>
        /// Passes when the count is at least NumberOfAAs.Value.
        /// </summary>
        private bool FilterAminoAcids(int numberOfNucleotides)
        {
            return (numberOfNucleotides >= NumberOfAAs.Value);
        }
        
        private class FdrObject
        {
            public FdrObject (double score, bool decoy, double fdr) 
            {
                Score = score;
                Decoy = decoy;
                Fdr = fdr;
            }
            public double Score { get; set; }
            public bool Decoy { get; set; }
            public double Fdr { get; set; }
        }
        
        /// <summary>
        /// Finds the first entry for which the predicate holds, provided it is false for a leading
        /// run of entries and true for the rest. If it never holds, the last entry is returned. An
        /// empty list throws at data[0]. For example, with five entries that are true from index 3:
        /// lower=0 and upper=4 give mid 2, which is false, so lower=3; mid 3 is true, so upper=3;
        /// the result is data[3].
        /// </summary>
        private static FdrObject BinarySearchForScore<T, D>(List<FdrObject> data, Func<FdrObject, bool> predicate) 
            where T : aQFeatureBase
            where D : aQDecoyFeatureBase
        {
            var lower = 0;
            var upper = data.Count - 1;

            while (lower < upper)
            {
                var middleIndex = (lower + upper) / 2;
                if (predicate(data[middleIndex]))
                {
                    upper = middleIndex;
                }
                else
                {
                    lower = middleIndex + 1;
                }
            }
            return data[lower];
        }
    }
}
