/*
 * Turns search items into traces with computed areas and, optionally, exports them to MSF through
 * a three-stage pipeline. CollectTraces fills the finishedItems collection in parallel, one pass
 * per spectrum file, after attaching study metadata and accessions to each item.
 * WorkingThreads.Value ProcessItems tasks drain finishedItems in batches and pass the results on
 * to calculatedItems, and an optional WriteItems task drains calculatedItems in batches and
 * exports them. Shutdown runs in a fixed order: finishedItems completes, then the workers are
 * awaited, then calculatedItems completes, then the writer is awaited. The remaining helpers
 * filter peptide matches into peaks, read site probabilities, locate search and validator nodes,
 * fit centroids into chromatogram features and wrap the message broker so that its failures are
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Data.ProcessingNodeParameters;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.BL.Reporting.Interfaces;
using Thermo.Magellan.BL.ReportingData;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.StudyManagement.DataObjects;
using Thermo.Magellan.Utilities;
using GARSANO.Peakjuggler.Core;
using GARSANO.Peakjuggler.Core.Interfaces;
using GARSANO.Peakjuggler.Utils.FileTypes;
using GARSANO.Peakjuggler.Utils.FileTypes.Static;
using SearchItem = GARSANO.Peakjuggler.Utils.FileTypes.SearchItem;

namespace GARSANO.Peakjuggler.Node2
{
	public partial class PeakjugglerNode :
		ProcessingNode,
		IResultsSink<IList<SpectrumFile>>,
		IResultsObserver,
		IMessageBroker
	{
		#region internal routines

		/// <summary>
		/// Set by CollectTraces to its persistItems argument before any task starts. Worker threads
		/// read it to decide whether to throttle against calculatedItems, which only makes sense
		/// while a writer is draining that collection.
		/// </summary>
		private volatile bool _itemsWriterRunning;

		/// <summary>
		/// Worker loop: takes items from finishedItems, which it shares with the other workers, so
		/// each item goes to only one of them. It computes trace areas and optional score
		/// components per batch and adds every item to calculatedItems. For example, 250 items
		/// reaching one worker give two batches of 100 in the loop and a final 50 at the end.
		/// </summary>
		private void ProcessItems(bool calcScoreComponents,int i)
		{
			SendTemporaryMessage(string.Format("Worker {0} started", i));
			var counter = 0;

			var _itemlist = new System.Collections.Generic.List<SearchItem>();
			while (finishedItems.IsCompleted == false)
			{
				foreach (var item in finishedItems.GetConsumingEnumerable())
				{
					_itemlist.Add(item);

					// Backpressure applies only when score components are computed and a writer
					// drains calculatedItems. A worker
					// stalls in 10 s steps while calculatedItems holds more than
					// MaxItemsInQueue.Value items.
					while (_itemsWriterRunning && calculatedItems.Count > MaxItemsInQueue.Value && calcScoreComponents)
					{
						Thread.Sleep(10000);
						SendDebugMessage(string.Format("Worker {0} is waiting", i));
					}

					// Batches of 100 spread the CalculateAreasForTraces work over fewer calls and
					// keep the per-worker list small.
					if (_itemlist.Count >= 100)
					{
						SendTemporaryMessage(string.Format("Worker{0}: Processing: {1} in big queue", i, finishedItems.Count));
						// Areas are computed for the whole batch before the score components,
						// which are calculated item by item afterwards.
						_currCore.CalculateAreasForTraces(_itemlist);
						_itemlist.ForEach(q =>
						{
							if (calcScoreComponents)
							{
								q.CalculateScoreComponents(_currConfig.ScoreComponents);
							}
							calculatedItems.Add(q);
							counter++;
						});

						// The list is reused for the next batch, so it must be cleared here or
						// these items would be processed and added to calculatedItems again.
						_itemlist.Clear();
						GC.Collect();
					}
				}

				// Pauses one second before checking IsCompleted again.
				Thread.Sleep(1000);
			}

			foreach (var item in finishedItems.GetConsumingEnumerable())
			{
				_itemlist.Add(item);

				while (_itemsWriterRunning && calculatedItems.Count > MaxItemsInQueue.Value && calcScoreComponents)
				{
					Thread.Sleep(10000);
					SendDebugMessage(string.Format("Worker {0} is waiting", i));
				}

				if (_itemlist.Count >= 100)
				{
					SendTemporaryMessage(string.Format("Worker{0}: Processing: {1} in big queue", i, finishedItems.Count));
					_currCore.CalculateAreasForTraces(_itemlist);
					_itemlist.ForEach(q =>
					{
						if (calcScoreComponents)
						{
							q.CalculateScoreComponents(_currConfig.ScoreComponents);
						}
						calculatedItems.Add(q);
						counter++;
					});

					_itemlist.Clear();
					GC.Collect();
				}
			}
			// Handles the remainder of fewer than 100 items that never reached a full batch.
			_currCore.CalculateAreasForTraces(_itemlist);
			_itemlist.ForEach(q =>
			{
				if (calcScoreComponents) q.CalculateScoreComponents(_currConfig.ScoreComponents);
				calculatedItems.Add(q);
				counter++;
			});
			_itemlist.Clear();
			SendInfoMessage(string.Format("Worker {0} Finished Processing {1} items", i, counter));
		}

		/// <summary>
		/// Writer loop: collects items from calculatedItems and exports each batch to MSF. A batch
		/// is written once it reaches MaxItemsInQueue.Value / 2 items; with integer division a
		/// value of 1000 gives batches of 500, and a value of 1 gives a threshold of 0, so every
		/// single item is exported on its own. The decoy flag is passed through to ExportDataToMsf
		/// unchanged.
		/// </summary>
		private void WriteItems(bool decoy)
		{
			var _itemlist = new System.Collections.Generic.List<SearchItem>();
            while (calculatedItems.IsCompleted == false)
			{
				foreach (var item in calculatedItems.GetConsumingEnumerable())
				{
					_itemlist.Add(item);

					if (_itemlist.Count >= MaxItemsInQueue.Value / 2)
					{
						SendTemporaryMessage(string.Format("Writing: {0} items in queue, {1} in big queue", _itemlist.Count, calculatedItems.Count));
                        // The file-name list is rebuilt from the configured spectrum files for
                        // every export, using only the bare file names.
                        ExportDataToMsf(_currConfig.SpectrumFiles.Select(q => Path.GetFileName(q.FullPhysicalFileName)).ToList(), _itemlist, decoy);
						_itemlist.Clear();
						GC.Collect();
					}
				}

				Thread.Sleep(1000);
			}

            foreach (var item in calculatedItems.GetConsumingEnumerable())
			{
				_itemlist.Add(item);

				if (_itemlist.Count >= MaxItemsInQueue.Value / 2)
				{
					SendTemporaryMessage(string.Format("Writing: {0} items in queue, {1} in big queue", _itemlist.Count, calculatedItems.Count));
                    ExportDataToMsf(_currConfig.SpectrumFiles.Select(q => Path.GetFileName(q.FullPhysicalFileName)).ToList(), _itemlist, decoy);
					// Items are disposed after their export in this loop, and the list is then
					// cleared.
					foreach (var searchItem in _itemlist)
					{
						searchItem.Dispose();
					}
					_itemlist.Clear();
					GC.Collect();
				}
			}

            // Exports whatever is left after the collection is drained, including an empty list.
            ExportDataToMsf(_currConfig.SpectrumFiles.Select(q => Path.GetFileName(q.FullPhysicalFileName)).ToList(), _itemlist, decoy);
			foreach (var searchItem in _itemlist)
			{
				searchItem.Dispose();
			}
			SendInfoMessage("Finished writing");
		}

		/// <summary>
		/// The workflow is read before the AllowCleanup check. When cleanup is allowed, the
		/// configuration and the core are cleaned first, and then both entries keyed by the
		/// workflow's ResultFileName are removed from the shared _configurations and _instances
		/// dictionaries.
		/// </summary>
		private void Cleanup()
		{
			// get information about this node
			var i = this.ProcessingServices.CurrentWorkflow.GetWorkflow();

			if (!_currConfig.AllowCleanup) return;
			_currConfig.Cleanup();
			_currCore.Cleanup();

			_configurations.Remove(i.ResultFileName);
			_instances.Remove(i.ResultFileName);
		}

		/// <summary>
		/// Looks for the field whose display name equals SiteProbabilityColumnName.Value, falling
		/// back to one whose name contains "Best Site Probabilities". In each loop the last match
		/// wins. If neither is found, PhosphoRs is switched off in the configuration, which changes
		/// how FilterItems treats modifications. A failed read is logged and leaves an empty map,
		/// which is keyed by peptide id.
		/// </summary>
		private Dictionary<int, string> GetPhosphoRsColumn(IEnumerable<CustomDataField> datafields)
		{
			CustomDataField result = null;
			foreach (var df in datafields.Where(df => df.DisplayName.Equals(SiteProbabilityColumnName.Value)))
			{
				result = df;
			}
			if (result == null)
			{
				foreach (var df in datafields.Where(df => df.DisplayName.Contains("Best Site Probabilities")))
				{
					result = df;
				}
			}

			var column = new Dictionary<int, string>();
			if (result == null)
			{
				WriteLogMessage(MessageLevel.Warning, "Found no PhosphoRS field");
				_currConfig.PhosphoRs = false;
			}
			else
			{
				try
				{
					column = ProcessingServices.CustomDataService.ReadString(result);
				}
				catch (Exception e)
				{
					WriteLogMessage(MessageLevel.Warning, "Exception raised, Presumeably PhosphoRS returned no result. Message: {0}", e.Message);
				}
			}
			return column;
		}

		/// <summary>
		/// Produces peaks from peptide matches in order: length and score, then confidence, then
		/// rank. Matches whose processing node has the fixed GUID skip the score threshold, but
		/// they still need the minimum length.
		/// </summary>
		private List<Peak> FilterItems(IEnumerable<PeptideItem> items, List<string> modifications, Dictionary<int, string> phosphoColumn)
		{
			// filter by score and length
			var s = new List<PeptideItem>();
			foreach (var i in items)
			{
				if (i.Sequence.Length >= MinSequenceLength.Value && (i.MainScore.Value >= MinScore.Value || i.ProcessingNodeInfoItem.ProcessingNodeInfo.Guid.Equals(new Guid("8c3f96bb-ada9-424b-bbe2-44fe5a5f8588"))))
					s.Add(i);
			}

			// filter by confidence
			switch (ConfidenceLevel.Value)
			{
				// Confidence works as a floor here: Low accepts Low, Medium and High, and Medium
				// accepts Medium and High. Any other setting accepts only an exact match.
				case MatchConfidence.Low:
					items = s.Where(q => q.MatchConfidence == MatchConfidence.Low || q.MatchConfidence == MatchConfidence.Medium || q.MatchConfidence == MatchConfidence.High).ToList();
					break;
				case MatchConfidence.Medium:
					items = s.Where(q => q.MatchConfidence == MatchConfidence.Medium || q.MatchConfidence == MatchConfidence.High).ToList();
					break;
				default:
					items = s.Where(q => q.MatchConfidence == ConfidenceLevel.Value).ToList();
					break;
			}

			// filter by rank
			items = items.Where(q => q.SearchEngineRank <= SearchEngineRank.Value);

			var peaks = new List<Peak>();
			foreach (var i in items)
			{
				// Only matches that start and end on the same scan become peaks; all others are
				// dropped.
				if (i.FirstScan == i.LastScan)
				{
					var p = new Peak(i.RetentionTime, (int)i.Charge, i.MassOverCharge, i.Sequence, Path.GetFileName(i.SpectrumFileName), i.Intensity, 0, i.FirstScan, string.Empty, i.MainScore.Value, i.PeptideID, "MS/MS", i.TheoreticalMass, 0) { Isotope = Isotope.Monoisotopic };
					var phosphoRs = string.Empty;
					if (_currConfig.PhosphoRs)
					{
						// If the id is missing, TryGetValue sets phosphoRs to null, so the
						// site-probability step below is skipped. When PhosphoRs is off, the value
						// stays string.Empty and the step still runs with an empty string.
						phosphoColumn.TryGetValue(i.PeptideID, out phosphoRs);
					}
					if (i.Modifications.Length != 0)
					{
						p.AddMascotModifications(i.Modifications, _currConfig.PhosphoRs, modifications);
					}
					if (phosphoRs != null)
					{
						p.AddPhosphoRsModifications(phosphoRs);
						var containsNTerm = false;
						var containsCTerm = false;
						foreach (var m in p.Modifications.Where(m => m.Probability > ProbabilityThreshold.Value))
						{
							if (m.Position > -1 && !(m.Position > p.Sequence.Length)) // n-Term is -1 position
							{
								// Positions are 1-based, and a residue whose probability is above
								// the threshold is lowercased. For example, sequence "PEPSK" with
								// a site at position 4 becomes "PEPsK".
								p.Sequence = p.Sequence.Substring(0, m.Position - 1) + p.Sequence[m.Position - 1].ToString().ToLower() + p.Sequence.Substring(m.Position);
							} else if (m.Position == -1) // Phosphors uses -1 for N-Term, so N-Term must be set
							{
								containsNTerm = true;
							} else // Phosphors uses Sequence.Length + 1 for C-Term, so C-Term must be set
							{
								containsCTerm = true;
							}
						}
						// A leading or trailing underscore marks an N- or C-terminal site that
						// passed the probability threshold.
						if (containsNTerm) p.Sequence = "_" + p.Sequence;
						if (containsCTerm) p.Sequence += "_";
					}
					peaks.Add(p);
				}
			}
			return peaks;
		}

		/// <summary>
		/// Search nodes are taken from the whole workflow, while validator nodes come only from
		/// this node's direct parents. Both lists are cleared first, so repeated calls do not add
		/// duplicates.
		/// </summary>
		private void FindSearchNodes(IWorkflow workflow)
		{
			// populate our search nodes collections
			_currConfig.SearchNodeInfos.Clear();
			_currConfig.ValidateNodesInfos.Clear();
			foreach (var nodeInfo in workflow.ProcessingNodes.Where(IsSearchNode))
			{
				_currConfig.SearchNodeInfos.Add(nodeInfo);
			}
			foreach (var nodeInfo in ProcessingNodeInfo.ParentNodes.Where((IsValidatorNode)))
			{
				_currConfig.ValidateNodesInfos.Add(nodeInfo);
			}
		}

		private bool FindPtmRs(IWorkflow workflow)
		{
			// A case-sensitive substring check on the node names.
			return workflow.ProcessingNodes.Any(nodeInfo => nodeInfo.Name.Contains("ptmRS"));
		}

		/// <summary>
		/// Keeps the leading run of letters from each modification parameter description and skips
		/// "None". For example, "Phospho / +79.966 Da (S, T, Y)" yields "Phospho", and a
		/// description that starts with a non-letter yields an empty string.
		/// </summary>
		private IEnumerable<string> CollectModifications(ProcessingNodeInfo nodeInfo)
		{
			return nodeInfo.GetParametersForPurpose(ParameterPurpose.Modification)
					.Select(param => param.ValueDescription)
					.Where(desc => !desc.Equals("None"))
					.Select(desc => System.Text.RegularExpressions.Regex.Match(desc, @"(^[A-Za-z]*)").Groups[1].Value);
		}

		/// <summary>
		/// Maps each peptide id to the FASTA title lines of its proteins, joined with ";". When a
		/// peptide appears under several proteins, the first entry seen is kept and later ones are
		/// skipped.
		/// </summary>
		private Dictionary<int, string> mapPeptidesToAccession(ProcessingNodeInfo searchNodeInfo)
		{
			var dict = new Dictionary<int, string>();
			var myWorkflow = this.ProcessingServices.CurrentWorkflow.GetWorkflow();
			using (IPeptideItemReader peptideItemReader = this.ProcessingServices.PeptideSpectrumMatchService.GetPeptideItemReader(myWorkflow, _currConfig.SearchNodeInfos))
			{
				IProteinReader _proteinReader = this.ProcessingServices.ProteinReaderService.GetProteinReader(myWorkflow, _currConfig.SearchNodeInfos);
				var processingNodeInfoItem = new ProcessingNodeInfoItem(myWorkflow, searchNodeInfo);
				foreach (var proteinItem in _proteinReader.ReadAllProteinsWithPeptides(processingNodeInfoItem, 	SequenceOrigin.PrimaryResult, peptideItemReader))
				{
					foreach (var pepetideItem in proteinItem.Peptides)
					{
						Console.WriteLine(pepetideItem.ProteinAccessions);
						if (dict.ContainsKey(pepetideItem.PeptideID))
						{
							continue;
						}
						dict.Add(pepetideItem.PeptideID, string.Join(";", pepetideItem.Proteins.Select(q => q.FastaTitleLine)));
					}
				}
			}
			return dict;
		}

		/// <summary>
		/// Sets up the pipeline and feeds it. Each call creates new collections, starts an optional
		/// writer task and WorkingThreads.Value worker tasks, and then queues the items in
		/// parallel, one pass per file. The method blocks until the workers, and the writer if one
		/// was started, have finished.
		/// </summary>
		private List<SearchItem> CollectTraces(List<SearchItem> items, List<string> files, bool useChargeInfo, bool collectC13, bool persistItems, bool decoy)
		{
			finishedItems = new BlockingCollection<SearchItem>();
			calculatedItems = new BlockingCollection<SearchItem>();
			_itemsWriterRunning = persistItems;
			var proccessItemsTasks = new Task[WorkingThreads.Value];
			Task writeItemsTask = null;
			if (persistItems)
				writeItemsTask = Task.Factory.StartNew(() => WriteItems(decoy));
			for (var i = 0; i < WorkingThreads.Value; i++)
			{
				// The loop variable is copied so that each task sees its own worker id rather than
				// the shared i.
				var workerId = i;
				var temp = new Task(() => ProcessItems(_currConfig.CalcScoreComponents, workerId));
				proccessItemsTasks[i] = temp;
				temp.Start();
			}

			//add msGroup to file name dictionary
			var fileMSGroupDictionary = new Dictionary<string, Tuple<FactorOption, FactorOption>>();
			var myStudy = ProcessingServices.CurrentWorkflow.GetWorkflow().AnalysisDefinition.StudyDefinition;
			var myExperiments = myStudy.Samples;
			var fractionFactor = myStudy.Factors.FirstOrDefault(q => q.FactorDefinition.Name.ToLower().Equals("ms group") || q.FactorDefinition.Name.ToLower().Equals("msgroup"));
			var groupingFactor = myStudy.Factors.FirstOrDefault(q => q.FactorDefinition.Name.ToLower().Equals("condition"));
			if (groupingFactor != null && fractionFactor != null)
			{
				foreach (var experiment in myExperiments)
				{
					var groupValue = experiment.FactorValues.First(q => q.Factor == fractionFactor).OptionValue;
					var conditionValue = experiment.FactorValues.First(q => q.Factor == groupingFactor).OptionValue;
					foreach (var file in experiment.FileSet.Files)
					{
						fileMSGroupDictionary.Add(Path.GetFileName(file.FileName), new Tuple<FactorOption, FactorOption>(conditionValue, groupValue));
					}
				}
			}

			// filter items
			Parallel.ForEach(files, f =>
			{
				Dictionary<int, string> peptidesAccession = null;
				if (_currConfig.ConcatenateFasta != FastaConcatenation.NoConcatenation)
				{
					// The accession map is rebuilt for every file and always comes from the first
					// validator node.
					peptidesAccession = mapPeptidesToAccession(_currConfig.ValidateNodesInfos[0]);
				}
				var filenames = Path.GetFileName(f);
				// Only items whose FileName equals a listed file's name are queued; all other
				// items never enter the pipeline.
				foreach (var item in items.Where(q => q.FileName.Equals(filenames)))
				{
					if (fileMSGroupDictionary.ContainsKey(item.FileName))
					{
						var pair = fileMSGroupDictionary[item.FileName];
						item.SearchItemMetaInformation = new SearchItemMetaData(myStudy, pair.Item1, pair.Item2);
					}
					try
					{
						if ((peptidesAccession != null) && (_currConfig.ConcatenateFasta != FastaConcatenation.NoConcatenation))
						{
							// For the leucin/isoleucin combination, the item's own FASTA title
							// line is used as its accession. Otherwise the map lookup is used, and
							// a missing id throws inside the try block, so the item is dropped.
							if (_currConfig.ConcatenateFasta.Equals(FastaConcatenation.LeucinIscombination))
							{
								item.Accession = item.FastaTitleLine;
							}
							else
							{
								item.Accession = peptidesAccession[item.PeptideId];
							}
						}
						_currCore.AddInformationToExtractIntensitiesFromSpectrum(item, useChargeInfo, collectC13, true);
						finishedItems.Add(item);
					}
					catch (Exception e)
					{
						// Any failure while preparing an item, such as a bad spectrum or an
						// accession lookup, logs a warning and leaves that item out of the result.
						WriteLogMessage(MessageLevel.Warning, "Exception while reading Spectrum {0} spectrumId {1} message: {2}", item.StartScan, item.Id, e.Message);
						//skip
					}
				}
			});
			// Completing finishedItems lets the worker loops end. calculatedItems can only be
			// completed after every worker has returned, because the workers are the ones adding
			// to it.
			finishedItems.CompleteAdding();
			Task.WaitAll(proccessItemsTasks);
			calculatedItems.CompleteAdding();
			if (writeItemsTask != null) Task.WaitAll(writeItemsTask);
			// When persisting, the writer has already taken and exported the items, so an empty
			// list is returned. Otherwise a snapshot of calculatedItems is returned.
			return persistItems ? new List<SearchItem>() : calculatedItems.ToList();
		}

		private void AddFittingCentroids(ChromFeature f, double mz, MassTolerance tolerance, MassCentroidCollection centroids, int charge, double rt, bool useChargeInfo)
		{
			// find centroid(s)
			var precision = MassTolerance.Value.GetTolerance(mz, MassToleranceUnit.PartPerMillion);
			// The search window is mz ± precision; if precision is 0.005, the window for mz 500
			// runs from 499.995 to 500.005.
			var minMass = new MassValue(mz - precision, MassUnit.Thomson);
			var maxMass = new MassValue(mz + precision, MassUnit.Thomson);
			List<MassCentroid> centroidsFound;
			if (useChargeInfo)
			{
				// With charge information, only centroids of the same charge or of charge 0 are
				// kept.
				centroidsFound = centroids.FindAllPeaksWithinMassRange(minMass.Mass, maxMass.Mass).Where(q => q.Charge == charge || q.Charge == 0).ToList();
			}
			else
			{
				centroidsFound = centroids.FindAllPeaksWithinMassRange(minMass.Mass, maxMass.Mass).ToList();
			}

			// if one or more are there, add them
			if (centroidsFound.Any())
			{
				foreach (var c in centroidsFound)
				{
					f.AddPoint(rt, c.Intensity, c.Position);
				}
			}
			// otherwise add a dummy
			else
			{
				// A zero-intensity point at the target mz gives the feature a point at this
				// retention time even when nothing matched.
				f.AddPoint(rt, 0, mz);
			}
		}

		#endregion

		#region messageBroker

		/// <summary>
		/// Sends an error message to the Thermo.Magellan message broker.
		/// </summary>
		/// <param name="message">Message in internal API format.</param>
		/// <param name="args">Arguments in internal API format.</param>
		public void SendErrorMessage(string message, params object[] args)
		{
			// Exceptions from the underlying call are swallowed, so a failed report never stops
			// the worker or writer task that sent it.
			try
			{
				SendAndLogErrorMessage(message, args);
			}
			catch (Exception)
			{
			}

		}

		/// <summary>
		/// Sends an information message to the Thermo.Magellan message broker.
		/// </summary>
		/// <param name="message">Message in internal API format.</param>
		/// <param name="args">Arguments in internal API format.</param>
		public void SendInfoMessage(string message, params object[] args)
		{
			{
				// As with the other wrappers, a failing send is ignored.
				try
				{
					SendAndLogMessage(message, args);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Sends a debug message only to the log files. Does not send message to message broker.
		/// </summary>
		/// <param name="message">Message in internal API format.</param>
		/// <param name="args">Arguments in internal API format.</param>
		public void SendDebugMessage(string message, params object[] args)
		{
			// Worker wait notices in ProcessItems go through this verbose channel.
			try
			{
				SendAndLogVerboseMessage(message, args);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Sends a temporary message only to the main message broker and does not peal it to the logging system.
		/// </summary>
		/// <param name="message">Message in internal API format.</param>
		/// <param name="args">Arguments in internal API format.</param>
		public void SendTemporaryMessage(string message, params object[] args)
		{
			// Used for progress lines from the workers and the writer, and swallows any failure.
			try
			{
				SendAndLogTemporaryMessage(message, args);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Sends a warning message to the Thermo.Magellan message broker.
		/// </summary>
		/// <param name="message">Message in internal API format.</param>
		/// <param name="args">Arguments in internal API format.</param>
		public void SendWarningMessage(string message, params object[] args)
		{
			// Any exception from the warning send is swallowed as well.
			try
			{
				SendAndLogWarningMessage(message, args);
			}
			catch (Exception)
			{
			}
		}

		#endregion

	}
}
