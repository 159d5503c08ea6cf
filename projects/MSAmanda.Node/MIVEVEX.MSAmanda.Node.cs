/*
 * Buffers incoming MSn spectra, searches them with the Amanda engine against every selected FASTA
 * database, and stores the ranked peptide-spectrum matches through the host framework's services.
 * The first batch in OnSpectraSentForSearch builds the shared search state: myModifs, myEnzyme,
 * the batch limits and chemicalData. Spectra then collect in myCollection, and PerformSearch runs
 * whenever the buffer reaches maxNumberSpectra; OnAllSpectraSentForSearch searches whatever is
 * left. PerformSearch runs PerformSingleSearchRound, which calls IdentifyPeptides once per target
 * file and once per optional reversed decoy file, turning engine results into PeptideMatch objects
 * in AddScores. MergeResultsForAllFastaFiles then merges and ranks matches per spectrum, writes
 * custom data fields and persists them. It reads precursor details from myCollection, so the
 * buffer is cleared only after both merges.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Proteomics.FastaFileHandling;
using Thermo.Magellan.Utilities;

namespace ProteomeDiscoverer.MSAmandaSearch
{
    /// <summary>
    /// Registers the class as a processing node with three connection points. One outgoing point
    /// carries PSMs that have a native score and decoys, one incoming point takes MSn spectra, and
    /// one outgoing point carries proteins with decoys.
    /// </summary>
    [ProcessingNodeAttribute("a6c8b0dd-e575-4c41-aa63-a391055b2d67", DisplayName = "MS Amanda", MainVersion = 1, MinorVersion = 5,
        Category = "Sequence Database Search", Description = "Perform a peptide identification search with MSAmanda.", Visible = true)]
    [ProcessingNodeAppearanceAttribute(ImageSmallSource = "LogoAmanda_16.png", ImageLargeSource = "LogoAmanda_32.png")]
    [LegalInformationAttribute(LegalNotice =
		                           "(C) Jane Roe, John Doe, Alex Poe, and Sam Moe\r\n  Example Polytechnic\r\n  Example Bio Lab")]
    [ConnectionPointDataContract("OutgoingIdentifications", "http://thermo.magellan.com/owl/DataTypes/Psms", DataTypeAttributes = new string[] { "http://thermo.magellan.com/owl/DataTypes/ScoredWithNativeScore", "http://thermo.magellan.com/owl/DataTypes/WithDecoys" })]
    [ConnectionPointDataContract("IncomingSpectra", "http://thermo.magellan.com/owl/DataTypes/MSnSpectra")]
    [ConnectionPointDataContract("OutgoingIdentifications", "http://thermo.magellan.com/owl/DataTypes/Proteins", DataTypeAttributes = new string[] { "http://thermo.magellan.com/owl/DataTypes/WithDecoys" })]
    public class AmandaPeptideIdentifier : PeptideAndProteinIdentificationNode, INodeDataProvider
    {
        private const int maxPeakDepth = 10;

        private const int minPeakDepth = 1;

        #region parameter definitions and scores
        #region Input Data

        // Multi-select list of databases. PerformSingleSearchRound searches each entry separately
        // and keys the results by entry. IdentifyPeptides uses the single Value only to find the
        // folder that holds the AmandaDB directory.
        [FastaFileParameter(Category = "1. Input Data", DisplayName = "Protein Database", Description = "The sequence database to be searched.",
            IntendedPurpose = ParameterPurpose.ProteinDatabase, ValueRequired = true, IsMultiSelect = true, Position = 1)]
        public FastaFileParameter FastaDatabase;

        // Turned into the engine's enzyme object by parseEnzyme when the first batch arrives. Its
        // cleavage specificity also affects the protein batch size in GetProteinSpectraNumbers.
        [EnzymeParameterAttribute(Category = "1. Input Data", DisplayName = "Enzyme Name", Description = "The reagent used for protein digestion.",
            IntendedPurpose = ParameterPurpose.Enzyme, ValueRequired = true, DefaultValue = "Trypsin (Full)", Position = 2)]
        public EnzymeParameter EnzymeParam;

        // Passed straight to the engine constructor in IdentifyPeptides. The attribute limits it
        // to 0 through 7.
        [IntegerParameterAttribute(Category = "1. Input Data", DisplayName = "Missed Cleavages",
            Description = "The number of missed cleavages that shall be considered", ValueRequired = true, DefaultValue = "2", MaximumValue = "7", MinimumValue = "0",
            Position = 3)]
        public IntegerParameter MissedCleavages;

        // Precursor tolerance. IdentifyPeptides turns the unit enum into an upper-cased string
        // ("DA" or "PPM") for the engine's Tolerance.
        [MassToleranceParameterAttribute(Category = "1. Input Data", DisplayName = "MS1 tolerance", Description = "MS1 mass tolerance.",
            IntendedPurpose = ParameterPurpose.PrecursorTolerance, ValueRequired = true, DefaultValue = "5 ppm", Subset = "Da|ppm", Position = 4)]
        public MassToleranceParameter MS1Tolerance;

        // Fragment tolerance. It is used both for the search and for the peak-matching window when
        // GetCleanedSpectrum removes explained peaks.
        [MassToleranceParameterAttribute(Category = "1. Input Data", DisplayName = "MS2 tolerance", Description = "MS2 mass tolerance.",
            IntendedPurpose = ParameterPurpose.FragmentTolerance, ValueRequired = true, DefaultValue = "0.02 Da", Subset = "Da|ppm", Position = 5)]
        public MassToleranceParameter MS2Tolerance;

        // Hidden flag whose purpose ties it to the framework's target/decoy setting. The decoy
        // branch in PerformSingleSearchRound tests the inherited DecoySearch value.
        [BooleanParameterAttribute(Category = "1. Input Data", DisplayName = "Search Against Decoy Database",
            Description = "Specifies whether an automatic search against a decoy database for determination of false discovery rates should be done.", DefaultValue = "true",
            IntendedPurpose = ParameterPurpose.RunTargetDecoy, PurposeDetails = "PeptideValidationPurpose/PerformDecoySearch", Position = 6, IsHidden = true)]
        public BooleanParameter UseDecoyDatabase;

        #endregion Input Data
        #region Modifications

        // First of three static residue modifications. ParseModifications adds one fixed entry per
        // selected residue, and the first static modification on a residue claims it in fixedAAs.
        // A later static or dynamic modification on the same residue is then dropped.
        [ModificationParameter(Category = "2. Static Modifications", DisplayName = "1. Static Modification",
            Description =
                "Select any known or suspected modification. Static modifications are applied universally, to every instance of the specified residue(s) or terminus. ",
            ModificationType = ModificationType.Static, IsMultiSelect = true, IntendedPurpose = ParameterPurpose.FixedModification, Position = 1)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true, IsDominant = true)]
		[ParameterGroup(GroupName = "Static Modifications", IsDominant = true, IsValueUnique = true)]
        public ModificationParameter StatMod_1;

        [ModificationParameter(Category = "2. Static Modifications", DisplayName = "2. Static Modification",
            Description =
                "Select any known or suspected modification. Static modifications are applied universally, to every instance of the specified residue(s) or terminus. ",
            ModificationType = ModificationType.Static, IsMultiSelect = true, IntendedPurpose = ParameterPurpose.FixedModification, Position = 2)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true, IsDominant = true)]
		[ParameterGroup(GroupName = "Static Modifications", IsDominant = true, IsValueUnique = true)]
        public ModificationParameter StatMod_2;

        [ModificationParameter(Category = "2. Static Modifications", DisplayName = "3. Static Modification",
            Description =
                "Select any known or suspected modification. Static modifications are applied universally, to every instance of the specified residue(s) or terminus. ",
            ModificationType = ModificationType.Static, IsMultiSelect = true, IntendedPurpose = ParameterPurpose.FixedModification, Position = 3)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true, IsDominant = true)]
		[ParameterGroup(GroupName = "Static Modifications", IsDominant = true, IsValueUnique = true)]
        public ModificationParameter StatMod_3;

        // Static peptide N-terminal modification. When it holds a valid ID, ParseModifications
        // skips the static protein N-terminal, dynamic peptide N-terminal and dynamic protein
        // N-terminal modifications.
        [ModificationParameter(Category = "2. Static Modifications", DisplayName = "Static Peptide N-Terminal Modification",
            Description =
                "Select any known or suspected peptide n-terminal modification. Static modifications are applied universally, to every instance of the specified terminus. ",
            ModificationType = ModificationType.Static, Subset = "Any_N_Terminus", PositionType = AminoAcidModificationPositionType.PeptideNTerminus, IntendedPurpose = ParameterPurpose.FixedProteinNTermModification, Position = 4)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true, IsDominant = true)]
        [ParameterGroup(GroupName = "NTerminalModifications", IsDominant = true, IsValueUnique = true)]
        public ModificationParameter StatNMod;

        // Static peptide C-terminal modification. A valid selection here stops DynCMod from being
        // added in ParseModifications.
        [ModificationParameter(Category = "2. Static Modifications", DisplayName = "Static Peptide C-Terminal Modification",
            Description =
                "Select any known or suspected c-terminal modification. Static modifications are applied universally, to every instance of the specified terminus. ",
            ModificationType = ModificationType.Static, Subset = "Any_C_Terminus", PositionType = AminoAcidModificationPositionType.PeptideCTerminus, IntendedPurpose = ParameterPurpose.FixedProteinNTermModification, Position = 5)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true, IsDominant = true)]
        public ModificationParameter StatCMod;

        // Declared with ModificationType.Dynamic but added in ParseModifications with fix = true
        // and protein = true. It is added only when no static peptide N-terminal modification is
        // set.
        [ModificationParameter(Category = "2. Static Modifications", DisplayName = "Static Protein N-Terminal Modification",
            Description =
                "Select any known or suspected protein n-terminal modification. Static modifications are applied universally, to every instance of the specified terminus. ",
            ModificationType = ModificationType.Dynamic, Subset = "Protein_N_Terminus", PositionType = AminoAcidModificationPositionType.ProteinNTerminus, IntendedPurpose = ParameterPurpose.DynamicNTermModification, Position = 6)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true, IsDominant = true)]
        [ParameterGroup(GroupName = "NTerminalModifications", IsDominant = true, IsValueUnique = true)]
        public ModificationParameter StatNModProtein;

        // Dynamic residue modifications 1 to 10 (4 to 10 are marked advanced). Each selected
        // residue becomes a variable entry unless a static modification already fixed that
        // residue.
        [ModificationParameter(Category = "3. Dynamic Modifications", DisplayName = "1. Dynamic Modification",
            Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.DynamicModification, Position = 1)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        public ModificationParameter DynMod_1;

        [ModificationParameter(Category = "3. Dynamic Modifications", DisplayName = "2. Dynamic Modification",
            Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.DynamicModification, Position = 2)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        public ModificationParameter DynMod_2;

        [ModificationParameter(Category = "3. Dynamic Modifications", DisplayName = "3. Dynamic Modification",
            Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.DynamicModification, Position = 3)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        public ModificationParameter DynMod_3;

        [ModificationParameter(Category = "3. Dynamic Modifications", DisplayName = "4. Dynamic Modification",
            Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IsAdvanced = true,
            IntendedPurpose = ParameterPurpose.DynamicModification, Position = 4)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        public ModificationParameter DynMod_4;

		[ModificationParameter(Category = "3. Dynamic Modifications", DisplayName = "5. Dynamic Modification",
            Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IsAdvanced = true,
            IntendedPurpose = ParameterPurpose.DynamicModification, Position = 5)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        public ModificationParameter DynMod_5;

		[ModificationParameter(Category = "3. Dynamic Modifications", DisplayName = "6. Dynamic Modification",
            Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IsAdvanced = true,
            IntendedPurpose = ParameterPurpose.DynamicModification, Position = 6)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        public ModificationParameter DynMod_6;

		[ModificationParameter(Category = "3. Dynamic Modifications", DisplayName = "7. Dynamic Modification",
            Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IsAdvanced = true,
            IntendedPurpose = ParameterPurpose.DynamicModification, Position = 7)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        public ModificationParameter DynMod_7;

		[ModificationParameter(Category = "3. Dynamic Modifications", DisplayName = "8. Dynamic Modification",
            Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IsAdvanced = true,
            IntendedPurpose = ParameterPurpose.DynamicModification, Position = 8)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        public ModificationParameter DynMod_8;

		[ModificationParameter(Category = "3. Dynamic Modifications", DisplayName = "9. Dynamic Modification",
            Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IsAdvanced = true,
            IntendedPurpose = ParameterPurpose.DynamicModification, Position = 9)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        public ModificationParameter DynMod_9;

		[ModificationParameter(Category = "3. Dynamic Modifications", DisplayName = "10. Dynamic Modification",
            Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IsAdvanced = true,
            IntendedPurpose = ParameterPurpose.DynamicModification, Position = 10)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        public ModificationParameter DynMod_10;

        // Dynamic peptide N-terminal modification. It is added only without a static peptide
        // N-term. AddScores maps an engine N-terminal hit back to it by comparing the engine title
        // with this modification's abbreviation, and it checks this one before DynNModProtein1.
        [ModificationParameter(Category = "3. Dynamic Modifications", DisplayName = "Dynamic Peptide N-Terminal Modification",
            Description = "Select any dynamic peptide n-terminal dynamic modification.", ModificationType = ModificationType.Dynamic, Subset = "Any_N_Terminus",
            PositionType = AminoAcidModificationPositionType.PeptideNTerminus, IntendedPurpose = ParameterPurpose.DynamicNTermModification, Position = 21)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        [ParameterGroup(GroupName = "NTerminalModifications", IsDominant = true, IsValueUnique = true)]
        public ModificationParameter DynNMod;

        // Dynamic peptide C-terminal modification. It is added only without a static C-term and is
        // matched back by abbreviation in AddScores.
        [ModificationParameter(Category = "3. Dynamic Modifications", DisplayName = "Dynamic Peptide C-Terminal Modification",
            Description = "Select any dynamic peptide c-terminal dynamic modification.", ModificationType = ModificationType.Dynamic, Subset = "Any_C_Terminus",
            PositionType = AminoAcidModificationPositionType.PeptideCTerminus, IntendedPurpose = ParameterPurpose.DynamicNTermModification, Position = 22)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true, IsDominant = true)]
        public ModificationParameter DynCMod;

        // Dynamic protein N-terminal modification. ParseModifications adds it only when neither
        // the static peptide nor the static protein N-terminal modification is set, with protein =
        // true.
        [ModificationParameter(Category = "3. Dynamic Modifications", DisplayName = "Dynamic Protein N-Terminal Modification",
            Description = "Select any dynamic protein n-terminal dynamic modification.", ModificationType = ModificationType.Dynamic,
            IntendedPurpose = ParameterPurpose.DynamicNTermModification, PositionType = AminoAcidModificationPositionType.ProteinNTerminus, Subset = "Protein_N_Terminus", Position = 23)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        [ParameterGroup(GroupName = "NTerminalModifications", IsDominant = true, IsValueUnique = true)]
        public ModificationParameter DynNModProtein1;

        #endregion
        #region additional rescoring settings

        [IntegerParameterAttribute(Category = "4. Additional Settings", DisplayName = "Max No. of same modifs", Position = 1, IsAdvanced = true,
            Description = "Maximum number of occurrences of a modification on a peptide.", ValueRequired = true, DefaultValue = "3", MinimumValue = "0",
            MaximumValue = "10")]
        public IntegerParameter MaxNoModifs;

        [IntegerParameterAttribute(Category = "4. Additional Settings", DisplayName = "Max No. of dynamic modifs", Position = 2, IsAdvanced = true,
            Description = "Maximum number of dynamic modifications per peptide.", ValueRequired = true, DefaultValue = "4", MaximumValue = "10", MinimumValue = "0")]
        public IntegerParameter MaxNoDynModifs;

        // Chooses one named ion setting. Its choices come from InstrumentTypesDataProvider through
        // DataDescriptor, so they are the lines of IonOptions, and SetIons passes the chosen name
        // to chemicalData.
        [DynamicSelectionParameterAttribute(typeof(string), Category = "4. Additional Settings", Position = 5, IsAdvanced = true, DisplayName = "Ion Settings",
            Description = "Declares the ions to be calculated", ValueRequired = true, DefaultValue = "b,y", DataDescriptor = InstrumentTypesDataProvider.DataName)]
        public DynamicSelectionParameter<string> IonSettings;

        // Hidden configuration text. Its lines feed two places: the selection list for IonSettings
        // through GetDataProvider, and chemicalData.ReadIonSettingsFromString on the first batch.
        [MultilineStringParameter(Category = "3. Additional Settings", DisplayName = "Fragment Ion Combinations", Position = 1,
            Description = "Fragment ion combinations that can be selected in the search process",
            DefaultValue = "b,y; b,y,H20,NH3; a,b,y,H2O,NH3; a,b,y,H2O,NH3,Imm; a,b,y; c,y,z+1,z+2;b,c,y,z+1,z+2", FileExtension = ".txt", FileExtensionDescription = ".txt-Files", IsConfig = true,
            IsHidden = true, EditorGuid = "6ED9DDD9-6372-4ED8-99B5-7EE61C3BE57C", EditorReadOnly = false)]
        public MultilineStringParameter IonOptions;

        // Upper rank limit from 1 to 10. AddScores stops reading engine scores after this many
        // ranks, and MergeResultsForAllFastaFiles stops assigning ranks past it.
        [IntegerParameterAttribute(Category = "4. Additional Settings", DisplayName = "Max. Rank", Position = 6, IsAdvanced = true,
            Description = "Highest rank number that shall be reported", ValueRequired = true, DefaultValue = "5", MinimumValue = "1", MaximumValue = "10")]
        public IntegerParameter MaxRank;

        // Maximum count of each water or ammonia loss. It is passed to the engine and to the
        // Peptide built in GetCleanedSpectrum.
        [IntegerParameterAttribute(Category = "4. Additional Settings", DisplayName = "Max number of same neutral losses (H2O, NH3)", IsHidden = false, IsAdvanced = true,
            Description = "Maximum number of same neutral losses per peptide regarding water and ammonia losses", ValueRequired = true, DefaultValue = "1", MinimumValue = "0",
            MaximumValue = "5", Position = 3)]
        public IntegerParameter MaxNumberNeutralLoss;

        // Maximum count of modification-specific neutral losses. It is passed alongside
        // MaxNumberNeutralLoss in the same two places.
        [IntegerParameterAttribute(Category = "4. Additional Settings", DisplayName = "No. of considered NLs (modifications)", IsHidden = false, IsAdvanced = true,
            Description = "Maximum number of same neutral losses per peptide regarding modification specific losses", ValueRequired = true, DefaultValue = "2",
            MinimumValue = "0", MaximumValue = "5", Position = 4)]
        public IntegerParameter MaxNumberNeutralLossModifications;

        // Passed to the engine constructor in IdentifyPeptides. PerformSingleSearchRound also
        // passes it as the deisotope argument.
        [BooleanParameterAttribute(Category = "4. Additional Settings", DisplayName = "Perform deisotoping", Position = 14, IsAdvanced = true,
            Description = "Whether deisotoping shall be performed on spectra",
            ValueRequired = true, DefaultValue = "true")]
        public BooleanParameter PerformDeisotoping;

        // Picks monoisotopic or average masses. SetIons copies it into chemicalData, which
        // GetSpectrumFromMassSpectrum uses for the uncharged precursor mass; the merge and
        // GetCleanedSpectrum read it directly.
        [BooleanParameterAttribute(Category = "4. Additional Settings", DisplayName = "Use monoisotopic mass", Position = 15, IsAdvanced = true,
            Description = "Define whether monoisotopic masses shall be used",
            ValueRequired = true, DefaultValue = "true")]
        public BooleanParameter UseMonoisotopic;

        // Hidden configuration value for how many spectra the engine handles per package. It is
        // separate from maxNumberSpectra, which decides how many spectra this node buffers before
        // searching.
        [IntegerParameterAttribute(Category = "1. Performance Settings", DisplayName = "Number of spectra per package", Position = 1, IsHidden = true,
            Description = "The number of spectra that shall be processed at a time by one core. Please lower this number if you run into out of memory issues.",
            ValueRequired = false, MinimumValue = "1", DefaultValue = "100", MaximumValue = "10000", IsConfig = true)]
        public IntegerParameter NumberOfSpectra;

        // Hidden CPU share. GetRatio turns the selected text into a fraction, for example "50%"
        // becomes 0.5, before it reaches the engine.
        [StringSelectionParameter(Category = "1. Performance Settings", DisplayName = "Percentage of available CPUs used",
            Description = "The maximum percentage of cores that should be used by MS Amanda.",
            ValueRequired = false, SelectionValues = new string[] { "100%", "75%", "50%", "25%"}, DefaultValue = "100%",
            Position = 2, IsHidden = true, IsConfig = true)]
        public SimpleSelectionParameter<string> PercentageOfCoresUsed;

        [BooleanParameterAttribute(Category = "1. Performance Settings", DisplayName = "Low RAM mode", Position = 3, IsHidden = true,
            Description = "Whether MS Amanda shall be executed in low RAM consuming mode or not",
            ValueRequired = false, DefaultValue = "False", IsConfig = false)]
        public BooleanParameter LowRAMMode;

        [BooleanParameterAttribute(Category = "4. Additional Settings", DisplayName = "Second Search", Position = 17, IsHidden = true, IsAdvanced = true,
            Description = "Perform second search to identify mixed spectra",
            ValueRequired = true, DefaultValue = "false")]
        public BooleanParameter PerformSecondSearch;

        [BooleanParameterAttribute(Category = "4. Additional Settings", DisplayName = "    Exclude precursor not found", Position = 20, IsHidden = true, IsAdvanced = true,
            Description = "Exclude PSMs where precursor of second peptide is not found in MS1",
            ValueRequired = true, DefaultValue = "true")]
        public BooleanParameter ExcludeNonFoundPrecursors;

        [BooleanParameterAttribute(Category = "4. Additional Settings", DisplayName = "       Search also for first isotope", Position = 21, IsHidden = true, IsAdvanced = true,
            Description = "Not only check for precursor but also allow first isotope",
            ValueRequired = true, DefaultValue = "true")]
        public BooleanParameter AllowFirstIsotope;

        [DoubleParameterAttribute(Category = "4. Additional Settings", DisplayName = "    Isolation width m/z", Position = 19, IsHidden = true, IsAdvanced = true,
            Description = "Isolation width in m/z to calculate precursor mass tolerance for second search",
            ValueRequired = true, DefaultValue = "2.0")]
        public DoubleParameter MS1ToleranceSecondSearch;

        // Lower score bound in GetCleanedSpectrum. When the best match scores below it, the
        // spectrum is left out of the second-search collection.
        [DoubleParameterAttribute(Category = "4. Additional Settings", DisplayName = "    Amanda Score Threshold", Position = 20, IsHidden = true, IsAdvanced = true,
            Description = "Threshold for second search",
            ValueRequired = true, DefaultValue = "0.0", MinimumValue = "0.0", MaximumValue = "1000.0")]
        public DoubleParameter AmandaScoreThresholdSecondSearch;

        // Upper score bound in GetCleanedSpectrum. At or above it, fragment peaks explained by the
        // best peptide are removed from a copy of the spectrum.
        [DoubleParameterAttribute(Category = "4. Additional Settings", DisplayName = "    Amanda Score Threshold", Position = 21, IsHidden = true, IsAdvanced = true,
            Description = "Threshold for second search",
            ValueRequired = true, DefaultValue = "100.0", MinimumValue = "0.0", MaximumValue = "1000.0")]
        public DoubleParameter AmandaScoreThresholdPeakRemoval;

        #endregion additional rescoring settings

		#region Default Confidence Thresholds

		// Hidden default score thresholds, exposed to peptide validation through their purpose
		// details. Scores above 200 count as strict and scores above 150 as relaxed.
		[DoubleParameterAttribute(Category = "2. Default Confidence Thresholds", DisplayName = "Strict Confidence Threshold", DefaultValue = "200", IntendedPurpose = ParameterPurpose.StrictScoreThresholdForPeptideValidation, PurposeDetails = "PeptideValidationPurpose/DefaultStrictScoreThreshold", IsHidden = true,
			Description = "Peptide matches with a higher score than the given value are assumed as high confident.", IsConfig = true)]
		public DoubleParameter AmandaScoreHighConfidenceThreshold;

		[DoubleParameterAttribute(Category = "2. Default Confidence Thresholds", DisplayName = "Relaxed Confidence Threshold", DefaultValue = "150", IntendedPurpose = ParameterPurpose.StrictScoreThresholdForPeptideValidation, PurposeDetails = "PeptideValidationPurpose/DefaultRelaxedScoreThreshold", IsHidden = true,
			Description = "Peptide matches with a higher score than the given value are assumed as medium confident.", IsConfig = true)]
		public DoubleParameter AmandaScoreMiddleConfidenceThreshold;

		#endregion

		// Hidden ion-series flags for downstream label writing. SetIons overwrites them from the
		// active instrument setting and pushes them into the workflow, so their defaults do not
		// survive a search.
		[BooleanParameterAttribute(Position = 1, Category = "6. Ion Series", DisplayName = "Use A Ions", DefaultValue = "false", IntendedPurpose = ParameterPurpose.WriteIonSeriesLabels, PurposeDetails="IonSeriesPurpose/A_Ions", IsHidden = true)]
        public BooleanParameter UseAIons;

        [BooleanParameterAttribute(Category = "6. Ion Series", DisplayName = "Use B Ions", DefaultValue = "false", IntendedPurpose = ParameterPurpose.WriteIonSeriesLabels, PurposeDetails="IonSeriesPurpose/B_Ions", IsHidden = true)]
        public BooleanParameter UseBIons;

        [BooleanParameterAttribute(Category = "6. Ion Series", DisplayName = "Use C Ions", DefaultValue = "false", IntendedPurpose = ParameterPurpose.WriteIonSeriesLabels, PurposeDetails="IonSeriesPurpose/C_Ions", IsHidden = true)]
        public BooleanParameter UseCIons;

        [BooleanParameterAttribute(Category = "6. Ion Series", DisplayName = "Use X Ions", DefaultValue = "false", IntendedPurpose = ParameterPurpose.WriteIonSeriesLabels, PurposeDetails="IonSeriesPurpose/X_Ions", IsHidden = true)]
        public BooleanParameter UseXIons;

        [BooleanParameterAttribute(Category = "6. Ion Series", DisplayName = "Use Y Ions", DefaultValue = "false", IntendedPurpose = ParameterPurpose.WriteIonSeriesLabels, PurposeDetails="IonSeriesPurpose/Y_Ions", IsHidden = true)]
        public BooleanParameter UseYIons;

        [BooleanParameterAttribute(Category = "6. Ion Series", DisplayName = "Use Z Ions", DefaultValue = "false", IntendedPurpose = ParameterPurpose.WriteIonSeriesLabels, PurposeDetails="IonSeriesPurpose/Z_Ions", IsHidden = true)]
        public BooleanParameter UseZIons;

        [BooleanParameterAttribute(Category = "6. Ion Series", DisplayName = "Use Neutral Loss A Ions", DefaultValue = "false", IntendedPurpose = ParameterPurpose.WriteIonSeriesLabels, PurposeDetails="IonSeriesPurpose/A_IonsWithNeutralLosses", IsHidden = true)]
        public BooleanParameter UseANeutralLossIons;

        [BooleanParameterAttribute(Category = "6. Ion Series", DisplayName = "Use Neutral Loss B Ions", DefaultValue = "false", IntendedPurpose = ParameterPurpose.WriteIonSeriesLabels, PurposeDetails="IonSeriesPurpose/B_IonsWithNeutralLosses", IsHidden = true)]
        public BooleanParameter UseBNeutralLossIons;

        [BooleanParameterAttribute(Category = "6. Ion Series", DisplayName = "Use Neutral Loss Y Ions", DefaultValue = "false", IntendedPurpose = ParameterPurpose.WriteIonSeriesLabels, PurposeDetails="IonSeriesPurpose/Y_IonsWithNeutralLosses", IsHidden = true)]
        public BooleanParameter UseYNeutralLossIons;

        [BooleanParameterAttribute(Category = "6. Ion Series", DisplayName = "Use Neutral Loss Z Ions", DefaultValue = "false", IntendedPurpose = ParameterPurpose.WriteIonSeriesLabels, PurposeDetails="IonSeriesPurpose/Z_IonsWithNeutralLosses", IsHidden = true)]
        public BooleanParameter UseZNeutralLossIons;

		#region Scores

		[StringParameter(Category = "Protein Scoring", DisplayName = "Default Protein Score", Description = "Specifies the guid of the protein scorer.",
			DefaultValue = " B6D45BD3-F20E-4006-9156-C59899C35790", IntendedPurpose = ParameterPurpose.DefaultProteinScoringFunction, PurposeDetails = "ProteinValidationPurpose/DefaultProteinScore", IsAdvanced = true, IsHidden = true)]
		public StringParameter ProteinScoreGuid;

		// The node's native score, where higher is better. Code finds its numeric ScoreID by
		// looking up "AmandaScore" in base.Scores, and AddScores stores -10·log10 of the engine
		// value there.
		[Score("http://thermo.magellan.com/owl/DataTypes/Psms", true, ProcessingNodeScores.ScoreCategoryType.HigherIsBetter, DisplayName = "Amanda Score",
			Guid = "d1f11339-8c43-4a50-a8b9-ec86abe3f03c", Description = "The score of the MS Amanda scoring function.", FormatString = "F2")]
		public Score AmandaScore;

		#endregion

		#endregion parameter definitions and scores

		// Resets the total-time stopwatch and creates the spectrum buffer. Any exception in this
		// setup is caught and ignored.
		public AmandaPeptideIdentifier()
		{
			try {
				StopWatchTotalSearchTime.Reset();

				myCollection = new MassSpectrumCollection();
			}
			catch (Exception) {
			}
		}

		public static readonly string ProgressInfoTag = "MSAmandaSearch";

		#region Members

		// Running count of received spectra. OnSpectraSentForSearch increments it and
		// OnAllSpectraSentForSearch resets it to 0 before the last search.
		private int m_numberOfSearchedSpectra = 0;

		private static readonly ILog m_log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		// Spectrum buffer shared by the collection callbacks and the merge.
		// MergeResultsForAllFastaFiles looks up each result's spectrum here, so PerformSearch
		// clears it only after both merges.
		private MassSpectrumCollection myCollection { get; set; }

		// Engine enzyme built once from EnzymeParam on the first batch and reused for every search
		// round.
		private MSAmanda.Utils.Enzyme myEnzyme { get; set; }

		// Engine modification list built once by ParseModifications. It is passed to the engine,
		// and GetCleanedSpectrum uses it to rebuild a match's modification array.
		private List<MSAmanda.Utils.Modification> myModifs;

		#endregion

		/// <summary>
		/// The observer list.
		/// </summary>
		private ArrayList m_observerList = new ArrayList();

		private HashSet<int> resultFiles = new HashSet<int>();

		// Protein batch size for the engine. It is -1 until the first batch sets it through
		// GetProteinSpectraNumbers.
		private int maxNumberProteins = -1; 

		// Number of buffered spectra that triggers a search. The value -1 also marks that
		// first-batch setup has not yet run.
		private int maxNumberSpectra = -1;

		// Holds the parsed ion settings and the mass mode. IdentifyPeptides hands it to every
		// engine instance, and GetCleanedSpectrum reads its current instrument setting.
		private MSAmanda.Utils.ChemicalData chemicalData = new MSAmanda.Utils.ChemicalData();

		/// <summary>
		/// Searches the spectra that are still collected once all spectra have been sent.
		/// </summary>
		/// <param name="sender"> The sender. </param>
		protected override void OnAllSpectraSentForSearch(IProcessingNode sender, ResultsArguments eventArgs)
		{
			// The stopwatch is started and stopped around each callback, so it adds up only the
			// time spent inside this node.
			this.StopWatchTotalSearchTime.Start();

			m_numberOfSearchedSpectra = 0;

			// Searches the spectra left after the last full batch. If nothing is buffered,
			// PerformSearch does nothing.
			PerformSearch();

			this.StopWatchTotalSearchTime.Stop();
		}

		/// <summary> Collects the sent spectra and searches them once enough spectra are collected. </summary>
		/// <param name="spectraSent"> The spectra sent. </param>
		protected override void OnSpectraSentForSearch(IProcessingNode sender, MassSpectrumCollection spectraSent) 
		{
			this.StopWatchTotalSearchTime.Start();

			// Counts before buffering, so the count includes spectra that have not been searched
			// yet.
			m_numberOfSearchedSpectra += spectraSent.Count;

			// Both conditions hold only before the first setup: after it, maxNumberSpectra is
			// positive. The modification, enzyme and ion setup therefore runs once, before the
			// first spectra are buffered.
			if (myCollection.Count == 0 && maxNumberSpectra == -1) {
				string msg = "Starting MS Amanda search";
				try {
					// Loads the node assembly by file name relative to the working directory to
					// read its version. If this fails, the start message is still sent, just
					// without a version.
					Version thisVersion = System.Reflection.Assembly.LoadFrom("MIVEVEX.MSAmandaNode.dll").GetName().Version;
					msg += " version " + thisVersion;
				} catch (System.Exception) {
					// ignore
				}
				base.SendAndLogMessage(msg, true);

                // Must be a fresh list before ParseModifications because the Add…Modification
                // helpers only append to it. Its Count is then used to size the batches.
                myModifs = new List<MSAmanda.Utils.Modification>();
				ParseModifications();
				myEnzyme = this.parseEnzyme(EnzymeParam);
				int maxP = 0; int maxS = 0;
				// More than four modification entries halves the spectrum batch in most memory
				// tiers. For example, full trypsin with 6000 MB free and five entries gives 8000
				// proteins and 10000 spectra.
				GetProteinSpectraNumbers(myEnzyme, out maxP, out maxS, myModifs.Count);
				maxNumberProteins = maxP;
				maxNumberSpectra = maxS;

				// The ion settings must be read before SetIons so the name chosen in IonSettings
				// can resolve to an instrument setting.
				chemicalData.ReadIonSettingsFromString(IonOptions.ValueLines);
				SetIons(IonSettings.Value);
			}

			myCollection.AddRange(spectraSent);

			// A search runs as soon as the buffer reaches the limit. Batches from the framework
			// can make it overshoot: with a limit of 30000, a buffer at 29950 plus a batch of 100
			// searches all 30050.
			if (myCollection.Count >= maxNumberSpectra) {
				PerformSearch();
			}

			this.StopWatchTotalSearchTime.Stop();
		}

		private void PerformSearch() 
		{
			Dictionary<int, List<int>> spectrumToPeptideIDMapping = new Dictionary<int, List<int>>();
			Dictionary<int, int> peptideToForwardDecoy = new Dictionary<int, int>();
			// Collects the MS2 ppm error per peptide ID while AddScores runs. The same map serves
			// both merges, which copy only the IDs they persist.
			Dictionary<int, double> idValuePairsForPPMError = new Dictionary<int, double>();

			if (myCollection.Count > 0) {

				Dictionary<PeptideSpectrumMatchesCollection, FastaFile> matchesForEachFastaFile;
				Dictionary<PeptideSpectrumMatchesCollection, FastaFile> decoyMatchesForEachFastaFile;

				// One target and, when enabled, one decoy result collection per FASTA file, all
				// for the same buffered spectra. The argument false marks this as a first-round
				// search.
				PerformSingleSearchRound(out matchesForEachFastaFile, out decoyMatchesForEachFastaFile, spectrumToPeptideIDMapping, false, myCollection, 
					idValuePairsForPPMError, peptideToForwardDecoy);

				// Targets are merged and persisted before decoys, both at search depth 1. Depth 1
				// makes the merge compute IntensityRank from the precursor isotope cluster.
				MergeResultsForAllFastaFiles(matchesForEachFastaFile, false, idValuePairsForPPMError, 1);
				MergeResultsForAllFastaFiles(decoyMatchesForEachFastaFile, true, idValuePairsForPPMError, 1);
					// Cleared only after both merges, because each merge looks up its spectra in
					// myCollection.
					myCollection.Clear();
			}
		}

		private void RunSecondSearch(
			PeptideSpectrumMatchesCollection targetPeptideAssignments, PeptideSpectrumMatchesCollection decoyPeptideAssignments, MassSpectrumCollection collection
			, Dictionary<int, int> idValuePairsForSecondSearch, Dictionary<int, double> idValuePairsForPrecursorFound, Dictionary<int, double> idValuePairsForPPMError) {

			ExtractNewSpectra(targetPeptideAssignments, collection);
			ExtractNewSpectra(decoyPeptideAssignments, collection);
		}

		// Extract spectra for ambiguous cases
		private MassSpectrumCollection ExtractNewSpectra(PeptideSpectrumMatchesCollection targetPeptideAssignments, MassSpectrumCollection collection) {
			// For each spectrum with matches, adds the cleaned spectrum and a copy with a changed
			// charge to a new collection, so the spectrum can be searched again under another
			// charge.
			MassSpectrumCollection cleanedCollection = new MassSpectrumCollection();

			foreach (Thermo.Magellan.BL.Data.PeptideSpectrumMatches peptideAssignments in targetPeptideAssignments) {
				int specSreachIndex = -1;
				// Linear search for the spectrum whose header ID equals the match's SpectrumID.
				for (int specSearchIndex = 0; specSearchIndex < collection.Count; specSearchIndex++) {
					if (collection[specSearchIndex].Header.SpectrumID == peptideAssignments.SpectrumID) {
						specSreachIndex = specSearchIndex;
						break;
					}
				}

				// GetCleanedSpectrum returns null when the best score is below
				// AmandaScoreThresholdSecondSearch; such spectra are left out.
				MassSpectrum cleanedSpectrum = this.GetCleanedSpectrum(collection[specSreachIndex], peptideAssignments);
				if (cleanedSpectrum != null) {
					MassSpectrum newSpec = cleanedSpectrum.Clone();
					// Charge rule for the copy: 2 becomes 3, above 2 it drops by one (4 becomes
					// 3), and anything else rises by one (1 becomes 2).
					if (cleanedSpectrum.Precursor.Charge == 2) {
						newSpec.Precursor.Charge = 3;
					}
					else if (cleanedSpectrum.Precursor.Charge > 2) {
						newSpec.Precursor.Charge = (short)(cleanedSpectrum.Precursor.Charge - 1);
					}
					else {
						newSpec.Precursor.Charge = (short)(cleanedSpectrum.Precursor.Charge + 1);
					}

					// Both versions are added, so each spectrum that passes yields two entries.
					cleanedCollection.Add(cleanedSpectrum);
					cleanedCollection.Add(newSpec);
				}
			}

			return cleanedCollection;
		}

		private MassSpectrum GetCleanedSpectrum(MassSpectrum massSpectrum, Thermo.Magellan.BL.Data.PeptideSpectrumMatches peptideAssignments) {

			// Finds the best match by Amanda score. Only strictly higher scores replace it, so
			// ties keep the earlier match, and score stays 0 when no match scores above 0.
			double score = 0;
			int amandaScoreID = ((ProcessingNodeScores.ProcessingNodeScoreInfoBase)base.Scores["AmandaScore"]).ScoreID;
			int bestIndex = -1;
			for (int i = 0; i < peptideAssignments.PeptideMatches.Count; i++) {
				if (peptideAssignments.PeptideMatches[i].Scores[amandaScoreID] > score) {
					score = peptideAssignments.PeptideMatches[i].Scores[amandaScoreID];
					bestIndex = i;
				}
			}

			// For example, with thresholds 0.0 and 100.0, a best score of 40 returns the spectrum
			// unchanged, a score of 120 returns a copy with peaks removed, and only a negative
			// threshold comparison yields null.
			if (score < AmandaScoreThresholdSecondSearch.Value) {
				return null;
			}

			// Below the peak-removal threshold, the original spectrum object itself is returned,
			// not a copy.
			if (score >= AmandaScoreThresholdPeakRemoval.Value) {
				// Slot 0 holds the N-terminal modification, slots 1 to n hold residues, and the
				// last slot holds the C-terminal one. PEPTIDE, for instance, gives 9 slots.
				MSAmanda.Utils.Modification[] modifications = new MSAmanda.Utils.Modification[peptideAssignments.PeptideMatches[bestIndex].Sequence.Length + 2];
				foreach (PeptideModification pepMod in peptideAssignments.PeptideMatches[bestIndex].Modifications) {
					// First() throws unless myModifs has an entry with the same ID on the residue
					// at that location. Every reported modification must therefore come from this
					// node's configuration.
					var myMod = myModifs.Where(x => x.ID == pepMod.ModificationID && x.AA == peptideAssignments.PeptideMatches[bestIndex].Sequence[(int)pepMod.Location]).First();
					modifications[(int)pepMod.Location + 1] = myMod;
				}

				foreach (PeptideTerminalModification pepMod in peptideAssignments.PeptideMatches[bestIndex].TerminalModifications) {
					// Peptide and protein terminal locations share the same end slot; only the
					// modification ID is matched, not the residue.
					if (pepMod.Location == AminoAcidModificationPositionType.PeptideCTerminus || pepMod.Location == AminoAcidModificationPositionType.ProteinCTerminus) {
						modifications[modifications.Length - 1] = myModifs.Where(x => x.ID == pepMod.ModificationID).First();
					}
					else if (pepMod.Location == AminoAcidModificationPositionType.PeptideNTerminus || pepMod.Location == AminoAcidModificationPositionType.ProteinNTerminus) {
						modifications[0] = myModifs.Where(x => x.ID == pepMod.ModificationID).First();
					}
				}

				MassSpectrum cleanedMassSpectrum = massSpectrum.Clone();
				// Fixed modifications are laid over the array after the reported ones, because
				// matches carry only variable residue modifications (see AddScores). A fixed
				// terminal entry replaces any terminal one already set.
				foreach (var modif in myModifs) {

					if (modif.Fixed) {
						if (modif.CTerminal) {
							modifications[modifications.Length - 1] = modif;
						}
						else if (modif.NTerminal) {
							modifications[0] = modif;
						}
						else {
							// Marks every occurrence of the residue. In PEPCCK a fixed C
							// modification lands at positions 3 and 4, which are slots 4 and 5.
							int position = peptideAssignments.PeptideMatches[bestIndex].Sequence.IndexOf(modif.AA);
							while (position > -1) {
								modifications[position + 1] = modif;
								position = peptideAssignments.PeptideMatches[bestIndex].Sequence.IndexOf(modif.AA, position + 1);
							}
						}
					}
				}

				// Builds a theoretical peptide from the precursor mass and charge, the sequence,
				// the modification array, the neutral-loss limits, the current instrument setting
				// and the mass mode, so its Ions can be compared with the measured peaks.
				MSAmanda.Utils.Peptide currentPeptide = new MSAmanda.Utils.Peptide(
					massSpectrum.Precursor.InstrumentDeterminedMonoisotopicMass.Mass, peptideAssignments.PeptideMatches[bestIndex].Sequence, (int)massSpectrum.Precursor.Charge, modifications, 0, "",
					new int[0], 0, MaxNumberNeutralLoss.Value, MaxNumberNeutralLossModifications.Value, 0, 5000, 0, 0, this.chemicalData.CurrentInstrumentSetting,
					MSAmanda.Utils.ChemicalUtils.AminoAcids, UseMonoisotopic.Value, new Dictionary<int, char>(), true);

				// A sorted set allows a range query around each peak with GetViewBetween instead
				// of a scan over all ions.
				SortedSet<double> ions = new SortedSet<double>();
				ions.UnionWith(currentPeptide.Ions);
				var tolerance = new MSAmanda.Utils.Tolerance(MS2Tolerance.Value.Tolerance, MS2Tolerance.Value.Unit.ToString().ToUpper());
				// Peaks are read from the original spectrum while removals go to the copy, so the
				// loop never changes the collection it is enumerating. A peak is removed when any
				// theoretical ion lies within the MS2 tolerance window around it.
				foreach (var peak in massSpectrum.PeakCentroids) {
					if (ions.GetViewBetween(MSAmanda.Utils.ChemicalUtils.CalculateLowerBound(peak.Position, tolerance), MSAmanda.Utils.ChemicalUtils.CalculateUpperBound(peak.Position, tolerance)).Count > 0) {
						cleanedMassSpectrum.PeakCentroids.Remove(peak);
					}
				}

				return cleanedMassSpectrum;
			}

			return massSpectrum;
		}

		protected override MassSpectrumCollection FilterSpectra(MassSpectrumCollection spectra) {
			// Only spectra that are not MS1 and have positive polarity are passed on for
			// searching.
			SpectrumFilter specFilter = new SpectrumFilter();
			specFilter.SetMSOrderFilter(EqualityConditionOperator.NotEqual, MSOrderType.MS1);
			specFilter.SetPolarityFilter(EqualityConditionOperator.Equal, PolarityType.Positive);

			return specFilter.FilterSpectra(spectra);
		}

		// Process results from each search

		private void PerformSingleSearchRound(
            out Dictionary<PeptideSpectrumMatchesCollection, FastaFile> matchesForEachFastaFile,
            out Dictionary<PeptideSpectrumMatchesCollection, FastaFile> decoyMatchesForEachFastaFile,
			Dictionary<int, List<int>> spectrumToPeptideIDMapping, bool second,
			MassSpectrumCollection collection, Dictionary<int, double> idValuePairsForPPMError, Dictionary<int, int> peptideToForwardDecoy,
			MassSpectrumCollection decoyCollection = null) {

			// Each output dictionary maps a result collection to the FASTA file it came from.
			// Decoy results are keyed to the original target file, so their protein links are
			// stored against it.
			matchesForEachFastaFile = new Dictionary<PeptideSpectrumMatchesCollection, FastaFile>();
			decoyMatchesForEachFastaFile = new Dictionary<PeptideSpectrumMatchesCollection, FastaFile>();


			foreach (var thermoFastaFile in FastaDatabase.Values) {
				// Captures a token shaped like 8-4-4-4-12 characters inside parentheses at the end
				// of the file name. For example, db(aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee) yields
				// the token inside the parentheses, which is taken from group 1.
				var reg = ".+\\((.{8}-.{4}-.{4}-.{4}-.{12})\\)";
				var regEx = new Regex(reg);
				string neatName = Path.GetFileNameWithoutExtension(thermoFastaFile.FullPhysicalFileName);
				var mat = regEx.Match(neatName);

				if (mat.Groups.Count > 1) {
					neatName = mat.Groups[1].Value;
				}

                // The file's virtual name goes in as fastaNeatName and the extracted token as
                // digestionFileName. All searches write their ppm errors into the shared
                // idValuePairsForPPMError.
                var targetInfo = this.IdentifyPeptides(collection, false, this.PerformDeisotoping.Value, this.myEnzyme, thermoFastaFile.FullPhysicalFileName, thermoFastaFile.VirtualFileName, neatName, second, idValuePairsForPPMError);
				matchesForEachFastaFile.Add(targetInfo, thermoFastaFile);

                if (this.DecoySearch.Value) {
				    // Builds a reversed copy of the database on disk and searches it under the
				    // virtual name "decoy".
				    var reversePath = FastaFileReverser.CreateReverseDatabase(thermoFastaFile.FullPhysicalFileName, false);
				    var reverseNeatName = Path.GetFileNameWithoutExtension(reversePath);
				    var matRev = regEx.Match(reverseNeatName);

				    if (matRev.Groups.Count > 1) {
				        // The suffix keeps the decoy's digestion file name apart from the
				        // target's.
				        reverseNeatName = matRev.Groups[1].Value + "_reversed";
				    }

                    var decoyInfo = this.IdentifyPeptides(collection, false, this.PerformDeisotoping.Value, this.myEnzyme, reversePath,
					    "decoy", reverseNeatName, second, idValuePairsForPPMError);
				    decoyMatchesForEachFastaFile.Add(decoyInfo, thermoFastaFile);
				}
			}
		}

		private Thermo.Magellan.BL.Data.PeptideSpectrumMatchesCollection MergeResultsForAllFastaFiles(Dictionary<PeptideSpectrumMatchesCollection, FastaFile> matchesForEachFastaFile, bool decoy, Dictionary<int, double> idValuePairsForPPMDiff, int searchDepth) {
			// Keyed by peptide ID, these maps collect the per-match custom values (search depth,
			// precursor data, charge, intensity rank, ppm error, search space) that are written as
			// custom data fields after ranking.
			Dictionary<int, int> depth = new Dictionary<int, int>();
			Dictionary<int, double> PrecursorIntensity = new Dictionary<int, double>();
			Dictionary<int, double> PrecursorMass = new Dictionary<int, double>();
			Dictionary<int, double> PrecursorMZ = new Dictionary<int, double>();
			Dictionary<int, int> Charge = new Dictionary<int, int>();
			Dictionary<int, int> IntensityRank = new Dictionary<int, int>();
			Dictionary<int, double> PPMDiff = new Dictionary<int, double>();
			Dictionary<int, int> SecNextRank = new Dictionary<int, int>();
			int amandaID = ((ProcessingNodeScores.ProcessingNodeScoreInfoBase)base.Scores["AmandaScore"]).ScoreID;
			HashSet<int> uniqueSpectrumIDs = new HashSet<int>();

			Thermo.Magellan.BL.Data.PeptideSpectrumMatchesCollection allPeptideMatches = new PeptideSpectrumMatchesCollection();

			// FASTA file → protein ID → peptide IDs, built as duplicates are merged. The protein
			// links are persisted from this map after the matches themselves.
			Dictionary<FastaFile, Dictionary<int, List<int>>> fastaFileToProteinWithSpectrumIds = new Dictionary<FastaFile, Dictionary<int, List<int>>>();

			// All identified peptides have a protein-id assigned which is the key of a dictionary where as the value we have the original fasta-file as
			// well as the peptide assignment with its own id.

			foreach (PeptideSpectrumMatchesCollection peptideSpectrumMatchesCollection in matchesForEachFastaFile.Keys) {
				// Gathers every spectrum ID that has results in any file, so a spectrum matched in
				// only one database is still merged.
				uniqueSpectrumIDs.UnionWith(peptideSpectrumMatchesCollection.Select(t => t.SpectrumID));
			}

			// When nothing matched, no custom fields are created or written and nothing is
			// persisted.
			if (uniqueSpectrumIDs.Count == 0) {
				return allPeptideMatches;
			}

			foreach (int id in uniqueSpectrumIDs) {
				// Sums the candidate counts of the spectrum across all files. The total is stored
				// per match as "Search Space".
				int searchSpace = 0;

				// Groups matches by exact score in ascending order; the ranking loop walks the
				// keys in reverse.
				SortedDictionary<double, List<PeptideMatch>> pepDict = new SortedDictionary<double, List<PeptideMatch>>();

				foreach (PeptideSpectrumMatchesCollection peptideSpectrumMatchesCollection in matchesForEachFastaFile.Keys) {
					FastaFile fastaFile = matchesForEachFastaFile[peptideSpectrumMatchesCollection];

					PeptideSpectrumMatchesCollection collection = peptideSpectrumMatchesCollection;
					var matches = from t in collection where t.SpectrumID == id select t;

					// Only the first entry for this spectrum in each file's collection is used.
					if (matches.Count() > 0) {
						PeptideSpectrumMatches specID = matches.First();
						searchSpace += specID.NumberOfPeptideCandidates;

						foreach (PeptideMatch peptideMatch in specID.PeptideMatches) {
							double key = peptideMatch.Scores[amandaID];

							if (pepDict.ContainsKey(key)) {
								//check if pepMath with same sequence is already in pepDict
								bool found = false;
								foreach (PeptideMatch pep in pepDict[key]) {
									// Matches with equal score, sequence and residue modifications
									// count as one peptide found in several files. The existing
									// match takes the new protein IDs, and they are linked to this
									// file under the existing match's PeptideID.
									if (pep.Sequence == peptideMatch.Sequence && this.CompareModifications(pep, peptideMatch)) {
										found = true;
										this.LinkProteinIdsToFastaFile(fastaFileToProteinWithSpectrumIds, pep.PeptideID, fastaFile, peptideMatch.ProteinIDs);
										pep.ProteinIDs.AddRange(peptideMatch.ProteinIDs);
										break;
									}
								}
								if (!found) {
									pepDict[key].Add(peptideMatch);
									this.LinkProteinIdsToFastaFile(fastaFileToProteinWithSpectrumIds, peptideMatch.PeptideID, fastaFile, peptideMatch.ProteinIDs);
								}
							}
							else {
								pepDict.Add(key, new List<PeptideMatch>() { peptideMatch });
								this.LinkProteinIdsToFastaFile(fastaFileToProteinWithSpectrumIds, peptideMatch.PeptideID, fastaFile, peptideMatch.ProteinIDs);
							}
						}
					}
				}

				int rank = 1; 
				List<PeptideMatch> mergedPepList = new List<PeptideMatch>();
				// First() requires the spectrum to still be in the buffer, which is why
				// PerformSearch clears myCollection only after both merges.
				MassSpectrum currentSpec = myCollection.Where(m => m.Header.SpectrumID == id).First();
				// Highest score first, and tied matches share a rank. Scores 80, 80 and 45, for
				// example, give ranks 1, 1 and 2.
				foreach (double score in pepDict.Keys.Reverse()) {
					// The limit is checked per score group, so one tie group can add more matches
					// than MaxRank.
					if (rank > this.MaxRank.Value) {
						break;
					}
					foreach (PeptideMatch pepMatch in pepDict[score]) {
						pepMatch.SearchEngineRank = rank;
						// Protein IDs are removed from the match itself; the links are persisted
						// separately from fastaFileToProteinWithSpectrumIds.
						pepMatch.ProteinIDs.Clear();

						mergedPepList.Add(pepMatch);
						// Dictionary.Add throws on a repeated key, so each peptide ID may appear
						// only once across all spectra of one merge.
						depth.Add(pepMatch.PeptideID, searchDepth);
						Charge.Add(pepMatch.PeptideID, (int)currentSpec.Precursor.Charge);
						// Precursor intensity and m/z come from the first monoisotopic centroid,
						// which must exist.
						PrecursorIntensity.Add(pepMatch.PeptideID, currentSpec.Precursor.MonoisotopicPeakCentroids[0].Intensity);
						PrecursorMass.Add(pepMatch.PeptideID, MSAmanda.Utils.ChemicalUtils.CalculateUnchargedMass(currentSpec.Precursor.MonoisotopicPeakCentroids[0].Position,
							(int)currentSpec.Precursor.Charge, UseMonoisotopic.Value));
						PrecursorMZ.Add(pepMatch.PeptideID, currentSpec.Precursor.MonoisotopicPeakCentroids[0].Position);
						SecNextRank.Add(pepMatch.PeptideID, searchSpace);
						// Above depth 1, the centroid's signal-to-noise truncated to an integer is
						// stored as the intensity rank.
						if (searchDepth > 1) {
							IntensityRank.Add(pepMatch.PeptideID, (int)currentSpec.Precursor.MonoisotopicPeakCentroids[0].SignalToNoise);
						}
						else {
							// Sorts the spectrum's isotope cluster in place by descending
							// intensity, then takes the index of the monoisotopic peak as its
							// rank. Intensities 100, 300 and 200 with the monoisotopic peak at 100
							// sort to 300, 200, 100 and give rank 2.
							currentSpec.Precursor.IsotopeClusterPeakCentroids.Sort(delegate(MassCentroid prec1, MassCentroid prec2) {
									return prec2.Intensity.CompareTo(prec1.Intensity);
								});

							// Positions are compared exactly. If no cluster peak sits at the
							// monoisotopic position, the rank is -1.
							var monoIso = currentSpec.Precursor.IsotopeClusterPeakCentroids.Where(p => p.Position == currentSpec.Precursor.MonoisotopicPeakCentroids[0].Position).GetEnumerator();
							if (monoIso.MoveNext()) {
								IntensityRank.Add(pepMatch.PeptideID, currentSpec.Precursor.IsotopeClusterPeakCentroids.IndexOf(monoIso.Current));
							}
							else {
								IntensityRank.Add(pepMatch.PeptideID, -1);

							}
						}
						// A ppm error is recorded only when AddScores stored one for this peptide
						// ID.
						if (idValuePairsForPPMDiff.ContainsKey(pepMatch.PeptideID)) {
							PPMDiff.Add(pepMatch.PeptideID, idValuePairsForPPMDiff[pepMatch.PeptideID]);
						}
					}
					rank++;
				}

				Thermo.Magellan.BL.Data.PeptideSpectrumMatches matches2 =
						new Thermo.Magellan.BL.Data.PeptideSpectrumMatches(id, searchSpace, mergedPepList);

					// The framework assigns final ranks and delta scores using the main PSM score,
					// then ApplyDeltaCnFilter may return a reduced set, which is what gets stored.
					base.ProcessingServices.PeptideSpectrumMatchService.CalculateAndAssignRanksAndDeltaScores(base.MainPsmScore, matches2);

				matches2 = base.ProcessingServices.PeptideSpectrumMatchService.ApplyDeltaCnFilter(this, matches2);
					allPeptideMatches.Add(matches2);
			}

			// The decoy and target branches create the same set of fields, each under its own GUID
			// and target type, then write all value maps before persisting the matches.
			if (decoy) {
				// some new data fields for decoy search but also reused non specific data fields
				CustomDataField fileSearchDepthDC = base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
					new Guid("AE6483D9-B043-4B8F-9C08-A8AA8C9F3AD8"), "Search Depth", base.ProcessingNodeNumber, base.ProcessingNodeNumber,
					CustomDataTarget.DecoyPeptideSpectrumMatch, CustomDataType.Int, CustomDataAccessMode.Editable, DataVisibility.Visible,
					GroupVisibility.Invisible, null, PlotType.No, null, "0", null, 1.0);

				CustomDataField precursorIntensityDC = base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
					new Guid("3519ABA1-C197-4051-B255-4BB9D60FA7B6"), "Precursor Intensity", base.ProcessingNodeNumber, base.ProcessingNodeNumber,
					CustomDataTarget.DecoyPeptideSpectrumMatch, CustomDataType.Double, CustomDataAccessMode.Editable, DataVisibility.Visible,
					GroupVisibility.Invisible, null, PlotType.No, null, "0.00", null, 1.0);

				CustomDataField precursorMZDC = base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
					new Guid("21800978-2A6A-4EF8-AF99-DDD4AEC29060"), "Precursor m/z", base.ProcessingNodeNumber, base.ProcessingNodeNumber,
					CustomDataTarget.DecoyPeptideSpectrumMatch, CustomDataType.Double, CustomDataAccessMode.Editable, DataVisibility.Visible,
					GroupVisibility.Invisible, null, PlotType.No, null, "0.00", null, 1.0);

				CustomDataField precursorMassDC = base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
					new Guid("F5B5A6FB-1F76-439A-92EF-A28782F84F49"), "Precursor Mass", base.ProcessingNodeNumber, base.ProcessingNodeNumber,
					CustomDataTarget.DecoyPeptideSpectrumMatch, CustomDataType.Double, CustomDataAccessMode.Editable, DataVisibility.Visible,
					GroupVisibility.Invisible, null, PlotType.No, null, "0.00", null, 1.0);

				CustomDataField chargeDC = base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
					new Guid("6061F76E-4E5E-4E4B-BDFB-1C355A187F98"), "Precursor Charge", base.ProcessingNodeNumber, base.ProcessingNodeNumber,
					CustomDataTarget.DecoyPeptideSpectrumMatch, CustomDataType.Int, CustomDataAccessMode.Editable, DataVisibility.Visible,
					GroupVisibility.Invisible, null, PlotType.No, null, "0", null, 1.0);

				CustomDataField IntensityRankDC = base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
					new Guid("C73053FC-AF76-4A33-AC28-FD387A953AD3"), "IntensityRank", base.ProcessingNodeNumber, base.ProcessingNodeNumber,
					CustomDataTarget.DecoyPeptideSpectrumMatch, CustomDataType.Int, CustomDataAccessMode.Editable, DataVisibility.Visible,
					GroupVisibility.Invisible, null, PlotType.No, null, "0", null, 1.0);

				CustomDataField fieldPPMDiffDC = base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
					new Guid("94F7DB94-3C7D-4193-8A75-BC80B5B93B8C"), "MS2 Error[ppm]", base.ProcessingNodeNumber, base.ProcessingNodeNumber,
					CustomDataTarget.DecoyPeptideSpectrumMatch, CustomDataType.Double, CustomDataAccessMode.Editable, DataVisibility.Visible,
					GroupVisibility.Invisible, null, PlotType.No, null, "0.00", null, 1.0);

				CustomDataField searchSpaceDC = base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
					new Guid("707671CA-4FD9-4DD8-8CDD-3D3D65BEFFD0"), "Search Space", base.ProcessingNodeNumber, base.ProcessingNodeNumber,
					CustomDataTarget.DecoyPeptideSpectrumMatch, CustomDataType.Int, CustomDataAccessMode.Editable, DataVisibility.Invisible,
					GroupVisibility.Invisible, null, PlotType.Numeric, null, "0", null, 1.0);

				// The value maps are written before the matches are persisted.
				base.ProcessingServices.CustomDataService.WriteInt32(fileSearchDepthDC, depth);
				base.ProcessingServices.CustomDataService.WriteDouble(precursorIntensityDC, PrecursorIntensity);
				base.ProcessingServices.CustomDataService.WriteDouble(precursorMZDC, PrecursorMZ);
				base.ProcessingServices.CustomDataService.WriteDouble(precursorMassDC, PrecursorMass);
				base.ProcessingServices.CustomDataService.WriteInt32(chargeDC, Charge);
				base.ProcessingServices.CustomDataService.WriteInt32(IntensityRankDC, IntensityRank);
				base.ProcessingServices.CustomDataService.WriteDouble(fieldPPMDiffDC, PPMDiff);
				base.ProcessingServices.CustomDataService.WriteInt32(searchSpaceDC, SecNextRank);

				base.PersistDecoyPeptideSpectrumMatches(allPeptideMatches, false, true, false, null);

				// Protein links for decoy matches are stored per original FASTA file, with the
				// final argument set to true to mark them as decoys.
				foreach (var fastaFile in fastaFileToProteinWithSpectrumIds.Keys) {
					IEnumerable<Tuple<int, IEnumerable<int>>> tuples = GenerateTuples(fastaFileToProteinWithSpectrumIds[fastaFile]);
					base.ProcessingServices.PeptideSpectrumMatchService.TransferAndPersistProteinIdsTargetPsmIds(this, tuples, fastaFile, true);
				}
			}
			else {

				// Target counterparts of the decoy fields, with separate GUIDs and the target PSM
				// as data target.
				CustomDataField fileSearchDepthC = base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
					new Guid("867ED0CC-237D-4051-9333-109BA10D7B64"),
					"Search Depth", base.ProcessingNodeNumber, base.ProcessingNodeNumber,
					CustomDataTarget.PeptideSpectrumMatch, CustomDataType.Int, CustomDataAccessMode.Editable, DataVisibility.Visible,
					GroupVisibility.Invisible, null, PlotType.No, null, "0", null, 1.0);

				CustomDataField precursorIntensityC = base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
					new Guid("91B7878B-DB84-40E0-954D-A775FB7A54E1"),
					"Precursor Intensity", base.ProcessingNodeNumber, base.ProcessingNodeNumber,
					CustomDataTarget.PeptideSpectrumMatch, CustomDataType.Double, CustomDataAccessMode.Editable, DataVisibility.Visible,
					GroupVisibility.Invisible, null, PlotType.No, null, "0.00", null, 1.0);

				CustomDataField precursorMZC = base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
					new Guid("51967A93-30A6-4FD1-8088-F0952B694AE9"),
					"Precursor m/z", base.ProcessingNodeNumber, base.ProcessingNodeNumber,
					CustomDataTarget.PeptideSpectrumMatch, CustomDataType.Double, CustomDataAccessMode.Editable, DataVisibility.Visible,
					GroupVisibility.Invisible, null, PlotType.No, null, "0.00", null, 1.0);

				CustomDataField precursorMassC = base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
					new Guid("6AFE4712-5268-463F-AA86-EA9F65112752"),
					"Precursor Mass", base.ProcessingNodeNumber, base.ProcessingNodeNumber,
					CustomDataTarget.PeptideSpectrumMatch, CustomDataType.Double, CustomDataAccessMode.Editable, DataVisibility.Visible,
					GroupVisibility.Invisible, null, PlotType.No, null, "0.00", null, 1.0);

				CustomDataField chargeC = base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
					new Guid("7245E531-1ADB-4363-8893-D4D2E27B4238"),
					"Precursor Charge", base.ProcessingNodeNumber, base.ProcessingNodeNumber,
					CustomDataTarget.PeptideSpectrumMatch, CustomDataType.Int, CustomDataAccessMode.Editable, DataVisibility.Visible,
					GroupVisibility.Invisible, null, PlotType.No, null, "0", null, 1.0);

				CustomDataField IntensityRankC = base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
					new Guid("5DDB4AB2-7867-41EB-8C13-FD687D4CBC03"), "IntensityRank", base.ProcessingNodeNumber, base.ProcessingNodeNumber,
					CustomDataTarget.PeptideSpectrumMatch, CustomDataType.Int, CustomDataAccessMode.Editable, DataVisibility.Visible,
					GroupVisibility.Invisible, null, PlotType.No, null, "0", null, 1.0);

				CustomDataField fieldPPMDiffC = base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
					new Guid("DECF8FB1-7160-43E1-926E-186D96AE977D"),
					"MS2 Error[ppm]", base.ProcessingNodeNumber, base.ProcessingNodeNumber,
					CustomDataTarget.PeptideSpectrumMatch, CustomDataType.Double, CustomDataAccessMode.Editable, DataVisibility.Visible,
					GroupVisibility.Invisible, null, PlotType.No, null, "0.00", null, 1.0);

				CustomDataField searchSpace = base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID, new Guid("EEC61B51-4D19-4BC8-8974-44EED534A8E9"),
					"Search Space", base.ProcessingNodeNumber, base.ProcessingNodeNumber,
					CustomDataTarget.PeptideSpectrumMatch, CustomDataType.Int, CustomDataAccessMode.Editable, DataVisibility.Invisible,
					GroupVisibility.Invisible, null, PlotType.Numeric, null, "0", null, 1.0);

				base.ProcessingServices.CustomDataService.WriteInt32(fileSearchDepthC, depth);

				// Write Datafield for the mass overcharge / spectrum precursormz
				base.ProcessingServices.CustomDataService.WriteDouble(precursorIntensityC, PrecursorIntensity);
				base.ProcessingServices.CustomDataService.WriteDouble(precursorMZC, PrecursorMZ);
				base.ProcessingServices.CustomDataService.WriteDouble(precursorMassC, PrecursorMass);
				base.ProcessingServices.CustomDataService.WriteInt32(chargeC, Charge);
				base.ProcessingServices.CustomDataService.WriteInt32(IntensityRankC, IntensityRank);
				base.ProcessingServices.CustomDataService.WriteDouble(fieldPPMDiffC, PPMDiff);
				base.ProcessingServices.CustomDataService.WriteInt32(searchSpace, SecNextRank);

				// Persists the merged target matches, then links their proteins per FASTA file
				// with the decoy flag false.
				base.PersistTargetPeptideSpectrumMatches(allPeptideMatches, false, true, false, null);

				foreach (var fastaFile in fastaFileToProteinWithSpectrumIds.Keys) {
					IEnumerable<Tuple<int, IEnumerable<int>>> tuples = GenerateTuples(fastaFileToProteinWithSpectrumIds[fastaFile]);
					base.ProcessingServices.PeptideSpectrumMatchService.TransferAndPersistProteinIdsTargetPsmIds(this, tuples, fastaFile, false);
				}
			}

			return allPeptideMatches;
		}

		private IEnumerable<Tuple<int, IEnumerable<int>>> GenerateTuples(Dictionary<int, List<int>> proteinIDs) {
			// Turns each protein → peptide-ID-list entry into a tuple, the form the
			// protein-transfer service takes; the lists are passed on as they are.
			List<Tuple<int, IEnumerable<int>>> tuples = new List<Tuple<int, IEnumerable<int>>>(proteinIDs.Count);

			Dictionary<int, List<int>>.Enumerator enumerator = proteinIDs.GetEnumerator();
			while (enumerator.MoveNext()) {
				Tuple<int, IEnumerable<int>> tuple;
				var curProt = enumerator.Current;
				tuple = new Tuple<int, IEnumerable<int>>(curProt.Key, enumerator.Current.Value);
				tuples.Add(tuple);
			}

			return tuples;
		}

		private void LinkProteinIdsToFastaFile(Dictionary<FastaFile, Dictionary<int, List<int>>> fastaFileToProteinWithSpectrumIds, int spectrumId, FastaFile file,
			List<int> proteinIDs) {
				// Adds the given ID under each protein for this file, creating the file and
				// protein entries on first use. Repeated calls append again without removing
				// duplicates, and an empty protein list adds nothing, not even the file entry.
				Dictionary<int, List<int>> temp;

				foreach (int protID in proteinIDs) {
					if (fastaFileToProteinWithSpectrumIds.ContainsKey(file)) {
						if (fastaFileToProteinWithSpectrumIds[file].ContainsKey(protID)) {
							fastaFileToProteinWithSpectrumIds[file][protID].Add(spectrumId);
						}
						else {
							fastaFileToProteinWithSpectrumIds[file].Add(protID, new List<int>() { spectrumId });
						}
					}
					else {
						temp = new Dictionary<int, List<int>>();
						temp.Add(protID, new List<int>() { spectrumId });
						fastaFileToProteinWithSpectrumIds.Add(file, temp);
					}
				}
		}

		private bool CompareModifications(PeptideMatch firstPSM, PeptideMatch secondPSM) {
			// Returns true only when both matches have the same number of residue modifications
			// and each one in the first has exactly one twin in the second with equal ID and
			// location. Terminal modifications are not compared.
			if (firstPSM.Modifications.Count != secondPSM.Modifications.Count) {
				return false;
			}

			foreach (PeptideModification firstModif in firstPSM.Modifications) {
				if (secondPSM.Modifications.Where(secondModif => secondModif.ModificationID == firstModif.ModificationID && secondModif.Location == firstModif.Location).Count() != 1) {
					return false;
				}
			}

			return true;
		}

		#region config

		// Set specific modifications for amanda - type q schemas
		private void ParseModifications() {
			// Residues claimed by static modifications. Statics are added first so the dynamic
			// calls can skip those residues.
			HashSet<char> fixedAAs = new HashSet<char>();

			// static modifications

			AddNonTerminalModification(StatMod_1, true, false, false, fixedAAs);
			AddNonTerminalModification(StatMod_2, true, false, false, fixedAAs);
			AddNonTerminalModification(StatMod_3, true, false, false, fixedAAs);

			if (StatNMod != null) {
				AddTerminalModification(StatNMod, true, true, false, false, false);
			}

			if (StatCMod != null) {
				AddTerminalModification(StatCMod, true, false, true, false, false);
			}

			if (StatNModProtein != null) {

				// A static protein N-term is added only without a valid static peptide N-term, so
				// at most one static N-terminal entry applies.
				if (StatNMod == null || StatNMod.Modification == null || StatNMod.Modification.ID == -1) {
					AddTerminalModification(StatNModProtein, true, true, false, true, false);
				}

			}

			// dynamic modifications
			AddNonTerminalModification(DynMod_1, false, false, false, fixedAAs);
			AddNonTerminalModification(DynMod_2, false, false, false, fixedAAs);
			AddNonTerminalModification(DynMod_3, false, false, false, fixedAAs);
			AddNonTerminalModification(DynMod_4, false, false, false, fixedAAs);
			AddNonTerminalModification(DynMod_5, false, false, false, fixedAAs);
			AddNonTerminalModification(DynMod_6, false, false, false, fixedAAs);
			AddNonTerminalModification(DynMod_7, false, false, false, fixedAAs);
			AddNonTerminalModification(DynMod_8, false, false, false, fixedAAs);
			AddNonTerminalModification(DynMod_9, false, false, false, fixedAAs);
			AddNonTerminalModification(DynMod_10, false, false, false, fixedAAs);

			if (DynNMod != null) {
				// dyn may only by modified at n-term if there is no static n-term modif
				if (StatNMod == null || StatNMod.Modification == null || StatNMod.Modification.ID == -1) {
					AddTerminalModification(DynNMod, false, true, false, false, false);
				}
			}
			if (DynCMod != null) {
				// dyn may only by modified at c-term if there is no static c-term modif
				if (StatCMod == null || StatCMod.Modification == null || StatCMod.Modification.ID == -1) {
				    AddTerminalModification(DynCMod, false, false, true, false, false);
				}
			}

			if (DynNModProtein1 != null) {
				// dyn may only by modified at n-term if there is no static n-term modif
				if (StatNMod == null || StatNMod.Modification == null || StatNMod.Modification.ID == -1) {
					// dyn n-term modifications are applied at protein and peptide positions
					// therefore dyn modifications are not allowed if there is a static one

					if (StatNModProtein == null || StatNModProtein.Modification == null || StatNModProtein.Modification.ID == -1) {
						AddTerminalModification(DynNModProtein1, false, true, false, true, false);
					}
				}
			}
		}

		private void GetProteinSpectraNumbers(MSAmanda.Utils.Enzyme enzyme, out int maxNoProteins, out int maxNoSpectra, int nrOfModifs) {
			// Free memory in megabytes; the initial 5000 is always replaced. If the performance
			// counter is unavailable, 30000 is assumed.
			var ramCounter = 5000F;
			try {
				PerformanceCounter ramPerfCounterFree = new PerformanceCounter("Memory", "Available MBytes");
				ramCounter = ramPerfCounterFree.NextValue();
			}
			catch (Exception) {
				// assume about 30G of free memory available if memory count is not available
				ramCounter = 30000F;
			}

			// "X" is the wildcard that parseEnzyme sets for unspecific cleavage. Its much smaller
			// batches are 400 proteins and 500 spectra below 4096 MB, otherwise 800 and 700.
			if (enzyme.CleavageSites == "X") { // no enzyme
				// all AA can be a cleavage site -> every 'AA' is a db of its own => not too many proteins (work with 'filtered' peptides)
					if (ramCounter < 4L * 1024L) {
						maxNoProteins = 400;
						maxNoSpectra = 500;
					}
					else {
						maxNoProteins = 800;
						maxNoSpectra = 700;
					}
			}
			else {
					// Memory tiers below 4, 8 and 16 GB and above. For example, 12000 MB with
					// three modifications gives 25000 proteins and 30000 spectra.
					if (ramCounter < 4L * 1024L) {
						maxNoProteins = 4000;
						if (nrOfModifs > 4) {
							maxNoSpectra = 5000;
						} else {
							maxNoSpectra = 10000;
						}
					}
					else if (ramCounter < 8L * 1024L) {
						maxNoProteins = 8000;
						if (nrOfModifs > 4) {
							maxNoSpectra = 10000;
						} else {
							maxNoSpectra = 15000;
						}
					}
					else if (ramCounter < 16L * 1024L) {
						maxNoProteins = 25000;
						if (nrOfModifs > 4) {
							maxNoSpectra = 20000;
						} else {
							maxNoSpectra = 30000;
						}
					}
					else {
						maxNoProteins = 25000;
						if (nrOfModifs > 4) {
							maxNoSpectra = 20000;
						} else {
							maxNoSpectra = 40000;
						}
					}
			}

			// Any specificity other than full halves the protein batch; 25000 becomes 12500, for
			// instance.
			if (enzyme.Specificity != MSAmanda.Utils.Enzyme.CLEAVAGE_SPECIFICITY.FULL) {
				maxNoProteins = maxNoProteins / 2;
			}
		}

		private MSAmanda.Utils.Enzyme parseEnzyme(EnzymeParameter enzymeParam) {
			// Copies name, cleavage sites, inhibitors and offset from the framework enzyme.
			MSAmanda.Utils.Enzyme enzyme = new MSAmanda.Utils.Enzyme();
			enzyme.Name = enzymeParam.Enzyme.Name;
			enzyme.CleavageSites = enzymeParam.Enzyme.CleavageSites;
			enzyme.CleavageInhibitors = enzymeParam.Enzyme.CleavageInhibitors;
			enzyme.Offset = enzymeParam.Enzyme.Offset;

			if (enzymeParam.CleavageSpecificity == CleavageSpecificity.BothEnds) {
				enzyme.Specificity = MSAmanda.Utils.Enzyme.CLEAVAGE_SPECIFICITY.MULTIPLE_CLEAVAGE_SITES;
			}
			else if (enzymeParam.CleavageSpecificity == CleavageSpecificity.NTerminus) {
				enzyme.Specificity = MSAmanda.Utils.Enzyme.CLEAVAGE_SPECIFICITY.SEMI_CLEAVAGE_SITE;
			}
			else if (enzymeParam.CleavageSpecificity == CleavageSpecificity.FullySpecific) {
				enzyme.Specificity = MSAmanda.Utils.Enzyme.CLEAVAGE_SPECIFICITY.FULL;
			}
			else if (enzymeParam.CleavageSpecificity == CleavageSpecificity.None) {
				// None clears the cleavage sites and Wildcard sets them to "X". Neither branch
				// sets Specificity, so it keeps the engine object's default value.
				enzyme.CleavageSites = "";
			}
			else if (enzymeParam.CleavageSpecificity == CleavageSpecificity.Wildcard) {
				enzyme.CleavageSites = "X";
			}

			return enzyme;
		}

		private void SetIons(string p) {
			// Selects the instrument setting named by IonSettings.Value. The parameter p is not
			// read.
			this.chemicalData.SetIons(IonSettings.Value);
			this.chemicalData.UseMonoisotopicMass = this.UseMonoisotopic.Value;

			this.UseAIons.Value = this.chemicalData.CurrentInstrumentSetting.UseAIon;
			this.UseBIons.Value = this.chemicalData.CurrentInstrumentSetting.UseBIon;
			this.UseCIons.Value = this.chemicalData.CurrentInstrumentSetting.UseCIon;
			this.UseXIons.Value = this.chemicalData.CurrentInstrumentSetting.UseXIon;
			this.UseYIons.Value = this.chemicalData.CurrentInstrumentSetting.UseYIon;
			this.UseZIons.Value = this.chemicalData.CurrentInstrumentSetting.UseZIon;

			// All four neutral-loss series flags take the single UseAmmoniaLosses value.
			this.UseANeutralLossIons.Value = this.chemicalData.CurrentInstrumentSetting.UseAmmoniaLosses;
			this.UseBNeutralLossIons.Value = this.chemicalData.CurrentInstrumentSetting.UseAmmoniaLosses;
			this.UseYNeutralLossIons.Value = this.chemicalData.CurrentInstrumentSetting.UseAmmoniaLosses;
			this.UseZNeutralLossIons.Value = this.chemicalData.CurrentInstrumentSetting.UseAmmoniaLosses;

			Dictionary<string, Parameter> parametersToWrite = new Dictionary<string, Parameter>() { { this.UseAIons.Name, this.UseAIons }, 
				{ this.UseBIons.Name, this.UseBIons }, { this.UseCIons.Name, this.UseCIons }, { this.UseXIons.Name, this.UseXIons }, 
				{ this.UseYIons.Name, this.UseYIons }, { this.UseZIons.Name, this.UseZIons }, { this.UseANeutralLossIons.Name, this.UseANeutralLossIons }, 
				{ this.UseBNeutralLossIons.Name, this.UseBNeutralLossIons }, { this.UseYNeutralLossIons.Name, this.UseYNeutralLossIons }, 
				{ this.UseZNeutralLossIons.Name, this.UseZNeutralLossIons } };

			// Writes the updated flags back into the current workflow, so later nodes see the ion
			// series the search actually used.
			base.ProcessingServices.CurrentWorkflow.UpdateProcessingNodeParameters(ProcessingNodeNumber, ProcessingNodeID, (IDictionary<string, Thermo.Magellan.BL.Data.Parameter>)parametersToWrite, true);
		}

		private void AddNonTerminalModification(ModificationParameter modif, bool fix, bool nTerm, bool cTerm,
			HashSet<char> fixedAAs) {
			// Skips empty selections: the modification must exist with a valid ID and have at
			// least one residue whose first entry has a valid ID.
			if (modif != null && modif.Modification != null && modif.Modification.ID != -1 && modif.Acids.Length > 0 && modif.Acids[0].ID != -1) {
				foreach (AminoAcidDO aa in modif.Acids) {
					// Single() expects exactly one target for the residue and throws otherwise.
					// The target's neutral losses are copied as monoisotopic masses.
					var targetMod = modif.Modification.ModificationTargets.Single(t => t.AminoAcid.OneLetterCode == aa.OneLetterCode);
					double[] neutralLossMasses = new double[targetMod.NeutralLosses.Count()];
					int currentLoss = 0; 
					foreach (var loss in targetMod.NeutralLosses) {
						neutralLossMasses[currentLoss] = loss.MonoisotopicMass;
						currentLoss++;
					}

					// Static: added only the first time a residue is fixed. Dynamic: added only on
					// residues no static claims. So StatMod_1 and StatMod_2 both on C keep only
					// the first, and a dynamic modification on C is dropped.
					if (fix || !fixedAAs.Contains(aa.OneLetterCode)) {
						if (fix) {
							if (fixedAAs.Contains(aa.OneLetterCode))
								continue;
							fixedAAs.Add(aa.OneLetterCode);
						}

						MSAmanda.Utils.Modification myMod = new MSAmanda.Utils.Modification(modif.Modification.Abbreviation, modif.Modification.Name,
							modif.Modification.DeltaMonoisotopicMass,
							modif.Modification.DeltaAverageMass, aa.OneLetterCode, fix, neutralLossMasses, nTerm, cTerm, modif.Modification.ID, false, false);
						myModifs.Add(myMod);
					}
				}
			}
		}

		private void AddTerminalModification(ModificationParameter modif, bool fix, bool nTerm, bool cTerm, bool protein, bool semiFixed = false) {
			// Has no fixedAAs check and no check that Acids is non-empty. It adds one entry per
			// selected residue, carrying the terminal and protein flags; every call site here
			// passes semiFixed false.
			if (modif != null && modif.Modification != null && modif.Modification.ID != -1) {
				foreach (AminoAcidDO aa in modif.Acids) {
					var targetMod = modif.Modification.ModificationTargets.Single(t => t.AminoAcid.OneLetterCode == aa.OneLetterCode);
					double[] neutralLossMasses = new double[targetMod.NeutralLosses.Count()];
					int currentLoss = 0;
					foreach (var loss in targetMod.NeutralLosses) {
						neutralLossMasses[currentLoss] = loss.MonoisotopicMass;
						currentLoss++;
					}

					MSAmanda.Utils.Modification myMod = new MSAmanda.Utils.Modification(modif.Modification.Abbreviation, modif.Modification.Name,
						modif.Modification.DeltaMonoisotopicMass,
						modif.Modification.DeltaAverageMass, targetMod.AminoAcid.OneLetterCode, fix, neutralLossMasses, nTerm, cTerm, modif.Modification.ID, protein, semiFixed);
					myModifs.Add(myMod);
				}
			}
		}

		#endregion config

		#region MyIdentification

		private PeptideSpectrumMatchesCollection IdentifyPeptides(MassSpectrumCollection spectraSent, bool isDecoy, bool deisotope, MSAmanda.Utils.Enzyme enz,
			string fastaFileName, string fastaNeatName, string digestionFileName, bool second, Dictionary<int, double> idValuePairsForPPMError) {

			PeptideSpectrumMatchesCollection allPeptideMatches = new PeptideSpectrumMatchesCollection();
			// Converts the buffered spectra to engine spectra. The same conversion runs again for
			// each file and for each decoy search.
			List<MSAmanda.Utils.Spectrum> spectra = this.GetSpectraFromMassSpectrumCollection(spectraSent);

			MSAmanda.Utils.Tolerance ms1tol = new MSAmanda.Utils.Tolerance(this.MS1Tolerance.Value.Tolerance, this.MS1Tolerance.Value.Unit.ToString().ToUpper());
			MSAmanda.Utils.Tolerance ms2tol = new MSAmanda.Utils.Tolerance(this.MS2Tolerance.Value.Tolerance, this.MS2Tolerance.Value.Unit.ToString().ToUpper());
			// For example, "75%" becomes 0.75 and a null selection becomes 1.0.
			double ratioCPUs = GetRatio(this.PercentageOfCoresUsed.Value);

			// A new engine instance is built for every file. It receives the shared modification
			// list, the enzyme, both tolerances, the batch limits and the neutral-loss limits.
			MSAmanda.Core.MSAmanda amandaSearch = new MSAmanda.Core.MSAmanda(fastaFileName, fastaNeatName, enz, MissedCleavages.Value, spectra, isDecoy,
				MaxRank.Value, ratioCPUs, myModifs, ms1tol, ms2tol, maxNumberProteins, PerformDeisotoping.Value, this.NumberOfSpectra.Value, this.MaxNumberNeutralLoss.Value, this.MaxNumberNeutralLossModifications.Value);
			amandaSearch.ExternScratchResultDirectory = base.NodeScratchDirectory;
			amandaSearch.ChemicalData = this.chemicalData;
			// The engine's database folder is named AmandaDB and lies beside the file in
			// FastaDatabase.Value.
			amandaSearch.ExternDatabaseDirectory = Path.Combine(Directory.GetParent(this.FastaDatabase.Value.FullPhysicalFileName).ToString(), "AmandaDB");
			amandaSearch.DigestionFileName = digestionFileName;

			// Forwards engine progress messages to the node's message log.
			amandaSearch.MessageNotificationEvent += new MSAmanda.Core.MSAmanda.NotificationEventHandler(amandaSearch_MessageNotificationEvent);
			amandaSearch.LowRAMMode = false;

			bool successfullySearched = true;
			List<MSAmanda.Utils.Result> results = amandaSearch.Search(out successfullySearched);

			// If the engine reports failure, an empty collection is returned, and the merge simply
			// finds no spectra for this file.
			if (successfullySearched) {
				foreach (MSAmanda.Utils.Result result in results) {
					List<PeptideMatch> hits = new List<PeptideMatch>();

					this.AddScores(result, hits, idValuePairsForPPMError);

					PeptideSpectrumMatches peptide =
						new PeptideSpectrumMatches(Int32.Parse(result.SpectrumID), result.NrPeptides, hits);
					allPeptideMatches.Add(peptide);
				}
			}

			return allPeptideMatches;
		}

		private static double GetRatio(string p) {
			if (p == null) return 1.0;
			// Reads the number before "%" and divides it by 100.
			Regex regex = new Regex(@"(\d+)\%");
			var match = regex.Match(p);
			if (match.Groups.Count > 1) {
				return (Double.Parse(match.Groups[1].Value)/100);
			}

			return 1.0;
		}

		/// <summary> Receives the messages of AMANDA and sends them to the message LoggingService of MassSpec. </summary>
		/// <param name="sender"> The sender. </param>
		/// <param name="args"> The arguments. </param>
		private void amandaSearch_MessageNotificationEvent(object sender, MSAmanda.Core.MessageEventArgs args) {
			// The second argument true makes the message both shown and logged.
			base.SendAndLogMessage(args.Message, true);
		}

		#endregion MyIdentification

		#region myself

		private List<MSAmanda.Utils.Spectrum> GetSpectraFromMassSpectrumCollection(Thermo.Magellan.MassSpec.MassSpectrumCollection spectrumCollection) {
			List<MSAmanda.Utils.Spectrum> spectrumList = new List<MSAmanda.Utils.Spectrum>();

			foreach (Thermo.Magellan.MassSpec.MassSpectrum currentSpectrum in spectrumCollection) {
				MSAmanda.Utils.Spectrum spec = this.GetSpectrumFromMassSpectrum(currentSpectrum);

				spectrumList.Add(spec);
			}

			return spectrumList;
		}

		private MSAmanda.Utils.Spectrum GetSpectrumFromMassSpectrum(Thermo.Magellan.MassSpec.MassSpectrum currentSpectrum) {
			MSAmanda.Utils.Spectrum spec = new MSAmanda.Utils.Spectrum();
			spec.Charge = currentSpectrum.Precursor.Charge;
			// Uses only the first scan number, and the first monoisotopic centroid gives the
			// precursor m/z.
			spec.ScanNumber = currentSpectrum.Header.ScanNumbers[0].ToString();
			spec.SpectrumId = currentSpectrum.Header.SpectrumID;
			spec.MOverZ = currentSpectrum.Precursor.MonoisotopicPeakCentroids[0].Position;
			// The uncharged mass follows chemicalData's mass mode, which SetIons has already set
			// from UseMonoisotopic.
			spec.UnchargedPepMass = MSAmanda.Utils.ChemicalUtils.CalculateUnchargedMass(spec.MOverZ, spec.Charge, this.chemicalData.UseMonoisotopicMass);

			Dictionary<int, double> rawPeaks = new Dictionary<int, double>();
			SortedSet<double> rawMasses = new SortedSet<double>();

			for (int j = 0; j < currentSpectrum.PeakCentroids.Count; j++) {
				double position = currentSpectrum.PeakCentroids[j].Position;

				double intensity = currentSpectrum.PeakCentroids[j].Intensity;

				// Peaks are binned by the index from CalculateIndex. Intensities in one bin are
				// summed, and only the first position seen goes into Masses: peaks of 50 and 30 in
				// one bin give 80 at the first peak's position.
				int index = (int)MSAmanda.Utils.ChemicalUtils.CalculateIndex(position);
				if (rawPeaks.ContainsKey(index)) {
					rawPeaks[index] += currentSpectrum.PeakCentroids[j].Intensity;
				}
				else {
					rawPeaks.Add(index, intensity);
					rawMasses.Add(position);
				}
			}

			spec.Peaks = rawPeaks;
			spec.Masses = rawMasses;

			return spec;
		}

		private void AddScores(MSAmanda.Utils.Result result, List<PeptideMatch> hits, Dictionary<int, double> idValuePairsForPPMError) {

			// Walks the engine's score-to-peptides map in its own enumeration order. Each key is
			// treated as a probability-like value in (0, 1].
			IEnumerator<KeyValuePair<double, List<MSAmanda.Utils.Peptide>>> scoresAndHits = result.Scores.GetEnumerator();

			int rank = 1;
			// Stops at the first key of 1 or more, or after MaxRank ranks. Keys at or below 0 are
			// skipped by continue without advancing the rank.
			while (scoresAndHits.MoveNext() && rank <= MaxRank.Value && scoresAndHits.Current.Key < 1) {
				double expected;

				KeyValuePair<double, List<MSAmanda.Utils.Peptide>> KVP = scoresAndHits.Current;
				expected = KVP.Key;
				if (expected <= 0 || expected > 1)
					continue;
				// For example, 0.001 gives 30 and 0.5 gives about 3.01. Non-finite and zero
				// results are skipped.
				double soutScore = - 10 * Math.Log10(expected);
				if (Double.IsInfinity(expected) || Double.IsNaN(expected) || Double.IsNaN(soutScore) || Double.IsInfinity(soutScore) || soutScore.Equals(0.0))
					continue;

				string s = "_";
				List<MSAmanda.Utils.Peptide> scorePeptides = scoresAndHits.Current.Value;
				foreach (MSAmanda.Utils.Peptide p in scorePeptides) {
					// Groups one engine peptide by protein according to its substitutions. Each
					// protein's pattern becomes a signature such as "3_K_" for position 3 replaced
					// by K, so proteins with the same substitutions share one PeptideMatch.
					Dictionary<string, MSAmanda.Utils.Peptide> sameSeqDifProt = new Dictionary<string, MSAmanda.Utils.Peptide>();

					foreach (string k in p.Substitutions.Keys) {
						StringBuilder sb = new StringBuilder("");
						foreach (int pos in p.Substitutions[k].Keys) {
							sb.Append(pos).Append(s).Append(p.Substitutions[k][pos]).Append(s);

						}
						string subString = sb.ToString();

						if (sameSeqDifProt.ContainsKey(subString))
							sameSeqDifProt[subString].ProteinDBIndices.Add(k);
						else {
							MSAmanda.Utils.Peptide newPep = new MSAmanda.Utils.Peptide(p);
							newPep.ProteinDBIndices = new HashSet<string>();
							newPep.ProteinDBIndices.Add(k);
							newPep.Substitutions = new Dictionary<string, Dictionary<int, char>>();
							newPep.Substitutions.Add(k, p.Substitutions[k]);
							sameSeqDifProt.Add(subString, newPep);
						}
					}

					foreach (string j in sameSeqDifProt.Keys) {
						MSAmanda.Utils.Peptide currentP = sameSeqDifProt[j];
						// The substitutions of the group's first protein are applied to the
						// sequence, so the reported sequence carries the replaced residues.
						char[] chars = currentP.Sequence.ToCharArray();
						foreach (int val in currentP.Substitutions[currentP.ProteinDBIndices.First()].Keys) {
							chars[val] = currentP.Substitutions[currentP.ProteinDBIndices.First()][val];
						}
						PeptideMatch hit = base.ProcessingServices.PeptideSpectrumMatchService.CreatePeptideMatch(new string(chars), (short)currentP.NrIons,
							currentP.MatchedIons, (short)currentP.MissedCleavages);

						foreach (string protein in currentP.ProteinDBIndices) {
							// Protein database indices are strings in the engine result and are
							// parsed to integers.
							hit.AddProteinID(Int32.Parse(protein));
						}

						// A grouped peptide holds exactly one Substitutions entry, so the first
						// entry is that group's protein.
						KeyValuePair<string, Dictionary<int, char>> first = currentP.Substitutions.First();
						string protID = first.Key;

						foreach (int pos in currentP.Substitutions[protID].Keys) {
							char aa = currentP.Sequence[pos];
							// Each substituted position gets a modification named "Mapping" plus
							// the residue from Sequence. It is created or reused through
							// MapOrInsertModification with the mutated residue as its target and
							// attached at that position.
							string originalName = "Mapping" + aa;
							Thermo.Magellan.BL.Data.AminoAcidDO origAA = base.ProcessingServices.AminoAcidService.GetAminoAcidByOneLetterCode(aa);
							Thermo.Magellan.BL.Data.AminoAcidDO mutatedAA = base.ProcessingServices.AminoAcidService.GetAminoAcidByOneLetterCode(currentP.Substitutions[protID][pos]);

							Thermo.Magellan.BL.Data.AminoAcidModificationDO aaMod = base.ProcessingServices.AminoAcidModificationService.MapOrInsertModification(
								new Thermo.Magellan.BL.Data.AminoAcidModificationDO(originalName, origAA.MonoisotopicMass, origAA.AverageMass, origAA.SumFormula, String.Empty,
									new[] { new Thermo.Magellan.Proteomics.AminoAcidModificationTarget(mutatedAA) }, origAA.OneLetterCode.ToString(CultureInfo.InvariantCulture),
									Thermo.Magellan.Proteomics.AminoAcidModificationPositionType.Any, true, -1L, false));

							hit.AddModification(new Thermo.Magellan.Proteomics.PeptideModification(aaMod.ID, pos, true));
						}

						// Each J in the sequence gets a "MappingJ" modification, built from L and
						// targeting J, at its position.
						int pos2 = currentP.Sequence.IndexOf("J");
						while (pos2 != -1) {
							Thermo.Magellan.BL.Data.AminoAcidDO origAA = base.ProcessingServices.AminoAcidService.GetAminoAcidByOneLetterCode('L');
							Thermo.Magellan.BL.Data.AminoAcidDO mutatedAA = base.ProcessingServices.AminoAcidService.GetAminoAcidByOneLetterCode('J');

							Thermo.Magellan.BL.Data.AminoAcidModificationDO aaMod = base.ProcessingServices.AminoAcidModificationService.MapOrInsertModification(
								new Thermo.Magellan.BL.Data.AminoAcidModificationDO("MappingJ", origAA.MonoisotopicMass, origAA.AverageMass, origAA.SumFormula, String.Empty,
									new[] { new Thermo.Magellan.Proteomics.AminoAcidModificationTarget(mutatedAA) }, origAA.OneLetterCode.ToString(CultureInfo.InvariantCulture),
									Thermo.Magellan.Proteomics.AminoAcidModificationPositionType.Any, true, -1L, false));

							hit.AddModification(new Thermo.Magellan.Proteomics.PeptideModification(aaMod.ID, pos2, true));
							pos2 = currentP.Sequence.IndexOf("J", pos2 + 1);
						}

						// dynamic modifications on the amino acids
						for (int i = 1; i < currentP.Modifications.Length - 1; i++) {
							if (currentP.Modifications[i] != null && !currentP.Modifications[i].Fixed) {
								hit.AddModification(new Thermo.Magellan.Proteomics.PeptideModification(currentP.Modifications[i].ID, i - 1, false));
							}
						}

						// Create terminal modifications
						if (currentP.Modifications[0] != null) {
							// Terminal modifications are matched back by comparing the engine
							// title with the abbreviation; the peptide N-term is tested before the
							// protein N-term. DynNMod and DynNModProtein1 must not be null here.
							if (DynNMod.Modification != null && DynNMod.Modification.ID != -1 && currentP.Modifications[0].Title == DynNMod.Modification.Abbreviation) {
								hit.AddTerminalModification(new Thermo.Magellan.Proteomics.PeptideTerminalModification(DynNMod.Modification.ID, DynNMod.Modification.PositionType));
							} else if (DynNModProtein1.Modification != null && DynNModProtein1.Modification.ID != -1 && currentP.Modifications[0].Title == DynNModProtein1.Modification.Abbreviation) {
								hit.AddTerminalModification(new Thermo.Magellan.Proteomics.PeptideTerminalModification(DynNModProtein1.Modification.ID, DynNModProtein1.Modification.PositionType));
							}
						}
						if (currentP.Modifications[currentP.Modifications.Length - 1] != null && DynCMod.Modification != null && DynCMod.Modification.ID != -1) {
							if (currentP.Modifications[currentP.Modifications.Length - 1].Title == DynCMod.Modification.Abbreviation) {
								hit.AddTerminalModification(new Thermo.Magellan.Proteomics.PeptideTerminalModification(DynCMod.Modification.ID, DynCMod.Modification.PositionType));
							}
						}

						// Every new match starts as Tentative; confidence is decided later by
						// validation.
						hit.Confidence = MatchConfidence.Tentative;

						// The stored score is at least 1: a key of 0.9 gives about 0.46, which is
						// stored as 1.
						hit.AddScore(((ProcessingNodeScores.ProcessingNodeScoreInfoBase)base.Scores["AmandaScore"]).ScoreID, soutScore > 1 ? soutScore : 1);

						hits.Add(hit);
						// Add throws on a repeated key, so each created match's PeptideID must be
						// new.
						idValuePairsForPPMError.Add(hit.PeptideID, currentP.AvgMassDiffPPM);
					}
				}

				// The rank advances once per score key, so all peptides of one key share a rank.
				rank++;
			}
		}

		#endregion myself

        #region Distiller

        public IDataProvider GetDataProvider() {
            // Gives the framework the IonOptions lines as the selection list behind IonSettings'
            // DataDescriptor.
            return new InstrumentTypesDataProvider(this.IonOptions.ValueLines);
        }

        // Read-only provider with a single descriptor. It serves the ion setting names and rejects
        // lookup by ID and by XML.
        private class InstrumentTypesDataProvider : IDataProvider {
			public const string DataName = "ListAllInstruments";
			private readonly string[] m_dataDescriptors = new[] {DataName};
			private readonly string[] m_selectionValues;

			public InstrumentTypesDataProvider(IEnumerable<string> ionTypes) {
				this.m_selectionValues = ionTypes.ToArray();
			}

			#region IDataProvider Members

			public string[] DataDescriptors {
				get { return this.m_dataDescriptors; }
			}

			public IEnumerable<object> GetData(string dataDescriptor) {
				// Only the provider's own descriptor returns data; any other throws
				// NotSupportedException.
				if (dataDescriptor == this.m_dataDescriptors[0])
					return this.m_selectionValues;

				throw new NotSupportedException();
			}

			public object GetByValueString(string dataDescriptor, string valueString) {
				// Finds a value by exact string match and returns null when none matches.
				return GetData(dataDescriptor).Cast<string>().FirstOrDefault(item => valueString == item);
			}

			public object GetByID(string dataDescriptor, int id) {
				throw new NotSupportedException();
			}

			public object GetByXml(string dataDescriptor, string xmlString) {
				throw new NotSupportedException();
			}

			#endregion
		}

	 #endregion Distiller
	}
}
