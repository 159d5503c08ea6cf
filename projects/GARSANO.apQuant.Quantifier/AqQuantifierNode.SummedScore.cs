/*
 * Scores features against decoys for one workflow and turns the resulting score lists into running
 * false discovery rates. ScoreFeaturesSum reads the feature and decoy items twice. The first pass
 * pools each score component's raw values from both sets so the normalizing method can fit its
 * factors. The second pass normalizes each value, sums the absolute values, optionally takes the
 * negative log, writes the result back to the items and appends it to the config's forward or
 * decoy list. CalculateFdrValues merges such lists, ranks them and gives each entry the
 * decoy-to-forward ratio at its rank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Processing.Workflows;
using Thermo.Magellan.Utilities;
using GARSANO.apQuant.Core;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Utils.FileTypes;
using GARSANO.apQuant.Utils;

namespace GARSANO.apQuant.Quantifier
{
	public partial class AqQuantifierNode : ProcessingNode, IReprocessing, IMessageBroker
	{
		/// <summary>
		/// Returns every forward and decoy score as an FdrObject, ranked from highest to lowest
		/// score, with Fdr filled in from running counts.
		/// </summary>
		private static List<FdrObject> CalculateFdrValues(IEnumerable<double> forwardScores, IEnumerable<double> decoyScores)
		{
			var fdrObjects = new List<FdrObject>();
			fdrObjects.AddRange(forwardScores.Select(q => new FdrObject(q, false, 0.0)));
			fdrObjects.AddRange(decoyScores.Select(q => new FdrObject(q, true, 0.0)));
			// Forward objects were added first, so at equal scores the stable sort keeps forward
			// entries ahead of decoys.
			fdrObjects = fdrObjects.OrderByDescending(q => q.Score).ToList();
			double decoyCount = 0.0;
			double forwardCount = 0.0;
			for (int i = 0; i < fdrObjects.Count; i++)
			{
				var fdrObject = fdrObjects[i];
				if (fdrObject.Decoy)
				{
					decoyCount++;
				}
				else
				{
					forwardCount++;
				}
				// For example, forward scores 5 and 3 with decoy 4 rank as 5F, 4D, 3F and get FDRs
				// 0/1 = 0, 1/1 = 1 and 1/2 = 0.5. A decoy ranked above every forward entry gets
				// 1.0.
				fdrObject.Fdr = forwardCount == 0.0 ? 1.0 : decoyCount / forwardCount;
			}

			return fdrObjects;
		}
		#region ApQ2.0
		private void ScoreFeaturesSum<T,D>(ScoreConfig config, bool logit = true) where T: aQFeatureBase where D : aQDecoyFeatureBase
		{
			SendAndLogMessage("Calculating Scores", true);
			try
			{
				#region sum
				var ps = EntityDataService.CreateEntityItemReader();
				// Scores are read through the first property whose display name starts with
				// "apQuant Scores", looked up separately for features and decoys.
				var mapScoreAccessor = EntityDataService.GetProperties<T>().FirstOrDefault(q => q.Options.PropertyDescription.DisplayName.StartsWith("apQuant Scores"));
				var decoymapScoreAccessor = EntityDataService.GetProperties<D>().FirstOrDefault(q => q.Options.PropertyDescription.DisplayName.StartsWith("apQuant Scores"));
				var aqQuanResultScoreMap = EntityDataService.ReportFile.DataDistributionMaps.FirstOrDefault(map => map.SemanticTerms.Equals(typeof(T).Name + " apQuant Scores")) as DataDistributionMap<double>;
				var zScores = new Dictionary<ScoreComponent, List<double>>();

				var propertiesList = new List<string>() { "apQuantScores", "Id" };
				ReaderSettings readerSettingsSum = ReaderSettings.Create(null, null, propertiesList, null);
				// First pass: for the configured workflow only, collect one raw value per score
				// component into a list shared by features and decoys.
				foreach (T element in ps.ReadAll<T>(null, null, readerSettingsSum))
				{
					if (element.WorkflowID == config.WorkflowID)
					{
						foreach (var sc in config.ScoreComponents)
						{
							if (!zScores.ContainsKey(sc))
							{
								zScores.Add(sc, new List<double>());
							}

							if (sc.Name == "RMSD")
							{
								// A missing RMSD is kept as NaN, while other missing map values
								// become 0.
								zScores[sc].Add(element.RMSD == null ? double.NaN : element.RMSD.Value);
							}
							else
							{
								zScores[sc].Add(PDUtils.GetValue(aqQuanResultScoreMap, mapScoreAccessor, sc.Name, element) ?? 0.0);
							}
						}
					}
				}

				// Decoy values go into the same per-component lists with no RMSD special case, so
				// factors are fitted on the pooled forward and decoy data.
				foreach (D element in ps.ReadAll<D>(null, null, readerSettingsSum))
				{
					if (element.WorkflowID == config.WorkflowID)
					{
						foreach (var sc in config.ScoreComponents)
						{
							if (!zScores.ContainsKey(sc))
							{
								zScores.Add(sc, new List<double>());
							}

							zScores[sc].Add(PDUtils.GetValue(aqQuanResultScoreMap, decoymapScoreAccessor, sc.Name, element) ?? 0.0);
						}
					}
				}

				// If no item matched the workflow, a component has no list, the dictionary lookup
				// throws and the catch block below logs a warning.
				foreach (var ScoreComponent in config.ScoreComponents)
				{
					if (UseRobustMethods.Value)
					{
						ScoreComponent.RobustNormalizingMethod.CalculateFactors(zScores[ScoreComponent]);
					}
					else
					{
						ScoreComponent.NormalizingMethod.CalculateFactors(zScores[ScoreComponent]);
					}
				}

				#endregion
				// The summed score is written to the property with this fixed unique id, which is
				// the same id used for the decoy type.
				var z = EntityDataService.GetProperties<T>().First(q => q.PropertyDescription.UniqueId == "55BA83C4-6D82-4FD6-B32D-F36262E78CE2");
				var firstAccessor = new EntityPropertyValues<T>(EntityDataService, z);
				foreach (var feature in ps.ReadAll<T>(null, null, readerSettingsSum))
				{
					if (feature.WorkflowID == config.WorkflowID)
					{
						var score = config.ScoreComponents.Select((sc) => new
						{
							sc = sc,
							val = sc.Name == "RMSD" ? (feature.RMSD == null ? double.NaN : feature.RMSD.Value) : (PDUtils.GetValue(aqQuanResultScoreMap, mapScoreAccessor, sc.Name, feature) ?? 0)
						}).Select(b =>
							UseRobustMethods.Value ? b.sc.RobustNormalizingMethod.Normalize(b.val, ScoreReplacementValue.Value) : b.sc.NormalizingMethod.Normalize(b.val, ScoreReplacementValue.Value)
						).ToList();
						//invert sign for higher is better test
						var val = logit ? -Math.Log(score.Select(Math.Abs).Sum()) : score.Select(Math.Abs).Sum();
						// A NaN sum is stored as -5, but the unmodified value, NaN included, is
						// appended to ForwardScores.
						firstAccessor.Add(feature, double.IsNaN(val) ? -5 : val);
						config.ForwardScores.Add(val);
					}
				}
				EntityDataService.UpdateItems(firstAccessor);

				var dz = EntityDataService.GetProperties<D>().First(q => q.PropertyDescription.UniqueId == "55BA83C4-6D82-4FD6-B32D-F36262E78CE2");
				var firstdecoyAccessor = new EntityPropertyValues<D>(EntityDataService, dz);
				// This read passes no reader settings, unlike the other reads.
				foreach (D feature in ps.ReadAll<D>(null, null, null))
				{
					if (feature.WorkflowID == config.WorkflowID)
					{
						var score = config.ScoreComponents.Select((sc) => new
						{
							sc = sc,
							val = PDUtils.GetValue(aqQuanResultScoreMap, decoymapScoreAccessor, sc.Name, feature) ?? 0
						}).Select(b =>
							UseRobustMethods.Value ? b.sc.RobustNormalizingMethod.Normalize(b.val, ScoreReplacementValue.Value) : b.sc.NormalizingMethod.Normalize(b.val, ScoreReplacementValue.Value)
						).ToList();
						//invert sign for higher is better test
						var val = logit ? -Math.Log(score.Select(Math.Abs).Sum()) : score.Select(Math.Abs).Sum();
						firstdecoyAccessor.Add(feature, double.IsNaN(val) ? -5 : val);
						config.DecoyScores.Add(val);
					}
				}
				EntityDataService.UpdateItems(firstdecoyAccessor);
			}
			catch (Exception ex)
			{
				// Failures are reported as warnings rather than rethrown, so the workflow
				// continues with whatever scores and updates were made before the error.
				SendAndLogWarningMessage("Unable to calculate Scores. Error was: " + ex.Message);
				SendAndLogVerboseMessage("Stacktrace: " + ex.StackTrace);
				if (ex.InnerException != null)
				{
					SendAndLogVerboseMessage(ex.InnerException.Message);
					SendAndLogVerboseMessage(ex.InnerException.StackTrace);
				}
			}
		}
		#endregion
	}
}
