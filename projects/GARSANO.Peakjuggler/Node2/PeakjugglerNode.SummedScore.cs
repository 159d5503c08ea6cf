/*
 * Computes one combined score for every target and decoy feature held in the entity data service.
 * ScoreFeatures first reads the configured score-component values from all target and decoy
 * features and fits each component's normalizer on them. It then rereads each feature set,
 * normalizes every component value and sums the absolute results, optionally as a negative log. It
 * writes the score back to each entity and appends it to config.ForwardScores or
 * config.DecoyScores. Exceptions are caught and reported as messages, not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Data.Constants;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.BL.Processing.ProcessingIo;
using Thermo.Magellan.BL.Processing.Utility;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Utilities;
using GARSANO.Peakjuggler.Core.Interfaces;
using GARSANO.Peakjuggler.Quantifier;
using GARSANO.Peakjuggler.Utils.FileTypes;

namespace GARSANO.Peakjuggler.Node2
{
    public partial class PeakjugglerNode : ProcessingNode, IResultsSink<IList<SpectrumFile>>,IMessageBroker
    {
        #region functions
        private void ScoreFeatures(Configuration config, bool logit = true)
        {
            SendInfoMessage("Calculating Scores");
            
            try
            {
                var accessors = EntityDataService.GetProperties<PjFeature>();
                var decoyAccessors = EntityDataService.GetProperties<PjDecoyFeature>();

                // Maps each score component to the target property whose Guid matches it. First
                // throws when a component has no matching property, which sends control to the
                // catch block before any score is written.
                var scCol = config.ScoreComponents.ToDictionary(scoreComponent => scoreComponent, scoreComponent => (PropertyAccessor)accessors.First(q => q.PropertyDescription.Guid.Equals(scoreComponent.Guid)));
                var scDCol = config.ScoreComponents.ToDictionary(scoreComponent => scoreComponent, scoreComponent => (PropertyAccessor)decoyAccessors.First(q => q.PropertyDescription.Guid.Equals(scoreComponent.Guid)));

                var features = new Dictionary<ScoreComponent, List<double>>();

                // The component names plus "Id" are the property names handed to the reader
                // settings used for the target reads.
                var toRead = config.ScoreComponents.Select(q => q.Name).ToList();
                toRead.Add("Id");

                var sets = ReaderSettings.Create(null, null, toRead);

                foreach (var f in EntityDataService.CreateEntityItemReader().ReadAll<PjFeature>(null, null, sets)
                    )
                {
                    foreach (var sc in config.ScoreComponents)
                    {
                        // Lists are created on first use, and target and decoy values go into the
                        // same list per component, so normalization factors are fitted on the
                        // pooled values.
                        if (!features.ContainsKey(sc))
                            features.Add(sc, new List<double>());
                        features[sc].Add((double) scCol[sc].GetValue(f));
                    }
                }
                foreach (var f in EntityDataService.CreateEntityItemReader().ReadAll<PjDecoyFeature>(null, null, sets))
                {
                    foreach (var sc in config.ScoreComponents)
                    {
                        if (!features.ContainsKey(sc))
                            features.Add(sc, new List<double>());
                        features[sc].Add((double) scDCol[sc].GetValue(f));
                    }
                }

                // The factors must be calculated here, before any Normalize call below, and the
                // same UseRobustMethods flag picks which normalizer is both fitted and applied.
                foreach (var sc in config.ScoreComponents)
                {
                    if (UseRobustMethods.Value)
                        sc.RobustNormalizingMethod.CalculateFactors(features[sc]);
                    else
                        sc.NormalizingMethod.CalculateFactors(features[sc]);
                }

                // The score property is found by a fixed Guid; the decoy entity is looked up with
                // the same Guid further down.
                var scoreAccessor =
                    EntityDataService.GetProperties<PjFeature>()
                        .First(q => q.PropertyDescription.Guid.Equals(new Guid("55BA83C4-6D82-4FD6-B32D-F36262E78CE2")));

                var updateValues = new EntityPropertyValues<PjFeature>(EntityDataService,
                    new[] { scoreAccessor });

                foreach (var feature in EntityDataService.CreateEntityItemReader().ReadAll<PjFeature>(null, null, sets))
                {
                    // Normalizes each component value of this feature with the normalizer fitted
                    // above for that component.
                    var values = scCol.Select(pair => new {pair, x= pair.Key})
                        .Select(f => new {f, value = (double)f.pair.Value.GetValue(feature)})
                        .Select(f => UseRobustMethods.Value ? f.f.x.RobustNormalizingMethod.Normalize(f.value) : f.f.x.NormalizingMethod.Normalize(f.value))
                        .ToList();

                    // Example: normalized values 0.5 and -1.5 give an absolute sum of 2, so the
                    // logit score is -ln 2 ≈ -0.693 and the plain score is 2. An all-zero sum
                    // gives -ln 0, positive infinity, which is not NaN and is kept.
                    var score = logit
                        ? -Math.Log(values.Select(Math.Abs).Sum())
                        : values.Select(Math.Abs).Sum();

                    // Only the stored value has NaN replaced by -5; the list in config receives
                    // the raw score, NaN included.
                    updateValues.Add(feature, double.IsNaN(score) ? -5d : score);
                    config.ForwardScores.Add(score);
                }
                
                // All target scores are written in one bulk update after the loop.
                EntityDataService.UpdateItems(updateValues);

                //Do the same again for the decoy features
                var decoyScoreAccessor =
                    EntityDataService.GetProperties<PjDecoyFeature>()
                        .First(q => q.PropertyDescription.Guid.Equals(new Guid("55BA83C4-6D82-4FD6-B32D-F36262E78CE2")));

                var decoyUpdateValues = new EntityPropertyValues<PjDecoyFeature>(EntityDataService,
                    new[] { decoyScoreAccessor });

                //We should not need a sorting condition for decoyfeatures as there's no match association
                foreach (var feature in EntityDataService.CreateEntityItemReader().ReadAll<PjDecoyFeature>())
                {
                    // Same scoring as for targets, but with the decoy accessors and a reader that
                    // has no settings.
                    var values = scDCol.Select(pair => new {pair, x= pair.Key})
                        .Select(f => new {f, value = (double)f.pair.Value.GetValue(feature)})
                        .Select(f => UseRobustMethods.Value ? f.f.x.RobustNormalizingMethod.Normalize(f.value) : f.f.x.NormalizingMethod.Normalize(f.value))
                        .ToList();

                    var score = logit
                        ? -Math.Log(values.Select(Math.Abs).Sum())
                        : values.Select(Math.Abs).Sum();

                    decoyUpdateValues.Add(feature, double.IsNaN(score) ? -5d : score);
                    config.DecoyScores.Add(score);
                }

                EntityDataService.UpdateItems(decoyUpdateValues);
            }
            catch (Exception e)
            {
                // The exception ends scoring at the point of failure. If it comes after the target
                // update, target scores stay saved while decoy scores are not written.
                SendWarningMessage(string.Format("Unable to calculate Scores. Error was: {0}", e.Message));
                SendDebugMessage(string.Format("Stacktrace: {0}", e.StackTrace));
                if (e.InnerException != null)
                {
                    SendDebugMessage(e.InnerException.Message);
                    SendDebugMessage(e.InnerException.StackTrace);
                }
            }
        }
        #endregion

    }

}
