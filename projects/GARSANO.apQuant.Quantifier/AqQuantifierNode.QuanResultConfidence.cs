/*
 * Derives one confidence and one confident fraction for every quantification result of the given
 * type from its per-file distribution values. The area, confidence and ID-count properties are
 * found by display-name prefix and paired with their distribution maps. Each result's boxes are
 * then read into (confidence, area, IDs) tuples. Known confidences, optionally only those with
 * positive area, are reduced according to the ConfidenceGrouping setting, and the share passing
 * IsSufficientConfident becomes the fraction. All values are collected during the loop and written
 * in two batch updates at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARSANO.apQuant.Core;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.Tools.Csv;
using MathNet.Numerics.LinearAlgebra;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Processing.Workflows;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.StudyManagement;
using Thermo.Magellan.Utilities;
using ValueTuple = System.ValueTuple;

namespace GARSANO.apQuant.Quantifier
{
    public partial class AqQuantifierNode : ProcessingNode, IReprocessing, IMessageBroker
    {
        private void CalculateQuanResultConfidence<TQuanResult>() where TQuanResult : aQQuanResultBase
        {
            // Each of these three lookups takes the first property whose display name begins with
            // the prefix, and yields null if none does.
            var areaAccessor = this.EntityDataService
            .GetProperties<TQuanResult>()
            .FirstOrDefault(q => q.Options.PropertyDescription.DisplayName.StartsWith("apQuant Area"));
            var confAccessor = this.EntityDataService
            .GetProperties<TQuanResult>()
            .FirstOrDefault(q => q.Options.PropertyDescription.DisplayName.StartsWith("apQuant Conf"));
            var idAccessor = this.EntityDataService
            .GetProperties<TQuanResult>()
            .FirstOrDefault(q => q.Options.PropertyDescription.DisplayName.StartsWith("apQuant IDs"));

            // Each map is matched on its accessor's SpecialValueTypeId. Area is read from a
            // double-valued map, while confidence and IDs come from int-valued maps.
            var areaMap = this.EntityDataService
            .ReportFile
            .DataDistributionMaps
            .OfType<DataDistributionMap<double>>()
            .FirstOrDefault(map => map.Id == areaAccessor.SpecialValueTypeId);

            var confidenceMap = this.EntityDataService
            .ReportFile
            .DataDistributionMaps
            .OfType<DataDistributionMap<int>>()
            .FirstOrDefault(map => map.Id == confAccessor.SpecialValueTypeId);

            var idMap = this.EntityDataService
            .ReportFile
            .DataDistributionMaps
            .OfType<DataDistributionMap<int>>()
            .FirstOrDefault(map => map.Id == idAccessor.SpecialValueTypeId);

            // First throws InvalidOperationException if the result type has no property with
            // exactly this name, so Confidence and ConfidentFraction must exist.
            PropertyAccessor<TQuanResult> confidenceAccessor = this.EntityDataService
            .GetProperties<TQuanResult>()
             .First(q => q.Name.Equals("Confidence"));
            PropertyAccessor<TQuanResult> confidentFractionAccessor = this.EntityDataService
            .GetProperties<TQuanResult>()
             .First(q => q.Name.Equals("ConfidentFraction"));
           
            // Values are only collected here and reach the entity store later through the
            // UpdateItems calls after the loop.
            var confidencesToUpdate = new EntityPropertyValues<TQuanResult>(
                this.EntityDataService, confidenceAccessor);

            var confidentFractionsToUpdate = new EntityPropertyValues<TQuanResult>(
                    this.EntityDataService, confidentFractionAccessor);



            foreach (var quanResult in this.EntityDataService.CreateEntityItemReader().ReadAll<TQuanResult>())
            {
                // Holds one tuple per distribution box: confidence, area and ID count, each of
                // which may be null.
                var confidences = new List<(MatchConfidence?, double?, int?)>();

                if (confidenceMap?.Boxes != null)
                {
                    // The int read from the confidence map is cast to MatchConfidence. A box
                    // without a value keeps a null confidence and is dropped by the filter below.
                    confidences.AddRange(confidenceMap
                    .Boxes
                    .Select(box => (
                                    PDUtils.GetValue(confidenceMap,
                                       confAccessor,
                                       box.Name,
                                       quanResult) is var b && b.HasValue ? (MatchConfidence?)b : null,
                                    PDUtils.GetValue(areaMap,
                                       areaAccessor,
                                       box.Name,
                                       quanResult),
                                    PDUtils.GetValue(idMap,
                                       idAccessor,
                                       box.Name,
                                       quanResult)
                        )));
                }
                

                // This query is lazy and is enumerated again for the count below, with the same
                // filters applied.
                var relevantConfidences = confidences
                                         .Where(tuple => tuple.Item1.HasValue && tuple.Item1.Value != MatchConfidence.Unknown);

                if (this.IgnoreZeros.Value)
                {
                    // A null area compares as false, so with IgnoreZeros on, boxes without an area
                    // are dropped along with zero-area ones.
                    relevantConfidences = relevantConfidences.Where(tuple=>tuple.Item2 > 0);
                }

                var confidenceList = relevantConfidences.Select(tuple => tuple.Item1.Value).ToList();


                if (!confidenceList.Any())
                {
                    // When no box qualifies, the fraction is 0 rather than a division by zero.
                    confidentFractionsToUpdate.Add(quanResult, 0.0);
                }
                else
                {
                    var naConfidenceCount = relevantConfidences.Count(tuple => IsSufficientConfident(tuple.Item1.Value, tuple.Item3));
                    // Example: 4 qualifying boxes, 3 of which pass IsSufficientConfident with
                    // their ID counts, give 3 / 4.0 = 0.75.
                    confidentFractionsToUpdate.Add(quanResult, naConfidenceCount / (double)confidenceList.Count());
                }

                // If ConfidenceGrouping matches none of the four strings, no confidence is added
                // for this result, so its stored value is left unchanged.
                if (!confidenceList.Any())
                    confidencesToUpdate.Add(quanResult, MatchConfidence.Unknown);
                else if (this.ConfidenceGrouping.Value.Equals("highest"))
                {
                    // Max and Min compare the underlying enum values.
                    confidencesToUpdate.Add(quanResult, confidenceList.Max());
                }
                else if (this.ConfidenceGrouping.Value.Equals("lowest"))
                {
                    confidencesToUpdate.Add(quanResult, confidenceList.Min());
                }
                else if (this.ConfidenceGrouping.Value.Equals("mode(highest)"))
                {
                    // Pairs each distinct confidence with the number of boxes that carry it.
                    var counts = confidenceList
                        .Distinct()
                        .Select(q => new Tuple<MatchConfidence, int>(q, confidenceList.Count(w => w.Equals(q))))
                        .ToList();
                    var max = counts.Max(q => q.Item2);
                    var modeCount = counts.Count(q => q.Item2 == max);
                    // Example: counts {A:2, B:2, C:1} tie at 2, so the larger enum value of A and
                    // B wins. A single maximum is taken as is.
                    confidencesToUpdate.Add(
                        quanResult,
                        modeCount > 1 ? counts
                                            .Where(q => q.Item2 == max)
                                            .OrderByDescending(q => q.Item1)
                                            .First().Item1
                                        : counts
                                            .First(q => q.Item2 == max).Item1
                                );
                }
                else if (this.ConfidenceGrouping.Value.Equals("mode(lowest)"))
                {
                    var counts = confidenceList
                        .Distinct()
                        .Select(q => new Tuple<MatchConfidence, int>(q, confidenceList.Count(w => w.Equals(q))))
                        .ToList();
                    var max = counts.Max(q => q.Item2);
                    var modeCount = counts.Count(q => q.Item2 == max);
                    // Uses the same counting as the branch above, but a tie at the maximum count
                    // goes to the smaller enum value.
                    confidencesToUpdate.Add(
                        quanResult,
                         modeCount > 1 ? counts
                                            .Where(q => q.Item2 == max)
                                            .OrderBy(q => q.Item1)
                                            .First().Item1
                                        : counts
                                            .First(q => q.Item2 == max).Item1
                        );
                }
            }
            // Confidences and fractions are written as two separate batches.
            this.EntityDataService.UpdateItems(confidencesToUpdate);
            this.EntityDataService.UpdateItems(confidentFractionsToUpdate);
        }
    }
}
