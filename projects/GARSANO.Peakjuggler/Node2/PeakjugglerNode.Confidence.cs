/*
 * Assigns a match confidence to every feature and its linked quantification results from peak area
 * and score cutoffs. AddConfidence first registers a Confidence column for features, then calls
 * ConnectQuanResultsWithFeatures so that each quantification result can be read together with its
 * features. It collects one confidence per feature, plus one per quantification result for each
 * raw file, and writes them in batches at the end. The file also holds a static auto-reset event
 * that is shared by every node instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MathNet.Numerics.Statistics;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Data.ProcessingNodes;
using Thermo.Magellan.BL.Data.Constants;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.EntityDataFramework;
using GARSANO.Tools.Csv;
using GARSANO.Peakjuggler.Core.Percolator;
using GARSANO.Peakjuggler.Core.Spectrast;
using GARSANO.Peakjuggler.Utils.FileTypes;
using GARSANO.Peakjuggler.Quantifier;
using GARSANO.Peakjuggler.Core.Interfaces;
using Thermo.Magellan.BL.ReportingData;
using GARSANO.Peakjuggler.Core.Detective;
using Thermo.Magellan.StudyManagement.DataObjects;
using GARSANO.Peakjuggler.Core.MLEngine;


namespace GARSANO.Peakjuggler.Node2
{
    public partial class PeakjugglerNode : ProcessingNode, IResultsSink<IList<SpectrumFile>>, IResultsObserver, IMessageBroker
    {
        /// <summary>
        /// Starts signalled, so the first wait passes at once and resets it. After that, each Set
        /// releases exactly one waiter.
        /// </summary>
        public static readonly AutoResetEvent SingleBarrierJustOneInstance = new AutoResetEvent(true);


        /// <summary>
        /// Features with no area get Low or NotScored, depending on NoAreaLow. The rest go by
        /// score, using strict greater-than comparisons. With cutoffs of 0.5 (medium) and 0.9
        /// (high), a score of 0.95 gives High, exactly 0.9 gives Medium, and 0.5 or below gives
        /// Low.
        /// </summary>
        private void AddConfidence(double scoreCutoffMedium, double scoreCutoffHigh, bool NoAreaLow)
        {
            //add new confidence column to table for features
            PropertyAccessor<PjFeature> cs_prop = PropertyAccessorFactory.CreateDynamicPropertyAccessor<PjFeature, MatchConfidence>(new PropertyDescription() { DisplayName = "Confidence", Description = "Confidence", DataPurpose = "ResultItemDataPurpose/PeptideConfidence" });


            cs_prop.GridDisplayOptions = new GridDisplayOptions() { DataVisibility = GridVisibility.AlwaysVisible, TextHAlign = GridCellHAlign.Center, ColumnWidth = 60 };
            cs_prop.PlottingOptions = new PlottingOptions() { PlotType = GARSANO.Peakjuggler.Utils.Constants.GlobalPlotTypes.ConfidenceColumnDefinition };
            this.EntityDataService.RegisterProperty<PjFeature>(this.ProcessingNodeNumber, cs_prop);
            var updater = new EntityPropertyValues<PjFeature>(this.EntityDataService, cs_prop);

            // The connections must exist before the flat read below, because that read pairs each
            // quantification result with its features through them.
            ConnectQuanResultsWithFeatures();
            // There is one updater per raw-file key. A duplicate key makes ToDictionary throw.
            // Every feature's RawFile must be one of these keys, or the indexer further down
            // throws.
            var qResultUpdater = _currConfig.ConfAccessors.ToDictionary(q => q.Item1, q => new EntityPropertyValues<PjQuanResult>(this.EntityDataService, q.Item2));

            foreach (var i in this.EntityDataService.CreateEntityItemReader().ReadAllFlat<PjQuanResult, PjFeature>())
            {
                foreach (var j in i.Item2)
                {
                    var cs = MatchConfidence.Low;
                    if (j.Area <= 0)
                    {
                        if (NoAreaLow)
                        {
                            cs = MatchConfidence.Low;
                        }
                        else
                        {
                            cs = MatchConfidence.NotScored;
                        }
                    }
                    else if (j.Score > scoreCutoffHigh)
                        cs = MatchConfidence.High;
                    else if (j.Score > scoreCutoffMedium)
                        cs = MatchConfidence.Medium;

                    updater.Add(j, cs);

                    // The quantification result receives the confidence of its connected feature,
                    // stored in the column that belongs to that feature's raw file.
                    qResultUpdater[j.RawFile].Add(i.Item1, cs);                    
                }
            }
            // Nothing is persisted until these batched updates run, so an exception in the loop
            // leaves both columns unwritten.
            this.EntityDataService.UpdateItems(updater);

            foreach (var i in qResultUpdater.Values)
            {
                this.EntityDataService.UpdateItems(i);
            }
        }       

        private void ConnectQuanResultsWithFeatures()
        {
            this.EntityDataService.RegisterEntityConnection<PjFeature, PjQuanResult>(base.ProcessingNodeNumber, new PropertyAccessor[0]);

            // Every feature property displayed as "QuanId" is treated as a link to one
            // quantification result.
            var _accessors = this.EntityDataService.GetProperties<PjFeature>().Where(q => q.Options.PropertyDescription.DisplayName.Equals("QuanId")).ToList();
            var connections = new List<EntityConnectionItemList<PjFeature, PjQuanResult>>();


            foreach (var feature in this.EntityDataService.CreateEntityItemReader().ReadAll<PjFeature>())
            {
                var list = new EntityConnectionItemList<PjFeature, PjQuanResult>(feature, 1);

                foreach (var fqr in _accessors)
                {
                    // The value must hold a boxed int. A zero means that slot has no linked
                    // quantification result, so it is skipped.
                    var quanId = (int)fqr.GetValue(feature);
                    if (quanId != 0)
                        list.AddConnection(feature.WorkflowID, quanId);
                }
                // When no QuanId properties exist, no connection lists are built and ConnectItems
                // receives an empty list.
                if (_accessors.Count > 0)
                    connections.Add(list);
            }

            this.EntityDataService.ConnectItems(connections);
        }


        /// <summary>
        /// Keeps a score together with its decoy flag and false discovery rate.
        /// </summary>
        private class FdrObject
        {
            public double Score { get; set; }
            public bool Decoy { get; set; }
            public double Fdr { get; set; }

            public FdrObject(double score, bool decoy, double fdr)
            {
                this.Score = score;
                this.Decoy = decoy;
                this.Fdr = fdr;
            }
        }

    }

}
