/*
 * Writes label-free quantification results for a batch of search items into the workflow's result
 * storage. For target items it registers the PjQuanResult and PjFeature entities once. It then
 * builds one quantification row per search item, with per-file area and ID-source columns, plus
 * one feature row per raw file with its score component values, and writes a PSM-level area
 * column. For decoy items it writes only PjDecoyFeature rows and their score components. The
 * static _configurations map supplies _currConfig for the running workflow, and its accessor and
 * score-component caches are built on the first call and reused by later batches. Errors are
 * caught per feature, per item and for the whole call, reported as messages and never rethrown.
 */
namespace GARSANO.Peakjuggler.Node2
{
	#region using directives

	using GARSANO.Peakjuggler.Core;
	using GARSANO.Peakjuggler.Core.Interfaces;
	using GARSANO.Peakjuggler.Core.LocalEntities;
	using GARSANO.Peakjuggler.Quantifier;
	using GARSANO.Peakjuggler.Utils;
	using GARSANO.Peakjuggler.Utils.FileTypes;
	using GARSANO.Peakjuggler.Utils.FileTypes.MergeListDataStructure;
	using GARSANO.Peakjuggler.Utils.FileTypes.PeakCSV;
	using GARSANO.Peakjuggler.Utils.Output;
	using GARSANO.Peakjuggler.Utils.Toleramp;
	using Thermo.Magellan.BL.Data;
	using Thermo.Magellan.BL.Data.Constants;
	using Thermo.Magellan.BL.Processing;
	using Thermo.Magellan.BL.Processing.Interfaces;
	using Thermo.Magellan.EntityDataFramework;
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;



	//MSF IO
	using Thermo.Magellan.BL.Data.Constants;
	using Thermo.Magellan.Licensing;
	using Thermo.Magellan.MassSpec;
	using Thermo.Magellan.MassSpec.Chromatograms;
	using Thermo.Magellan.Proteomics;
	using Thermo.Magellan.Reporting;
	using Thermo.Magellan.ReportingData.PeptideGroupData;
	using Thermo.Magellan.ReportingData.PeptideSpectrumMatchData;

	#endregion

	/// <summary>
	/// Peakjuggler processing node class
	/// </summary>
	[ProcessingNode("1AAF1E87-9A83-4B90-AD37-4C0F2D7DA8A6",
		Category = "Quantification",
		DisplayName = "GARSANO-apQuant",
		Description = "label-free quantification",
		MainVersion = 1, MinorVersion = 1)]
	[ProcessingNodeAppearance(ImageSmallSource = "pj_16.png", ImageLargeSource = "pj_32.png")]
	[ConnectionPointDataContract("IncomingIdentifications",
		"http://thermo.magellan.com/owl/DataTypes/Psms",
		DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/ScoredWithNativeScore", "http://thermo.magellan.com/owl/DataTypes/WithDecoys" })]
	[ConnectionPointDataContract("IncomingSpectrumFiles", "http://thermo.magellan.com/owl/DataTypes/SpectrumFiles")]
	public partial class PeakjugglerNode
		: ProcessingNode, IResultsSink<IList<SpectrumFile>>, IResultsObserver, IMessageBroker

	{
		#region Private Fields
		#region Standard Parameters

		#region Parameters
		/// <summary>
		/// The precursor mass tolerance parameter.
		/// </summary>
		[MassToleranceParameter(Category = "1. Search Parameters",
			MinimumValue = "0.0001",
			MaximumValue = "1000",
			DefaultValue = "5 ppm",
			ValueRequired = true,
			Position = 5,
			Subset = "ppm",
			Description = "Tolerance value for the search (in ppm)",
			DisplayName = "Mass Tolerance")]
		public MassToleranceParameter MassTolerance;

		/// <summary>
		/// The match between runs parameter.
		/// </summary>
		[BooleanParameter(Category = "2. Integration Parameters",
			DefaultValue = "true",
			ValueRequired = true,
			Description = "Should match between runs be performed",
			DisplayName = "Match Between Runs",
			IsHidden = false,
			Position = 0)]
		public BooleanParameter MatchBetweenRuns;


		#endregion
		#endregion
		#endregion

		// Keyed by the workflow's ResultFileName and shared by all node instances; an entry must
		// exist for the current workflow before export, otherwise the lookup throws and the outer
		// catch only reports a warning.
		private static Dictionary<string, Configuration> _configurations;
		// Set on every export call; the caches it holds live on in the configuration across calls.
		private Configuration _currConfig;


		// The files list is only read when the per-file accessors are first created, so later
		// batches reuse the columns from the first call; decoy selects which entity type is
		// written.
		private void ExportDataToMsf(List<string> files, List<SearchItem> searchItems, bool decoy = false)
		{
			try
			{
				var targetDecoy = decoy ? "decoy" : "target";
				SendTemporaryMessage($"Saving {searchItems.Count} {targetDecoy} items");
				var workflow = ProcessingServices.CurrentWorkflow.GetWorkflow();
				_currConfig = _configurations[workflow.ResultFileName];
				// Keys are bare file names, and feature keys are looked up in it unchanged, so a
				// feature keyed by anything else throws and is skipped with a warning; two
				// spectrum files with the same name in different folders make ToDictionary throw.
				var dicFileNrCache = _currConfig.SpectrumFiles.ToDictionary(q => Path.GetFileName(q.FullPhysicalFileName),
					q => q.SpectrumFileID);
				if (!decoy)
				{
					// PSM id to area, filled from every feature's PsmIds and written as one custom
					// column after the loop.
					var id = new Dictionary<int, double>();

					// Registration happens only when the entity is absent, so repeated batches add
					// to the same tables.
					if (!EntityDataService.ContainsEntity<PjQuanResult>())
					{
						EntityDataService.RegisterEntity<PjQuanResult>(ProcessingNodeNumber);
						EntityDataService.CreateIndex<PjQuanResult>();
					}
					if (!EntityDataService.ContainsEntity<PjFeature>())
					{
						EntityDataService.RegisterEntity<PjFeature>(ProcessingNodeNumber);
						EntityDataService.CreateIndex<PjFeature>();
					}

					var features = new List<PjQuanResult>();
					var apqFeatures = new List<PjFeature>();

					// Created once per configuration; each tuple pairs a raw file name with its
					// child property on PjQuanResult.
					if (_currConfig.AreaAccessors == null) _currConfig.AreaAccessors = files.Select(q => new Tuple<string, PropertyAccessor<PjQuanResult>>(q, CreateChildProperty(q))).ToList();
					if (_currConfig.IdAccessors == null) _currConfig.IdAccessors = files.Select(q => new Tuple<string, PropertyAccessor<PjQuanResult>>(q, CreateBooleanChildProperty(q))).ToList();
					if (_currConfig.ConfAccessors == null) _currConfig.ConfAccessors = files.Select(q => new Tuple<string, PropertyAccessor<PjQuanResult>>(q, CreateConfChildProperty(q))).ToList();


					// Score Components
					if (_currConfig.ForwardScoreComponentCache == null)
					{
						// One child property per score component on PjFeature, each wrapped in a
						// value collection that is filled per feature and flushed after insertion.
						var dicFScoreComponents = _currConfig.ScoreComponents.ToDictionary(q => q, component => CreateChildProperty<PjFeature>(component.Name, component.Guid, true));
						_currConfig.ForwardScoreComponentCache = dicFScoreComponents.ToDictionary(q => q.Key,
							f => new EntityPropertyValues<PjFeature>(EntityDataService, f.Value));
					}

					SendDebugMessage("Creating items");
					foreach (var si in searchItems)
					{
						try
						{
							// This id is also stored as QuanId on each feature row, linking the
							// features to their quantification row.
							var quanId = EntityDataService.NextId<PjQuanResult>();
							// mz and PeptideId come from the first peak, so an item with no peaks
							// throws here and is skipped as a whole.
							var quanResult = new PjQuanResult
							{
								charge = si.Charge,
								Id = quanId,
								mz = si.GetPeaks().First().MassOverCharge,
								Sequence = si.Sequence,
								PeptideId = si.GetPeaks().First().PeptideId,
								PeptideIds = string.Join(";", si.GetPeaks().Select(q => q.PeptideId)),
								SearchName = si.SearchName,
								Modification = string.Join(", ", si.Modifications)
							};

							// With match between runs off, the areas that leave out MBR-derived
							// values are used.
							var areas = MatchBetweenRuns.Value ? si.GetAreas() : si.GetAreasWoMbr();
							// Files absent from the area map get 0, so every per-file column holds
							// a value.
							foreach (var property in _currConfig.AreaAccessors)
							{
								if (areas.ContainsKey(property.Item1))
								{
									property.Item2.SetValue(quanResult, areas[property.Item1]);
								}
								else
								{
									property.Item2.SetValue(quanResult, 0);
								}
							}

							foreach (var property in _currConfig.IdAccessors)
							{
								// Sums the PeptideIds of this file's peaks; a sum of 0 or less
								// counts as MBR. Example: no peaks gives 0, so "MBR"; ids 0 and 12
								// give 12, so "MS/MS".
								if (si.GetPeaks().Where(q => q.SpectrumFile.Equals(property.Item1)).Sum(q => q.PeptideId) <= 0)
								{
									property.Item2.SetValue(quanResult, "MBR");
								}
								else
								{
									property.Item2.SetValue(quanResult, "MS/MS");
								}
							}

							// Added before the features are built, so the row is kept even if
							// every feature of the item fails.
							features.Add(quanResult);
							foreach (var fkvp in si.Features)
							{
								try
								{
									var rawfile = fkvp.Key;
									var feature = fkvp.Value;
									var apex = feature.ApexC12;
									var featureId = EntityDataService.NextId<PjFeature>();

									// Without match between runs, features not identified by MS/MS
									// are stored with area 0.
									if (!MatchBetweenRuns.Value && (feature.IdSource != "MS/MS"))
										apex.Area = 0;
									// The m/z window is MzC12 minus and plus what CalculatePpm
									// returns for MzC12 and the mass tolerance; a NaN apex time is
									// stored as 0, and intensities and times are Base64-encoded
									// lists.
									var apqFeature = new PjFeature
									{
										charge = si.Charge,
										Id = featureId,
										mz = feature.MzC12,
										MinMz = feature.MzC12 - GARSANO.Peakjuggler.Utils.FileTypes.Static.CalculatePpm(feature.MzC12, MassTolerance.Value.Tolerance),
										MaxMz = feature.MzC12 + GARSANO.Peakjuggler.Utils.FileTypes.Static.CalculatePpm(feature.MzC12, MassTolerance.Value.Tolerance),
										Sequence = si.Sequence,
										PeptideIds = string.Join(";", si.GetPeaks().Select(q => q.PeptideId)),
										SearchName = si.SearchName,
										Modification = string.Join(", ", si.Modifications),
										RawFile = Path.GetFileName(rawfile),
										PeakStart = apex.PeakStart,
										PeakEnd = apex.PeakEnd,
										PeakApex = double.IsNaN(apex.ApexRetentionTime) ? 0 : apex.ApexRetentionTime,
										Area = apex.Area,
										SpectrumFileID = dicFileNrCache[rawfile],
										IdentifiedBy = feature.IdSource,
										Reason = apex.Reason,
										TheoreticalMass = feature.TheoreticalMass,
										QuanId = quanId,
										Intensities = Encoding.Base64Encode(apex.Peaks2D.Select(q => q.Intensity).ToList()),
										Times = Encoding.Base64Encode(apex.Peaks2D.Select(q => q.Time).ToList()),
										Score = feature.Score
									};

									// The peak lists are cleared once encoded, since the row holds
									// their encoded copies.
									feature.ApexC12.Peaks2D?.Clear();
									feature.ApexC12.SmoothenedPeaks?.Clear();
									// A feature with null SmoothenedPeaks is left out of the
									// feature rows, the score components and the PSM areas,
									// although it already took an id.
									if (feature.ApexC12.SmoothenedPeaks == null) continue;

									// add feature to list
									apqFeatures.Add(apqFeature);
									try
									{
										// A component missing from the feature's ScoreComponents
										// throws; the feature row stays, but the remaining
										// components for it are skipped.
										foreach (var component in _currConfig.ScoreComponents)
										{
											_currConfig.ForwardScoreComponentCache[component].Add(apqFeature, new object[] { feature.ScoreComponents[component] });
										}
									}
									catch (Exception ex)
									{
										SendDebugMessage($"{ex.Message} happended while adding score components");
									}

									foreach (var psm in feature.PsmIds)
									{
										// A PSM shared by several features keeps the area of the
										// last one processed.
										if (id.ContainsKey(psm))
										{
											SendDebugMessage($"PSM {psm} already has an area: {id[psm]}. New area is {feature.ApexC12.Area}");
											id[psm] = feature.ApexC12.Area;
										}
										else
										{
											id.Add(psm, feature.ApexC12.Area);
										}
									}
								}
								catch (Exception ex)
								{
									SendWarningMessage($"Error writing Feature {si.SearchName}, {fkvp.Key}");
									SendInfoMessage(ex.Message + "\n" + ex.StackTrace);
									if (ex.InnerException != null) SendInfoMessage(ex.InnerException.Message + "\n" + ex.InnerException.StackTrace);
								}

							}
						}
						catch (Exception ex)
						{
							SendWarningMessage($"Error writing SearchItem {si.SearchName}");
							SendInfoMessage(ex.Message + "\n" + ex.StackTrace);
							if (ex.InnerException != null) SendInfoMessage(ex.InnerException.Message + "\n" + ex.InnerException.StackTrace);
						}
					}

					// Get-or-create with a fixed Guid, so every batch writes to the same PSM
					// column.
					var data =
						ProcessingServices.CustomDataService.GetOrCreateCustomDataField(workflow.ID,
							new Guid("34DCD022-EF81-4EC7-BFD3-DB8567A8526A"),
							"Peakjuggler Area", ProcessingNodeNumber, -1,
							CustomDataTarget.PeptideSpectrumMatch, CustomDataType.Double, CustomDataAccessMode.ReadWrite,
							DataVisibility.Visible, default(GroupVisibility), null, default(PlotType), null, "0.00e+0", null, 1.0);

					ProcessingServices.CustomDataService.WriteDouble(data, id);

					SendTemporaryMessage("Writing forward features");

					// Quantification rows and feature rows are inserted first; the score component
					// values are updated afterwards against those inserted rows.
					EntityDataService.InsertItems(features);
					EntityDataService.InsertItems(apqFeatures);
					try
					{
						SendTemporaryMessage("Add Score Components");
						foreach (var data2 in _currConfig.ForwardScoreComponentCache.Values)
						{
							EntityDataService.UpdateItems(data2);
							// Cleared so the next batch does not write these values again.
							data2.Clear();
						}
					}
					catch (Exception ex)
					{
						SendWarningMessage("Unable to write Score Components. Most likely a value is NaN");
						SendInfoMessage(ex.Message + "\n" + ex.StackTrace);
						if (ex.InnerException != null) SendInfoMessage(ex.InnerException.Message + "\n" + ex.InnerException.StackTrace);
					}

					// The caller's list is disposed and emptied here, so the items cannot be used
					// after export.
					foreach (var searchItem in searchItems)
					{
						searchItem.Dispose();
					}

					searchItems.Clear();
					features.Clear();
					apqFeatures.Clear();
					id.Clear();
				}
				else
				{
					// The decoy path writes no quantification rows and no PSM areas, and never
					// zeroes areas for match between runs.
					if (!EntityDataService.ContainsEntity<PjDecoyFeature>())
					{
						EntityDataService.RegisterEntity<PjDecoyFeature>(ProcessingNodeNumber);
						EntityDataService.CreateIndex<PjDecoyFeature>();
					}

					// Score Components
					if (_currConfig.DecoyScoreComponentCache == null)
					{
						var dicFScoreComponents = _currConfig.ScoreComponents.ToDictionary(q => q, component => CreateChildProperty<PjDecoyFeature>(component.Name, component.Guid, true));
						_currConfig.DecoyScoreComponentCache = dicFScoreComponents.ToDictionary(q => q.Key,
							f => new EntityPropertyValues<PjDecoyFeature>(EntityDataService, f.Value));
					}

					var decoyFeatures = new List<PjDecoyFeature>();

					foreach (var si in searchItems)
					{
						try
						{
							// No per-feature catch: a failing feature drops the rest of that
							// item's features, while those already added stay in the list.
							foreach (var fkvp in si.Features)
							{
								var rawfile = fkvp.Key;
								var feature = fkvp.Value;

								var apex = feature.ApexC12;
								var id = EntityDataService.NextId<PjDecoyFeature>();

								var decoyFeature = new PjDecoyFeature
								{
									charge = si.Charge,
									Id = id,
									mz = feature.MzC12,
									Sequence = si.Sequence,
									PeptideIds = string.Join(";", si.GetPeaks().Select(q => q.PeptideId)),
									SearchName = si.SearchName,
									Modification = string.Join(", ", si.Modifications),
									RawFile = Path.GetFileName(rawfile),
									PeakStart = apex.PeakStart,
									PeakEnd = apex.PeakEnd,
									PeakApex = double.IsNaN(apex.ApexRetentionTime) ? 0 : apex.ApexRetentionTime,
									Area = apex.Area,
									SpectrumFileID = dicFileNrCache[rawfile],
									IdentifiedBy = feature.IdSource,
									Reason = apex.Reason,
									TheoreticalMass = feature.TheoreticalMass,
									Intensities = Encoding.Base64Encode(apex.Peaks2D.Select(q => q.Intensity).ToList()),
									Times = Encoding.Base64Encode(apex.Peaks2D.Select(q => q.Time).ToList()),
									Score = feature.Score
								};

								// add feature to list
								decoyFeatures.Add(decoyFeature);
								foreach (var component in _currConfig.ScoreComponents)
								{
									_currConfig.DecoyScoreComponentCache[component].Add(decoyFeature, new object[] { feature.ScoreComponents[component] });
								}
							}
						}
						catch (Exception ex)
						{
							SendWarningMessage($"Error writing decoy Feature {si.SearchName}");
							SendInfoMessage(ex.Message + "\n" + ex.StackTrace);
							if (ex.InnerException != null) SendInfoMessage(ex.InnerException.Message + "\n" + ex.InnerException.StackTrace);
						}

					}

					SendTemporaryMessage("Writing decoy features");
					EntityDataService.InsertItems(decoyFeatures);

					// Items are disposed before the score components are flushed; their values
					// have already been copied into the cache.
					foreach (var searchItem in searchItems)
					{
						searchItem.Dispose();
					}

					searchItems.Clear();
					decoyFeatures.Clear();
					try
					{
						SendTemporaryMessage("Add Score Components");
						foreach (var data2 in _currConfig.DecoyScoreComponentCache.Values)
						{
							EntityDataService.UpdateItems(data2);
							data2.Clear();
						}
					}
					catch (Exception ex)
					{
						SendWarningMessage("Unable to write Score Components. Most likely a value is NaN");
						SendInfoMessage(ex.Message + "\n" + ex.StackTrace);
						if (ex.InnerException != null) SendInfoMessage(ex.InnerException.Message + "\n" + ex.InnerException.StackTrace);
					}
				}

				// Runs after either branch, so alignment is written on every successful export
				// call.
				WriteAlignment();

				// Forces a collection after the large feature lists and search items have been
				// released.
				GC.Collect();

				SendTemporaryMessage("Finished exporting");
			}
			catch (Exception ex)
			{
				SendWarningMessage("Error on writing elements");
				SendDebugMessage($"{ex.Message}\n{ex.StackTrace}");
				if (ex.InnerException != null)
				{
					SendDebugMessage($"{ex.InnerException.Message}\n{ex.InnerException.StackTrace}");
				}
			}
		}
	}
}
