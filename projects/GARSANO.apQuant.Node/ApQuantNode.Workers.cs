/*
 * Runs the node's worker threads and the single writer that move search items through two stages
 * of bounded queues. ProcessItems workers take items from an input blocking collection in batches,
 * calculate trace areas through _currCore, and can also compute score components before adding the
 * items to an output collection. WriteItems drains the calculated target and decoy collections
 * (_calculatedItems, _calculatedDecoyItems) into separate buffers and exports each full buffer
 * with either the standard or the CSM feature types. Its loop ends only once both collections are
 * marked complete and empty. Logging goes through wrappers that share msgLock so that concurrent
 * threads send one message at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GARSANO.apQuant.Core;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Quantifier;
using GARSANO.apQuant.Utils.FileTypes;
using Thermo.Magellan.BL.DomainObjects;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.MassSpec;

namespace GARSANO.apQuant.Node
{
    public partial class ApQuantNode : ProcessingNode, IResultsSink<IList<SpectrumFile>>, IResultsObserver, IMessageBroker
    {

        #region TemporaryDEBUGMessages

        private void TrySendAndLogMessage(string message)
        {
            // The shared msgLock keeps messages from concurrent workers and the writer from
            // interleaving. The empty catch means a failed send never ends the calling thread.
            lock (msgLock)
            {
                try
                {
                    SendAndLogMessage(message, true);
                }
                catch (Exception)
                {
                }
            }
        }

        private void TrySendAndLogVerboseMessage(string message)
        {
            lock (msgLock)
            {
                try
                {
                    SendAndLogVerboseMessage(message, true);
                }
                catch (Exception)
                {
                }
            }
        }

        private void TrySendAndLogTemporaryMessage(string message)
        {
            lock (msgLock)
            {
                try
                {
                    SendAndLogTemporaryMessage(message, true);
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion TemporaryDEBUGMessages

        #region Node Functions

        /// <summary>
        /// Adds one retention-time slice to feature f from the centroids within ±tolerance of mz.
        /// For example, mz 500 with a tolerance of 0.005 searches 499.995 to 500.005. Each match
        /// becomes its own point with its own intensity and position. If nothing matches, a
        /// zero-intensity point at mz is added, so f still gets a point at rt.
        /// </summary>
        private static void AddFittingCentroids(ChromFeature f, double mz, MassTolerance tolerance, MassCentroidCollection centroids, int charge, double rt, bool useChargeInfo)
        {
            double tol = tolerance.GetTolerance(mz);
            MassValue lowValue = new MassValue(mz - tol, MassUnit.Mz);
            MassValue highValue = new MassValue(mz + tol, MassUnit.Mz);
            List<MassCentroid> matchingCentroids;
            if (useChargeInfo)
            {
                // A centroid with charge 0 is kept along with those whose charge equals the
                // requested charge.
                matchingCentroids = centroids.FindAllPeaksWithinMassRange(lowValue.Mass, highValue.Mass).Where(q => q.Charge == charge || q.Charge == 0).ToList();
            }
            else
            {
                matchingCentroids = centroids.FindAllPeaksWithinMassRange(lowValue.Mass, highValue.Mass).ToList();
            }
            if (matchingCentroids.Any())
            {
                f.DataPoints.AddRange(matchingCentroids.Select(q => new ChromPoint(
                        rt,
                        q.Intensity,
                        q.Position)));
            }
            else
            {
                f.AddPoint(rt, 0, mz);
            }
        }

        /// <summary>
        /// Consumer worker; i is used only in messages, and target is passed on to the area
        /// calculation. The batch threshold is MaxItemsInQueue / max(WorkingThreads - 1, 1) in
        /// integer division. With 1000 and 5 threads the threshold is 250, and with 1 thread it is
        /// 1000. Math.Max keeps the divisor at least 1, so a value of 0 or 1 never divides by zero.
        /// </summary>
        private void ProcessItems(BlockingCollection<SearchItem> itemsFrom, BlockingCollection<SearchItem> itemsTo, bool calcScoreComponents, int i, bool target)
        {
            string type = "target";
            if (target == false)
                type = "decoy";
            TrySendAndLogTemporaryMessage($"Worker {i} ({type}) started");
            int counter = 0;
            List<SearchItem> newItemsList = new List<SearchItem>();
            // GetConsumingEnumerable blocks while it waits for items, and it ends only once
            // itemsFrom is completed and empty. The outer check and its one-second sleep repeat
            // that wait at the collection level.
            while (!itemsFrom.IsCompleted)
            {
                foreach (SearchItem si in itemsFrom.GetConsumingEnumerable())
                {
                    newItemsList.Add(si);
                    // Back-pressure applies only when score components are computed. The worker
                    // then polls every ten seconds while the output holds more than
                    // MaxItemsInQueue items.
                    while (itemsTo.Count > MaxItemsInQueue.Value && calcScoreComponents)
                    {
                        Thread.Sleep(10000);
                        TrySendAndLogVerboseMessage($"Worker {i} ({type}) is waiting");
                    }
                    if (newItemsList.Count >= MaxItemsInQueue.Value / Math.Max(WorkingThreads.Value - 1, 1)) //WorkingThreads - 1 to account for writing thread
                    {
                        TrySendAndLogTemporaryMessage($"Worker {i} ({type}): Processing: {itemsFrom.Count} in big queue");
                        _currCore.CalculateAreasForTraces(newItemsList, target);
                        newItemsList.ForEach(q =>
                        {
                            if (calcScoreComponents)
                            {
                                q.CalculateScoreComponents(_currConfig.ScoreComponents, ScoreReplacementValue.Value);
                            }
                            itemsTo.Add(q);
                            counter++;
                        });
                        newItemsList.Clear();
                        // Forces a full garbage collection after each processed batch.
                        GC.Collect();
                    }
                }

                Thread.Sleep(1000);
            }
            // Any items that appear here are processed as soon as each one is added, so every
            // batch has a single item.
            foreach (SearchItem si in itemsFrom.GetConsumingEnumerable())
            {
                newItemsList.Add(si);
                while (itemsTo.Count > MaxItemsInQueue.Value && calcScoreComponents)
                {
                    Thread.Sleep(10000);
                    TrySendAndLogVerboseMessage($"Worker {i} ({type}) is waiting");
                }
                TrySendAndLogTemporaryMessage($"Worker {i} ({type}): Processing: {itemsFrom.Count} in big queue");
                _currCore.CalculateAreasForTraces(newItemsList, target);
                newItemsList.ForEach(q =>
                {
                    if (calcScoreComponents)
                    {
                        q.CalculateScoreComponents(_currConfig.ScoreComponents, ScoreReplacementValue.Value);
                    }
                    itemsTo.Add(q);
                    counter++;
                });
                newItemsList.Clear();
                GC.Collect();
            }
            // Handles the partial batch left from the main loop, which is smaller than the
            // threshold, or an empty list if there is none. Score and output work the same way as
            // in a full batch.
            _currCore.CalculateAreasForTraces(newItemsList, target);
            newItemsList.ForEach(q =>
            {
                if (calcScoreComponents)
                {
                    q.CalculateScoreComponents(_currConfig.ScoreComponents, ScoreReplacementValue.Value);
                }
                itemsTo.Add(q);
                counter++;
            });
            newItemsList.Clear();
            TrySendAndLogMessage($"Worker {i} ({type}) finished processing {counter} items");
        }

        /// <summary>
        /// Single writer for both result streams. Each pass, it moves what is currently available
        /// from the decoy collection and then the target collection into their own buffers, and it
        /// exports a buffer only once it reaches MaxItemsInQueue. T is passed through to the export
        /// unchanged.
        /// </summary>
        private void WriteItems<T>(bool crosslink) where T : class
        {
            List<SearchItem> items = new List<SearchItem>();
            List<SearchItem> decoys = new List<SearchItem>();
            while (!_calculatedItems.IsCompleted || !_calculatedDecoyItems.IsCompleted)
            {
                if (!_calculatedDecoyItems.IsCompleted)
                {
                    WritingHelper<T>(_calculatedDecoyItems, decoys, true, crosslink);
                }
                if (!_calculatedItems.IsCompleted)
                {
                    WritingHelper<T>(_calculatedItems, items, false, crosslink);
                }
                Thread.Sleep(1000);
            }
            // One more pass after both collections are completed, to pick up items added since the
            // last check.
            WritingHelper<T>(_calculatedItems, items, false, crosslink);
            WritingHelper<T>(_calculatedDecoyItems, decoys, true, crosslink);
            // crosslink selects the feature, decoy-feature and alignment types for the final
            // partial exports. It must match the choice made in WritingHelper.
            if (!crosslink)
            {
                ExportDataToMsf<T, aQFeature, aQDecoyFeature, AqAlignment>(items, false);
                ExportDataToMsf<T, aQFeature, aQDecoyFeature, AqAlignment>(decoys, true);
            }
            else
            {
                ExportDataToMsf<T, CSMAqFeature, CSMAqDecoyFeature, CSMAqAlignment>(items, false);
                ExportDataToMsf<T, CSMAqFeature, CSMAqDecoyFeature, CSMAqAlignment>(decoys, true);
            }
            // Items in the last export are disposed only after both exports have run.
            foreach (SearchItem si in items)
            {
                si.Dispose();
            }
            foreach (SearchItem si in decoys)
            {
                si.Dispose();
            }
            TrySendAndLogMessage("Finished writing.");
        }

        /// <summary>
        /// TryTake does not block, so a call takes only what is queued now. With MaxItemsInQueue
        /// 500 and 320 items available, the buffer holds 320 and nothing is written. The buffer
        /// persists across calls through the caller's list until it fills.
        /// </summary>
        private void WritingHelper<T>(BlockingCollection<SearchItem> itemsFrom, List<SearchItem> items, bool decoy, bool crosslink) where T : class
        {
            string type = "target";
            if (decoy == true)
                type = "decoy";

            while (items.Count < MaxItemsInQueue.Value && itemsFrom.TryTake(out SearchItem tmpSI))
            {
                items.Add(tmpSI);
            }
            if (items.Count >= MaxItemsInQueue.Value)
            {
                TrySendAndLogTemporaryMessage($"Writing: {items.Count} {type} items in queue, {itemsFrom.Count} in big queue");
                if (!crosslink)
                {
                    ExportDataToMsf<T, aQFeature, aQDecoyFeature, AqAlignment>(items, decoy);
                }
                else
                {
                    ExportDataToMsf<T, CSMAqFeature, CSMAqDecoyFeature, CSMAqAlignment>(items, decoy);
                }
                // Items are disposed once exported, and the list is cleared for the next batch.
                items.ForEach(si => si.Dispose());
                items.Clear();
                GC.Collect();
            }
        }

        #endregion Node Functions

        #region Support Functions

        /// <summary>
        /// Static, so every ApQuantNode instance shares one event. It starts signaled, so the first
        /// wait passes and the event resets automatically.
        /// </summary>
        private static readonly AutoResetEvent SingleBarrierJustOneInstance = new AutoResetEvent(true);

        private bool IsProbabilityAboveThreshold(Modification m)
        {
            // The comparison is strict, so a probability exactly equal to the threshold counts as
            // not above it.
            return m.Probability > ProbabilityThreshold.Value;
        }

        #endregion Support Functions
    }
}
