/*
 * Stores retention-time alignment results as result entities, finds the workflow's search and
 * validator nodes, gathers dynamic modification names, and runs trace collection across spectrum
 * files. WriteAlignment inserts one entity per aligned file pair and, for RlmAlignmentMethod only,
 * adds four numeric columns through CreateOrGetProperty. Init fills the search-node list that
 * CollectModifications reads, so it must run first. CollectTraces is a producer/consumer pipeline:
 * files are read in parallel into "finished" queues, worker tasks move items into "calculated"
 * queues, and an optional writer task persists them.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.Processing.Workflows;
using GARSANO.apQuant.Core.Alignment;
using GARSANO.apQuant.Utils;
using GARSANO.apQuant.Utils.FileTypes;
using Thermo.Magellan.BL.DomainObjects;
using GARSANO.apQuant.Core;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Quantifier;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.StudyManagement.DataObjects;
using static Thermo.Magellan.EntityDataFramework.PropertyAccessorFactory;
using PropertyDescription = Thermo.Magellan.EntityDataFramework.PropertyDescription;

// ReSharper disable InconsistentNaming

namespace GARSANO.apQuant.Node
{
    public partial class ApQuantNode 
        : ProcessingNode, IResultsSink<IList<SpectrumFile>>, IResultsObserver, IMessageBroker
    {
        /// <summary>
        /// Nothing is written when the core has no alignment method. The entity type is registered
        /// only the first time, so repeated runs reuse the same table.
        /// </summary>
        private void WriteAlignment<T>() where T : AqAlignmentBase, new()
        {
            if (_currCore.AlignmentMethod == null)
                return;
            if (!EntityDataService.ContainsEntity<T>())
            {
                EntityDataService.RegisterEntity<T>(ProcessingNodeNumber);
            }

            // These unique ids are how CreateOrGetProperty finds columns that already exist.
            // Changing one would register a second column instead of reusing the first.
            var propD = new PropertyDescription
            {
                UniqueId = new Guid("F9D25C4F-82C3-4E9E-ABCE-FDF50B2C3F44").ToString(),
                DisplayName = "D",
                Description = "D",
                FormatString = "0.000",
                DataPurpose = "ResultItemDataPurpose/Annotation"
            };

            var propK = new PropertyDescription
            {
                UniqueId = new Guid("4600BEAB-56EE-4C09-B6B5-7DC331880C71").ToString(),
                DisplayName = "K",
                Description = "K",
                FormatString = "0.000",
                DataPurpose = "ResultItemDataPurpose/Annotation"
            };

            var propR2 = new PropertyDescription
            {
                UniqueId = new Guid("A0DE5A07-4EAB-4E89-A8B0-9602E219E128").ToString(),
                DisplayName = "R2",
                Description = "R2",
                FormatString = "0.000",
                DataPurpose = "ResultItemDataPurpose/Annotation"
            };

            var propRMSE = new PropertyDescription
            {
                UniqueId = new Guid("BC4E90E5-B88F-4039-B84A-74EE42C8EDC6").ToString(),
                DisplayName = "RMSE",
                Description = "RMSE",
                FormatString = "0.000",
                DataPurpose = "ResultItemDataPurpose/Annotation"
            };

            // These stay null unless the method is RLM. The RLM checks further down use the same
            // type test, so they are only dereferenced when they were created.
            EntityPropertyValues<T> propValsD = null;
            EntityPropertyValues<T> propValsK = null;
            EntityPropertyValues<T> propValsR2 = null;
            EntityPropertyValues<T> propValsRMSE = null;
            if (_currCore.AlignmentMethod is RlmAlignmentMethod)
            {
                // Positions 5 to 8 give the column order inside the collapsible group.
                var descD = CreateOrGetProperty<T>(propD, 5);
                var descK = CreateOrGetProperty<T>(propK, 6);
                var descR2 = CreateOrGetProperty<T>(propR2, 7);
                var descRMSE = CreateOrGetProperty<T>(propRMSE, 8);

                propValsD = new EntityPropertyValues<T>(EntityDataService, descD);
                propValsK = new EntityPropertyValues<T>(EntityDataService, descK);
                propValsR2 = new EntityPropertyValues<T>(EntityDataService, descR2);
                propValsRMSE = new EntityPropertyValues<T>(EntityDataService, descRMSE);

            }
            
            // Keys spectrum file IDs to bare file names without a directory. ToDictionary throws
            // on a duplicate ID, and the lookups below throw if the alignment refers to a file ID
            // that is not in the configuration.
            var fileToFileNameDictionary = _currConfig.SpectrumFiles.ToDictionary(q => q.SpectrumFileID, q => Path.GetFileName(q.FullPhysicalFileName));

            var coeffs = new List<T>();
            // Each key is a (from file ID, to file ID) pair. The XML dictionary and, for RLM, the
            // coefficient dictionary are indexed by the same pair, so all of them must share these
            // keys.
            foreach (var tuple in _currCore.AlignmentMethod.GetCoefficientsString().Keys)
            {
                coeffs.Add(new T
                {
                    Id = EntityDataService.NextId<T>(),
                    FileFrom = fileToFileNameDictionary[tuple.Item1],
                    FileTo = fileToFileNameDictionary[tuple.Item2],
                    Coefficients = _currCore.AlignmentMethod.GetCoefficientsString()[tuple],
                    HtmlString = _currCore.AlignmentMethod.GetXML()[tuple]
                });
                // The entity just added, coeffs.Last(), receives its D, K, R2 and RMSE values from
                // the RLM coefficient record for the same file pair.
                if (_currCore.AlignmentMethod is RlmAlignmentMethod a) {
                    var dic = a.GetCoefficients();
                    propValsD.Add(coeffs.Last(), dic[tuple].D);
                    propValsK.Add(coeffs.Last(), dic[tuple].K);
                    propValsR2.Add(coeffs.Last(), dic[tuple].R2);
                    propValsRMSE.Add(coeffs.Last(), dic[tuple].RMSE);
                }
            }
            // Items are inserted before the property updates because those updates refer to items
            // that must already exist in storage.
            EntityDataService.InsertItems(coeffs);
            if (_currCore.AlignmentMethod is RlmAlignmentMethod) {
                EntityDataService.UpdateItems(propValsD);
                EntityDataService.UpdateItems(propValsK);
                EntityDataService.UpdateItems(propValsR2);
                EntityDataService.UpdateItems(propValsRMSE);
            }
        }

        /// <summary>
        /// Returns the existing property of T whose UniqueId matches. Otherwise it creates a
        /// double-valued dynamic property, shows it in a collapsible grid group at the given
        /// position, and registers it under ProcessingNodeID.
        /// </summary>
        private PropertyAccessor<T> CreateOrGetProperty<T>(PropertyDescription desc, int pos) where T : AqAlignmentBase, new()
        {
            var descProp = (PropertyAccessor<T>)EntityDataService.GetEntity<T>().GetProperties().Where(x => x.PropertyDescription.UniqueId == desc.UniqueId).FirstOrDefault();
            if (descProp != null) {
                return descProp;
            }

            descProp = CreateDynamicPropertyAccessor<T, double>(desc);
            descProp.GridDisplayOptions = new GridDisplayOptions
            {
                DataVisibility = Thermo.Magellan.EntityDataFramework.GridVisibility.ShowInCollapsableGroup,
                VisiblePosition = pos
            };
            EntityDataService.RegisterProperty<T>(ProcessingNodeID, descProp);
            return descProp;
        }

        /// <summary>
        /// The probability threshold is copied into the static Modification.RelevanceBorder, so it
        /// applies to every Modification in the process.
        /// </summary>
        private void Init()
        {
            Modification.RelevanceBorder = ProbabilityThreshold.Value;
            SendAndLogMessage("{0} Processors found", Environment.ProcessorCount);
            var workflow = ProcessingServices.CurrentWorkflow.GetWorkflow();
            FindSearchNodes(workflow);
        }
        
        /// <summary>
        /// A node counts as a validator when it generates PSM data that carries the validated
        /// attribute.
        /// </summary>
        private static bool IsValidatorNode(ProcessingNodeInfo nodeInfo) => nodeInfo.
            GetDataContractsForGeneratedDataTypeAttributes().Any(item => item.DataType == "http://thermo.magellan.com/owl/DataTypes/Psms" && item.DataTypeAttributes.Contains("http://thermo.magellan.com/owl/DataTypes/Validated"));

        /// <summary>
        /// The category comparison is exact and case-sensitive, and only these two categories
        /// qualify.
        /// </summary>
        private static bool IsSearchNode(ProcessingNodeInfo nodeInfo) => nodeInfo.Category.Equals("Sequence Database Search") || nodeInfo.Category.Equals("Spectral Library Search");

        /// <summary>
        /// Both lists are cleared first, so calling this again does not duplicate entries. Search
        /// nodes are taken from the whole workflow, but validators only from this node's
        /// ParentNodes.
        /// </summary>
        private void FindSearchNodes(IWorkflow workflow)
        {
            _currConfig.SearchNodeInfos.Clear();
            _currConfig.ValidateNodesInfos.Clear();
            var searchNodes = workflow.ProcessingNodes.Where(IsSearchNode);
            foreach (var node in searchNodes)
            {
                _currConfig.SearchNodeInfos.Add(node);
            }

            foreach (var node in ProcessingNodeInfo.ParentNodes.Where(IsValidatorNode))
            {
                _currConfig.ValidateNodesInfos.Add(node);
            }

        }

        /// <summary>
        /// Matches any node whose name contains the scorer name, ignoring case.
        /// </summary>
        private bool IsTherePtmRs(IWorkflow workflow) => workflow.ProcessingNodes.Any(nodeInfo => nodeInfo.Name.IndexOf("PtmRSScorerNode", StringComparison.OrdinalIgnoreCase) >= 0);
        
        /// <summary>
        /// Keeps the leading letters of each description except "None". For example, a description
        /// "Oxidation / +15.995 Da (M)" yields "Oxidation". Names repeated across several search
        /// nodes are all kept.
        /// </summary>
        private List<string> CollectModifications() {
            var mods = new List<string>();
            foreach (var nodeInfo in _currConfig.SearchNodeInfos) {
                var t = nodeInfo.GetParametersForPurpose("DynamicModification").Select(param => param.ValueDescription).Where(desc => !desc.Equals("None")).Select(desc => Regex.Match(desc, @"(^[A-Za-z]*)").Groups[1].Value);
                mods.AddRange(t);
            }
            // A description that starts with a non-letter gives an empty match, and such entries
            // are removed here.
            mods.RemoveAll((q) => q.Equals(""));
            return mods;
        }

        

        /// <summary>
        /// Returns the calculated target items, or an empty list when persistItems is set. Decoy
        /// results are never returned.
        /// </summary>
        private List<SearchItem> CollectTraces<T>(List<SearchItem> items, List<SearchItem> decoyItems, Dictionary<string, int> fileToId, bool useChargeInfo, bool collectC13, bool persistItems, bool crosslink) where T : class
        {
            SendAndLogVerboseMessage($"Started finding traces for {items.Count} target items and {decoyItems.Count} decoy items", true);
            // All four queues are created fresh on each call, because queues completed by an
            // earlier run cannot accept new items.
            _finishedItems = new();
            _finishedDecoyItems = new();
            _calculatedItems = new();
            _calculatedDecoyItems = new();
            var tasks = new List<Task>();
            Task persist = null;
            if (persistItems)
                persist = Task.Factory.StartNew(() => WriteItems<T>(crosslink));
            // One thread is left out of the worker count. Example: 9 working threads give 8; with
            // 300 targets and 100 decoys, that makes 6 target and 2 decoy workers. Truncation can
            // leave fewer workers than threads, and Math.Max keeps at least one worker per queue
            // even when threads minus one is zero.
            int processors = WorkingThreads.Value - 1;
            int targetCollectors = (int)Math.Max((double)items.Count / (items.Count + decoyItems.Count) * processors, 1d);
            int decoyCollectors = 0;
            if (decoyItems.Any())
                decoyCollectors = (int)Math.Max((double)decoyItems.Count / (items.Count + decoyItems.Count) * processors, 1d);
            for (int i = 0; i < targetCollectors + decoyCollectors; i++)
            {
                // The loop index is copied so that each lambda captures its own id. Ids below
                // targetCollectors go to target workers and the rest to decoy workers.
                int workerId = i;
                if (workerId < targetCollectors) {
                    Task t = new Task(() => ProcessItems(_finishedItems, _calculatedItems, persistItems, workerId, true));
                    tasks.Add(t);
                    t.Start();
                }
                else {
                    Task t = new Task(() => ProcessItems(_finishedDecoyItems, _calculatedDecoyItems, persistItems, workerId, false));
                    tasks.Add(t);
                    t.Start();
                }
            }

            // A file ID is mapped to its (group, fraction) options only when the study defines
            // factors named Group and Fraction, ignoring case. First throws if a sample has no
            // value for one of them, and Add throws if a file appears in two samples.
            Dictionary<int, Tuple<FactorOption, FactorOption>> fileFractionDictionary = new Dictionary<int, Tuple<FactorOption, FactorOption>>();

            var studyDefinition = ProcessingServices.CurrentWorkflow.GetWorkflow().AnalysisDefinition.StudyDefinition;
            var samples = studyDefinition.Samples;
            var fractionFactor = studyDefinition.Factors.FirstOrDefault(q => q.Name.Equals("Fraction", StringComparison.OrdinalIgnoreCase));
            var groupingFactor = studyDefinition.Factors.FirstOrDefault(q => q.Name.Equals("Group", StringComparison.OrdinalIgnoreCase));
            if (groupingFactor != null && fractionFactor != null)
            {
                foreach (var sample in samples)
                {
                    var groupingFactor2 = sample.FactorValues.First(q => ReferenceEquals(q.Factor, groupingFactor)).OptionValue;
                    var fractionFactor2 = sample.FactorValues.First(q => ReferenceEquals(q.Factor, fractionFactor)).OptionValue;
                    foreach (var sampleFile in sample.FileSet.Files)
                    {
                        fileFractionDictionary.Add(fileToId[sampleFile.FileName], new Tuple<FactorOption, FactorOption>(groupingFactor2, fractionFactor2));
                    }
                }
            }

            // Files are handled concurrently, and each context pushes its items into the shared
            // finished queues.
            Parallel.ForEach(fileToId.Keys, (fileName) =>
            {
                // Prepare Sample and Fraction Factors
                Tuple<FactorOption, FactorOption> tup;
                var ok = fileFractionDictionary.TryGetValue(fileToId[fileName], out tup);
                // Reads the file's MS1 spectra and collects the traces (per-file body in ApQuantNode.Scopes.cs);
                // peptide and cross-link items differ only by T.
                new FileProcessingContext<T>
                {
                    Node = this, crosslink = crosslink, persistItems = persistItems, fileToId = fileToId, items = items,
                    decoyItems = decoyItems, useChargeInfo = useChargeInfo, collectC13 = collectC13,
                    fileFractionDictionary = fileFractionDictionary
                }.ProcessSpectrumFile(fileName);
                
            });
            // The order matters. Finished queues are closed only after every file is read, so the
            // workers can drain them and stop. Calculated queues are closed only after all workers
            // have ended, so nothing is added after completion. The writer is awaited last.
            _finishedItems.CompleteAdding();
            _finishedDecoyItems.CompleteAdding();
            Task.WaitAll(tasks.ToArray());
            _calculatedItems.CompleteAdding();
            _calculatedDecoyItems.CompleteAdding();

            if (persist != null)
                Task.WaitAll(new Task[] { persist });

            // When items are persisted, they leave through the writer task, so no list is built
            // here.
            if (persistItems)
                return new List<SearchItem>();
  

            return _calculatedItems.ToList();
        }

      
    }
}
