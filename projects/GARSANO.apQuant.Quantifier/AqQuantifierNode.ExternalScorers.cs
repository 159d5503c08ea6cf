/*
 * Gives each target feature (type T) and decoy feature (type D) of one workflow a single combined
 * score, computed by an external program from its per-component scores, and writes that score back
 * to the entities. There are two routes: Percolator or a FeatureScorer executable. Both read the
 * entities, tag each row's Id with "T" or "D" so results can be matched back, and fill
 * config.ForwardScores and config.DecoyScores in read order. When the external step fails, both
 * fall back to ScoreFeaturesSum with its second argument set to true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


using Thermo.Magellan;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Processing.Workflows;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Utilities;
using GARSANO.apQuant.Utils.FileTypes;

namespace GARSANO.apQuant.Quantifier {
    public partial class AqQuantifierNode : ProcessingNode, Thermo.Magellan.BL.Processing.Interfaces.IReprocessing, GARSANO.apQuant.Core.Interfaces.IMessageBroker {
		/// <summary>
		/// Scores target features of type T against decoy features of type D with Percolator. Falls
		/// back to the summed score if Percolator fails or returns a non-zero exit code. Any other
		/// exception is logged and also falls back to the summed score.
		/// </summary>
		private void ScoreFeaturesPercolator<T,D>(ScoreConfig config) where T : aQFeatureBase where D : aQDecoyFeatureBase {
			SendAndLogMessage("Calculating Scores", true);
			// The summed scoring runs first with false. Its score lists are then cleared, so only
			// the Percolator results or the later fallback fill them.
			ScoreFeaturesSum<T,D>(config, false);
			config.ForwardScores.Clear();
			config.DecoyScores.Clear();
			try {
				EntityItemReader r = EntityDataService.CreateEntityItemReader();
				var propXCorr = EntityDataService.GetProperties<T>().FirstOrDefault((q)=>q.Options.PropertyDescription.DisplayName.StartsWith("apQuant Scores"));
				var pdPropXCorr = EntityDataService.GetProperties<D>().FirstOrDefault((q) => q.Options.PropertyDescription.DisplayName.StartsWith("apQuant Scores"));
				var dm = (DataDistributionMap<double>)EntityDataService.ReportFile.DataDistributionMaps.FirstOrDefault((map) => map.SemanticTerms.Equals(typeof(T).Name + " apQuant Scores"));
				SendAndLogVerboseMessage("Reading features from table", true);
				List<string> cols = new List<string>() { "apQuantScores", "Id", "Sequence", "Score", "SearchName", "RawFile" };
				ReaderSettings rs = ReaderSettings.Create(null, null, cols, null);
				// Each score component gets a Csv column index counting up from 4, in the order of
				// config.ScoreComponents. With components A and B, A maps to column 4 and B to
				// column 5.
				var counter = 4;
				var component = config.ScoreComponents.ToDictionary((q) => q.Name, (q) => new GARSANO.Tools.Csv.Column(q.Name, counter++));
				var target = new List<GARSANO.apQuant.Core.Percolator.OutputItem>();
				// The counter is shared by the target and decoy loops, so every row gets a
				// distinct ScanNr. With three targets they get 1 to 3, and the first decoy gets 4.
				var scanNr = 0;
				foreach (T psm in r.ReadAll<T>(null, null, rs)) {
					if (psm.WorkflowID == config.WorkflowID) {
						// Label 1 marks a target row and -1 a decoy row. The "T" prefix on Id is
						// what the result lookup later matches.
						var oi = new GARSANO.apQuant.Core.Percolator.OutputItem() {
							Peptide = "A." + psm.Sequence + ".A",
							Label = 1,
							Proteins = "Protein",
							Id = string.Format("T{0}", psm.Id),
							ScanNr = (++scanNr),
							SearchName = psm.SearchName,
							RawFile = psm.RawFile,
							Score = psm.Score,
						};
						foreach(var comp in config.ScoreComponents) {
							// A component with no value for this feature is written as NaN.
							oi.Features.Add(component[comp.Name], PDUtils.GetValue<T,double>(dm, propXCorr, comp.Name, psm) ?? double.NaN);
						}
						target.Add(oi);
					}
				}
				foreach (D psm in r.ReadAll<D>(null, null, rs)) {
					if (psm.WorkflowID == config.WorkflowID) {
						var oi = new GARSANO.apQuant.Core.Percolator.OutputItem() {
							Peptide = "A." + psm.Sequence + ".A",
							Label = -1,
							Proteins = "Protein",
							Id = string.Format("D{0}", psm.Id),
							ScanNr = (++scanNr),
							SearchName = psm.SearchName,
							RawFile = psm.RawFile,
							Score = psm.Score,
						};
						foreach(var comp in config.ScoreComponents) {
							oi.Features.Add(component[comp.Name], PDUtils.GetValue<D,double>(dm, pdPropXCorr, comp.Name, psm) ?? double.NaN);
						}
						// Decoys go into the same list as targets, so one input file holds both,
						// told apart by Label and the Id prefix.
						target.Add(oi);
					}
				}
				SendAndLogVerboseMessage("Creating Percolator input", true);
				// Median and IQR per component are computed over all rows before any are filtered
				// out. ReplaceInfinities then uses them with the factor 1.35.
				var repVals = target.Select((q) => q.Features).CalculateMedianAndIqrForDictionaries();
				// Rows with more than two infinite component values are dropped. A row with three
				// infinities is never sent to Percolator, so it gets no result and later receives
				// -99.
				target = target.Where((q)=>q.Features.Values.Count(double.IsInfinity) <= 2).ToList();
				target = target.Select((q) => PDUtils.ReplaceInfinities(q, repVals, 1.35)).ToList(); // replace infinites
				var options = new GARSANO.Tools.Csv.Options() { HasHeader = true, Separator = '\t', UseQuotes = false };
				// The file name must match pw.InputFileName below, because the wrapper finds the
				// input in NodeScratchDirectory by that name.
				using (var output = new StreamWriter(Path.Combine(NodeScratchDirectory, "percoInput.txt"))) {
					// This throws if nothing was read. The outer catch then logs a warning, and
					// the summed scores are written again.
					output.WriteLine(target.First().GetTitleLine());
					foreach (var t in target) {
						output.WriteLine(t.GetLine());
					}
				}

				// An exception in the wrapper sets exitCode to -1, so a crash and a non-zero exit
				// take the same fallback path.
				int exitCode = 0;
				try {
					var pw = new GARSANO.apQuant.Core.Percolator.PercolatorWrapper();
					pw.FilePath = NodeScratchDirectory;
					pw.InputFileName = "percoInput.txt";
					pw.OutputFileName = "percoOutput.txt";
					pw.PercolatorPath = Path.Combine(ServerConfiguration.ToolsDirectory, "apQuant", "percolator.exe");
					pw.MessageBroker = this;
					SendAndLogMessage("Starting Percolator", true);
					exitCode = pw.Run();
					SendAndLogMessage("Finished Percolator", true);
				} catch (Exception x) {
					SendAndLogWarningMessage(x.Message, true);
					SendAndLogVerboseMessage(x.StackTrace, true);
					exitCode = -1;
				}
				if (exitCode != 0) {
					SendAndLogWarningMessage("Percolator could not process the dataset. Falling back to other method. See the verbose output for more information", true);
					// The method returns after the fallback so the Percolator result files are
					// never read.
					ScoreFeaturesSum<T,D>(config, true);
					return;
				}

				SendAndLogMessage("Read percolator output", true);
				// Only the rows read from the target file are flagged Target. This happens before
				// the decoy rows are appended, so the decoy rows keep their default flag.
				var resultsTarget = GARSANO.Tools.Csv.Serializer.Read<GARSANO.apQuant.Core.Percolator.PercolatorResult>(Path.Combine(NodeScratchDirectory, "percoOutput_Target.txt"), options).ToList();
				resultsTarget.ForEach((q) => q.Target = true);
				resultsTarget.AddRange(GARSANO.Tools.Csv.Serializer.Read<GARSANO.apQuant.Core.Percolator.PercolatorResult>(Path.Combine(NodeScratchDirectory, "percoOutput_Decoy.txt"), options));
				// ToDictionary throws on a duplicate PsmId. That lands in the outer catch and
				// falls back to the summed scores.
				var results = resultsTarget.ToDictionary((q) => q.PsmId, (q) => q);

				// The score property is located by a fixed UniqueId. If it is absent, First throws
				// and the outer catch falls back to summed scores.
				var propScore = EntityDataService.GetProperties<T>().First((q)=>q.PropertyDescription.UniqueId == "55BA83C4-6D82-4FD6-B32D-F36262E78CE2");
				var epvScore = new EntityPropertyValues<T>(EntityDataService, new PropertyAccessor<T>[] { propScore });

				var propScoreD = EntityDataService.GetProperties<D>().First((q)=>q.PropertyDescription.UniqueId == "55BA83C4-6D82-4FD6-B32D-F36262E78CE2");
				var epvScoreD = new EntityPropertyValues<D>(EntityDataService, new PropertyAccessor<D>[] { propScoreD });

				// The targets are read again in the same way. A feature with no result, or with a
				// NaN score, gets -99 in both the entity and ForwardScores; for example, a row
				// dropped by the infinity filter ends up with -99.
				foreach(T psm in r.ReadAll<T>(null,null,rs)) {
					if (psm.WorkflowID == config.WorkflowID) {
						var data = results.ContainsKey(string.Format("T{0}", psm.Id)) ? results[string.Format("T{0}", psm.Id)] : null;
						if (data == null) {
							epvScore.Add(psm, -99.0);
							config.ForwardScores.Add(-99);
						} else {
							epvScore.Add(psm, double.IsNaN(data.Score) ? -99 : data.Score);
							config.ForwardScores.Add(double.IsNaN(data.Score) ? -99 : data.Score);
						}
					}
				}
				// All target values are collected first and then written in one UpdateItems call.
				EntityDataService.UpdateItems<T>(epvScore);

				// Decoys follow the same rule as targets, looked up with the "D" prefix.
				foreach(D psm in r.ReadAll<D>(null, null, null)) {
					if (psm.WorkflowID == config.WorkflowID) {
						var data = results.ContainsKey(string.Format("D{0}", psm.Id)) ? results[string.Format("D{0}", psm.Id)] : null;
						if (data == null) {
							epvScoreD.Add(psm, -99.0);
							config.DecoyScores.Add(-99);
						} else {
							epvScoreD.Add(psm, double.IsNaN(data.Score) ? -99 : data.Score);
							config.DecoyScores.Add(double.IsNaN(data.Score) ? -99 : data.Score);
						}
					}
				}
				EntityDataService.UpdateItems<D>(epvScoreD);
			} catch (Exception x) {
				SendAndLogWarningMessage("Unable to calculate Scores. Error was: " + x.Message, true);
				SendAndLogVerboseMessage("Stacktrace: " + x.StackTrace, true);
				if (x.InnerException != null) {
					SendAndLogVerboseMessage(x.InnerException.Message, true);
					SendAndLogVerboseMessage(x.InnerException.StackTrace, true);
				}
				// A failure partway through may already have added some scores, so both lists are
				// emptied before the fallback refills them.
				config.ForwardScores.Clear();
				config.DecoyScores.Clear();
				ScoreFeaturesSum<T,D>(config, true);
			}
		}

        /// <summary>
        /// Follows the same read-tag-score-write flow as the Percolator route, but passes separate
        /// target and decoy lists to the FeatureScorer executable along with the method name.
        /// Features are kept as an ordered list that follows config.ScoreComponents, and no
        /// infinity filtering or replacement is done.
        /// </summary>
        private void ScoreFeaturesFeatureScorer<T,D>(string method, ScoreConfig config) where T : aQFeatureBase where D : aQDecoyFeatureBase {
			SendAndLogMessage("Calculating Scores", true);
			config.ForwardScores.Clear();
			config.DecoyScores.Clear();
			var r = EntityDataService.CreateEntityItemReader();
			var propXCorr = EntityDataService.GetProperties<T>().FirstOrDefault((q) => q.Options.PropertyDescription.DisplayName.StartsWith("apQuant Scores"));
			var pdPropXCorr = EntityDataService.GetProperties<D>().FirstOrDefault((q) => q.Options.PropertyDescription.DisplayName.StartsWith("apQuant Scores"));
			var dm = (DataDistributionMap<double>)EntityDataService.ReportFile.DataDistributionMaps.FirstOrDefault((map) => map.SemanticTerms.Equals(typeof(T).Name + " apQuant Scores"));
			// Only the component scores and Id are requested, since the FeatureScorer items carry
			// nothing else.
			List<string> cols = new List<string>() { "apQuantScores", "Id" };
			ReaderSettings rs = ReaderSettings.Create(null, null, cols, null);
			var inputTarget = new List<GARSANO.apQuant.Core.FeatureScorer.FeatureScorerItem>();
			var inputDecoy = new List<GARSANO.apQuant.Core.FeatureScorer.FeatureScorerItem>();
			foreach (T psm in r.ReadAll<T>(null, null, rs)) {
				if (psm.WorkflowID == config.WorkflowID) {
					var oi = new GARSANO.apQuant.Core.FeatureScorer.FeatureScorerItem() {
						Id = string.Format("T{0}", psm.Id),
					};
					foreach (var comp in config.ScoreComponents) {
						oi.Features.Add(PDUtils.GetValue<T, double>(dm, propXCorr, comp.Name, psm) ?? double.NaN);
					}
					inputTarget.Add(oi);
				}
			}
			foreach (D psm in r.ReadAll<D>(null, null, rs)) {
				if (psm.WorkflowID == config.WorkflowID) {
					var oi = new GARSANO.apQuant.Core.FeatureScorer.FeatureScorerItem() {
						Id = string.Format("D{0}", psm.Id),
					};
					// Missing decoy component values become NaN, matching the target loop, so the
					// list positions line up with the components.
					foreach (var comp in config.ScoreComponents) {
						oi.Features.Add(PDUtils.GetValue<D, double>(dm, pdPropXCorr, comp.Name, psm) ?? double.NaN);
					}
					inputDecoy.Add(oi);
				}
			}
			// Reading happens outside this try block, so an error while reading reaches the caller
			// instead of triggering the fallback.
			try {
				var scorer = new GARSANO.apQuant.Core.FeatureScorer.FeatureScorerWrapper() {
					ExePath = Path.Combine(ServerConfiguration.ToolsDirectory, "apQuant", "FeatureScorer", "GARSANO.apQuant.FeatureScorer.exe"),
					ScratchDirectory = NodeScratchDirectory,
				};
				var output = scorer.ScoreFeatures(method, inputTarget, inputDecoy);
				// ToDictionary throws on a duplicate Id. The catch below turns that into the
				// summed-score fallback.
				var score = output.ToDictionary((x) => x.Id, (x) => x.Score);
				var propScore = EntityDataService.GetProperties<T>().First((q) => q.PropertyDescription.UniqueId == "55BA83C4-6D82-4FD6-B32D-F36262E78CE2");
				var epvScore = new EntityPropertyValues<T>(EntityDataService, new PropertyAccessor<T>[] { propScore });

				var propScoreD = EntityDataService.GetProperties<D>().First((q) => q.PropertyDescription.UniqueId == "55BA83C4-6D82-4FD6-B32D-F36262E78CE2");
				var epvScoreD = new EntityPropertyValues<D>(EntityDataService, new PropertyAccessor<D>[] { propScoreD });

				foreach (T psm in r.ReadAll<T>(null, null, rs)) {
					if (psm.WorkflowID == config.WorkflowID) {
						double sc = 0.0;
						// A target with no score in the output gets 0.0, unlike the -99 used in
						// the Percolator route.
						if (!score.TryGetValue(string.Format("T{0}", psm.Id), out sc)) { sc = 0.0; }
						epvScore.Add(psm, sc);
						config.ForwardScores.Add(sc);
					}
				}
				foreach (D psm in r.ReadAll<D>(null, null, rs)) {
					if (psm.WorkflowID == config.WorkflowID) {
						double sc = 0.0;
						// Decoys missing from the output also get 0.0, and they are added to
						// DecoyScores in read order.
						if (!score.TryGetValue(string.Format("D{0}", psm.Id), out sc)) { sc = 0.0; }
						epvScoreD.Add(psm, sc);
						config.DecoyScores.Add(sc);
					}
				}
				// Both updates run only after both loops have finished, so a failure in either
				// loop writes no scores.
				EntityDataService.UpdateItems<T>(epvScore);
				EntityDataService.UpdateItems<D>(epvScoreD);
			} catch (Exception x) {
				// Any exception from running the scorer, matching results, or updating entities
				// leads here and falls back to summed scoring.
				SendAndLogWarningMessage("FeatureScorer could not process the dataset. Falling back to other method. See the verbose output for more information", true);
				SendAndLogWarningMessage("Exception: " + x.Message, true);
				ScoreFeaturesSum<T,D>(config, true);
			}
		}
	}
}
