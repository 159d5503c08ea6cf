/*
 * Computes a combined confidence score for every target and decoy feature from the configured
 * score components. Component values from targets and decoys are pooled per component to derive
 * one mean and standard deviation, with infinities left out, so both sets are standardized on the
 * same scale. Each feature's score is the negative natural log of its summed absolute standardized
 * values. The score is written back through EntityDataService and also appended to
 * config.ForwardScores or config.DecoyScores. Targets are written before decoys are scored, and
 * any exception ends the run with warning and debug messages instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics;
using GARSANO.Peakjuggler.Utils;
using GARSANO.Peakjuggler.Quantifier;
using MathNet.Numerics;
using MathNet.Numerics.Statistics;
using GARSANO.Peakjuggler.Utils.FileTypes;
using GARSANO.Peakjuggler.Core;
using Thermo.Magellan.EntityDataFramework;
using GARSANO.Peakjuggler.Core.Interfaces;

namespace GARSANO.Peakjuggler.Node2
{
    public partial class PeakjugglerNode : ProcessingNode, Thermo.Magellan.BL.Processing.Interfaces.IResultsSink<IList<SpectrumFile>>, IResultsObserver, IMessageBroker
    {
        /// <summary>
        /// Serves two roles: it is the standardized value for a component that can't be
        /// standardized, and, negated, it is the stored score when the log result is NaN. It ranges
        /// from 0 to 10, with a default of 5.
        /// </summary>
        [IntegerParameter(Category = "5. Confidence Parameters", DisplayName = "Replacement Value", Description = "Replacement value for infinities in score components.",
             DefaultValue = "5", MinimumValue = "0", MaximumValue = "10", IsAdvanced = true)]
        public IntegerParameter ScoreReplacementValue;

        private void ScoreFeaturesOld(Configuration config)
        {
            SendInfoMessage("Calculating Scores");
            try
            {
                IEnumerable<PropertyAccessor<PjFeature>> accessors = EntityDataService.GetProperties<PjFeature>();
                IEnumerable<PropertyAccessor<PjDecoyFeature>> decoyAccessors = EntityDataService.GetProperties<PjDecoyFeature>();
                Dictionary<ScoreComponent, Tuple<double,double>> factors = new Dictionary<ScoreComponent, Tuple<double, double>>();

                Dictionary<ScoreComponent, List<double>> values = new Dictionary<ScoreComponent, List<double>>();
                // Maps each component to the accessor whose property Guid matches. First throws if
                // a component has no such property, and ToDictionary throws on a repeated
                // component; both cases end in the catch below.
                Dictionary<ScoreComponent, PropertyAccessor> scCollection = config.ScoreComponents.ToDictionary(scoreComponent => scoreComponent, scoreComponent => (PropertyAccessor)accessors.First(q => q.PropertyDescription.Guid.Equals(scoreComponent.Guid)));
                Dictionary<ScoreComponent, PropertyAccessor> scDecoyCollection = config.ScoreComponents.ToDictionary(scoreComponent => scoreComponent, scoreComponent => (PropertyAccessor)decoyAccessors.First(q => q.PropertyDescription.Guid.Equals(scoreComponent.Guid)));

                // Target values go into the same per-component lists as the decoy values below, so
                // the statistics describe the pooled set.
                foreach (var entityObject in EntityDataService.CreateEntityItemReader().ReadAll<PjFeature>())
                {
                    foreach (var sc in config.ScoreComponents)
                    {
                        if (!values.ContainsKey(sc)) values.Add(sc, new List<double>());
                        // The cast unboxes the property value and fails unless it is a double.
                        values[sc].Add((double)scCollection[sc].GetValue(entityObject));
                    }
                }

                foreach (var entityObject in EntityDataService.CreateEntityItemReader().ReadAll<PjDecoyFeature>())
                {
                    foreach (var sc in config.ScoreComponents)
                    {
                        if (!values.ContainsKey(sc)) values.Add(sc, new List<double>());
                        values[sc].Add((double)scDecoyCollection[sc].GetValue(entityObject));
                    }
                }

                // Item1 is the standard deviation and Item2 the mean, both computed after infinite
                // values are filtered out.
                factors = values.ToDictionary(q => q.Key, q =>  new Tuple<double, double>(Static.Sd(q.Value.Where(w => !(Double.IsInfinity(w))).ToList()), Statistics.Mean(q.Value.Where(w => !(Double.IsInfinity(w))).ToList())));

                // The fixed Guid selects the property that receives the combined score; the decoy
                // pass looks up the same Guid.
                PropertyAccessor<PjFeature> pScore = EntityDataService.GetProperties<PjFeature>().First(q => q.PropertyDescription.Guid.Equals(new Guid("55BA83C4-6D82-4FD6-B32D-F36262E78CE2")));
                EntityPropertyValues<PjFeature> propertyValuesScore = new EntityPropertyValues<PjFeature>(
                    EntityDataService, new PropertyAccessor<PjFeature>[] { pScore });

                ReaderSettings targetsReader = ReaderSettings.Create(null, null, config.ScoreComponents.Select(q => q.Name));

                foreach (PjFeature feature in EntityDataService.CreateEntityItemReader().ReadAll<PjFeature>(null,null,targetsReader,null))
                {
                    // A component is standardized as (value - mean) / sd, so a value of 7 with
                    // mean 5 and sd 2 gives 1.0. An infinite value, or an sd that is NaN or zero,
                    // yields ScoreReplacementValue instead.
                    var redScValues = scCollection.Select(pair => new { pair.Key, pair.Value, sc = factors[pair.Key] }).Select(f => new { f, val = f.Value.GetValue(feature) }).Select(f => !(Double.IsInfinity((double)f.val) || Double.IsNaN(f.f.sc.Item1) || f.f.sc.Item1 == 0) ? ((double)f.val - f.f.sc.Item2)/f.f.sc.Item1 : this.ScoreReplacementValue.Value).ToList();
                    // Features closer to the means score higher. Absolute values of 1.0 and 0.5
                    // sum to 1.5, giving -ln 1.5 ≈ -0.405, while a sum of 0 gives positive
                    // infinity.
                    var negativeLogScore = -Math.Log(redScValues.Select(Math.Abs).Sum());
                    // Only the stored value replaces NaN with the negated replacement value;
                    // config.ForwardScores receives the score before that replacement.
                    propertyValuesScore.Add(feature,double.IsNaN(negativeLogScore) ? -this.ScoreReplacementValue.Value : negativeLogScore);
                    config.ForwardScores.Add(negativeLogScore);
                }
                // Target scores are committed here, so a failure during the decoy pass leaves them
                // written.
                EntityDataService.UpdateItems(propertyValuesScore);

                PropertyAccessor<PjDecoyFeature> pDecoyScore = EntityDataService.GetProperties<PjDecoyFeature>().First(q => q.PropertyDescription.Guid.Equals(new Guid("55BA83C4-6D82-4FD6-B32D-F36262E78CE2")));
                EntityPropertyValues<PjDecoyFeature> propertyValuesDecoyScore = new EntityPropertyValues<PjDecoyFeature>(
                    EntityDataService, new PropertyAccessor<PjDecoyFeature>[] { pDecoyScore });

                foreach (PjDecoyFeature feature in EntityDataService.CreateEntityItemReader().ReadAll<PjDecoyFeature>())
                {
                    // Uses the pooled factors built from targets and decoys, so decoy scores share
                    // the scale of target scores.
                    var redScValues = scDecoyCollection.Select(pair => new { pair.Key, pair.Value, sc = factors[pair.Key] }).Select(f => new { f, val = f.Value.GetValue(feature) }).Select(f => !(Double.IsInfinity((double)f.val) || Double.IsNaN(f.f.sc.Item1) || f.f.sc.Item1 == 0) ? ((double)f.val - f.f.sc.Item2)/f.f.sc.Item1 : this.ScoreReplacementValue.Value).ToList();
                    var negativeLogScore = -Math.Log(redScValues.Select(Math.Abs).Sum());
                    propertyValuesDecoyScore.Add(feature,double.IsNaN(negativeLogScore) ? -this.ScoreReplacementValue.Value : negativeLogScore);
                    // As with targets, the list receives the score before NaN replacement.
                    config.DecoyScores.Add(negativeLogScore);
                }
                EntityDataService.UpdateItems(propertyValuesDecoyScore);
            }
            catch (Exception ex)
            {
                // Errors are reported rather than rethrown, so the caller continues with whatever
                // scores were already added.
                SendWarningMessage($"Unable to calculate Scores. Error was: {ex.Message}");
                SendDebugMessage($"Stacktrace: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    SendDebugMessage(ex.InnerException.Message);
                    SendDebugMessage(ex.InnerException.StackTrace);
                }
            }
        }
    }
}
