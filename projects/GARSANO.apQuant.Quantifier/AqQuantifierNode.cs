/*
 * Scores quantification features against decoys, turns false discovery rate cutoffs into
 * confidence levels, and then rolls feature areas up to PSMs, peptide groups, proteins and, when
 * their tables exist, crosslinks. The parameter-annotated public fields are the node settings, and
 * InitializeParameters seeds the multi-select score-component list from its attribute default.
 * When all parent nodes finish, Start runs ProcessScoring once per workflow found in the key-value
 * table, then a peptide branch and a crosslink branch, each gated on which entity tables are
 * present. Every step reads and writes the shared EntityDataService, so the call order inside each
 * branch matters, and a failure is logged rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARSANO.apQuant.Core;
using GARSANO.apQuant.Core.Interfaces;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Processing.Workflows;
using System.Reflection;
using Thermo.PD.EntityDataFramework;
using System.Diagnostics;
using Hlxl.tables;
using Thermo.Magellan.StudyManagement.DataObjects;
using Thermo.Magellan.Processing;
using Thermo.Magellan.Utilities;
using GARSANO.Tools.Csv;

namespace GARSANO.apQuant.Quantifier
{
	// Registers the class as a consensus-workflow quantification node that may appear only once
	// per workflow. Its incoming connection points take proteins, validated and filtered peptide
	// groups and PSMs, protein groups and crosslinks. Its outgoing points advertise quantified
	// PSMs, peptide groups and protein groups, plus proteins and peptide isoform groups.
	[ProcessingNode("9DA5A856-1757-4FF9-801C-D2CE015F1B4B", MainVersion = 3, MinorVersion = 0, Description = "Calculates quan ratios for PSMs, peptides and proteins according to the specified settings in the quan method.",
	    DisplayName = "GARSANO-apQuant Peptide and Protein Quantifier", Category = "Quantification", WorkflowType = "Consensus")]
	[ProcessingNodeConstraints(UsageConstraint = UsageConstraint.OnlyOncePerWorkflow)]

	[ProcessingNodeAppearance(ImageSmallSource = "aq_16.png", ImageLargeSource = "aq_32.png")]
	[PublisherInformation(Publisher = "GARSANO")]

	[ConnectionPointDataContract("IncomingMSF", "http://thermo.magellan.com/owl/DataTypes/Proteins")]
	[ConnectionPointDataContract("IncomingIdentifications", "http://thermo.magellan.com/owl/DataTypes/PeptideGroups",
	    DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Validated", "http://thermo.magellan.com/owl/DataTypes/Filtered" })]
	[ConnectionPointDataContract("IncomingIdentifications", "http://thermo.magellan.com/owl/DataTypes/ProteinGroups")]
	[ConnectionPointDataContract("IncomingIdentifications", "http://thermo.magellan.com/owl/DataTypes/Psms",
	    DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Validated", "http://thermo.magellan.com/owl/DataTypes/Filtered" })]
	[ConnectionPointDataContract("IncomingCrosslinks", "UBC.Crosslinking.Crosslinks")]

	[ConnectionPointDataContract("OutgoingIsoformGroups", "http://thermo.magellan.com/owl/DataTypes/PeptideModificationIsoformGroups")]
	[ConnectionPointDataContract("OutgoingQuantifications", "http://thermo.magellan.com/owl/DataTypes/Psms",
	    DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Quantified" })]
	[ConnectionPointDataContract("OutgoingQuantifications", "http://thermo.magellan.com/owl/DataTypes/PeptideGroups",
	    DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Quantified" })]
	[ConnectionPointDataContract("OutgoingQuantifications", "http://thermo.magellan.com/owl/DataTypes/Proteins")]
	[ConnectionPointDataContract("OutgoingQuantifications", "http://thermo.magellan.com/owl/DataTypes/ProteinGroups",
	    DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Quantified" })]
    public partial class AqQuantifierNode : ProcessingNode, IReprocessing, IMessageBroker
    {
		// Resolves the storage service from ProcessingServices on every access instead of caching
		// it, so each read goes through the service lookup again.
		public IEntityDataStorageService EntityDataStorageHelperService
	    {
		    get { return this.ProcessingServices.Get<IEntityDataStorageService>(); }
	    }
	    
        // Chosen once and passed unchanged to ScoreFeatures for every workflow and for both the
        // peptide and the crosslink feature types.
        [StringSelectionParameter(Category = "1. Confidence Parameters", DisplayName = "Scoring Method",
            SelectionValues = new[] { "sum", "percolator", "XGBoost" }, IsMultiSelect = false,
            IsAdvanced = true, DefaultValue = "sum")]
        public SimpleSelectionParameter<string> ScoringMethod;

        // Target false discovery rate for the High level, limited to the range 0.0001 to 1.
        // DoProcessing turns it into a score cutoff with CalculateScoreCutoff, so the default of
        // 0.01 is stricter than the medium default of 0.05.
        [DoubleParameter(Category = "1. Confidence Parameters",
            DefaultValue = "0.01", Description = "False Discovery Rate for highly confident Features",
            MinimumValue = "0.0001", MaximumValue = "1",
            DisplayName = "apQuant Confidence High Cutoff", ValueRequired = true)]
        public DoubleParameter HighConf;

        // Target false discovery rate for the Medium level, with the same range as HighConf. If it
        // is set below HighConf, the medium cutoff is computed from the tighter rate.
        [DoubleParameter(Category = "1. Confidence Parameters",
            DefaultValue = "0.05", Description = "False Discovery Rate for medium confident Features",
            MinimumValue = "0.0001", MaximumValue = "1",
            DisplayName = "apQuant Confidence Medium Cutoff", ValueRequired = true)]
        public DoubleParameter MedConf;
        
		// Passed straight to AddConfidence together with both cutoffs, so it controls how features
		// with no area are labelled in every workflow.
		[BooleanParameter(Category = "1. Confidence Parameters", DefaultValue = "false", 
			DisplayName = "Set Arealess to Low", Description = "Give all Features without an area confidence Low. Otherwise it is set to Unknown",
			IsAdvanced = true)]
		public BooleanParameter SetArealessToLow;
		
		// The selected names go through CreateScoreComponents into ScoreConfig.ScoreComponents for
		// each workflow. InitializeParameters overwrites the values with the split DefaultValue,
		// so the default string must stay ';'-separated, and each item must match an entry in
		// SelectionValues.
		[StringSelectionParameter(Category = "1. Confidence Parameters", DisplayName = "Score Components to use", 
			Description = "Determines, which components should be used for scoring, default is: [DeltaT1; DeltaT2; DeltaM1; F1; F2; F3; distF]",
			SelectionValues = new[] { "None", "DeltaT1", "DeltaT2", "DeltaM1", "DeltaM2", "RMSD", "F1", "F2", "F3", "F4", "distF", "N/S", "triggInt" }, 
			IsMultiSelect = true, ValueRequired = true,  Sorted = false,
            DefaultValue = "DeltaT1; DeltaT2; DeltaM1; F1; F2; F3; distF", InfluencesOrder = true)]
		public SimpleSelectionParameter<string> ScoreComponentsToUse;
		
		// Limited to the range 0 to 100, with a default of 5; marked advanced, so it is hidden
		// from the basic parameter view.
		[DoubleParameter(Category = "1. Confidence Parameters", DisplayName = "Replacement Value", Description = "Replacement value for infinities in score components.",
             DefaultValue = "5", MinimumValue = "0", MaximumValue = "100", IsAdvanced=true)]
		public DoubleParameter ScoreReplacementValue;
		
		// Switches between median with IQR and mean with standard deviation; defaults to the
		// robust pair.
		[BooleanParameter(Category = "1. Confidence Parameters", DefaultValue = "true",
			DisplayName = "Use Robust Methods", Description = "Use median instead of mean and IQR instead of Sd")]
		public BooleanParameter UseRobustMethods;
		
		
		// Minimum MatchConfidence for identified peptides that feed the protein area; defaults to
		// Medium.
		[EnumParameter(Category = "2. Protein Area", 
			DisplayName = "ID Confidence Level", 
			Description = "The minimum confidence level an identified peptide has to have to be used for the protein area",
			UnderlyingType = typeof(MatchConfidence), 
			IsMultiSelect = false, DefaultValue = "Medium", Position = 1)]
		public EnumParameter ConfidenceLevel_ID;
		
		// Minimum MatchConfidence for matched-between-runs peptides; defaults to High, one level
		// stricter than the ID default.
		[EnumParameter(Category = "2. Protein Area", 
			DisplayName = "MBR Confidence Level", 
			Description = "The minimum confidence level a matched peptide has to have to be used for the protein area",
			UnderlyingType = typeof(MatchConfidence), 
			IsMultiSelect = false, DefaultValue = "High", Position = 1)]
		public EnumParameter ConfidenceLevel_MBR;

		// Hidden setting with a floor of 1, so the host will not accept zero or negative counts.
		[IntegerParameter(Category = "2. Protein Area", DisplayName = "Number of quantified peptides",
			Description = "Minimal number of areas a peptide needs in one sample, to be used for protein area",
			DefaultValue = "1", MinimumValue = "1", IsHidden = true, Position = 3)]
		public IntegerParameter NumberOfQuantifiedPeptides;

		// One of four peptide-sharing rules. The string values are compared as stored, so code
		// that branches on them depends on this exact spelling.
		[StringSelectionParameter(Category = "2. Protein Area", DisplayName = "Peptides to Use",
			SelectionValues = new[] {"Unique per Protein", "Unique per ProteinGroup", "Unique + Razor", "All"},
			IsMultiSelect = false, 
			DefaultValue = "Unique per ProteinGroup",
			Description = 
				"Specifies which peptides are used for quantification.\n\r\n\r"+
				"Unique per Protein: Only Peptides that are unique to a single protein are used for quantification.\n\r\n\r"+
				"Unique per ProteinGroup: Only peptides that are unique for a single protein group are used for the protein quantification.\n\r\n\r"+
				"Unique + Razor: Uses all peptides that are not shared between different proteins or protein groups."+
				"All shared peptides are used for the protein that has more identified peptides but not for the other proteins they are contained in.\n\r\n\r"+
				"All: All peptides are used for the protein quantification.\n\r\n\r")]
		public SimpleSelectionParameter<string> SharedUse;
		
		// Only takes effect when the study defines a factor named Grouping; otherwise files are
		// not combined.
		[StringSelectionParameter(Category = "2. Protein Area", DisplayName = "Grouping Method",
			SelectionValues = new[] {"sum", "average"}, IsMultiSelect = false, DefaultValue = "sum", Position = 6,
			Description = "When grouping is enabled, how should the areas from the different files be combined. To use grouping, you have to create a Study Factor called Grouping and assign the raw files accordingly")]
		public SimpleSelectionParameter<string> CombiningMethod;
		
		// Selects how peptide areas are summarised into a protein area; the default of iBAQ uses
		// the Enzyme and NumberOfAAs settings in category 5 to count theoretical peptides.
		[StringSelectionParameter(Category = "2. Protein Area", DisplayName = "Peptides to use for Protein Area:",
			SelectionValues = new[] {"top x over all samples", "top x per sample", "NiBAQ", "iBAQ", "iBAQ + median ratio", "robust iBAQ"},
			IsMultiSelect = false, DefaultValue = "iBAQ", Position = 3, 
			Description = "Method for summarizing peptide areas to protein areas. The top x methods take the most intense peptides, iBAQ uses all quantified peptides and divides the area by the number of theoretical peptides")]
		public SimpleSelectionParameter<string> InferenceMethod;

		
		// Hidden setting, off by default.
		[BooleanParameter(Category = "2. Protein Area", DisplayName = "Ignore peptides with no area", Description = "Ignore the confidence of peptides with no area. Useful if e.g. different enzymes are compared.",
			DefaultValue = "false", IsHidden = true)]
		public BooleanParameter IgnoreZeros;
		
		// Areas below this value, 5e4 (50,000) by default, count as absent. No minimum or maximum
		// is declared, so any double is accepted.
		[DoubleParameter(Category = "3. Peptide Area", SubCategory = "Noise Level", DisplayName = "Minimum Area" , 
			Description = "Minimal area to be considered as real signal. Everything below this value is considered as not existing",
			DefaultValue = "5e4", Position = 1)]
		public DoubleParameter MinIntensity;
		
		// Chooses which per-sample confidence a peptide gets. By its description, a peptide seen
		// as High, Low, Low gets Low under mode(lowest) and mode(highest) alike, but High under
		// highest. In a tie such as High, Low, mode(lowest) falls back to Low.
		[StringSelectionParameter(Category = "3. Peptide Area", DisplayName = "Confidence to use",
			SelectionValues = new[] {"highest", "lowest", "mode(highest)", "mode(lowest)" },
			IsMultiSelect = false, DefaultValue = "mode(lowest)", 
			Description = "If the peptides have a different confidence in different samples, use either the highest or lowest confidence. Mode chooses the most frequent confidence. In case of ties either the highest/lowest is chosen.")]
		public SimpleSelectionParameter<string> ConfidenceGrouping;
		
		// Two modes, defaulting to checking confidence across runs rather than within each run.
		[StringSelectionParameter(Category = "3. Peptide Area", DisplayName = "Confidence check",
			SelectionValues = new[] {"accross runs", "per run"},
			IsMultiSelect = false, DefaultValue = "accross runs", 
			Description = "TODO")]
		public SimpleSelectionParameter<string> ConfidenceCheck;
		
		[BooleanParameter(Category = "3. Peptide Area", DisplayName = "test", 
			Description = "Check if the peaks of a peptide overlaps with the C13 peak of another", DefaultValue = "true", Position = 3)]
		public BooleanParameter test;
		
		// Read in Start: when true, CheckForOverlaps runs after CalculateQuanResults and before
		// CalculateQuanResultConfidence, so confidence is computed on the checked results. It
		// applies only to the peptide branch.
		[BooleanParameter(Category = "3. Peptide Area", DisplayName = "Check for overlaps", 
			Description = "Check if the peaks of different peptides overlap", DefaultValue = "true", Position = 2)]
		public BooleanParameter CheckForOverlapsParameter;
		
		// Separate switch for overlaps with a neighbouring peptide's C13 isotope peak, on by
		// default.
		[BooleanParameter(Category = "3. Peptide Area", DisplayName = "Check for overlaps C13", 
			Description = "Check if the peaks of a peptide overlaps with the C13 peak of another", DefaultValue = "true", Position = 3)]
		public BooleanParameter CheckForOverlapsC13Parameter;
		

		
		
		// When true, every modified peptide counts toward areas and the modification selectors
		// below are ignored. When false, only the selected modifications are used.
		[BooleanParameter(Category = "4. Modifications to use", DisplayName = "Use all modifications for Quantification",
			Description = "Use all modified peptides for the area calculation. If set to false, only the modifications selected below wil be used",
			DefaultValue = "true", Position=1)]
		public BooleanParameter UseAllModis;

		// Hidden N-terminal modification selector, limited to dynamic modifications on any
		// N-terminus.
		[PeptideTerminusModificationParameter(Category = "4. Modifications to use", SubCategory = "Modification Parameters", 
			DisplayName = "Peptide Terminus Modification", Description = "Select any known or suspected N-terminal modification. ", 
			Subset = "Any_N_Terminus", ModificationType = ModificationType.Dynamic, 
			IntendedPurpose = "DynamicTerminalModification", IsHidden = true, Position = 11)]
		public PeptideTerminusModificationParameter DynNTermMod;

		// The Static Modifications group forbids repeated values among static selectors. The
		// shared Modifications group controls uniqueness across static and dynamic selectors
		// together.
		[ModificationParameter(Category = "4. Modifications to use", SubCategory = "Modification Parameters", 
			DisplayName = "Static Modification", Description = "Select any known or suspected modification.", 
			ModificationType = ModificationType.Static, IsMultiSelect = true, 
			IntendedPurpose = "StaticModification", Position = 17)]
		[ParameterGroup(GroupName = "Static Modifications", IsDominant = true, IsValueUnique = true)]
		[ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
		public ModificationParameter StatMod1;

		// First of five dynamic modification selectors, placed at positions 12 to 16. Each carries
		// the same group attributes, so one modification cannot be chosen in two of them.
		[ModificationParameter(Category = "4. Modifications to use", SubCategory = "Modification Parameters", 
			DisplayName = "Dynamic Modification", Description = "Select any known or suspected modification.", 
			ModificationType = ModificationType.Dynamic, IsMultiSelect = true, 
			IntendedPurpose = "DynamicModification", Position = 12)]
		[ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
		[ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
		public ModificationParameter DynMod1;

		[ModificationParameter(Category = "4. Modifications to use", SubCategory = "Modification Parameters", 
			DisplayName = "Dynamic Modification", Description = "Select any known or suspected modification.", 
			ModificationType = ModificationType.Dynamic, IsMultiSelect = true, 
			IntendedPurpose = "DynamicModification", Position = 13)]
		[ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
		[ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
		public ModificationParameter DynMod2;

		[ModificationParameter(Category = "4. Modifications to use", SubCategory = "Modification Parameters", 
			DisplayName = "Dynamic Modification", Description = "Select any known or suspected modification.", 
			ModificationType = ModificationType.Dynamic, IsMultiSelect = true, 
			IntendedPurpose = "DynamicModification", Position = 14)]
		[ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
		[ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
		public ModificationParameter DynMod3;

		[ModificationParameter(Category = "4. Modifications to use", SubCategory = "Modification Parameters", 
			DisplayName = "Dynamic Modification", Description = "Select any known or suspected modification.", 
			ModificationType = ModificationType.Dynamic, IsMultiSelect = true, 
			IntendedPurpose = "DynamicModification", Position = 15)]
		[ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
		[ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
		public ModificationParameter DynMod4;

		[ModificationParameter(Category = "4. Modifications to use", SubCategory = "Modification Parameters", 
			DisplayName = "Dynamic Modification", Description = "Select any known or suspected modification.", 
			ModificationType = ModificationType.Dynamic, IsMultiSelect = true, 
			IntendedPurpose = "DynamicModification", Position = 16)]
		[ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
		[ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
		public ModificationParameter DynMod5;
		
		
		// Cleavage reagent used to derive theoretical peptides for the iBAQ inference methods; a
		// value is required.
		[EnzymeParameter(Category = "5. iBAQ Parameters", DisplayName = "Enzyme Name",
				Description = "The reagent used for protein digestion.",
				IntendedPurpose = "CleavageReagent",
				ValueRequired = true, DefaultValue = "Trypsin (Full)", Position = 2)]
		public EnzymeParameter Enzyme;

		// Minimum peptide length, default 7, applied when counting theoretical peptides for iBAQ;
		// no minimum value is declared.
		[IntegerParameter(Category = "5. iBAQ Parameters", DisplayName = "Min peptide length",
				Description = "Minimum peptide length",
				ValueRequired=true, DefaultValue = "7", Position = 3)]
		public IntegerParameter NumberOfAAs;

		// How the selected top peptides are combined into a protein area; only relevant for the
		// top x inference methods.
		[StringSelectionParameter(Category = "6. Top X Parameters", SubCategory = "Top X Parameters", DisplayName = "Usage of peptides",
			SelectionValues = new[] {"sum", "average", "median"},
			IsMultiSelect = false, 
			DefaultValue = "average", Position = 5, Description = "How should the peptides be combined to the protein area. Only applicable tor the top x method")]
		public SimpleSelectionParameter<string> GatherMethod;
		
		// Number of peptides the top x methods use, allowed from 0 to 99, default 3.
		[IntegerParameter(Category = "6. Top X Parameters", SubCategory = "Top X Parameters", DisplayName = "# peps for protein area", 
			DefaultValue = "3", MinimumValue = "0", MaximumValue = "99", Position = 4, Description = "Number of peptides to use for the protein area")]
		public IntegerParameter TopX;

		// Minimum confidence for features counted in the input-file summary; Unknown, the default,
		// lets every feature through.
		[EnumParameter(Category = "7. Other",
			DisplayName = "Summary Confidence Level",
			Description = "The minimum confidence level for features to be considered in the Summary in tab \"Input Files\". Setting this parameter to unknown will consider all apQuant features in the summary.",
			UnderlyingType = typeof(MatchConfidence),
			IsMultiSelect = false,
			IsAdvanced = true,
			DefaultValue = "Unknown",
			Position = 1)]
		public EnumParameter SummaryConf;

        // Plain auto-property required by IReprocessing; nothing in this class reads it.
        public bool IsReprocessing { get; set; }

        // Calls the base first, so the parameter dictionary is filled before the score-component
        // default is applied over it.
        public override void InitializeParameters(IDictionary<string, Parameter> parameters)
        {
            base.InitializeParameters(parameters);
            
            // Set known default values
            SimpleSelectionParameter<string> scoreComponentsToUse = parameters["ScoreComponentsToUse"] as SimpleSelectionParameter<string>;
            // The as-cast yields null when the entry is not a string selection, and then the base
            // values stay as they are. A missing key would throw in the indexer before this check.
            if (scoreComponentsToUse != null)
            {
            	// Fills the multi-select with the defaults taken from the attribute's DefaultValue
            	// string, split on ';' and trimmed, so "DeltaT1; DeltaT2" yields "DeltaT1" and "DeltaT2".
            	var attr = GetType().GetField("ScoreComponentsToUse").GetCustomAttribute(typeof(ParameterAttribute)) as ParameterAttribute;
            	// Replaces the whole Values array, so any selection the base just loaded for this
            	// parameter is overwritten by the defaults.
            	scoreComponentsToUse.Values = 
                    attr.DefaultValue.Split(';').Select(v => v.Trim()).ToArray();
            }
        }


		/// <inheritdoc/>
		public override void OnAllParentNodesFinished()
		{
			// need to call base implementation to avoid being marked stale
			base.OnAllParentNodesFinished();

			// Runs the whole quantification synchronously inside this callback, after the base
			// call has already marked the node as current.
			Start();
		}

		// Runs scoring for all workflows, then the peptide and crosslink quantification branches
		// in sequence. Any exception is turned into log messages, and the finished event and
		// version info are emitted on every path out.
		private void Start()
        {
            // A null assembly version falls through the ?. operator to an empty string in the
            // message.
            SendAndLogMessage($"Starting GARSANO-apQuant Quantifier version: {Assembly.GetExecutingAssembly().GetName().Version?.ToString()}");
            // Started before scoring, so the elapsed time in the finally message covers scoring
            // plus both branches, shown as hh:mm:ss.
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // Runs before any table check. Its exception for a missing KeyValueEntity table
                // skips both branches and lands in the catch below.
                ProcessScoring();

                // Only logs a warning and does not return; the two branch conditions below are
                // then false on their own.
                if (!EntityDataService.ContainsEntity<aQFeature>() && !EntityDataService.ContainsEntity<CSMAqFeature>())
                {
                    SendAndLogWarningMessage("No apQuant tables found, will not start consensus node");
                }
                
                // The peptide branch needs both the feature table and the peptide group table;
                // having features alone is not enough.
                if (EntityDataService.ContainsEntity<aQFeature>() && EntityDataService.ContainsEntity<TargetPeptideGroup>())
				{
					SendAndLogMessage("Connecting tables");
					// Builds quan results first, because the overlap check and the confidence step
					// both work on these results.
					CalculateQuanResults<aQFeature, aQQuanResult>();
					if (CheckForOverlapsParameter.Value)
					{
						CheckForOverlaps();
					}
					CalculateQuanResultConfidence<aQQuanResult>();
					// PSMs are linked to features only after confidence is set, so the roll-ups
					// below see final confidences.
					ConnectEntitiesWithFeatures<TargetPeptideSpectrumMatch, aQFeature>();
					
					SendAndLogMessage("Quantifying peptides");

					// Isoform groups are quantified only when their table exists. Their out values
					// stay inside this block and do not feed the protein step.
					if (EntityDataService.ContainsEntity<TargetPeptideIsoformGroup>())
					{
						QuantifyUpperLevel<TargetPeptideIsoformGroup, TargetPeptideSpectrumMatch, aQQuanResult>(
							out var isoResults,
							out var isoResultsCount, out var IsoformsSamples);
					}
					// The peptide-group results, counts and samples produced here are exactly the
					// inputs QuantifyProteins needs next, so the two calls must stay in this
					// order.
					QuantifyUpperLevel<TargetPeptideGroup, TargetPeptideSpectrumMatch, aQQuanResult>(out var pgResults,
						out var pgResultsCount, out var pgSamples);
					SendAndLogMessage("Quantifying Proteins");
					QuantifyProteins(pgResults, pgResultsCount, pgSamples);
					AddButtons();
					AddSummary<aQFeature>();
				}
				// Not chained to the peptide branch: a dataset with both feature types runs both
				// branches one after the other.
				if(EntityDataService.ContainsEntity<CSMAqFeature>())
				{
					SendAndLogMessage("Quantifying Crosslinks");
                    CalculateQuanResults<CSMAqFeature, CSMAqQuanResult>();
					// In this branch the crosslink spectrum matches are linked to features before
					// CalculateQuanResultConfidence runs, the reverse of the peptide branch order.
					ConnectEntitiesWithFeatures<CrosslinkSpectrumMatch, CSMAqFeature>();
					CalculateQuanResultConfidence<CSMAqQuanResult>();
					QuantifyUpperLevel<Thermo.PD.EntityDataFramework.Crosslinks, CrosslinkSpectrumMatch, CSMAqQuanResult>(out var crosslinkResults, out var crosslinkResultsCount, out var crosslinkSamples);
                    AddCrosslinkButtons();
					AddSummary<CSMAqFeature>();
				}
			
            }
            catch (Exception e)
            {
                // Logs the message and stack trace but does not rethrow, so the host sees a
                // finished node even after a failure.
                SendAndLogErrorMessage("Quantification failed (" + e.Message + ")" + "\n" + e.StackTrace);
                // Only one level of InnerException is logged; deeper nested exceptions are not
                // reported.
                if (e.InnerException != null)
                {
                    SendAndLogErrorMessage("Inner Exception: " + e.InnerException.Message + "\n" + e.InnerException.StackTrace);
                }
            }
            finally
            {
                SendAndLogMessage(
	                $"GARSANO-apQuant Quantifier finished in {stopwatch.Elapsed:hh\\:mm\\:ss}");
                // Fired on success and on failure alike, so downstream nodes are always released.
                FireProcessingFinishedEvent(new ResultsArguments());
				// Persist ApQuantXic persistence version info to know the version with which the workflow step was performed together with which layers exist.
				SaveApQuantXicPersistenceVersionInfo();
            }
        }


        

        // Reads every KeyValueEntity and groups them by WorkflowID into a dictionary of
        // dictionaries keyed by Key. Then, for each workflow, it runs peptide scoring and/or
        // crosslink scoring according to that workflow's flags. The same Key repeated within one
        // workflow makes ToDictionary throw ArgumentException, which ends all scoring.
        private void ProcessScoring()
        {
            if (!EntityDataService.ContainsEntity<KeyValueEntity>())
            {
                // Thrown rather than logged, so Start's catch aborts both quantification branches.
                throw new Exception("No KeyValueEntities found; Please run the processing step again");
            }

            var keyValues = EntityDataService
	            .CreateEntityItemReader()
	            .ReadAll<KeyValueEntity>()
	            .GroupBy(x => x.WorkflowID)
	            .ToDictionary(g => g.Key, g => g.ToDictionary(x => x.Key));
            
            
            foreach (var kvp in keyValues)
            {
	            var workflowId = kvp.Key;
	            var keyValue = kvp.Value;
	            // A missing flag key counts as false, so a workflow without hasSearchNodes gets no
	            // peptide scoring.
	            if (keyValue.TryGetValue("hasSearchNodes", out var v) && v.BoolValue)
		            DoProcessing<TargetPeptideSpectrumMatch>(workflowId);
                
	            if (keyValue.TryGetValue("hasCsMs", out var v2) && v2.BoolValue)
	            {
		            // Crosslink workflows use CrosslinkSpectrumMatch features when that table
		            // exists, and fall back to the HlxlMs2Scans path otherwise.
		            if(EntityDataService.ContainsEntity<CrosslinkSpectrumMatch>())
		            {
						DoProcessing<CrosslinkSpectrumMatch>(workflowId, true);
		            }
		            else
		            {
			            DoProcessingXlinkx(workflowId);
		            }
	            }
            }
        }

        // Scores one workflow. It builds a ScoreConfig, scores forward and decoy features with the
        // chosen method, adds q-values, derives medium and high score cutoffs, and writes
        // confidences. The xlink flag alone decides whether the crosslink or the peptide feature
        // and decoy types are used.
        private void DoProcessing<T>(int workflowId, bool xlink = false) where T : class
        {
	        SendAndLogMessage("Calculating Areas");

            // The same ScoreConfig is passed to ScoreFeatures and AddQValue. Its ForwardScores and
            // DecoyScores after those calls are what both cutoffs are computed from, so it must
            // not be rebuilt between the steps.
            var scoreConfig = new ScoreConfig
            {
	            WorkflowID = workflowId,
	            ScoreComponents = CreateScoreComponents(ScoreComponentsToUse.Values)
            };
            
            if (xlink)
            {
	            ScoreFeatures<CSMAqFeature, CSMAqDecoyFeature>(ScoringMethod.Value, scoreConfig);
	            AddQValue<CSMAqFeature, CSMAqDecoyFeature>(scoreConfig);
            }
            else
            {
	            ScoreFeatures<aQFeature, aQDecoyFeature>(ScoringMethod.Value, scoreConfig);
	            AddQValue<aQFeature, aQDecoyFeature>(scoreConfig);
	            
            }

            // Both cutoffs use the same score lists and differ only in the rate. With the
            // defaults, the medium cutoff comes from 0.05 and the high cutoff from 0.01.
            var medCutOff = CalculateScoreCutoff(scoreConfig.ForwardScores, scoreConfig.DecoyScores, MedConf.Value);
            var highCutOff = CalculateScoreCutoff(scoreConfig.ForwardScores, scoreConfig.DecoyScores, HighConf.Value);


            if (xlink)
            {
	            // Each workflow is labelled with its own cutoffs, so one workflow's scores do not
	            // shift another workflow's confidence levels.
	            AddConfidence<CSMAqFeature>(workflowId, medCutOff, highCutOff, SetArealessToLow.Value);
            }
            else
            {
	            AddConfidence<aQFeature>(workflowId, medCutOff, highCutOff, SetArealessToLow.Value);
            }
        }

        // Runs crosslink scoring on HlxlMs2Scans. On failure it logs a hint that the crosslink
        // add-on must be installed, then rethrows.
        private void DoProcessingXlinkx(int workflowId)
        {
	        try
	        {
				DoProcessing<HlxlMs2Scans>(workflowId, true);
	        }
	        catch (Exception ex)
	        {
				SendAndLogErrorMessage("Exception in DoProcessingXlinkx(). Make sure Xlinkx is installed. [" + ex.Message + "]");
				// Rethrows with the original stack, so ProcessScoring stops and Start logs the
				// same failure a second time.
				throw;
	        }
        }
    }
}
