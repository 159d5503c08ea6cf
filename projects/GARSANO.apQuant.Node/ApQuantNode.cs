/*
 * Proteome Discoverer processing node for label-free quantification. It takes spectrum files,
 * PSMs, crosslink MS2 scans and CSMs from its parent nodes and hands them to an ApQuantCore.
 * Configurations and cores sit in static dictionaries keyed by the workflow's result file name, so
 * node instances working on the same result file share one Configuration and one core.
 * OnResultsSent fills the current Configuration with spectrum files and builds the core from the
 * parameter fields. ReadAndProcessSpectra then waits for a single-instance barrier, processes
 * target PSMs and afterwards crosslinks, stores two consensus flags and fires the finished event.
 * Cleanup is always allowed when it ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Hlxl.tables;
using GARSANO.apQuant.Core;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Quantifier;
using GARSANO.apQuant.Utils.FileTypes;
using GARSANO.apQuant.Utils.Xic;
using Thermo.Magellan.BL.DomainObjects;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Processing.Workflows;
using Thermo.Magellan.Proteomics;
using Thermo.PD.EntityDataFramework;

namespace GARSANO.apQuant.Node
{

	[ProcessingNode(
		"1AAF1E87-9A83-4B90-AD37-4C0F2D7DA8A6",
		Category = "Feature Detection & Quantification",
		MainVersion = 1,
		MinorVersion = 1,
		DisplayName = "GARSANO-apQuant",
		Description = "label-free quantification")]
	[ProcessingNodeAppearance(
		ImageSmallSource = "aq_16.png",
		ImageLargeSource = "aq_32.png")]
	[ConnectionPointDataContract(
		"IncomingIdentifications",
		"http://thermo.magellan.com/owl/DataTypes/Psms",
		// ReSharper disable once StringLiteralTypo
		DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/ScoredWithSiteLocalizationProbability" }
		)]
	[ConnectionPointDataContract(
		"IncomingCrosslinkMs2Scans",
		"UBC.Crosslinking.Crosslinks.Ms2Scans",
		DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Validated" }
		)]
	[ConnectionPointDataContract(
		"IncomingCSMIdentifications",
		"Thermo.PD.EntityDataFramework.CrosslinkSpectrumMatch"
		)]
	[ConnectionPointDataContract(
		"IncomingSpectrumFiles",
		"http://thermo.magellan.com/owl/DataTypes/SpectrumFiles"
		)]
	public partial class ApQuantNode : ProcessingNode, IResultsSink<IList<SpectrumFile>>, IResultsObserver, IMessageBroker
	{
		// Parsed to text with ValueToString and passed to the core as the PSM confidence level
		// when the core is first built.
		[EnumParameter(Category = "1. PSM Search Parameters", SubCategory = "Search Engine Related",
			DisplayName = "PSM Confidence Level",
			Description = "The minimum confidence level a PSM has to have to be included in the search" +
			              "\n\nPlease cite Verlinden et al (JPR 2018, DOI: 10.1021/acs.jproteome.8b00113)",
			UnderlyingType = typeof(MatchConfidence), IsMultiSelect = false,
			DefaultValue = "High", Position = 1)]
		// ReSharper disable once InconsistentNaming
		public EnumParameter ConfidenceLevel;

		[IntegerParameter(Category = "1. PSM Search Parameters", MinimumValue = "1", MaximumValue = "100", DefaultValue = "7", ValueRequired = true,
			Description = "Minimal sequence length to calculate an intensity", DisplayName = "Minimum Sequence Length", Position = 2)]
		public IntegerParameter MinSequenceLength;

		// Lists the score names the upstream peptide filter offers, so the user can only choose a
		// score that exists.
		[DynamicSelectionParameter(typeof(string),
			Category = "1. PSM Search Parameters",
			DataDescriptor = "PeptideFilter/PeptideScoreName",
			Description = "PSMs having a score with the specified name that is worse than the specified threshold will be excluded.",
			DisplayName = "Score Name", Position = 3, ValueRequired = true)]
		public SelectionParameter<string> PeptideScoreName;

		// Held as a string rather than a number. OnResultsSent parses it, and if parsing fails the
		// node falls back to the last parsed value, or to negative infinity on first use.
		[StringParameter(Category = "1. PSM Search Parameters", DefaultValue = "70",
			Description = "Minimum Score to calculate areas for a peptide. This depends highly on your search engine! The default score is for MSAmanda",
			DisplayName = "Minimum Score",
			Position = 4)]
		public StringParameter MinScoreParameter;

		[IntegerParameter(Category = "1. PSM Search Parameters", MinimumValue = "1", MaximumValue = "100", DefaultValue = "1", ValueRequired = true,
			Position = 5, Description = "The Search Engine Rank used for searching", DisplayName = "Search Engine Rank")]
		public IntegerParameter SearchEngineRank;

		// Only the Tolerance part of this value goes into the core settings; the unit is fixed to
		// ppm by the Subset.
		[MassToleranceParameter(Category = "1. PSM Search Parameters", MinimumValue = "0.0001", MaximumValue = "1000", DefaultValue = "5 ppm", ValueRequired = true,
			Position = 6, Subset = "ppm", Description = "Tolerance value for the search (in ppm)", DisplayName = "Mass Tolerance")]
		public MassToleranceParameter MassTolerance;

		[BooleanParameter(Category = "2. Integration Parameters", ValueRequired = false, DefaultValue = "false",
			IsAdvanced = true, DisplayName = "Export peak3d", Description = "Export peak3d object.", IsHidden = true)]
		public BooleanParameter ExportPeak3d;

		[DoubleParameter(Category = "2. Integration Parameters", MinimumValue = "0", MaximumValue = "100", DefaultValue = ".5", ValueRequired = true,
			Position = 6,
			Description = "Tolerance value (in min). Determines how much a matched time can be off from a peak.",
			DisplayName = "Retention Time Tolerance")]
		public DoubleParameter RetentionTimeTolerance;

		[IntegerParameter(Category = "2. Integration Parameters", MinimumValue = "0", MaximumValue = "5", DefaultValue = "2", ValueRequired = true,
			Position = 7, Description = "Number of MS1 Spectra without the correct mass to allow for area integration", DisplayName = "Missing Peaks")]
		public IntegerParameter MissingPeaks;

		[BooleanParameter(Category = "2. Integration Parameters", ValueRequired = true, DefaultValue = "true", IsHidden = true,
			DisplayName = "Use Charge for XIC", Description = "Use the charge information of the centroids for the creation of the XIC. If set to false, the area will be calculated on the profile points. This is faster but can result in false identifications with MBR.")]
		public BooleanParameter UseChargeInfo;

		[BooleanParameter(Category = "2. Integration Parameters", ValueRequired = true, DefaultValue = "false", DisplayName = "Use Median for Peak",
			Description = "Use the median of all PSM RTs to start peak integration. If set to no, the most intense peak is chosen", IsAdvanced = true, IsHidden = true)]
		public BooleanParameter UseMedian;

		[BooleanParameter(Category = "2. Integration Parameters", ValueRequired = true, DefaultValue = "false", DisplayName = "Use Smoothening for Area",
			Description = "Use the smoothened values for area integration. If set to false, the area will be calculated on the profile points.", IsHidden = true,
			IsAdvanced = true)]
		public BooleanParameter UseSmoothenedValues;

		[BooleanParameter(Category = "2. Integration Parameters", DefaultValue = "true", DisplayName = "RT Correction", Position = 5,
			ValueRequired = false)]
		public BooleanParameter RtCorrection;

		[StringSelectionParameter(Category = "2. Integration Parameters", DisplayName = "Method to use", SelectionValues = new[] { "Rlm", "Polynom", "Loess" },
				IsMultiSelect = false, IsAdvanced = true, IsHidden = true, DefaultValue = "Rlm")]
		public SimpleSelectionParameter<string> AlignmentMethodParameter;

		[BooleanParameter(Category = "2. Integration Parameters", DefaultValue = "false", DisplayName = "Use Deisotoping",
			Description = "Deisotope the spectra. This improves the quality of the peaks at the cost of runtime", IsAdvanced = true, Position = 3)]
		public BooleanParameter UseDeisotoping;

		[DoubleParameter(Category = "2. Integration Parameters", DefaultValue = "0.005", MinimumValue = "0", MaximumValue = "5",
			DisplayName = "Tolerance for deisotoping (in Da)", Description = "Tolerance for deisotoping",
			IsAdvanced = true, Position = 4)]
		public DoubleParameter DeisotopingTolerance;
		
		[DoubleParameter(Category = "2. Integration Parameters", DefaultValue = ".15", MinimumValue = "0", MaximumValue = "10", IsAdvanced = true,
			Description = "Minimum timespan a peak needs to be used", DisplayName = "Minimum Width for Peak (in min)", ValueRequired = true, Position = 8)]
		public DoubleParameter MinimumPeakTime;

		[DoubleParameter(Category = "2. Integration Parameters", DefaultValue = "1e4", IsAdvanced = true,
			Description = "All signals below this value are treated as non existent", DisplayName = "Noise Level", ValueRequired = true, Position = 9)]
		public DoubleParameter NoiseLevel;

		[BooleanParameter(Category = "2. Integration Parameters", DefaultValue = "true", IsAdvanced = true,
			Description = "Use LOESS for smoothing instead of Savizky-Golay. This is recommended", DisplayName = "LOESS Smoothing", ValueRequired = true, Position = 1)]
		public BooleanParameter LoessSmoothing;

		[DoubleParameter(Category = "2. Integration Parameters", DefaultValue = "0.2", IsAdvanced = true,
			Description = "How wide should the window be for loess smoothing", MinimumValue = "0.0001", MaximumValue = "10",
			DisplayName = "LOESS window size (in min)", ValueRequired = true, Position = 2)]
		public DoubleParameter LoessWindowSize;

		[BooleanParameter(Category = "2. Integration Parameters", DefaultValue = "true", ValueRequired = true,
			Description = "Should match between runs be performed", DisplayName = "Match Between Runs", IsHidden = false, Position = 0)]
		public BooleanParameter MatchBetweenRuns;

		[DoubleParameter(Category = "2. Integration Parameters", DefaultValue = "5", IsAdvanced = true,
			Description = "All signals below the percentage value of the maximum intensity are treated as non existent", MinimumValue = "0",
			MaximumValue = "10", DisplayName = "Noise Level Percentage", ValueRequired = true, Position = 10)]
		public DoubleParameter PercentageCutoff;

		[BooleanParameter(Category = "2. Integration Parameters", DefaultValue = "true", ValueRequired = true,
			Description = "If the FWHM should be calculated using interpolation between peaks", DisplayName = "FWHM Interpolation", IsHidden = false, Position = 11)]
		public BooleanParameter FWHMInterpolation;

		[DoubleParameter(Category = "2. Integration Parameters", DefaultValue = "0.5", IsAdvanced = true,
			Description = "Custom Peak Width Intensity", MinimumValue = "0", MaximumValue = "1",
			DisplayName = "Custom Peak Width Intensity", ValueRequired = true, Position = 12)]
		public DoubleParameter CustomPeakWidthIntensity;

		[IntegerParameter(Category = "2. Integration Parameters", DefaultValue = "5", ValueRequired = true,
			Description = "How many datapoints to the left and right should be checked for peak integration", DisplayName = "Number of checked peaks", IsHidden = false, Position = 12)]
		public IntegerParameter NumberCheckedPeaks;

		[StringParameter(Category = "3. PhosphoRS/ptmRS Settings", IsAdvanced = true, DefaultValue = "ptmRS: Best Site Probabilities", ValueRequired = true,
			DisplayName = "PhosphoRS Column Name",
			Description = "Name of the PhosphoRS/ptmRS/anyPTM column where the site probabilities are found in. If the given name is not found, the node searches whether a column with 'Best Site Probabilities' is available and uses this one")]
		public StringParameter SiteProbabilityColumnName;

		[DoubleParameter(Category = "3. PhosphoRS/ptmRS Settings", DefaultValue = "75",
			MinimumValue = "0.0", MaximumValue = "100", ValueRequired = true, DisplayName = "Probability Threshold",
			Description = "Probability Threshold to consider a Modification as fixed")]
		public DoubleParameter ProbabilityThreshold;

		[DoubleParameter(Category = "3. General Parameters", IsAdvanced = true, MinimumValue = "1", MaximumValue = "100", DefaultValue = "10",
			ValueRequired = true, Description = "Time Window for Raw File chunking", DisplayName = "Chunking Window", IsHidden = true)]
		public DoubleParameter ReadingWindow;

		// Hidden from the user; the thread count given to the core comes from WorkingThreads, not
		// from this field.
		[IntegerParameter(Category = "4. Performance Parameters", IsAdvanced = true, MinimumValue = "1", MaximumValue = "48", DefaultValue = "2", ValueRequired = true,
			Description = "Number of Processes/Threads to use",
			DisplayName = "Nuber of Processes", IsHidden = true)]
		public IntegerParameter NumberOfCores;

		[IntegerParameter(Category = "4. Performance Parameters", DefaultValue = "1000", MinimumValue = "1", MaximumValue = "1000000",
			DisplayName = "Workpackage size", Position = 4, Description = "Number of Spectra calculated in parallel. A too high number will result in full RAM", IsAdvanced = true)]
		public IntegerParameter MaxItemsInQueue;

		// Zero is replaced in OnResultsSent by a value based on the processor count. That value is
		// written back into this parameter, so later runs no longer see zero.
		[IntegerParameter(Category = "4. Performance Parameters", DefaultValue = "0", MinimumValue = "0",
			MaximumValue = "100", DisplayName = "Thread count", Description = "Number of threads calculating in parallel, 0 to determine it automatically", Position = 3, IsAdvanced = true)]
		public IntegerParameter WorkingThreads;

		[DoubleParameter(Category = "5. Confidence Parameters", DisplayName = "Replacement Value",
			Description = "Replacement value for infinities in score components.",
			DefaultValue = "5", MinimumValue = "0", MaximumValue = "100", IsAdvanced = true)]
		public DoubleParameter ScoreReplacementValue;

		[EnumParameter(Category = "6. Crosslink Search Parameters", SubCategory = "Search Engine Related",
			DisplayName = "CSM Confidence Level",
			Description = "The minimum confidence level a CSM has to have to be included in the search",
			UnderlyingType = typeof(MatchConfidence), IsMultiSelect = false,
			DefaultValue = "High", Position = 1)]
		// ReSharper disable once InconsistentNaming
		public EnumParameter CrosslinkConfidenceLevel;

		// Empty by default, unlike the PSM minimum score, so crosslink score filtering starts
		// without a preset threshold.
		[StringParameter(Category = "6. Crosslink Search Parameters", DefaultValue = "",
			Description = "Minimum Score to calculate areas for a Crosslinks. This depends highly on your search engine! The default score is for MSAnnika",
			DisplayName = "Minimum Score",
			Position = 2)]
		public StringParameter CrosslinkMinScoreParameter;

		[MassToleranceParameter(Category = "6. Crosslink Search Parameters", MinimumValue = "0.0001", MaximumValue = "1000", DefaultValue = "5 ppm", ValueRequired = true,
			Position = 5, Subset = "ppm", Description = "Tolerance value for the search (in ppm)", DisplayName = "Mass Tolerance")]
		public MassToleranceParameter CrosslinkMassTolerance;


		// Static and keyed by the result file name, so every node instance in the process that
		// writes to the same result file gets the same Configuration.
		private static Dictionary<string, Configuration> _configurations;
		// One ApQuantCore per result file, also shared across node instances. It is built the
		// first time spectrum files arrive for that file.
		private static Dictionary<string, ApQuantCore> _instances;
		// Set again at the start of OnResultsSent and of ReadAndProcessSpectra from the static
		// dictionary, so it always points to the entry for the workflow that is running.
		private Configuration _currConfig;
		private ApQuantCore _currCore;
		// Decides whether crosslink processing runs after target PSM processing, and is stored as
		// the "hasCsMs" consensus flag.
		private bool _hasCsMs;
		private bool _isDoingWork;

		// Thirteen score component names, split on commas into separate entries.
		private string[] scoreComponentsToUse = "DeltaT1,DeltaT2,DeltaM1,DeltaM2,RMSD,F1,F2,F3,F4,distF,N/S,FWHM,triggInt"
			.Split(',');

		// Keeps the last minimum score that was resolved. It is the fallback when the minimum
		// score text cannot be parsed.
		double _minScore = Double.NegativeInfinity;
		// One entry per parent node Guid, all false at first; filled in OnNodeInitialized.
		private readonly Dictionary<Guid, bool> _hasNode = new Dictionary<Guid, bool>();
		private readonly HashSet<int> _clusteringNodeNumber = new HashSet<int>();
		// If this set is empty, target PSM processing is skipped and the "hasSearchNodes" flag is
		// stored as false.
		private readonly HashSet<ProcessingNodeInfo> _searchNodes = new HashSet<ProcessingNodeInfo>();
		// Target and decoy items are kept in separate blocking collections, for finished and for
		// calculated items, so the two streams never mix.
		private BlockingCollection<SearchItem> _finishedItems = new BlockingCollection<SearchItem>();
		private BlockingCollection<SearchItem> _finishedDecoyItems = new BlockingCollection<SearchItem>();
		private BlockingCollection<SearchItem> _calculatedItems = new BlockingCollection<SearchItem>();
		private BlockingCollection<SearchItem> _calculatedDecoyItems = new BlockingCollection<SearchItem>();
		private object msgLock = new object();

		// The static dictionaries are created only by the first instance. Later instances reuse
		// them, which is how state for one result file survives across node instances.
		public ApQuantNode()
		{
			if (_configurations == null)
			{
				_configurations = new Dictionary<string, Configuration>();
			}
			if (_instances == null)
			{
				_instances = new Dictionary<string, ApQuantCore>();
			}
		}
		// At least two parent nodes are required. The check runs outside the try block, so that
		// exception reaches the framework. Errors inside the try, including a duplicate parent
		// Guid in _hasNode.Add, are only logged.
		public override void OnNodeInitialized()
		{
			if (ProcessingNodeInfo.ParentNodes.Count() < 2)
			{
				throw new Exception("ApQuant needs at least a connection to a normal validator or a crosslink validator to function properly!");
			}
			try
			{
				base.OnNodeInitialized();
				foreach (var pni in ProcessingNodeInfo.ParentNodes)
				{
					_hasNode.Add(pni.Guid, false);
				}
			}
			catch (Exception ex)
			{
				SendAndLogErrorMessage("Could not initialize apQuant", true);
				SendAndLogVerboseMessage(ex.Message, true);
				SendAndLogVerboseMessage(ex.StackTrace, true);
			}
		}

		// Runs when spectrum files arrive. It finds or creates the Configuration and core for the
		// current result file. Only the first call for a result file builds the core, so later
		// parameter changes do not reach an existing core.
		public void OnResultsSent(IProcessingNode sender, IList<SpectrumFile> result)
		{
			// ReSharper disable once AssignNullToNotNullAttribute
			var wf = ProcessingServices.CurrentWorkflow.GetWorkflow();
			if (_configurations.ContainsKey(wf.ResultFileName))
			{
				_currConfig = _configurations[wf.ResultFileName];
			}
			else
			{
				_currConfig = new Configuration();
				_configurations.Add(wf.ResultFileName, _currConfig);
			}

			if (_instances.ContainsKey(wf.ResultFileName))
			{
				_currCore = _instances[wf.ResultFileName];
			}
			else
			{
				var settings = new ApQuantSettings();
				// The core learns its spectrum file IDs only from this first batch; files from
				// later calls go into the Configuration alone.
				settings.SpectrumFileIds.AddRange(result.Select(q => q.ID));
				// Output goes next to the result file and is named after it without its extension.
				// For example, a result file C:\data\run.pdResult gives the directory C:\data and
				// the name run.
				settings.WorkingDirectory = Path.GetDirectoryName(wf.ResultFileName);
				settings.Name = Path.GetFileNameWithoutExtension(wf.ResultFileName);
				settings.MassTolerance = MassTolerance.Value.Tolerance;
				settings.ConfidenceLevel = ConfidenceLevel.ValueToString();
				settings.MatchBetweenRuns = MatchBetweenRuns.Value;
				settings.RtCorrection = RtCorrection.Value;
				settings.ReadingWindow = ReadingWindow.Value;
				settings.ProbabilityThreshold = ProbabilityThreshold.Value;
				settings.FwhmInterpolation = FWHMInterpolation.Value;
				settings.CustomPeakWidthIntensity = CustomPeakWidthIntensity.Value;
				// Zero means automatic: one core is left free when there are several. For example,
				// 8 processors give 7 threads, while a single processor gives 1.
				if (WorkingThreads.Value == 0)
				{
					WorkingThreads.Value = Environment.ProcessorCount > 1
						? Environment.ProcessorCount - 1
						: Environment.ProcessorCount;
				}
				settings.NumberOfThreads = WorkingThreads.Value;

				// Parsed with the current culture's number format. An empty or unparsable value
				// keeps the previous _minScore, and that is negative infinity the first time.
				settings.MinScore = Double.TryParse(MinScoreParameter.Value, out var ms) ? ms : _minScore;
				_minScore = settings.MinScore;

				settings.UseSmoothenedValues = UseSmoothenedValues.Value;
				settings.UseMedian = UseMedian.Value;
				settings.PeakParams = new PeakParameters()
				{
					LoessFactor = LoessWindowSize.Value,
					LoessSmoothing = LoessSmoothing.Value,
					MaxMissedPeaks = MissingPeaks.Value,
					RtTolerance = RetentionTimeTolerance.Value,
					MinTime = MinimumPeakTime.Value,
					MinIntensity = NoiseLevel.Value,
					PercentageCutoff = PercentageCutoff.Value,
					NumberOfCheckedPeaks = NumberCheckedPeaks.Value
				};
				_currCore = new ApQuantCore(this, settings);
				_instances.Add(wf.ResultFileName, _currCore);
			}

			// AllSpectrumFilesReceived is set only when the batch holds at least one file; an
			// empty batch leaves the flag unchanged.
			foreach (var f in result)
			{
				_currConfig.SpectrumFiles.Add(f);
				_currConfig.AllSpectrumFilesReceived = true;
			}
		}

		// Main processing sequence for the current result file. It works on the shared
		// Configuration and the core that OnResultsSent set up.
		private void ReadAndProcessSpectra(IProcessingNode sender)
		{
			var wf = ProcessingServices.CurrentWorkflow.GetWorkflow();
			if (_configurations.ContainsKey(wf.ResultFileName))
			{
				_currConfig = _configurations[wf.ResultFileName];
			}
			else
			{
				_currConfig = new Configuration();
				_configurations.Add(wf.ResultFileName, _currConfig);
			}

			// Only calls from validator or search nodes count as a new iteration; calls from other
			// senders leave the counter unchanged.
			if (IsValidatorNode(sender.ProcessingNodeInfo) || IsSearchNode(sender.ProcessingNodeInfo))
			{
				_currConfig.Iteration++;
			}

				try
			{
				//ACQUIRE LOCK FOR SINGLE RUNNING INSTANCE
				if (!SingleBarrierJustOneInstance.WaitOne(0))
				{
					SendAndLogMessage("Waiting finish of other GARSANO-apQuant instance", true);
					SingleBarrierJustOneInstance.WaitOne();
				}

				var workingStopwatch = Stopwatch.StartNew();

				// Target PSMs are processed first, and only when search nodes were found; the
				// false argument marks a non-crosslink run.
				if (_searchNodes.Any())
				{
					DoProcessing<TargetPeptideSpectrumMatch>(false);
				}

				do
				{


				} while (_isDoingWork);
				// The crosslink source is chosen by entity type. Stored CrosslinkSpectrumMatch
				// entities are used directly; if there are none, the Xlinkx MS2 scan path runs
				// instead.
				if (_hasCsMs)
				{
					if (EntityDataService.ContainsEntity<CrosslinkSpectrumMatch>())
					{
						DoProcessing<CrosslinkSpectrumMatch>(true);
					}
					else
					{
						DoProcessingXlinkx();
					}
				}
				// Written after all processing, so the flags reflect whether target and crosslink
				// work were set up for this run.
				SaveConsensusInfo();

				workingStopwatch.Stop();
				// Hours include whole days, so the hour count is not capped at 23. For example, 1
				// day and 2 hours is reported as 26.
				SendAndLogMessage("GARSANO-apQuant finished in {0}:{1}:{2}", workingStopwatch.Elapsed.Hours + (24 * workingStopwatch.Elapsed.Days), workingStopwatch.Elapsed.Minutes, workingStopwatch.Elapsed.Seconds);
				SendAndLogTotalExecutionTime(workingStopwatch.Elapsed);
				FireProcessingFinishedEvent(new ResultsArguments());
			}
			finally
			{
				// Set in the finally block so that Cleanup can run even when processing throws; it
				// must be set before Cleanup is called.
				_currConfig.AllowCleanup = true;
				Cleanup();
			}
		}

		// Stores two flags as key/value rows for this workflow: whether search nodes existed and
		// whether crosslink data was present.
		private void SaveConsensusInfo()
		{
			// The entity type is registered under this node's number only if it is not already
			// present, so a second run does not register it again.
			if (!EntityDataService.ContainsEntity<KeyValueEntity>())
			{
				EntityDataService.RegisterEntity<KeyValueEntity>(this.ProcessingNodeNumber);
			}

			var kv = new[]
			{
				new KeyValueEntity()
				{
					// Each row gets its own NextId call, so the two rows receive separate IDs.
					WorkflowID = WorkflowID,
					ID = EntityDataService.NextId<KeyValueEntity>(),
					Key  = "hasSearchNodes",
					BoolValue = _searchNodes.Any()
				},
				new KeyValueEntity()
				{
					WorkflowID = WorkflowID,
					ID = EntityDataService.NextId<KeyValueEntity>(),
					Key  = "hasCsMs",
					BoolValue = _hasCsMs
				}
			};
			EntityDataService.InsertItems(kv);
		}

		// Runs crosslink processing on Xlinkx MS2 scan entities. Any failure is logged with a hint
		// and rethrown, keeping its stack trace, so the run still fails.
		private void DoProcessingXlinkx()
		{
			try
			{
				DoProcessing<HlxlMs2Scans>(true);
			}
			catch (Exception e)
			{
				SendAndLogErrorMessage("Exception in DoProcessingXlinkx(). Make sure Xlinkx is installed. [" + e.Message + "]", true);
				throw;
			}
			
		}

		// Logs a start message that includes the assembly file version. If the version lookup
		// throws, the message is logged without it and nothing else happens.
		private void SendAndLogVersion()
		{
			try
			{
				String fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
				var sMessageText =
					$"Start GARSANO-apQuant Version {fileVersion}";
				SendAndLogMessage(sMessageText, true);
			}
			catch (Exception)
			{
				//if no version number is found, then this is happens. But it can be ignored
				var sMessageText = $"Start GARSANO-apQuant";
				SendAndLogMessage(sMessageText, true);
			}
		}
	}
}
