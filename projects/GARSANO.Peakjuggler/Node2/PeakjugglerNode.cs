/*
 * Connects a quantification step into a processing workflow: it receives spectrum file lists and
 * identification (PSM) results from parent nodes and hands them to a PeakjugglerCore for
 * label-free quantification. OnResultsSent looks up or creates a Configuration and a
 * PeakjugglerCore for the current workflow's result file name. On first sight of that name it
 * builds the core's settings from the user parameters declared here. OnParentNodeFinished then
 * finds the Configuration stored under the same name, runs Init and ReadAndProcessSpectra, and in
 * every case runs Cleanup, signals the shared event and fires the finished event. The two static
 * dictionaries hold this state across node instances, keyed by result file name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using GARSANO.apQuant.Core;
using GARSANO.Peakjuggler.Core;
using GARSANO.Peakjuggler.Core.Interfaces;
using GARSANO.Peakjuggler.Utils.FileTypes;
using GARSANO.Peakjuggler.Utils.SpectrumReader;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Data.Constants;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.Proteomics;


namespace GARSANO.Peakjuggler.Node2
{
    [ProcessingNode("1AAF1E87-9A83-4B90-AD37-4C0F2D7DA8A6", Category = "Quantification", DisplayName = "Nova-apQuant", Description = "label-free quantification", MainVersion = 1, MinorVersion = 1)]
    [ProcessingNodeAppearance(ImageSmallSource = "pj_16.png", ImageLargeSource = "pj_32.png")]
    [ConnectionPointDataContract("IncomingIdentifications", "http://thermo.magellan.com/owl/DataTypes/Psms",      
        DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/ScoredWithNativeScore", "http://thermo.magellan.com/owl/DataTypes/WithDecoys" })]
    [ConnectionPointDataContract("IncomingSpectrumFiles", "http://thermo.magellan.com/owl/DataTypes/SpectrumFiles")]

    public partial class PeakjugglerNode :  ProcessingNode, IResultsSink<IList<SpectrumFile>>, IResultsObserver, IMessageBroker
    {
        // Search Paremeters
        [EnumParameter(Category = "1. Search Parameters", SubCategory = "Search Engine Related",
            DisplayName = "PSM Confidence Level",
            Description ="The minimum confidence level a PSM has to have to be included in the search\n\nPlease cite Halvorsen et al (in preparation)",
            UnderlyingType = typeof(MatchConfidence), IsMultiSelect = false, DefaultValue = "High",
            Position = 1)]
        public EnumParameter ConfidenceLevel;

        // Declared as a user parameter but not copied into PeakjugglerSettings in OnResultsSent.
        [IntegerParameter(Category = "1. Search Parameters", MinimumValue = "1", MaximumValue = "100",
            DefaultValue = "7", ValueRequired = true, Description = "Minimal sequence length to calculate an intensity", DisplayName = "Minimum Sequence Length",
            Position = 2)]
        public IntegerParameter MinSequenceLength;

        // Copied as-is into settings.MinScore. The description notes that a suitable value depends
        // on the search engine's score scale.
        [DoubleParameter(Category = "1. Search Parameters", MinimumValue = "-1000", MaximumValue = "1000", DefaultValue = "150",
            ValueRequired = true,
            Description = "Minimum Score to calculate areas for a peptide. This depends highly on your search engine! The default score is for MSAmanda", DisplayName = "Minimum Score",
            Position = 2)]
        public DoubleParameter MinScore;

        // Declared as a user parameter but not copied into PeakjugglerSettings in OnResultsSent.
        [IntegerParameter(Category = "1. Search Parameters", MinimumValue = "1", MaximumValue = "100",
            DefaultValue = "1", ValueRequired = true, Position = 3, Description = "The Search Engine Rank used for searching", DisplayName = "Search Engine Rank")]
        public IntegerParameter SearchEngineRank;

        // Subset restricts the unit to ppm. Only the numeric Tolerance is copied into
        // settings.MassTolerance, so the default "5 ppm" arrives as 5.
        [MassToleranceParameter(Category = "1. Search Parameters", MinimumValue = "0.0001", MaximumValue = "1000", DefaultValue = "5 ppm",
            ValueRequired = true, Position = 5, Subset = "ppm",
            Description = "Tolerance value for the search (in ppm)", DisplayName = "Mass Tolerance")]
        public MassToleranceParameter MassTolerance;


        // Mapping Parameters
        [DoubleParameter(Category = "2. Integration Parameters",
      MinimumValue = "0", MaximumValue = "100", DefaultValue = ".5", ValueRequired = true, Position = 6,
            Description = "Tolerance value (in min). Determines how much a matched time can be off from a peak.", DisplayName = "Retention Time Tolerance")]
        public DoubleParameter RetentionTimeTolerance;

        // Passed to PeakParameters.MaxMissedPeaks. With the default of 2, up to two MS1 spectra
        // lacking the mass are allowed during integration, per the description.
        [IntegerParameter(Category = "2. Integration Parameters", MinimumValue = "0", MaximumValue = "5",
            DefaultValue = "2", ValueRequired = true, Position = 7, Description = "Number of MS1 Spectra without the correct mass to allow for area integration", DisplayName = "Missing Peaks")]
        public IntegerParameter MissingPeaks;

        // Declared as a user parameter but not copied into PeakjugglerSettings in OnResultsSent.
        [BooleanParameter(Category = "2. Integration Parameters",
            ValueRequired = true, DefaultValue = "true", IsHidden = true, DisplayName = "Use Charge for XIC"
            , Description = "Use the charge information of the centroids for the creation of the XIC. If set to false, the area will be calculated on the profile points. This is faster but can result in false identifications with MBR.")]
        public BooleanParameter UseChargeInfo;

        // Copied into settings.UseMedian. False means, per the description, that integration
        // starts from the most intense peak instead of the median PSM retention time.
        [BooleanParameter(Category = "2. Integration Parameters",
            ValueRequired = true, DefaultValue = "false", DisplayName = "Use Median for Peak", IsAdvanced = true, IsHidden = true, Description = "Use the median of all PSM RTs to start peak integration. If set to no, the most intense peak is chosen")]
        public BooleanParameter UseMedian;

        // Copied into settings.UseSmoothenedValues.
        [BooleanParameter(Category = "2. Integration Parameters",
            ValueRequired = true, DefaultValue = "false", DisplayName = "Use Smoothening for Area", IsHidden = true, IsAdvanced = true, Description = "Use the smoothened values for area integration. If set to false, the area will be calculated on the profile points.")]
        public BooleanParameter UseSmoothenedValues;

        // Declared as a user parameter but not copied into PeakjugglerSettings in OnResultsSent.
        [StringParameter(Category = "3. PhosphoRS/ptmRS Settings", IsAdvanced = true, DefaultValue = "ptmRS [4]: Best Site Probabilities",
            ValueRequired = true, Description = "Name of the PhosphoRS/ptmRS/anyPTM column where the site probabilities are found in. If the given name is not found, the node searches whether a column with 'Best Site Probabilities' is available and uses this one", DisplayName = "PhosphoRS Column Name")]
        public StringParameter SiteProbabilityColumnName;

        // Used in two places: copied into settings.ProbabilityThreshold, and written by Init into
        // the static Modification.RelevanceBorder, which applies to every Modification.
        [DoubleParameter(Category = "3. PhosphoRS/ptmRS Settings", DefaultValue = "75", MinimumValue = "0.0", MaximumValue = "100",
            ValueRequired = true, Description = "Probability Threshold to consider a Modification as fixed", DisplayName = "Probability Threshold")]
        public DoubleParameter ProbabilityThreshold;

        // Its value becomes settings.NumberOfThreads. It is separate from WorkingThreads, which is
        // not copied into the settings in OnResultsSent.
        [IntegerParameter(Category = "4. Performance Parameters", IsAdvanced = true,
            MinimumValue = "1", MaximumValue = "48", DefaultValue = "2",
            ValueRequired = true, Description = "Number of Processes/Threads to use", DisplayName = "Nuber of Processes", IsHidden = true)]
        public IntegerParameter NumberOfCores;

        // Copied into settings.ReadingWindow, the time window in minutes used to chunk raw files.
        [DoubleParameter(Category = "3. General Parameters", IsAdvanced = true,
            MinimumValue = "1", MaximumValue = "100", DefaultValue = "10",
            ValueRequired = true, Description = "Time Window for Raw File chunking", DisplayName = "Chunking Window", IsHidden = true)]
        public DoubleParameter ReadingWindow;

        // Copied into settings.RtCorrection.
        [BooleanParameter(Category = "2. Integration Parameters", DefaultValue = "true",
            DisplayName = "RT Correction", Position = 5, ValueRequired = false)]
        public BooleanParameter RtCorrection;

        // Declared as a user parameter but not copied into PeakjugglerSettings in OnResultsSent.
        [StringSelectionParameter(Category = "2. Integration Parameters", DisplayName = "Method to use",
            SelectionValues = new[] { "Rlm", "Polynom", "Loess" },
            IsMultiSelect = false, IsAdvanced = true, IsHidden = true, DefaultValue = "Rlm")]
        public SimpleSelectionParameter<string> AlignmentMethodParameter;

        // Declared as a user parameter but not copied into PeakjugglerSettings in OnResultsSent.
        [IntegerParameter(Category = "4. Performance Parameters", DefaultValue = "1000", MinimumValue = "1", MaximumValue = "1000000",
            DisplayName = "Workpackage size", Position = 4, Description = "Number of Spectra calculated in paralles. A too high mumber will result in full RAM", 
            IsAdvanced = true)]
        public IntegerParameter MaxItemsInQueue;

        // Declared as a user parameter but not copied into PeakjugglerSettings in OnResultsSent.
        [IntegerParameter(Category = "4. Performance Parameters", DefaultValue = "10", MinimumValue = "1", MaximumValue = "100",
            DisplayName = "Thread count", Description = "Number of threads calculating in paralles", Position = 3, IsAdvanced = true)]
        public IntegerParameter WorkingThreads;

        // Declared as a user parameter but not copied into PeakjugglerSettings in OnResultsSent.
        [BooleanParameter(Category = "2. Integration Parameters", DefaultValue = "true", 
            DisplayName = "Use Deisotoping", Description = "Deisotope the spectra. This improves the quality of the peaks at the cost of runtime", IsAdvanced = true, Position = 3)]
        public BooleanParameter UseDeisotoping;

        // Declared as a user parameter but not copied into PeakjugglerSettings in OnResultsSent.
        [DoubleParameter(Category = "2. Integration Parameters", DefaultValue = "0.005", MinimumValue = "0", MaximumValue = "5",
             DisplayName = "Tolerance for deisotoping (in Da)", Description = "Tolerance for deisotoping", IsAdvanced = true, Position = 4)]
        public DoubleParameter DeisotopingTolerance;

        // Becomes PeakParameters.MinTime. With the default 0.1, peaks spanning less than 0.1 min
        // are not used, per the description.
        [DoubleParameter(Category = "2. Integration Parameters", DefaultValue = ".1", MinimumValue = "0", MaximumValue = "10",
                IsAdvanced = true, Description = "Minimum timespan a peak needs to be used", DisplayName = "Minimum Width for Peak (in min)",
            ValueRequired = true, Position = 9)]
        public DoubleParameter MinimumPeakTime;

        // Becomes PeakParameters.MinIntensity. With the default 1e4, signals below 10000 are
        // treated as absent, per the description.
        [DoubleParameter(Category = "2. Integration Parameters", DefaultValue = "1e4", IsAdvanced = true,
               Description = "All signals below this value are treated as non existent", DisplayName = "Noise Level",
               ValueRequired = true, Position = 8)]
        public DoubleParameter NoiseLevel;

        // Becomes PeakParameters.LoessSmoothing.
        [BooleanParameter(Category = "2. Integration Parameters", DefaultValue = "true", IsAdvanced = true,
               Description = "Use LOESS for smoothing instead of Savizky-Golay. This is recommended",
               DisplayName = "LOESS Smoothing", ValueRequired = true, Position = 1)]
        public BooleanParameter LoessSmoothing;

        // Becomes PeakParameters.LoessFactor, the LOESS window width in minutes.
        [DoubleParameter(Category = "2. Integration Parameters", DefaultValue = "0.2", IsAdvanced = true,
               Description = "How wide should the window be for loess smoothing", MinimumValue = "0.0001", MaximumValue = "10",
               DisplayName = "LOESS window size (in min)", ValueRequired = true, Position = 2)]
        public DoubleParameter LoessWindowSize;

        // Declared as a user parameter but not copied into PeakjugglerSettings in OnResultsSent.
        [StringSelectionParameter(Category = "5. Confidence Parameters", DisplayName = "Scoring Method",
        SelectionValues = new[] { "sum", "percolator" },
        IsMultiSelect = false, IsAdvanced = true, DefaultValue = "sum")]
        public SimpleSelectionParameter<string> ScoringMethod;

        // False discovery rate cutoff copied into settings.HighConf. The default 0.01 is stricter
        // than the medium cutoff LowConf (0.05).
        [DoubleParameter(Category = "5. Confidence Parameters", DefaultValue = "0.01", Description = "False Discovery Rate for highly confident Features", 
            MinimumValue = "0.0001", MaximumValue = "1",
            DisplayName = "MBR Confidence High Cutoff", ValueRequired = true)]
        public DoubleParameter HighConf;

        // Copied into settings.LowConf as the medium-confidence FDR cutoff.
        [DoubleParameter(Category = "5. Confidence Parameters", DefaultValue = "0.05", Description = "False Discovery Rate for medium confident Features", MinimumValue = "0.0001", MaximumValue = "1",
           DisplayName = "MBR Confidence Medium Cutoff", ValueRequired = true)]
        public DoubleParameter LowConf;

        // Declared as a user parameter but not copied into PeakjugglerSettings in OnResultsSent.
        [BooleanParameter(Category = "5. Confidence Parameters", DefaultValue = "true",
            DisplayName = "Use Robust Methods", Description = "Use median instead of mean and IQR iead of Sd")]
        public BooleanParameter UseRobustMethods;

        // Declared as a user parameter but not copied into PeakjugglerSettings in OnResultsSent.
        [BooleanParameter(Category = "5. Confidence Parameters", DefaultValue = "false",
            DisplayName = "Set Arealess to Low", IsAdvanced = true,
            Description = "Give all Features without an area confidence Low. Otherwise it is set to Unknown")]
        public BooleanParameter SetArealessToLow;

        // Declared as a user parameter but not copied into PeakjugglerSettings in OnResultsSent.
        [StringSelectionParameter(Category = "5. Confidence Parameters", DisplayName = "Score Components to use",
        SelectionValues = new[] { "DeltaT1", "DeltaT2", "DeltaM1", "DeltaM2", "RMSD", "F1", "F2", "F3", "F4" },
        IsMultiSelect = true, IsAdvanced = true, DefaultValue = "DeltaT1; DeltaT2; DeltaM1; DeltaM2; F1; F2; F3")]
        public SimpleSelectionParameter<string> ScoreComponentsToUse;

        // Declared as a user parameter but not copied into PeakjugglerSettings in OnResultsSent.
        [IntegerParameter(Category = "5. Confidence Parameters", DisplayName = "Replacement Value", Description = "Replacement value for infinities in score components.",
            DefaultValue = "5", MinimumValue = "0", MaximumValue = "10", IsAdvanced = true)]
        public IntegerParameter ScoreReplacementValue;

        // Copied into settings.MatchBetweenRuns.
        [BooleanParameter(Category = "2. Integration Parameters", DefaultValue = "true", ValueRequired = true, Description = "Should match between runs be performed",
            DisplayName = "Match Between Runs", IsHidden = false, Position = 0)]
        public BooleanParameter MatchBetweenRuns;
        //Internal Datastructures
        private static Dictionary<string, Configuration> _configurations;
        // Static, so every node instance in the process sees the same cores. A core is created
        // once per result file name and reused by later OnResultsSent calls for that name.
        private static Dictionary<string, PeakjugglerCore> _instances;
        // Per-instance pointers into the static dictionaries. OnResultsSent sets both,
        // OnParentNodeFinished sets _currConfig, and the error path uses _currCore.
        private Configuration _currConfig;
        private PeakjugglerCore _currCore;

        // Set in the finally block of OnParentNodeFinished. As an AutoResetEvent, each Set
        // releases a single waiting thread and then resets.
        public static readonly AutoResetEvent SingleBarrierJustOneInstance;

        // The static dictionaries are created only when null, so constructing another node
        // instance keeps the entries already registered by earlier instances.
        public PeakjugglerNode()
        {
            if (_configurations == null) _configurations = new Dictionary<string, Configuration>();
            if (_instances == null) _instances = new Dictionary<string, PeakjugglerCore>();
        }
        public override void OnParentNodeFinished(IProcessingNode sender, ResultsArguments eventArgs)
        {
            // Completion of the spectrum files parent is ignored. Processing starts only when
            // another parent, such as the PSM source, reports it has finished.
            if (sender.ProcessingNodeInfo.Name.Equals("SpectrumFilesNode")) return;

            try
            {
                var info = ProcessingServices.CurrentWorkflow.GetWorkflow();
                // Expects the entry that OnResultsSent registered under the same result file name.
                _currConfig = _configurations[info.ResultFileName];

                _currConfig.AllAssignmentsRecieved = true;
                // Init must run before ReadAndProcessSpectra, because it sets
                // Modification.RelevanceBorder and locates the search nodes.
                Init();

                ReadAndProcessSpectra(sender);
            }
            catch (Exception e)
            {
                // On any exception, the user sees a short message. The details go through the
                // core's WriteException, and AllowCleanup is set so Cleanup may proceed.
                this.SendErrorMessage("Nova-apQuant encountered an error, for details look at the error.txt file");
                this._currCore.WriteException(e);
                _currConfig.AllowCleanup = true;
            }
            finally
            {
                // Runs on both success and failure, so the event is always signalled and
                // downstream nodes always receive the finished event.
                Cleanup();
                SingleBarrierJustOneInstance.Set();
                this.FireProcessingFinishedEvent(new ResultsArguments(new[] { "http://thermo.magellan.com/owl/DataTypes/Events" }));
            }
        }

        public void OnResultsSent(IProcessingNode sender, IList<SpectrumFile> result)
        {
            // The workflow's result file name is the key shared by both static dictionaries.
            var info = ProcessingServices.CurrentWorkflow.GetWorkflow();
            if (_configurations.ContainsKey(info.ResultFileName))
            {
                _currConfig = _configurations[info.ResultFileName];
            }
            else
            {
                _currConfig = new Configuration();
                _configurations.Add(info.ResultFileName, _currConfig);
            }

            // Settings are built only for the first list received per result file name. Later
            // calls reuse that core, so settings.SpectrumFiles holds only the first list's files.
            if (_instances.ContainsKey(info.ResultFileName))
            {
                _currCore = _instances[info.ResultFileName];
            }
            else
            {
                var settings = new PeakjugglerSettings();
                settings.SpectrumFiles.AddRange(result.Select(q => q.FullPhysicalFileName));
                // The core works beside the result file. For a result file Study.ext,
                // WorkingDirectory is its folder and Name becomes "Study".
                settings.WorkingDirectory = Path.GetDirectoryName(info.ResultFileName);
                settings.Name = Path.GetFileNameWithoutExtension(info.ResultFileName);
                settings.MassTolerance = MassTolerance.Value.Tolerance;
                // The chosen MatchConfidence is passed as its text form, for example "High" by
                // default.
                settings.ConfidenceLevel = ConfidenceLevel.ValueToString();
                settings.MatchBetweenRuns = MatchBetweenRuns.Value;
                settings.RtCorrection = RtCorrection.Value;
                settings.ReadingWindow = ReadingWindow.Value;
                settings.ProbabilityThreshold = ProbabilityThreshold.Value;
                settings.NumberOfThreads = NumberOfCores.Value;
                settings.MinScore = MinScore.Value;
                settings.UseSmoothenedValues = UseSmoothenedValues.Value;
                settings.UseMedian = UseMedian.Value;
                settings.HighConf = HighConf.Value;
                settings.LowConf = LowConf.Value;
                // Gathers the peak-detection parameters into one object: LOESS window and switch,
                // missed-peak count, retention time tolerance, minimum peak width and noise level.
                settings.PeakParams = new PeakParameters() {LoessFactor = LoessWindowSize.Value, LoessSmoothing = LoessSmoothing.Value,
                MaxMissedPeaks = MissingPeaks.Value, RtTolerance = RetentionTimeTolerance.Value, MinTime = MinimumPeakTime.Value,
                MinIntensity = NoiseLevel.Value};

                _currCore = new PeakjugglerCore(this, settings);
                _instances.Add(info.ResultFileName, _currCore);
            }

            // Every file is added to the configuration's list. AllSpectrumFilesReceived becomes
            // true only if the list is non-empty; an empty list leaves the flag unchanged.
            foreach (var sf in result)
            {
                _currConfig.SpectrumFiles.Add(sf);
                _currConfig.AllSpectrumFilesReceived = true;
            }
        }

        private void Init()
        {
            // This is a static value, so it applies to every Modification in the process. With the
            // default, modifications are judged against 75.
            Modification.RelevanceBorder = ProbabilityThreshold.Value;

            this.SendInfoMessage("{0} Processors found", Environment.ProcessorCount);
            var info = ProcessingServices.CurrentWorkflow.GetWorkflow();
            // Searches the current workflow for its search nodes.
            FindSearchNodes(info);

        }

        // Thread-safe queues of SearchItem. Take blocks until an item is added or adding is marked
        // complete, so items can pass between threads without extra locking.
        readonly BlockingCollection<SearchItem> finishedItems = new BlockingCollection<SearchItem>();
        readonly BlockingCollection<SearchItem> calculatedItems = new BlockingCollection<SearchItem>();

        // A node counts as a validator if it generates PSMs carrying the Validated attribute.
        bool IsValidatorNode(ProcessingNodeInfo nodeInfo)
        {
            return nodeInfo.GetDataContractsForGeneratedDataTypeAttributes().Any(item => item.DataType == "http://thermo.magellan.com/owl/DataTypes/Psms" && item.DataTypeAttributes.Contains("http://thermo.magellan.com/owl/DataTypes/Validated"));
        }
        // Any node generating PSMs qualifies, whatever their attributes, so a validator node also
        // passes this check.
        bool IsSearchNode(ProcessingNodeInfo nodeInfo)
        {
            return nodeInfo.GetDataContractsForGeneratedDataTypes().Any(item => item.DataType == "http://thermo.magellan.com/owl/DataTypes/Psms");
        }
    }
}
