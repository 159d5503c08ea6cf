/*
 * Holds the captured state and predicates that ApQuantNode's LINQ queries and worker delegates use
 * while reading spectrum files, scoring items and aligning retention times. A
 * FileProcessingContext reads one file with an MS1-only filter and hands it to Calc. TraceWorker
 * instances then run ProcessItems over either the target queues or the decoy queues.
 * RetentionAlignmentContext maps peaks from other files onto one target file's retention-time
 * scale. The smaller matcher classes test factor options, fraction adjacency, retention windows
 * and compensation voltage. Several delegates are cached in fields the first time they are needed
 * and reused on later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Utils.FileTypes;
using Thermo.Magellan.BL.DomainObjects;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Processing.Workflows;
using Thermo.Magellan.Services;
using Thermo.Magellan.StudyManagement.DataObjects;
using Peak = GARSANO.apQuant.Utils.FileTypes.Peak;

namespace GARSANO.apQuant.Node
{
	public partial class ApQuantNode : ProcessingNode, IResultsSink<IList<SpectrumFile>>, IResultsObserver, IMessageBroker
	{
		private sealed partial class FilePairScope<T> where T : class
		{
			/// <summary>
			/// Returns two peaks of the item, each filtered and then ordered ascending by a score
			/// selector, taking the first. The first peak uses the spectrum-file filter and the
			/// main-score selector; the second uses this scope's file filter and the weight
			/// selector. First throws InvalidOperationException when no peak passes a filter.
			/// </summary>
			internal Tuple<Peak, Peak> FindBestPeakPair(SearchItem item)
			{
				IEnumerable<Peak> firstPeaks = item.GetPeaks();
				Func<Peak, bool> fileFilter = FileFilter.FilterBySpectrumFileAndScoreAlt;
				// The filter delegate is built once and stored back into FileFilter, so later
				// calls reuse the same instance.
				if (fileFilter == null)
				{
					fileFilter = FileFilter.IsInSpectrumFileAboveCutoff;
					FileFilter.FilterBySpectrumFileAndScoreAlt = fileFilter;
				}
				Peak first = firstPeaks
					.Where(fileFilter)
					.OrderBy(PeakScoreSelectors<T>.PeakScoreSelector ?? (PeakScoreSelectors<T>.PeakScoreSelector = PeakScoreSelectors<T>.Instance.SelectPeakMainScore))
					.First();

				IEnumerable<Peak> secondPeaks = item.GetPeaks();
				// Same lazy caching, but the delegate is kept on this scope and wraps
				// IsInFileAboveCutoff.
				Func<Peak, bool> peakFilter = PeakFilter;
				if (peakFilter == null)
				{
					peakFilter = IsInFileAboveCutoff;
					PeakFilter = peakFilter;
				}
				Peak second = secondPeaks
					.Where(peakFilter)
					.OrderBy(PeakScoreSelectors<T>.PeakScoreSelectorAlt ?? (PeakScoreSelectors<T>.PeakScoreSelectorAlt = PeakScoreSelectors<T>.Instance.SelectPeakMainScoreForWeight))
					.First();

				return Tuple.Create(first, second);
			}

			/// <summary>
			/// The cutoff comparison is inclusive, so with a cutoff of 0.5 a peak scoring exactly
			/// 0.5 in this scope's file passes.
			/// </summary>
			internal bool IsInFileAboveCutoff(Peak peak)
			{
				return peak.SpectrumFileId == SpectrumFileId && peak.MainScore >= FileFilter.CutoffHolder.scoreCutoff;
			}
		}

		/// <summary>
		/// Compares display names by exact, case-sensitive string equality.
		/// </summary>
		private sealed class NodeDisplayFilter<T> where T : class
		{
			public string nodeDisplayName;
			public string scoreDisplayName;

			internal bool MatchesNodeDisplayName(ProcessingNodeInfo node)
			{
				return node.DisplayName == nodeDisplayName;
			}

			internal bool MatchesScoreDisplayName(ProcessingNodeScoreInfo score)
			{
				return score.DisplayName == scoreDisplayName;
			}
		}

		/// <summary>
		/// Settings shared by every file read in one run; ProcessSpectrumFile reads the
		/// file-specific values from here.
		/// </summary>
		private sealed class FileProcessingContext<T> where T : class
		{
			public ApQuantNode Node;
			public bool crosslink;
			public bool persistItems;
			public Factor fractionFactor;
			public Factor groupingFactor;
			public Dictionary<string, int> fileToId;
			public List<SearchItem> items;
			public List<SearchItem> decoyItems;
			public bool useChargeInfo;
			public bool collectC13;
			public Dictionary<int, Tuple<FactorOption, FactorOption>> fileFractionDictionary;
			public Func<FactorValue, bool> FractionFactorMatcher;
			public Func<FactorValue, bool> GroupingFactorMatcher;

			/// <summary>
			/// Writes the collected items, passing along this context's crosslink flag.
			/// </summary>
			internal void WriteItemsPass()
			{
				Node.WriteItems<T>(crosslink);
			}

			internal bool MatchesFractionFactor(FactorValue value)
			{
				return value.Factor.Equals(fractionFactor);
			}

			internal bool MatchesGroupingFactor(FactorValue value)
			{
				return value.Factor.Equals(groupingFactor);
			}

			/// <summary>
			/// Opens a reader, limits it to MS1 spectra and returns the item count from Calc for
			/// logging. If no reader is created, "Finished" is still logged with 0 items. Any
			/// exception, including a path missing from fileToId, is logged and the file is
			/// skipped, so processing of other files goes on.
			/// </summary>
			internal void ProcessSpectrumFile(string file)
			{
				try
				{
					using (IMassSpectrumSource reader = SpectrumFileFactory.Instance.CreateSpectrumFileReader(file))
					{
						int itemCount = 0;
						Node.TrySendAndLogMessage("Started reading file " + Path.GetFileName(file));
						if (reader != null)
						{
							reader.Open(file);
							// The lookup needs the exact path string used as the key; a missing
							// key throws and is handled by the catch below.
							int fileId = fileToId[file];
							SpectrumFilter filter = new SpectrumFilter();
							filter.SetMSOrderFilter(EqualityConditionOperator.Equal, new[] { MSOrderType.MS1 });
							itemCount = Node.Calc<T>(items, decoyItems, fileToId, useChargeInfo, collectC13, persistItems, fileFractionDictionary, fileId, filter, file, reader);
						}
						Node.TrySendAndLogMessage($"Finished reading file {Path.GetFileName(file)} ({itemCount} items)");
					}
				}
				catch (Exception ex)
				{
					// Holding msgLock keeps the three messages for one failed file together
					// relative to other code that takes the same lock. Failures while logging are
					// swallowed, so the catch never throws itself.
					lock (Node.msgLock)
					{
						try
						{
							Node.SendAndLogErrorMessage("Could not fully process file " + Path.GetFileName(file) + ", skipping...", true);
							Node.SendAndLogVerboseMessage(ex.Message, true);
							Node.SendAndLogVerboseMessage(ex.StackTrace, true);
						}
						catch (Exception)
						{
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs ProcessItems for one worker, either on target queues (flag true) or decoy queues
		/// (flag false).
		/// </summary>
		private sealed class TraceWorker<T> where T : class
		{
			public int workerId;
			public FileProcessingContext<T> Context;

			internal void ProcessTargetItems()
			{
				Context.Node.ProcessItems(Context.Node._finishedItems, Context.Node._calculatedItems, Context.persistItems, workerId, true);
			}

			internal void ProcessDecoyItems()
			{
				Context.Node.ProcessItems(Context.Node._finishedDecoyItems, Context.Node._calculatedDecoyItems, Context.persistItems, workerId, false);
			}
		}

		/// <summary>
		/// fileId is the target file; the predicates split peaks into those from that file and
		/// those from others. The paired "Two" members have identical bodies, so either can back
		/// the second set of delegates.
		/// </summary>
		private sealed class RetentionAlignmentContext<T> where T : class
		{
			public int fileId;
			public Dictionary<int, Tuple<FactorOption, FactorOption>> fileFractionDictionary;
			public ApQuantNode Node;
			public Dictionary<string, int> fileToId;
			public Func<Peak, bool> InFileFilter;
			public Func<Peak, bool> OutsideFileFilter;
			public Func<Peak, PeakFactorPair<Peak, Tuple<FactorOption, FactorOption>>> FractionPairSelector;
			public Func<PeakFactorPair<Peak, Tuple<FactorOption, FactorOption>>, double> AlignedRtSelector;
			public Func<Peak, bool> InFileFilterTwo;
			public Func<Peak, bool> OutsideFileFilterTwo;
			public Func<Peak, PeakFactorPair<Peak, Tuple<FactorOption, FactorOption>>> FractionPairSelectorTwo;
			public Func<PeakFactorPair<Peak, Tuple<FactorOption, FactorOption>>, double> AlignedRtSelectorTwo;
			public Func<Peak, double> PeakRtSelector;
			public Func<Peak, double> PeakRtSelectorTwo;
			public Func<Tuple<SearchItem, bool>, bool> ItemFinishedFilter;

			internal bool IsInFile(Peak peak)
			{
				return peak.SpectrumFileId.Equals(fileId);
			}

			internal bool IsOutsideFile(Peak peak)
			{
				return !peak.SpectrumFileId.Equals(fileId);
			}

			internal PeakFactorPair<Peak, Tuple<FactorOption, FactorOption>> PairWithFileFractions(Peak peak)
			{
				// fileFractionDictionary must have an entry for every peak's file; otherwise the
				// lookup throws KeyNotFoundException.
				return new PeakFactorPair<Peak, Tuple<FactorOption, FactorOption>>(peak, fileFractionDictionary[peak.SpectrumFileId]);
			}

			internal double CalcRtToTargetFile(PeakFactorPair<Peak, Tuple<FactorOption, FactorOption>> pair)
			{
				// Converts the peak's retention time from its own file to the target file via the
				// alignment method.
				return Node._currCore.AlignmentMethod.CalcOtherRt(pair.peak.SpectrumFileId, fileId, pair.peak.RetentionTime);
			}

			internal bool MatchesFileId(Peak peak)
			{
				return peak.SpectrumFileId.Equals(fileId);
			}

			internal bool DiffersFromFileId(Peak peak)
			{
				return !peak.SpectrumFileId.Equals(fileId);
			}

			internal PeakFactorPair<Peak, Tuple<FactorOption, FactorOption>> PairWithFileFractionsSecond(Peak peak)
			{
				return new PeakFactorPair<Peak, Tuple<FactorOption, FactorOption>>(peak, fileFractionDictionary[peak.SpectrumFileId]);
			}

			internal double CalcRtToTargetFileSecond(PeakFactorPair<Peak, Tuple<FactorOption, FactorOption>> pair)
			{
				return Node._currCore.AlignmentMethod.CalcOtherRt(pair.peak.SpectrumFileId, fileId, pair.peak.RetentionTime);
			}

			/// <summary>
			/// Peaks from the target file keep their own retention time. For example, a peak from
			/// file 3 at 42.0 with fileId 1 becomes CalcOtherRt(3, 1, 42.0).
			/// </summary>
			internal double GetAlignedRetentionTime(Peak peak)
			{
				if (!peak.SpectrumFileId.Equals(fileId))
				{
					return Node._currCore.AlignmentMethod.CalcOtherRt(peak.SpectrumFileId, fileId, peak.RetentionTime);
				}
				return peak.RetentionTime;
			}

			internal double GetAlignedRetentionTimeCopy(Peak peak)
			{
				if (!peak.SpectrumFileId.Equals(fileId))
				{
					return Node._currCore.AlignmentMethod.CalcOtherRt(peak.SpectrumFileId, fileId, peak.RetentionTime);
				}
				return peak.RetentionTime;
			}

			/// <summary>
			/// An item counts as finished once its Finished count reaches the number of files; with
			/// 4 files it needs Finished &gt;= 4.
			/// </summary>
			internal bool HasAllFilesFinished(Tuple<SearchItem, bool> entry)
			{
				return entry.Item1.Finished >= fileToId.Keys.Count;
			}
		}

		/// <summary>
		/// Holds a factor option pair; a peak's pair matches when its first option equals item1 and
		/// its fraction number is at most one away from item2.
		/// </summary>
		private sealed class FractionPairMatcher<T> where T : class
		{
			public FactorOption item1;
			public FactorOption item2;
			public Func<PeakFactorPair<Peak, Tuple<FactorOption, FactorOption>>, bool> FirstOptionFilter;
			public Func<PeakFactorPair<Peak, Tuple<FactorOption, FactorOption>>, bool> SecondOptionFilter;

			internal bool MatchesFactorAndAdjacentFraction(PeakFactorPair<Peak, Tuple<FactorOption, FactorOption>> pair)
			{
				// Example: item2 "5" accepts fractions "4", "5" and "6" but not "7". int.Parse
				// throws FormatException on a value string that is not numeric.
				return item1 == pair.other.Item1 && Math.Abs(int.Parse(item2.ValueString) - int.Parse(pair.other.Item2.ValueString)) <= 1;
			}

			internal bool MatchesFactorAndAdjacentFractionAlt(PeakFactorPair<Peak, Tuple<FactorOption, FactorOption>> pair)
			{
				return item1 == pair.other.Item1 && Math.Abs(int.Parse(item2.ValueString) - int.Parse(pair.other.Item2.ValueString)) <= 1;
			}
		}

		private sealed class SpectrumRetentionFilter<T> where T : class
		{
			public MassSpectrum spectrum;

			/// <summary>
			/// True when the entry's window ends at or before the spectrum's first retention time.
			/// First throws if the header has no retention times.
			/// </summary>
			internal bool RetentionBeforeSpectrumStart(KeyValuePair<Tuple<SearchItem, bool>, Tuple<double, double>> entry)
			{
				return entry.Value.Item2 <= spectrum.Header.RetentionTimes.First();
			}
		}

		private sealed class RetentionWindowFilter<T> where T : class
		{
			public double RetentionTime;
			public double compV;

			/// <summary>
			/// Both bounds are inclusive: a window of 10.0 to 12.0 accepts a retention time of
			/// 12.0.
			/// </summary>
			internal bool IsWithinRetentionWindow(KeyValuePair<Tuple<SearchItem, bool>, Tuple<double, double>> entry)
			{
				return entry.Value.Item1 <= RetentionTime && entry.Value.Item2 >= RetentionTime;
			}

			internal bool IsWithinCompensationVoltage(Tuple<SearchItem, bool> entry)
			{
				// Uses a strict tolerance below 0.01; -45.0 against -45.005 matches, while a
				// difference of exactly 0.01 does not.
				return Math.Abs(entry.Item1.CompVoltage - compV) < 0.01;
			}
		}
	}
}
