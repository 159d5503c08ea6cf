/*
 * Handles parent-node completion for the apQuant processing node. Each finished parent is marked
 * in _hasNode, spectral library search parents and crosslinking are noted, and search nodes with a
 * main score are collected from the workflow. Only after every tracked parent has reported does it
 * pick the configuration for the result file, initialise, and read and process spectra. Errors are
 * logged and allow cleanup, and unless the call is only waiting for other parents, cleanup runs,
 * the barrier is set and a finished event is fired.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using GARSANO.apQuant.Core;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Quantifier;
using GARSANO.apQuant.Utils;
using MathNet.Numerics;
using Thermo.Magellan.BL.DomainObjects;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Processing.Workflows;
using Thermo.PD.EntityDataFramework;

namespace GARSANO.apQuant.Node {
    public partial class ApQuantNode : ProcessingNode, IResultsSink<IList<SpectrumFile>>, IMessageBroker {

        #region Preparation

        public override void OnParentNodeFinished (IProcessingNode sender, ResultsArguments eventArgs) {
            bool waiting = false;
            try {
                if (_hasNode.ContainsKey(sender.ProcessingNodeGuid))
                    _hasNode[sender.ProcessingNodeGuid] = true;

                if (sender.ProcessingNodeInfo.Category.Equals("Spectral Library Search"))
                    _clusteringNodeNumber.Add(sender.ProcessingNodeNumber);
                if (sender.ProcessingNodeInfo.Category.Equals("Crosslinking"))
                    _hasCsMs = true;

                // The whole workflow is scanned, not just the sender, so a crosslinking node
                // anywhere in it sets _hasCsMs.
                foreach (var processingNodeInfo in ProcessingServices.CurrentWorkflow.GetWorkflow().ProcessingNodes) {
                    if (processingNodeInfo.Category.Equals("Sequence Database Search")) {
                        if (processingNodeInfo.Scores.Any(p => p.IsMainScore))
                            _searchNodes.Add(processingNodeInfo);
                    }

                    if (processingNodeInfo.Category.Equals("Crosslinking"))
                        _hasCsMs = true;
                }

                // Any parent still marked false means others are pending; setting waiting keeps
                // the finally block from cleaning up or signalling, leaving that to a later call.
                foreach (var b in _hasNode.Values)
                    if (!b) {
                        waiting = true;
                        return;
                    }
                // With neither crosslink spectrum matches nor a search node that has a main score,
                // this throws into the catch block.
                if (!EntityDataService.ContainsEntity<CrosslinkSpectrumMatch>() &&
                    !_searchNodes.Any()) {
                    throw new Exception("No Search node with main score found");
                }


                IWorkflow w = ProcessingServices.CurrentWorkflow.GetWorkflow();
                // Picks the configuration keyed by the workflow's result file name.
                _currConfig = _configurations[w.ResultFileName];
                _currConfig.AllAssignmentsRecieved = true;
                    
                Init();

                ReadAndProcessSpectra (sender);

            } catch (Exception e) {
                SendAndLogErrorMessage("GARSANO-apQuant encountered an error, for details look at the error.txt file", true);
                _currCore.WriteException(e);
                _currConfig.AllowCleanup = true;
            } finally {
                if (!waiting) {
                    Cleanup();
                    // The barrier is set in finally so that waiters are released even when
                    // quantification fails.
                    SingleBarrierJustOneInstance.Set();
                    FireProcessingFinishedEvent(new ResultsArguments(new[] {
                        "http://thermo.magellan.com/owl/DataTypes/Events"}));
                }
            }

        }

        public override void OnAllParentNodesFinished () {
            base.OnAllParentNodesFinished();
        }

        /// <summary>
        /// Reads every stored entity of type T into a new list.
        /// </summary>
        public List<T> ReadItems<T>() where T : class {
            return EntityDataService.CreateEntityItemReader().ReadAll<T>().ToList();
        }

        /// <summary>
        /// Finds the target PSM column whose display name equals the configured site-probability
        /// name. If there is none, it takes the first column whose name contains "Best Site
        /// Probabilities", and it returns null when neither is found.
        /// </summary>
        private PropertyAccessor GetPhosphoRsColumn() {
            var ptmCol = EntityDataService.GetProperties<TargetPeptideSpectrumMatch>()
                .FirstOrDefault(q => q.PropertyDescription.DisplayName.Equals(SiteProbabilityColumnName.Value));
            if (ptmCol == null) // the given site probability column name not found
            {
                ptmCol = EntityDataService.GetProperties<TargetPeptideSpectrumMatch>() // search for alternative
                        .FirstOrDefault(
                            q => q.PropertyDescription.DisplayName.Contains("Best Site Probabilities"));
            }
            return ptmCol;
        }

        #endregion
    }
}
