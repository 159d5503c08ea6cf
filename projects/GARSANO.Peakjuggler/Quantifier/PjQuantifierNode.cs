/*
 * Turns the per-file feature and quan-result tables of an earlier workflow step into peptide-group
 * and protein areas inside the consensus report. When the parent node finishes, the entry point
 * checks that quan results exist, then runs the optional overlap check, derives one confidence per
 * quan result, links quan results and features to PSMs, and quantifies peptide groups before
 * proteins, finally adding command-button columns. The peptide step hands the protein step a
 * dictionary of areas and one of identification levels, both keyed by peptide group ID and sample
 * ID, plus the sample list, which may be pooled by a study factor. The protein step also reads the
 * PJConfidence column that the peptide step registers on peptide groups, so this order must be
 * kept. Failures are logged and the finished event is raised in every case.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GARSANO.Peakjuggler.Utils.Inference;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.EntityDataFramework.ReportFile;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.StudyManagement.DataObjects;
using Thermo.Magellan.Utilities;
using Thermo.PD.EntityDataFramework;

namespace GARSANO.Peakjuggler.Quantifier
{

    /// <summary>
    /// A processing node that calculates peptide and protein areas. 
    /// </summary>
    [ProcessingNode("9DA5A856-1757-4FF9-801C-D2CE015F1B4B",
        DisplayName = "Contoso-apQuant Peptide and Protein Quantifier",
        Description = "Calculates quan ratios for PSMs, peptides and proteins according to the specified settings in the quan method.",
        Category = "Quantification",
        MainVersion = 2,
        MinorVersion = 0,
        WorkflowType = "Consensus")]
    [PublisherInformation(Publisher = "Contoso")]
    [ProcessingNodeAppearance(
        ImageSmallSource = "pj_16.png",
        ImageLargeSource = "pj_32.png")]
    [ConnectionPointDataContract("IncomingIdentifications",
                                 "http://thermo.magellan.com/owl/DataTypes/Psms",
                                 DataTypeAttributes = new[]
                                                      {"http://thermo.magellan.com/owl/DataTypes/Validated", "http://thermo.magellan.com/owl/DataTypes/Filtered"})]
    [ConnectionPointDataContract("IncomingIdentifications",
                                 "http://thermo.magellan.com/owl/DataTypes/PeptideGroups",
                                 DataTypeAttributes = new[]
                                                      {"http://thermo.magellan.com/owl/DataTypes/Validated", "http://thermo.magellan.com/owl/DataTypes/Filtered"})]
    [ConnectionPointDataContract("IncomingIdentifications",
                                 "http://thermo.magellan.com/owl/DataTypes/Proteins")]
    [ConnectionPointDataContract("IncomingIdentifications",
                                 "http://thermo.magellan.com/owl/DataTypes/ProteinGroups")]
    [ConnectionPointDataContract("OutgoingQuantifications",
                                 "http://thermo.magellan.com/owl/DataTypes/Psms",
                                 DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Quantified" })]
    [ConnectionPointDataContract("OutgoingQuantifications",
                                 "http://thermo.magellan.com/owl/DataTypes/PeptideGroups",
                                 DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Quantified" })]
    [ConnectionPointDataContract("OutgoingQuantifications",
                                 "http://thermo.magellan.com/owl/DataTypes/Proteins",
                                 DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Quantified" })]
    [ConnectionPointDataContract("OutgoingQuantifications",
                                 "http://thermo.magellan.com/owl/DataTypes/ProteinGroups",
                                 DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Quantified" })]
    [ProcessingNodeConstraints(UsageConstraint = UsageConstraint.AtMostOncePerProcessingNodeTree)]
    public class PjQuantifierNode : ReportProcessingNode
    {
        #region ProcessingNodeParameters

        /// <summary>
        /// Gets or sets the minimal value that we consider as an realistic intensity value.
        /// </summary>
        [DoubleParameter(Category = "2. Peptide Area",
            SubCategory = "Noise Level",
            DisplayName = "Minimum Area",
            Description = "Minimal area to be considered as real signal. Everything below this value is considered as not existing",
            IsMultiSelect = false,
            DefaultValue = "5e4", Position = 1)]
        public DoubleParameter MinIntensity;

        // Read only by CalculateQuanResultConfidence, which compares the selected value against
        // these four literal strings, so renaming an entry here needs the same change there. For
        // example, per-file confidences [High, High, Low] give High under either mode setting,
        // whatever the enum order, because the count of High is not tied.
        [StringSelectionParameter(Category = "2. Peptide Area",
            DisplayName = "Confidence to use",
            SelectionValues = new[] { "highest", "lowest", "mode(highest)", "mode(lowest)" },
            IsMultiSelect = false,
            DefaultValue = "mode(lowest)",
            Description = "If the peptides have a different confidence in different samples, use either the highest or lowest confidence. Mode chooses the most frequent confidence. In cate of ties either the highest/lowest is chosen.")]
        public SimpleSelectionParameter<string> ConfidenceGrouping;

        // Threshold compared as a MatchConfidence in QuantifyPeptideGroups: quan results whose
        // Confidence is below it are left out of the peptide area. The per-file confidence there
        // is the lowest value that still reaches it, or None when no value does.
        [EnumParameter(Category = "1. Protein Area",
            DisplayName = "MBR Confidence Level",
            Description = "The minimum confidence level a peptide has to have to be used for the protein area",
            UnderlyingType = typeof(MatchConfidence),
            IsMultiSelect = false,
            DefaultValue = "High", Position = 1)]
        public EnumParameter ConfidenceLevel;

        // In QuantifyPeptideGroups, the number of ID columns in which any connected quan result
        // reads "MS/MS" is compared against this value. When it falls short, files whose results
        // carry "MBR" or "NO" in that file's ID column add no area. With the default 1, a single
        // MS/MS identification anywhere lets every file add its area.
        [IntegerParameter(Category = "1. Protein Area",
            DisplayName = "Number of identified samples",
            Description = "Minimal number a peptide has to be identified in, to be used for protein area",
            IsMultiSelect = false,
            DefaultValue = "1",
            MinimumValue = "1", IsHidden = true, Position = 2)]
        public IntegerParameter NumberOfSamplesWithIdenti;

        [IntegerParameter(Category = "1. Protein Area",
            DisplayName = "Number of quantified peptides",
            Description = "Minimal number of areas a peptide needs in one sample, to be used for protein area",
            IsMultiSelect = false,
            DefaultValue = "1",
            MinimumValue = "1", IsHidden = true, Position = 3)]
        public IntegerParameter NumberOfQuantifiedPeptides;

        // Compared as literal strings in QuantifyProteins. "protein groups" keeps a peptide's area
        // only when it belongs to exactly one protein group, and "nothing" only when it belongs to
        // exactly one protein. "razor" gives a shared peptide to one chosen protein, and "all
        // proteins" falls through to the last branch, where every protein receives the full area
        // of each of its peptides.
        [StringSelectionParameter(Category = "1. Protein Area",
            DisplayName = "Use shared peptides for",
            SelectionValues = new[] { "nothing", "protein groups", "all proteins", "razor" },
            IsMultiSelect = false,
            DefaultValue = "protein groups")]
        public SimpleSelectionParameter<string> SharedUse;

        // Picks which inference method combines the peptide rows. "sum" and "average" are matched
        // exactly, and any other value, including "median", takes the median method.
        [StringSelectionParameter(Category = "5. Top X Parameters",
            SubCategory = "Top X Parameters",
            DisplayName = "Usage of peptides",
            SelectionValues = new[] { "sum", "average", "median" },
            IsMultiSelect = false,
            DefaultValue = "average", Position = 5, Description = "How should the peptides be combined to the protein area. Only applicable tor the top x method")]
        public SimpleSelectionParameter<string> GatherMethod;

        // Applied per sample in QuantifyPeptideGroups after the file areas are summed. "average"
        // divides by the number of the sample's files that have an area column, so files with
        // areas 2e6 and 0 give 1e6, while "sum" leaves 2e6.
        [StringSelectionParameter(Category = "1. Protein Area",
            DisplayName = "Grouping Method",
            SelectionValues = new[] { "sum", "average" },
            IsMultiSelect = false,
            DefaultValue = "sum", Position = 6, Description = "When grouping is enabled, how should the areas from the different files be combined. To use grouping, you have to create a Study Factor called Grouping and assign the raw files accordingly")]
        public SimpleSelectionParameter<string> CombiningMethod;

        // Passed as the peptide count to the two top-x inference classes. The iBAQ branch ignores
        // it and computes its own divisor from the protein sequence.
        [IntegerParameter(Category = "5. Top X Parameters",
            SubCategory = "Top X Parameters",
            DisplayName = "# peps for protein aera",
            DefaultValue = "3",
            MinimumValue = "0",
            MaximumValue = "99", Position = 4, Description = "Number of peptides to use for the protein area")]
        public IntegerParameter TopX;

        // Only the two top-x strings are matched explicitly. Every other value, including the
        // default, runs the iBAQ branch in QuantifyProteins.
        [StringSelectionParameter(Category = "1. Protein Area",
            DisplayName = "Peptides to use for Protein Area:",
            SelectionValues = new[] { "top x over all samples", "top x per sample", "iBAQ" },
            IsMultiSelect = false,
            DefaultValue = "iBAQ", Position = 3, Description = "Method for combining peptide areas to protein areas. The top x methods take the most intense peptides, iBAQ uses all quantified peptides and divides the area by the number of theoretical peptides")]
        public SimpleSelectionParameter<string> InferenceMethod;

        // When true, CalculateQuanResultConfidence leaves out the confidence of any file whose
        // matching area column holds zero or less. A result with a positive area in only one file
        // then takes that file's confidence alone.
        [BooleanParameter(Category = "1. Protein Area",
            DisplayName = "Ignore peptides with no area",
            Description = "Ignore the confidence of peptides with no area. Useful if e.g. different enzymes are compared.",
            DefaultValue = "false",
            IsHidden = true)]
        public BooleanParameter IgnoreZeros;

        /// <summary>
        /// Boolean indicating if we want to search for overlaps at all
        /// </summary>
        [BooleanParameter(Category = "2. Peptide Area",
            DisplayName = "Check for overlaps",
            Description = "Check if the peaks of different peptides overlap",
            DefaultValue = "true",
            Position = 2)]
        public BooleanParameter CheckForOverlapsParameter;

        /// <summary>
        /// Boolean indicating if we want to search for overlaps with the C13 peak of another peptide at all
        /// </summary>
        [BooleanParameter(Category = "2. Peptide Area",
            DisplayName = "Check for overlaps C13",
            Description = "Check if the peaks of a peptide overlaps with the C13 peak of another",
            DefaultValue = "true",
            Position = 3)]
        public BooleanParameter CheckForOverlapsC13Parameter;

        // When false, QuantifyProteins writes area 0 for any peptide group that carries a
        // modification outside StatMod1 and DynMod1 to DynMod5, or a selected modification on a
        // residue that selection does not list. Unmodified peptide groups pass in either case.
        [BooleanParameter(Category = "3. Modifications to use",
            DisplayName = "Use all modifications for Quantification",
            Description = "Use all modified peptides for the area calculation. If set to false, only the modifications selected below wil be used",
            DefaultValue = "true",
            Position = 1)]
        public BooleanParameter UseAllModis;

        [PeptideTerminusModificationParameter(Category = "3. Modifications to use",
            SubCategory = "Modification Parameters",
            DisplayName = "Peptide Terminus Modification",
            Description = "Select any known or suspected N-terminal modification. ",
            Subset = "Any_N_Terminus",
            ModificationType = ModificationType.Protein,
            IntendedPurpose = ParameterPurpose.SelectTerminusModification,
            IsHidden = true, Position = 11)]
        public PeptideTerminusModificationParameter DynNTermMod;

        // Part of the selection list built in QuantifyProteins when UseAllModis is off. A
        // modification ID of -1 is taken as no selection and skipped.
        [ModificationParameter(Category = "3. Modifications to use",
            SubCategory = "Modification Parameters",
            DisplayName = "Static Modification",
            Description = "Select any known or suspected modification.",
            ModificationType = ModificationType.Residue,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.SelectStaticModification, Position = 17)]
        [ParameterGroup(GroupName = "Static Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter StatMod1;

        // DynMod1 to DynMod5 feed the same selection list as StatMod1. Each is matched by Unimod
        // accession, and its Acids give the residues where that modification is accepted.
        [ModificationParameter(Category = "3. Modifications to use",
            SubCategory = "Modification Parameters",
            DisplayName = "Dynamic Modification",
            Description = "Select any known or suspected modification.",
            ModificationType = ModificationType.Protein,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.SelectDynamicModification, Position = 12)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod1;

        [ModificationParameter(Category = "3. Modifications to use",
            SubCategory = "Modification Parameters",
            DisplayName = "Dynamic Modification",
            Description = "Select any known or suspected modification.",
            ModificationType = ModificationType.Protein,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.SelectDynamicModification, Position = 13)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod2;

        [ModificationParameter(Category = "3. Modifications to use",
            SubCategory = "Modification Parameters",
            DisplayName = "Dynamic Modification",
            Description = "Select any known or suspected modification.",
            ModificationType = ModificationType.Protein,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.SelectDynamicModification, Position = 14)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod3;

        [ModificationParameter(Category = "3. Modifications to use",
            SubCategory = "Modification Parameters",
            DisplayName = "Dynamic Modification",
            Description = "Select any known or suspected modification.",
            ModificationType = ModificationType.Protein,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.SelectDynamicModification, Position = 15)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod4;

        [ModificationParameter(Category = "3. Modifications to use",
            SubCategory = "Modification Parameters",
            DisplayName = "Dynamic Modification",
            Description = "Select any known or suspected modification.",
            ModificationType = ModificationType.Protein,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.SelectDynamicModification, Position = 16)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod5;

        // Supplies CleavageSites, CleavageInhibitors and Offset to the iBAQ branch, which cuts
        // each protein sequence in silico to count theoretical peptides.
        [EnzymeParameter(Category = "4. iBAQ Parameters",
            DisplayName = "Enzyme Name",
            Description = "The reagent used for protein digestion.", IntendedPurpose = ParameterPurpose.SelectProteolyticEnzymeType,
            ValueRequired = true,
            DefaultValue = "Trypsin (Full)", Position = 2)]
        public EnzymeParameter Enzyme;

        // Minimum theoretical peptide length counted toward the iBAQ divisor. Shorter pieces
        // between cuts are ignored, and the divisor never drops below 1.
        [IntegerParameter(Category = "4. iBAQ Parameters",
            DisplayName = "Min peptide length",
            Description = "Minimum peptide length",
            ValueRequired = true,
            DefaultValue = "7", Position = 3)]
        public IntegerParameter NumberOfAAs;

        #endregion
        #region Methods

        /// <summary>
        /// Starts the quantification
        /// </summary>
        public override void OnParentNodeFinished(IProcessingNode sender, ResultsArguments eventArgs)
        {
            // Entry point once the parent node is done. Every exception from the work below is
            // caught and logged instead of propagating, so the workflow continues past this node.
            SendAndLogMessage("Starting Contoso-apQuant Quantifier", true);
            var stopWatch = Stopwatch.StartNew();
            try
            {
                // Without any quan-result entities there is nothing to quantify. The early return
                // still passes through the finally block, so the finished event is raised.
                if (!EntityDataService.ContainsEntity<PjQuanResult>())
                {
                    SendAndLogWarningMessage("No apQuant tables found, will not start consensus node", true);
                    return;
                }
                // Buttons are added only after quantification returns normally; an exception
                // inside Quantify skips AddButtons.
                Quantify();
                AddButtons();
            }
            catch (Exception ex)
            {
                // The message and stack trace go to the log. Only the first level of inner
                // exception is reported.
                SendAndLogErrorMessage(String.Format("Quantification failed\n{0}\n{1}", ex.Message, ex.StackTrace), true);
                if (ex.InnerException != null) SendAndLogErrorMessage(String.Format("Inner Exception: {0}\n{1}", ex.InnerException.Message, ex.InnerException.StackTrace), true);
            }
            finally
            {
                // Elapsed components are printed without padding, so 1 hour, 5 minutes and 7
                // seconds appear as 1:5:7.
                SendAndLogMessage(String.Format("Contoso-apQuant Quantifier finished in {0}:{1}:{2}", stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds), true);
                // Raised in finally, so downstream nodes receive the signal after success, after
                // the missing-table return, or after a logged failure.
                FireProcessingFinishedEvent(new ResultsArguments());
            }
        }

        /// <summary>
        /// Quantifies peptides and proteins
        /// </summary>
        private void Quantify()
        {
            // The order of steps matters. Overlap flags and the Confidence column are written to
            // quan results before the peptide step reads them. The quan-result–PSM links must
            // exist before the hierarchical connections made in QuantifyPeptideGroups and
            // QuantifyProteins. QuantifyPeptideGroups then fills the two dictionaries that
            // QuantifyProteins consumes.
            SendAndLogMessage("Connecting tables", true);

            // With the check off, HasOverlaps is not written here, so the peptide step reads
            // whatever values the feature and quan-result tables already hold.
            if (CheckForOverlapsParameter.Value) CheckForOverlaps();
            CalculateQuanResultConfidence();
            ConnectQuanResultsWithPsm();
            ConnectFeatureWithPsm();

            SendAndLogMessage("Quantifying peptides", true);
            Dictionary<Tuple<int, Guid>, double> pepAreaDictionary;
            Dictionary<Tuple<int, Guid>, int> pepIDictionary;
            List<Sample> mySamples;
            // Both dictionaries are keyed by (PeptideGroupID, sample Id). One holds the sample
            // area, the other an identification level of 0, 1 or 2.
            QuantifyPeptideGroups(out pepAreaDictionary, out pepIDictionary, out mySamples);

            SendAndLogMessage("Quantifying Proteins", true);
            QuantifyProteins(pepAreaDictionary, pepIDictionary, mySamples);
        }

        /// <summary>
        /// Calculates for each feature if there are overlaps
        /// </summary>
        private void CheckForOverlaps()
        {
            // The index on the feature table is created before the bulk read and the updates that
            // follow.
            EntityDataService.CreateIndex<PjFeature>();
            SendAndLogMessage("Calculating overlaps", true);
            // Restricts the read to the listed columns, which cover the interval test, the file
            // grouping, the area filter and the reported name.
            var readerSettings = ReaderSettings.Create(
                columnNames: new List<string> { "Id", "MinMz", "MaxMz", "PeakStart", "PeakEnd", "SpectrumFileID", "SearchName", "Area" });

            var overlapIdsProperty = EntityDataService.GetProperties<PjFeature>().First(q => q.Name.Equals("OverlappingFeatures"));
            var hasOverlapsProperty = EntityDataService.GetProperties<PjFeature>().First(q => q.Name.Equals("HasOverlaps"));
            var featurePropertyValues = new EntityPropertyValues<PjFeature>(EntityDataService, overlapIdsProperty);
            var entityItems = new EntityPropertyValues<PjFeature>(EntityDataService, hasOverlapsProperty);

            // Features with an area of zero or below are excluded both as items and as candidates,
            // so this method writes no HasOverlaps or OverlappingFeatures value for them.
            var psmList = EntityDataService.CreateEntityItemReader().ReadAll<PjFeature>(null, null, readerSettings).Where(q => q.Area > 0).ToList();

            // Grouping by spectrum file limits comparisons to features of the same file. The
            // lookup inside the loop always finds a key, because each item belongs to its own
            // file's group.
            Dictionary<int, List<PjFeature>> featureDict = psmList.GroupBy(q => q.SpectrumFileID).ToDictionary(q => q.Key, q => q.ToList());

            // Every feature is compared with every feature of its file, so the work grows with the
            // square of the per-file count. Progress is reported every 1000 items.
            for (int i = 0; i < psmList.Count(); i++)
            {
                if (i % 1000 == 0) SendAndLogTemporaryMessage(string.Format("Element {0}/{1}", i, psmList.Count()), true);
                var item = psmList[i];
                bool overlapping = false;
                ConcurrentBag<string> overlappingIds = new ConcurrentBag<string>();
                // The inner scan runs in parallel. overlappingIds is a concurrent bag, and
                // overlapping is only ever set to true, so concurrent writers all store the same
                // value. The order of names in the bag is not fixed.
                Parallel.ForEach(featureDict[item.SpectrumFileID], feature =>
                {
                    // A cheap retention-window intersection runs before the detailed checks. An
                    // item spanning 10 to 12 meets a feature spanning 11.5 to 13, but not one
                    // spanning 12.5 to 13.
                    if (feature.PeakEnd >= item.PeakStart && feature.PeakStart <= item.PeakEnd)
                    {
                        // ReferenceEquals skips the item itself. This works because psmList and
                        // featureDict share the same objects.
                        if (!ReferenceEquals(item, feature) && item.CheckOverlap(feature))
                        {
                            overlappingIds.Add(feature.SearchName);
                            overlapping = true;
                        }
                        // Checked independently of the first test, so a feature that passes both
                        // adds its SearchName twice.
                        if (CheckForOverlapsC13Parameter.Value && !ReferenceEquals(item, feature) && item.CheckOverlapC13(feature))
                        {
                            overlappingIds.Add(feature.SearchName);
                            overlapping = true;
                        }
                    }
                });
                // Values are collected here and written in two bulk updates after the loop rather
                // than once per feature.
                entityItems.Add(item, overlapping);
                // Names are joined with semicolons; a feature without overlaps gets an empty
                // string.
                featurePropertyValues.Add(item, string.Join(";", overlappingIds));
            }
            EntityDataService.UpdateItems(entityItems);
            EntityDataService.UpdateItems(featurePropertyValues);
            SendAndLogMessage("Add overlaps to QuanResults", true);
            // A quan result is flagged when any of its connected features is flagged. With no
            // connected features, Any yields false.
            PropertyAccessor<PjQuanResult> propertyQuan = EntityDataService.GetProperties<PjQuanResult>().First(q => q.Name.Equals("HasOverlaps"));
            EntityPropertyValues<PjQuanResult> entityItemsQuan = new EntityPropertyValues<PjQuanResult>(EntityDataService, propertyQuan);
            foreach (var item in EntityDataService.CreateEntityItemReader().ReadAllFlat<PjQuanResult, PjFeature>())
            {
                entityItemsQuan.Add(item.Item1, item.Item2.Any(q => q.HasOverlaps));
            }
            EntityDataService.UpdateItems(entityItemsQuan);
            SendAndLogMessage("Finished calculating overlaps", true);
        }

        /// <summary>
        /// Calculates for each QuanResult its confidence. Required for later calculations and does not harm otherwise
        /// </summary>
        private void CalculateQuanResultConfidence()
        {
            // Per-file confidence columns are recognised by the Conf_ prefix of their property
            // names, and per-file area columns by the File prefix.
            var propertyAccessorsConfidence = EntityDataService.GetProperties<PjQuanResult>().Where(q => q.Name.StartsWith("Conf_")).ToList();
            var areaAccessors = EntityDataService.GetProperties<PjQuanResult>().Where(q => q.Name.StartsWith("File")).ToList();

            // Without per-file confidence columns, the Confidence column is left untouched.
            if (!propertyAccessorsConfidence.Any()) return;
            var confidenceAccessor = EntityDataService.GetProperties<PjQuanResult>().First(q => q.Name.Equals("Confidence"));
            var confidenceValues = new EntityPropertyValues<PjQuanResult>(EntityDataService, confidenceAccessor);

            foreach (var quanResult in EntityDataService.CreateEntityItemReader().ReadAll<PjQuanResult>())
            {
                List<MatchConfidence> confidences;
                if (IgnoreZeros.Value)
                {
                    // Maps each confidence column to its area column. Substring drops the
                    // five-character Conf_ prefix and the last character, and the first File
                    // column whose name contains the rest supplies the area. A name of 12
                    // characters yields the 6 characters after the prefix. Only files with an area
                    // above zero contribute.
                    confidences = propertyAccessorsConfidence
                        .Where(q => (double)areaAccessors.First(w => w.Name.Contains(q.Name.Substring(5, q.Name.Length - 6))).GetValue(quanResult) > 0)
                        .Select(q => (MatchConfidence)q.GetValue(quanResult))
                        .Where(q => q != MatchConfidence.None)
                        .ToList();
                }
                else
                {
                    confidences = propertyAccessorsConfidence
                        .Select(q => (MatchConfidence)q.GetValue(quanResult))
                        .Where(q => q != MatchConfidence.None)
                        .ToList();
                }


                // When no file carries a confidence other than None, the result is marked None,
                // and no extreme or mode is taken of an empty list.
                if (!confidences.Any())
                {
                    confidenceValues.Add(quanResult, MatchConfidence.None);
                }
                else if (ConfidenceGrouping.Value.Equals("highest"))
                {
                    // "highest" and "lowest" rely on the enum order of MatchConfidence through Max
                    // and Min.
                    confidenceValues.Add(quanResult, confidences.Max());
                }
                else if (ConfidenceGrouping.Value.Equals("lowest"))
                {
                    confidenceValues.Add(quanResult, confidences.Min());
                }
                else if (ConfidenceGrouping.Value.Equals("mode(highest)"))
                {
                    // Counts each distinct confidence. On a tie for the largest count the greatest
                    // enum value wins; otherwise the single most frequent value is taken. For [X,
                    // X, Y, Y, Z], the tie between X and Y goes to whichever of the two is
                    // greater.
                    var uniconf = confidences.Distinct().Select(q => new Tuple<MatchConfidence, int>(q, confidences.Count(w => w.Equals(q)))).ToList();
                    var max = uniconf.Max(q => q.Item2);
                    confidenceValues.Add(quanResult, uniconf.Count(q => q.Item2 == max) > 1 ? uniconf.Where(q => q.Item2 == max).OrderByDescending(q => q.Item1).First().Item1 : uniconf.First(q => q.Item2 == max).Item1);
                }
                else if (ConfidenceGrouping.Value.Equals("mode(lowest)"))
                {
                    // Uses the same counting as above, but a tie is broken toward the smallest
                    // enum value. With [X, X, Y] the answer is X in either mode, because there is
                    // no tie.
                    var uniconf = confidences.Distinct().Select(q => new Tuple<MatchConfidence, int>(q, confidences.Count(w => w.Equals(q)))).ToList();
                    var max = uniconf.Max(q => q.Item2);
                    confidenceValues.Add(quanResult, uniconf.Count(q => q.Item2 == max) > 1 ? uniconf.Where(q => q.Item2 == max).OrderBy(q => q.Item1).First().Item1 : uniconf.First(q => q.Item2 == max).Item1);
                }
            }
            // All Confidence values are written in one bulk update after the scan.
            EntityDataService.UpdateItems(confidenceValues);
        }

        /// <summary>
        /// Connects features with their matching QuanResults
        /// Quan ids equal to zero are ignored
        /// </summary>
        private void ConnectQuanResultsWithFeatures()
        {
            // Links each feature to the quan results named by its QuanId columns, within the
            // feature's own workflow. A value of 0 adds no link, yet the feature's list is still
            // submitted, so a feature with no valid ids gets an empty connection list.
            EntityDataService.RegisterEntityConnection<PjFeature, PjQuanResult>(ProcessingNodeNumber);
            var psmTargetValueProperties =
                EntityDataService.GetProperties<PjFeature>()
                    .Where(q => q.Options.PropertyDescription.DisplayName.Equals("QuanId"))
                    .ToList();

            var connections = new List<EntityConnectionItemList<PjFeature, PjQuanResult>>();
            foreach (var item in EntityDataService.CreateEntityItemReader().ReadAll<PjFeature>())
            {
                var connectionItemList = new EntityConnectionItemList<PjFeature, PjQuanResult>(item, 1);
                foreach (var psmProperty in psmTargetValueProperties)
                {
                    int psmValue = (int)psmProperty.GetValue(item);
                    if (psmValue != 0) connectionItemList.AddConnection(item.WorkflowID, psmValue);
                }
                connections.Add(connectionItemList);
            }
            EntityDataService.ConnectItems(connections);
        }

        /// <summary>
        /// Connects PSMs with their matching QuanResults
        /// </summary>
        private void ConnectQuanResultsWithPsm()
        {
            // Registers the quan-result–PSM connection type for this node, then reads every
            // PeptideIds column as a semicolon-separated list of PSM ids. Tokens that fail to
            // parse or equal 0 are skipped, so "12;0;;x;7" links to PSMs 12 and 7.
            EntityDataService.RegisterEntityConnection<TargetPeptideSpectrumMatch, PjQuanResult>(ProcessingNodeNumber);
            var triggerValueProperties =
                EntityDataService.GetProperties<PjQuanResult>()
                    .Where(q => q.Options.PropertyDescription.DisplayName.Equals("PeptideIds"))
                    .ToList();

            var connections = new List<EntityConnectionItemList<PjQuanResult, TargetPeptideSpectrumMatch>>();
            foreach (var item in EntityDataService.CreateEntityItemReader().ReadAll<PjQuanResult>())
            {
                var connectionItemList = new EntityConnectionItemList<PjQuanResult, TargetPeptideSpectrumMatch>(item, 1);
                foreach (var triggerProperty in triggerValueProperties)
                {
                    foreach (var id in ((string)triggerProperty.GetValue(item)).Split(';'))
                    {
                        int idint = 0;
                        if (int.TryParse(id, out idint) && idint != 0) connectionItemList.AddConnection(item.WorkflowID, idint);
                    }
                }
                // Each quan result contributes a list even when no token is valid, and all lists
                // are written together.
                connections.Add(connectionItemList);
            }
            EntityDataService.ConnectItems(connections);
        }


        ///<summary>
        /// Connects features with their matching PSMs
        /// Ids equal to zero are ignored
        /// </summary>
        private void ConnectFeatureWithPsm()
        {
            // Feature-to-PSM links use the same PeptideIds parsing as the quan-result links:
            // semicolon-separated, with unparseable and zero tokens dropped.
            EntityDataService.RegisterEntityConnection<TargetPeptideSpectrumMatch, PjFeature>(ProcessingNodeNumber);
            var triggerValueProperties =
                EntityDataService.GetProperties<PjFeature>()
                    .Where(q => q.Options.PropertyDescription.DisplayName.Equals("PeptideIds"))
                    .ToList();

            var connections = new List<EntityConnectionItemList<PjFeature, TargetPeptideSpectrumMatch>>();
            
            var idDict = new Dictionary<int, List<int>>();

            foreach (var item in EntityDataService.CreateEntityItemReader().ReadAll<PjFeature>())
            {
                var connectionItemList = new EntityConnectionItemList<PjFeature, TargetPeptideSpectrumMatch>(item, 1);
                List<int> list = new List<int>();
                foreach (var triggerProperty in triggerValueProperties)
                {
                    foreach (var id in ((string)triggerProperty.GetValue(item)).Split(';'))
                    {
                        int idint = 0;
                        if (int.TryParse(id, out idint) && idint != 0)
                        {
                            connectionItemList.AddConnection(item.WorkflowID, idint);
                            list.Add(idint);
                        }
                    }
                }
                connections.Add(connectionItemList);
            }
            EntityDataService.ConnectItems(connections);

            // With features linked to PSMs, these calls extend the links to the peptide groups and
            // protein groups above those PSMs, so features can be reached from both. They depend
            // on the connections written just before.
            EntityDataStorageHelperService.ConnectAllHierarchicalEntityItems<TargetPeptideGroup, TargetPeptideSpectrumMatch, PjFeature>(ProcessingNodeNumber);
            EntityDataStorageHelperService.ConnectAllHierarchicalEntityItems<TargetProteinGroup, TargetPeptideSpectrumMatch, PjFeature>(ProcessingNodeNumber);
        }

        #endregion
        #region Private methods
        // Computes one area and one identification level per peptide group and sample, writes them
        // to the peptide table as distribution columns, and returns them for the protein step.
        // Samples are the study samples or, when a factor whose name contains "grouping" exists,
        // pools formed per factor option. Each sample's area is the sum, or the average under
        // CombiningMethod, of its files' above-threshold areas from confident, non-overlapping
        // quan results.
        private void QuantifyPeptideGroups(out Dictionary<Tuple<int, Guid>, double> pepAreaDictionary, out Dictionary<Tuple<int, Guid>, int> pepIDictionary, out List<Sample> mySamples)
        {
            // Quan results become reachable from peptide groups through their PSMs, and the flat
            // read further below depends on these links.
            EntityDataStorageHelperService.ConnectAllHierarchicalEntityItems<TargetPeptideGroup, TargetPeptideSpectrumMatch, PjQuanResult>(ProcessingNodeNumber);
            // Area columns are the quan-result properties whose display name starts with File, one
            // per raw file. They are later matched to study files by name.
            List<PropertyAccessor<PjQuanResult>> propertyAccessorsArea = EntityDataService.GetProperties<PjQuanResult>().Where(q => q.Options.PropertyDescription.DisplayName.StartsWith("File")).ToList();
            // One hidden double column per area column is registered on peptide groups; this
            // method creates the columns but does not fill them.
            var areaPropertiesPeptide = propertyAccessorsArea.Select(q => CreateChildProperty<TargetPeptideGroup>(q.PropertyDescription.DisplayName, true)).ToList();
            // FirstOrDefault allows the Confidence column to be absent. In that case no confidence
            // filtering is done and every file records None.
            var confidenceAccessor = EntityDataService.GetProperties<PjQuanResult>().FirstOrDefault(q => q.Name.Equals("Confidence"));

            // ID columns hold the per-file identification source; the code recognises the strings
            // "MS/MS", "MBR" and "NO".
            var itemIdentifiedByAccessor = EntityDataService.GetProperties<PjQuanResult>().Where(q => q.Options.PropertyDescription.DisplayName.StartsWith("ID")).ToList();

            pepAreaDictionary = new Dictionary<Tuple<int, Guid>, double>();
            pepIDictionary = new Dictionary<Tuple<int, Guid>, int>();

            mySamples = new List<Sample>();
            var studyDefinition = ProcessingServices.CurrentWorkflow.GetWorkflow().AnalysisDefinition.StudyDefinition;
            // The grouping factor is found by a case-insensitive substring match on its name, so a
            // factor named "Sample Grouping" also qualifies.
            var factor = studyDefinition.Factors.FirstOrDefault(q => q.Name.ToLower().Contains(@"grouping"));
            var samples = studyDefinition.Samples;
            if (factor != null)
            {
                foreach (var option in factor.FactorOptions)
                {
                    // Each factor option becomes a pooled sample named after the option. For
                    // example, option A on samples S1 (files f1, f2) and S2 (file f3) yields one
                    // sample A holding f1, f2 and f3.
                    var newsample = new Sample() { Name = option.ValueString, FactorValues = { new FactorValue(factor, option) } };
                    foreach (var sample in samples.Where(q => q.FactorValues.Any(w => w.Factor == factor && w.OptionValue == option)))
                    {
                        foreach (var file in sample.FileSet.Files) newsample.FileSet.AddFile(file);
                    }
                    mySamples.Add(newsample);
                }
                // Samples whose grouping option reads "n/a" are also added on their own.
                foreach (var sample in samples.Where(q => q.FactorValues.Any(w => w.Factor == factor && w.OptionValue.ValueString == "n/a")))
                {
                    mySamples.Add(sample);
                }
            }
            else
            {
                // Without a grouping factor, each study sample stands for itself.
                mySamples = samples.ToList();
            }
            // Each file must occur only once across mySamples, since Add throws on a repeated file
            // name. Files are matched to area and ID columns when a column name contains the file
            // name without its extension. A matching ID column must exist for every file that
            // matched an area column.
            var psms = new Dictionary<string, PropertyAccessor>();
            var psmsID = new Dictionary<string, PropertyAccessor>();
            var newSamples = new List<Sample>();
            foreach (var sample in mySamples)
            {
                foreach (var file in sample.FileSet.Files)
                {
                    var name = Path.GetFileNameWithoutExtension(file.FileName);
                    if (propertyAccessorsArea.Any(q => q.PropertyDescription.DisplayName.Contains(name)))
                    {
                        psms.Add(file.FileName, propertyAccessorsArea.First(q => q.PropertyDescription.DisplayName.Contains(name)));
                        psmsID.Add(file.FileName, itemIdentifiedByAccessor.First(q => q.PropertyDescription.DisplayName.Contains(name)));
                        // newSamples keeps, in first-seen order, only the samples with at least
                        // one matched file. This order sets the area-map boxes and drives the
                        // per-sample loop below.
                        newSamples.AddIfNotContains(sample);
                    }
                }
            }
            // The distribution map for peptide areas has one box per matched sample, numbered from
            // 1 in newSamples order; SetValue later uses the same positions.
            var map = new DataDistributionMap<double>("Peakjuggler Peptide Area", "Area", "Areas", "Protein areas calculated by Peakjuggler", String.Empty, LowerLimit: 0, UpperLimit: 1e12);
            var boxes = new List<DataDistributionBox>();
            int count = 0;
            foreach (var sample in newSamples)
            {
                boxes.Add(new DataDistributionBox(++count, sample.Name, sample.Name));
            }
            map.SetBoxes(boxes);
            // Levels span the decades from 1e4 to 1e10; CreateAreaLevels derives the boundaries.
            var levels = CreateAreaLevels(10000, 10000000000);
            map.SetLevels(levels, "id level");

            // The identification map takes values 0 to 2. Unlike the area map, its boxes come from
            // the ID columns, one per column, labelled by property name.
            var map2 = new DataDistributionMap<int>("Identified by", "id", "id", "Source of peptide identification", String.Empty, LowerLimit: 0, UpperLimit: 2);
            boxes = new List<DataDistributionBox>();
            count = 0;
            foreach (var property in itemIdentifiedByAccessor)
            {
                boxes.Add(new DataDistributionBox(++count, property.Name, property.Name));
            }
            map2.SetBoxes(boxes);
            var levels2 = CreateIdLevels();
            map2.SetLevels(levels2, "id level");

            EntityDataService.ReportFile.AddDataDistributionMaps(map);
            EntityDataService.ReportFile.AddDataDistributionMaps(map2);

            // Visible peptide-group column holding the area-map values, at grid position 1000 with
            // a bar plot. The fixed GUID gives the column a stable identity.
            var propertyarea = CreatePropertyforMap<TargetPeptideGroup>(map, true, 1000, new Guid("1ECB0B61-AD26-4694-ABF3-8D4550248D51"), "Peakjuggler Areas", "Areas as calculated by Peakjuggler", "0.000e0",
                    gridCellControlGuid: null, plotType: PlotType.Bars, width: 80);
            EntityDataService.RegisterProperty(ProcessingNodeID, propertyarea);
            // Companion column for the identification map, shown as a pie at position 1001.
            var propertyid = CreatePropertyforMap<TargetPeptideGroup>(map2, true, 1001, new Guid("E4650F34-905E-44B7-9786-8E589DF26B6A"), "Identified by", "Identified by MSMS or MBR",
                    gridCellControlGuid: null, plotType: PlotType.Pie, textAlign: GridCellHAlign.Center);
            EntityDataService.RegisterProperty(ProcessingNodeID, propertyid);

            // QuantifyProteins reads PJConfidence on peptide groups back by name, so both places
            // must keep the same title.
            var confidenceChild = CreateConfidenceChildProperty<TargetPeptideGroup>("PJConfidence");
            var confidenceValues = new EntityPropertyValues<TargetPeptideGroup>(EntityDataService, confidenceChild);
            var values = new List<Tuple<object[], object[]>>();
            var idvalues = new List<Tuple<object[], object[]>>();
            // Each peptide group is read together with all quan results connected to it through
            // its PSMs.
            foreach (var item in EntityDataService.CreateEntityItemReader().ReadAllFlat<TargetPeptideGroup, PjQuanResult>())
            {
                var dataInColumn = new List<double>();
                List<int> truncations = new List<int>();
                List<MatchConfidence> confidences = new List<MatchConfidence>();
                bool retention = true;
                var value = map.CreateValue();
                var value2 = map2.CreateValue();
                int propertyIndex = 0;
                // First pass over the ID columns. It is indexed by the area-column count, so there
                // must be at least as many ID columns as area columns. A column scores 2 if any
                // connected result reads "MS/MS" there, and only the count of 2s is used. With
                // three columns and MS/MS in two of them, the count is 2, which meets the default
                // threshold of 1.
                while (propertyIndex < areaPropertiesPeptide.Count)
                {
                    var idProperty = itemIdentifiedByAccessor[propertyIndex];
                    var ids = item.Item2.Select(q => (string)idProperty.GetValue(q));
                    if (ids.Any(q => q.Equals("MS/MS")))
                    {
                        truncations.Add(2);
                    }
                    else if (item.Item2.Any())
                    {
                        truncations.Add(1);
                    }
                    else
                    {
                        truncations.Add(0);
                    }
                    propertyIndex++;
                }
                // Too few MS/MS identifications switch the group to restricted mode, in which
                // files with MBR or NO results add no area. The list is then cleared and reused
                // for per-file levels.
                if (truncations.Count(q => q == 2) < NumberOfSamplesWithIdenti.Value) retention = false;
                truncations.Clear();
                // Outer loop over samples in newSamples order; each dictionary key pairs the group
                // ID with the sample's Id.
                for (int cc = 0; cc < newSamples.Count; cc++)
                {
                    double area = 0;
                    int trunc = 0;
                    int numSamples = 0;
                    foreach (var file in newSamples[cc].FileSet.Files)
                    {
                        // Files without an area column are skipped and not counted in numSamples.
                        if (!psms.ContainsKey(file.FileName)) continue;
                        numSamples++;
                        var quanResultProperty = psms[file.FileName];
                        var idProperty = psmsID[file.FileName];
                        // Quan results below ConfidenceLevel are dropped. Without a Confidence
                        // column, every connected result is kept.
                        List<PjQuanResult> psmsOfTgSample = confidenceAccessor != null ? item.Item2.Where(q => (MatchConfidence)confidenceAccessor.GetValue(q) >= (MatchConfidence)ConfidenceLevel.Value).ToList() : item.Item2.ToList();
                        if (confidenceAccessor == null)
                        {
                            confidences.Add(MatchConfidence.None);
                        }
                        else
                        {
                            // The file's confidence is the lowest one that reaches
                            // ConfidenceLevel, or None. It is recorded before the overlap test, so
                            // files skipped below still contribute to the group's confidence.
                            var conf = item.Item2.Select(q => q.Confidence).Where(q => q >= (MatchConfidence)ConfidenceLevel.Value);
                            confidences.Add(conf.Any() ? conf.Min() : MatchConfidence.None);
                        }
                        // All is true for an empty list. A file with no remaining results, or with
                        // only overlapping ones, therefore adds neither area nor identification
                        // level, though it still counts toward numSamples.
                        if (psmsOfTgSample.All(q => q.HasOverlaps)) continue;
                        psmsOfTgSample = psmsOfTgSample.Where(q => !q.HasOverlaps).ToList();
                        // In restricted mode, a file adds area only if none of its results reads
                        // "MBR" or "NO" in that file's ID column; a file identified purely by
                        // MS/MS still counts.
                        if (!retention)
                        {
                            if (!psmsOfTgSample.Distinct().Any(q => (string)idProperty.GetValue(q) == "MBR" || (string)idProperty.GetValue(q) == "NO"))
                            {
                                // Repeated results are removed, and only areas strictly above
                                // MinIntensity are summed. With the default 5e4, areas of 3e4 and
                                // 2e5 add 2e5.
                                area += (psmsOfTgSample.Distinct().Select(q => (double)quanResultProperty.GetValue(q))).Where(q => q > MinIntensity.Value).Sum();
                            }
                        }
                        else
                        {
                            // Normal mode sums the same filtered areas without looking at how the
                            // file was identified.
                            area += (psmsOfTgSample.Distinct().Select(q => (double)quanResultProperty.GetValue(q))).Where(q => q > MinIntensity.Value).Sum();
                        }
                        // Per-file level: 2 for any MS/MS result, 1 for any MBR result, otherwise
                        // 0. trunc keeps the highest level across the sample's files for the
                        // protein step.
                        if (psmsOfTgSample.Distinct().Any(q => ((string)idProperty.GetValue(q)) == "MS/MS"))
                        {
                            truncations.Add(2);
                            trunc = Math.Max(2, trunc);
                        }
                        else if (psmsOfTgSample.Distinct().Any(q => ((string)idProperty.GetValue(q)) == "MBR"))
                        {
                            truncations.Add(1);
                            trunc = Math.Max(1, trunc);
                        }
                        else
                        {
                            truncations.Add(0);
                            trunc = Math.Max(0, trunc);
                        }
                    }
                    if (CombiningMethod.Value == "average")
                    {
                        // The division happens once per sample, after all its files are processed.
                        // numSamples is at least 1 because every sample in newSamples has a
                        // matched file.
                        area = area / numSamples;
                    }
                    dataInColumn.Add(area);
                    // QuantifyProteins looks up these entries, and a missing key there is read as
                    // area 0.
                    pepAreaDictionary.Add(Tuple.Create(item.Item1.PeptideGroupID, newSamples[cc].Id), area);
                    pepIDictionary.Add(Tuple.Create(item.Item1.PeptideGroupID, newSamples[cc].Id), trunc);
                }
                // The group's PJConfidence is the lowest per-file confidence across all samples.
                confidenceValues.Add(item.Item1, confidences.Min());
                // Box positions start at 1, matching the numbering used when the boxes were
                // created.
                for (int i = 0; i < dataInColumn.Count; i++)
                {
                    map.SetValue(value, i + 1, dataInColumn[i]);
                }
                // Identification values are written per processed file in order. A file skipped
                // above leaves no entry, so later files take lower positions.
                for (int i = 0; i < truncations.Count; i++)
                {
                    map2.SetValue(value2, i + 1, truncations[i]);
                }
                // Rows are keyed by the first ID of the peptide group, as the bulk update expects.
                values.Add(new Tuple<object[], object[]>(new object[] { item.Item1.GetIDs().First() }, new object[] { value }));
                idvalues.Add(new Tuple<object[], object[]>(new object[] { item.Item1.GetIDs().First() }, new object[] { value2 }));

            }
            SendAndLogMessage("Write data to peptide table", true);
            // Three bulk writes follow: areas, identification levels, then PJConfidence.
            EntityDataService.UpdateItems(new[] { propertyarea }, values);
            EntityDataService.UpdateItems(new[] { propertyid }, idvalues);
            EntityDataService.UpdateItems(confidenceValues);

        }

        // Rolls peptide-group areas up to proteins for every protein and sample. It filters
        // peptides by confidence, modification and sharing rule, then lets a top-x or iBAQ
        // inference combine them. For each protein it writes the area distribution, an
        // identification level per sample, the labels of the peptides used per sample, per-column
        // areas and a PJConfidence. It relies on the two dictionaries and the PJConfidence column
        // from QuantifyPeptideGroups.
        private void QuantifyProteins(Dictionary<Tuple<int, Guid>, double> pepAreaDictionary, Dictionary<Tuple<int, Guid>, int> pepIdDictionary, List<Sample> mySamples)
        {
            var samples = new List<Sample>();

            // Quan results are linked to proteins and protein groups through their PSMs before
            // reading, and the index supports the protein reads below.
            EntityDataStorageHelperService.ConnectAllHierarchicalEntityItems<TargetProtein, TargetPeptideSpectrumMatch, PjQuanResult>(ProcessingNodeNumber);
            EntityDataStorageHelperService.ConnectAllHierarchicalEntityItems<TargetProteinGroup, TargetPeptideSpectrumMatch, PjQuanResult>(ProcessingNodeNumber);
            EntityDataService.CreateIndex<TargetProtein>();

            List<PropertyAccessor<PjQuanResult>> psmProperties = EntityDataService.GetProperties<PjQuanResult>().Where(q => q.Options.PropertyDescription.DisplayName.StartsWith("File")).ToList();
            Dictionary<string, PropertyAccessor> psmsDict = new Dictionary<string, PropertyAccessor>();

            var studyDefinition = ProcessingServices.CurrentWorkflow.GetWorkflow().AnalysisDefinition.StudyDefinition;
            foreach (var sample in mySamples)
            {
                foreach (var file in sample.FileSet.Files)
                {
                    // Here the file name with its extension must occur in an area column's name,
                    // whereas the peptide step matched without the extension. samples gets only
                    // the samples with at least one match.
                    var name = Path.GetFileName(file.FileName);
                    if (psmProperties.Any(q => q.PropertyDescription.DisplayName.Contains(name)))
                    {
                        psmsDict.Add(file.FileName, psmProperties.First(q => q.PropertyDescription.DisplayName.Contains(name)));
                        samples.AddIfNotContains(sample);
                    }
                }
            }
            // One hidden text column per sample, named identifying_peptides_ plus the sample name,
            // later lists the peptides the inference used.
            var identifiedPropertyList = samples.Select(q => CreateChildProperty<TargetProtein, string>("identifying_peptides_" + q.Name, true)).ToList();
            // One hidden double column per area column is registered on proteins; it is filled by
            // position with the inferred per-sample values.
            var identifiedAccessorCollection = psmProperties.Select(q => CreateChildProperty<TargetProtein>(q.PropertyDescription.DisplayName, true)).ToList();

            var identifiedList = identifiedPropertyList.Select(f => new EntityPropertyValues<TargetProtein>(EntityDataService, f)).ToList();
            var identifiedAccessorCollectionValues = identifiedAccessorCollection.Select(f => new EntityPropertyValues<TargetProtein>(EntityDataService, f)).ToList();

            var confidenceChild = CreateConfidenceChildProperty<TargetProtein>("PJConfidence");
            var confidenceValues = new EntityPropertyValues<TargetProtein>(EntityDataService, confidenceChild);

            // Reads the PJConfidence column registered by the peptide step; First throws if that
            // step did not register it.
            var confidenceAccessor = EntityDataService.GetProperties<TargetPeptideGroup>().First(q => q.Options.PropertyDescription.DisplayName.StartsWith("PJConfidence"));

            // The protein area map has one box per sample in samples order, with the same decade
            // levels as the peptide map.
            var map = new DataDistributionMap<double>("Peakjuggler Area", "Area", "Areas", "Protein areas calculated by Peakjuggler", String.Empty, LowerLimit: 0, UpperLimit: 1e12);
            var boxes = new List<DataDistributionBox>();
            int count = 0;
            foreach (var sample in samples)
            {
                boxes.Add(new DataDistributionBox(++count, sample.Name, sample.Name));
            }
            map.SetBoxes(boxes);
            var levels = CreateAreaLevels(10000, 10000000000);
            map.SetLevels(levels, "area level");

            EntityDataService.ReportFile.AddDataDistributionMaps(map);

            var propertyVisible = CreatePropertyforMap<TargetProtein>(map, true, 1000, new Guid("878EBB74-AAC1-40E6-A055-3E850A5ACAE6"), "Peakjuggler Areas", "Areas as calculated by Peakjuggler", "0.000e0", gridCellControlGuid: null, plotType: PlotType.Bars, width: 80);
            EntityDataService.RegisterProperty(ProcessingNodeID, propertyVisible);

            // The identification map for proteins is boxed by sample and uses the shared 0–2
            // levels.
            var map2 = new DataDistributionMap<int>("Identified by", "id", "id", "Source of peptide identification", String.Empty, LowerLimit: 0, UpperLimit: 2);
            boxes = new List<DataDistributionBox>();
            count = 0;
            foreach (var sample in samples)
            {
                boxes.Add(new DataDistributionBox(++count, sample.Name, sample.Name));
            }
            map2.SetBoxes(boxes);
            var levels2 = CreateIdLevels();
            map2.SetLevels(levels2, "id level");

            EntityDataService.ReportFile.AddDataDistributionMaps(map2);

            var propertyid = CreatePropertyforMap<TargetProtein>(map2, true, 1001, new Guid("F4D2850C-A31A-4509-96E4-F026F977355D"), "Identified by", "Identified by MSMS or MBR", gridCellControlGuid: null, plotType: PlotType.Pie, textAlign: GridCellHAlign.Center);
            EntityDataService.RegisterProperty(ProcessingNodeID, propertyid);

            // Rows for the two bulk updates are gathered here and written after the loop.
            var values = new ConcurrentBag<Tuple<object[], object[]>>();
            var values2 = new ConcurrentBag<Tuple<object[], object[]>>();
            SendAndLogMessage("Combining peptide areas", true);
            // Each protein is read with its peptide groups. The position of a peptide group in
            // this list is the index the inference returns, so every branch below must add exactly
            // one row entry per peptide group.
            foreach (var item in EntityDataService.CreateEntityItemReader().ReadAllFlat<TargetProtein, TargetPeptideGroup>())
            {
                List<List<double>> dataInRows = new List<List<double>>();
                List<List<int>> idInRows = new List<List<int>>();
                List<List<string>> pepIdList = new List<List<string>>();
                var value = map.CreateValue();
                // For each sample, a list of peptide areas and a list of labels are built in
                // peptide-group order, so dataInRows ends up with one inner list per sample.
                foreach (var s in samples)
                {
                    List<double> rows = new List<double>();
                    List<string> rowpeps = new List<string>();
                    List<int> idInfo = new List<int>();
                    foreach (var pepGroup in item.Item2)
                    {
                        object pepConfidence = null;
                        // A peptide group whose PJConfidence is None gets area 0 but keeps its
                        // label, which preserves index alignment.
                        if (pepGroup.TryGetValue("PJConfidence", ref pepConfidence))
                        {
                            if ((MatchConfidence)pepConfidence == MatchConfidence.None)
                            {
                                rows.Add(0);
                                // Labels take the form sequence[theoretical mass].
                                rowpeps.Add(pepGroup.Sequence + "[" + pepGroup.TheoreticalMass + "]");
                                continue;
                            }
                        }
                        if (!UseAllModis.Value)
                        {
                            // The selection list is rebuilt for every peptide group and sample.
                            // Entries whose modification ID is -1 are skipped.
                            var selectedModifications = new List<Tuple<AminoAcidModificationDO, AminoAcidDO[]>>();
                            if (DynMod1.Modification.ID != -1) selectedModifications.Add(new Tuple<AminoAcidModificationDO, AminoAcidDO[]>(DynMod1.Modification, DynMod1.Acids));
                            if (DynMod2.Modification.ID != -1) selectedModifications.Add(new Tuple<AminoAcidModificationDO, AminoAcidDO[]>(DynMod2.Modification, DynMod2.Acids));
                            if (DynMod3.Modification.ID != -1) selectedModifications.Add(new Tuple<AminoAcidModificationDO, AminoAcidDO[]>(DynMod3.Modification, DynMod3.Acids));
                            if (DynMod4.Modification.ID != -1) selectedModifications.Add(new Tuple<AminoAcidModificationDO, AminoAcidDO[]>(DynMod4.Modification, DynMod4.Acids));
                            if (DynMod5.Modification.ID != -1) selectedModifications.Add(new Tuple<AminoAcidModificationDO, AminoAcidDO[]>(DynMod5.Modification, DynMod5.Acids));
                            if (StatMod1.Modification.ID != -1) selectedModifications.Add(new Tuple<AminoAcidModificationDO, AminoAcidDO[]>(StatMod1.Modification, StatMod1.Acids));
                            // Reads the group's PSMs with their modifications and connection
                            // properties. Position is 1-based, so a modification at position 3 of
                            // PEMTIDE sits on M. A modification is allowed only when its Unimod
                            // accession is selected and that selection lists the residue. Any
                            // other modification forbids the group, and a group with no
                            // modifications passes.
                            var peptideWithModifications = EntityDataService.CreateEntityItemReader().ReadHierarchicalWithConnectionProperties<TargetPeptideGroup, TargetPeptideSpectrumMatch, Thermo.PD.EntityDataFramework.Modification>(pepGroup);
                            bool modificationsAllowed = true;
                            foreach (var entity in peptideWithModifications.Item2.SelectMany(q => q.Item2))
                            {
                                char position = peptideWithModifications.Item1.Sequence[(int)entity.ConnectionProperties.GetValue("Position") - 1];
                                if (selectedModifications.All(q => q.Item1.UnimodAccession != entity.EntityItem.UnimodAccession))
                                {
                                    modificationsAllowed = false;
                                }
                                else if (selectedModifications.First(q => q.Item1.UnimodAccession == entity.EntityItem.UnimodAccession).Item2.All(q => q.OneLetterCode != position))
                                {
                                    modificationsAllowed = false;
                                }
                            }
                            // Forbidden groups score 0 but keep their label for alignment.
                            if (!modificationsAllowed)
                            {
                                rows.Add(0);
                                rowpeps.Add(pepGroup.Sequence + "[" + pepGroup.TheoreticalMass + "]");
                                continue;
                            }
                        }
                        // TryGetValue writes 0 into area when the key is missing, so unmatched
                        // groups add nothing.
                        double area = 0;
                        if (SharedUse.Value.Equals("protein groups"))
                        {
                            // A peptide unique to one protein group keeps its area; otherwise the
                            // entry stays 0.
                            if (pepGroup.ParentProteinGroupCount == 1) pepAreaDictionary.TryGetValue(Tuple.Create(pepGroup.PeptideGroupID, s.Id), out area);
                            idInfo.Add(pepGroup.PeptideGroupID);
                        }
                        else if (SharedUse.Value.Equals("nothing"))
                        {
                            // A peptide unique to one protein keeps its area; otherwise the entry
                            // stays 0.
                            if (pepGroup.ParentProteinCount == 1) pepAreaDictionary.TryGetValue(Tuple.Create(pepGroup.PeptideGroupID, s.Id), out area);
                            idInfo.Add(pepGroup.PeptideGroupID);
                        }
                        else if (SharedUse.Value.Equals("razor"))
                        {
                            // Razor rule: a unique peptide keeps its area, and a shared one goes
                            // only to a single chosen protein.
                            if (pepGroup.ParentProteinCount == 1)
                            {
                                pepAreaDictionary.TryGetValue(Tuple.Create(pepGroup.PeptideGroupID, s.Id), out area);
                            }
                            else
                            {
                                // Among the proteins of this peptide group, those with the largest
                                // peptide-group count are candidates. For instance, with P1 at 5
                                // and P2 at 8, only P2 qualifies.
                                var prots = EntityDataService.CreateEntityItemReader().ReadFlat<TargetPeptideGroup, TargetProtein>(pepGroup);
                                int mostPeps = prots.Item2.GroupBy(q => q.PeptideGroupCount).Max(q => q.Key);
                                var proteins = prots.Item2.GroupBy(q => q.PeptideGroupCount).First(q => q.Key.Equals(mostPeps)).ToList();
                                TargetProtein protein;
                                // Ties are narrowed to master proteins. All candidates share the
                                // same peptide-group count, so when several masters remain, the
                                // highest molecular weight decides. With exactly one master it is
                                // chosen; with none, the protein is null and no candidate receives
                                // the area.
                                if (proteins.Count > 1)
                                {
                                    var masterProteins = proteins.Where(q => q.IsMasterProtein == MasterProteinAssessment.IsMasterProtein).ToList();
                                    if (masterProteins.Count() > 1)
                                    {
                                        var masterProtsWithMostPeptides = masterProteins.Where(q => q.PeptideGroupCount == masterProteins.Max(w => w.PeptideGroupCount));
                                        if (masterProtsWithMostPeptides.Count() > 1)
                                        {
                                            protein = masterProtsWithMostPeptides.OrderByDescending(q => q.MolecularWeight).First();
                                        }
                                        else
                                        {
                                            protein = masterProtsWithMostPeptides.First();
                                        }
                                    }
                                    else
                                    {
                                        protein = masterProteins.FirstOrDefault();
                                    }
                                }
                                else
                                {
                                    protein = proteins.FirstOrDefault();
                                }
                                // The area is assigned only when the chosen protein's accession
                                // equals the current protein's.
                                if (protein != null && protein.Accession.Equals(item.Item1.Accession)) pepAreaDictionary.TryGetValue(Tuple.Create(pepGroup.PeptideGroupID, s.Id), out area);
                            }
                            idInfo.Add(pepGroup.PeptideGroupID);
                        }
                        else
                        {
                            // Any other setting, in practice "all proteins", gives every protein
                            // the full area of each of its peptides.
                            pepAreaDictionary.TryGetValue(Tuple.Create(pepGroup.PeptideGroupID, s.Id), out area);
                            idInfo.Add(pepGroup.PeptideGroupID);
                        }
                        // Exactly one area and one label are added per peptide group, keeping
                        // dataInRows and pepIdList aligned with the peptide-group list.
                        rows.Add(area);
                        rowpeps.Add(pepGroup.Sequence + "[" + pepGroup.TheoreticalMass + "]");
                    }
                    dataInRows.Add(rows);
                    pepIdList.Add(rowpeps);
                }
                // The inference fills this through ref with, for each sample, the indexes of the
                // peptide groups it used.
                List<List<int>> pepsUsedInd = new List<List<int>>();
                IProteinInference inference;
                int minPep = 0;
                // Both top-x variants pass TopX as the peptide count; the inference classes decide
                // how rows and samples are ranked.
                if (InferenceMethod.Value.Equals("top x over all samples"))
                {
                    inference = new Top3RowsumInference();
                    minPep = TopX.Value;
                }
                else if (InferenceMethod.Value.Equals("top x per sample"))
                {
                    inference = new Top3ColsumInference();
                    minPep = TopX.Value;
                }
                else
                {
                    // iBAQ divides by the number of theoretical peptides, found by cutting the
                    // protein sequence at the enzyme's cleavage sites.
                    inference = new IbaqInference();
                    var cutIndicies = new List<int>() { 0 };
                    for (var i = 0; i < item.Item1.Sequence.Length; i++)
                    {
                        // A residue listed in CleavageSites marks a cut at its index plus Offset,
                        // unless the next residue is an inhibitor. The last residue has no
                        // successor and is never inhibited. With sites K and R and inhibitor P,
                        // the K in AKPR gives no cut while the R does.
                        if (Enzyme.Enzyme.CleavageSites.ToCharArray().Contains(item.Item1.Sequence[i]))
                        {
                            if (i + 1 != item.Item1.Sequence.Length && Enzyme.Enzyme.CleavageInhibitors.Contains(item.Item1.Sequence[i + 1]))
                            {
                                continue;
                            }
                            cutIndicies.Add(i + Enzyme.Enzyme.Offset);
                        }
                    }
                    // With a 10-residue protein, a single cut at index 3 and offset 1, cutIndicies
                    // is [0, 4, 10]. That gives theoretical peptide lengths 4 and 6.
                    cutIndicies.Add(item.Item1.Sequence.Length);
                    // Lengths are taken between consecutive cut indexes. A cut that falls on the
                    // sequence end, such as a final K with offset 1, repeats the appended end
                    // index and yields a length of 0, which does not count while NumberOfAAs is
                    // above 0.
                    var numPeptides = new List<int>();
                    for (var i = 1; i < cutIndicies.Count; i++)
                    {
                        var peptideLength = cutIndicies[i] - cutIndicies[i - 1];
                        numPeptides.Add(peptideLength);
                    }
                    // The divisor is the number of theoretical peptides at least NumberOfAAs long,
                    // floored at 1. With the lengths 4 and 6 above and the default minimum 7, none
                    // qualify, so minPep is 1 and division by zero cannot occur.
                    minPep = Math.Max(numPeptides.Count(q => q >= NumberOfAAs.Value), 1);
                }
                List<double> dataInColumn;
                // GatherMethod selects which of the three inference calls combines the rows. The
                // returned list is written by position into the area map.
                if (GatherMethod.Value.Equals("sum"))
                {
                    dataInColumn = inference.InferProteinValuesSum(dataInRows, minPep, ref pepsUsedInd);
                }
                else if (GatherMethod.Value.Equals("average"))
                {
                    dataInColumn = inference.InferProteinValuesAverage(dataInRows, minPep, ref pepsUsedInd);
                }
                else
                {
                    dataInColumn = inference.InferProteinValuesMedian(dataInRows, minPep, ref pepsUsedInd);
                }
                var value2 = map2.CreateValue();

                // For sample i, the used indexes select labels from pepIdList[i], which are joined
                // with commas into that sample's label column.
                for (int i = 0; i < samples.Count; i++)
                {
                    identifiedList[i].Add(item.Item1, string.Join(",", pepsUsedInd[i].Select(q => pepIdList[i][q])));
                }

                // matchConfs is declared outside the sample loop, so the confidence added for each
                // sample is the minimum over all samples processed so far. A sample's level is the
                // highest level among its used peptides: levels 1 and 2 give 2, and a missing
                // dictionary key counts as 0.
                List<MatchConfidence> matchConfs = new List<MatchConfidence>();
                for (int i = 0; i < pepsUsedInd.Count; i++)
                {
                    List<int> peps = new List<int>();
                    for (int q = 0; q < pepsUsedInd[i].Count; q++)
                    {
                        // Indexes returned by the inference address item.Item2 directly, which is
                        // why the rows were built in that order.
                        var p = item.Item2[pepsUsedInd[i][q]];
                        int ident = 0;
                        pepIdDictionary.TryGetValue(Tuple.Create(p.PeptideGroupID, samples[i].Id), out ident);
                        peps.Add(ident);
                        matchConfs.Add((MatchConfidence)confidenceAccessor.GetValue(p));
                    }
                    map2.SetValue(value2, i + 1, peps.Any() ? peps.Max() : 0);
                    confidenceValues.Add(item.Item1, matchConfs.Any() ? matchConfs.Min() : MatchConfidence.None);
                }

                // The i-th inferred value goes to box i+1 of the area map and to the i-th
                // per-column property registered above.
                for (int i = 0; i < dataInColumn.Count; i++)
                {
                    map.SetValue(value, i + 1, dataInColumn[i]);
                    identifiedAccessorCollectionValues[i].Add(item.Item1, dataInColumn[i]);
                }

                // Keyed by the protein's first ID, like the peptide rows.
                values.Add(new Tuple<object[], object[]>(new object[] { item.Item1.GetIDs().First() }, new object[] { value }));
                values2.Add(new Tuple<object[], object[]>(new object[] { item.Item1.GetIDs().First() }, new object[] { value2 }));
            }
            SendAndLogMessage("Write quantifying peptides to file", true);
            // Peptide label columns, areas, identification levels and PJConfidence are written in
            // four stages after all proteins are processed.
            foreach (var entity in identifiedList)
            {
                EntityDataService.UpdateItems(entity);
            }
            SendAndLogMessage("Write areas to file", true);
            EntityDataService.UpdateItems(new[] { propertyVisible }, values);
            SendAndLogMessage("Write id column to file", true);
            EntityDataService.UpdateItems(new[] { propertyid }, values2);
            EntityDataService.UpdateItems(confidenceValues);
            SendAndLogMessage("Finished writing", true);
        }
        /// <summary>
        /// Creates a new property with the given title
        /// </summary>
        private PropertyAccessor<T> CreateChildProperty<T>(string file, bool hidden = false) where T : class
        {
            // Registers a double column under this node with scientific formatting, using the
            // given text as both name and description. The hidden flag only hides the column in
            // the grid.
            var propertyChild = PropertyAccessorFactory.CreateDynamicPropertyAccessor<T, double>(
                new PropertyDescription
                {
                    DisplayName = file,
                    Description = file,
                    FormatString = "0.000E+00"
                });
            propertyChild.GridDisplayOptions = new GridDisplayOptions()
            {
                DataVisibility = hidden ? GridVisibility.Hidden : GridVisibility.Visible,
                TextHAlign = GridCellHAlign.Right
            };
            propertyChild.PlottingOptions = new PlottingOptions() { PlotType = PlotType.Bars };

            EntityDataService.RegisterProperty<T>(ProcessingNodeNumber, propertyChild);
            return propertyChild;
        }

        /// <summary>
        /// Creates a new property with the given title
        /// </summary>
        private PropertyAccessor<T> CreateChildProperty<T, U>(string file, bool hidden = false) where T : class
        {
            // Works like the double variant but is typed by U, left-aligned and without plot
            // options; it is used for the per-sample peptide label text.
            var propertyChild = PropertyAccessorFactory.CreateDynamicPropertyAccessor<T, U>(
                new PropertyDescription
                {
                    DisplayName = file,
                    Description = file
                });
            propertyChild.GridDisplayOptions = new GridDisplayOptions()
            {
                DataVisibility = hidden ? GridVisibility.Hidden : GridVisibility.Visible,
                TextHAlign = GridCellHAlign.Left
            };

            EntityDataService.RegisterProperty<T>(ProcessingNodeNumber, propertyChild);
            return propertyChild;
        }

        /// <summary>
        /// Creates a new property with the given title
        /// </summary>
        private PropertyAccessor<T> CreateCheckedChildProperty<T>(string file) where T : class
        {
            // Registers an always visible double column with a bar plot and no format string.
            var propertyChild = PropertyAccessorFactory.CreateDynamicPropertyAccessor<T, double>(
                new PropertyDescription
                {
                    DisplayName = file,
                    Description = file
                });
            propertyChild.GridDisplayOptions = new GridDisplayOptions()
            {
                DataVisibility = GridVisibility.Visible,
                TextHAlign = GridCellHAlign.Right
            };

            propertyChild.PlottingOptions = new PlottingOptions() { PlotType = PlotType.Bars };
            EntityDataService.RegisterProperty<T>(ProcessingNodeNumber, propertyChild);
            return propertyChild;
        }

        // Registers a MatchConfidence column marked as an annotation and drawn as a pie. The title
        // is also its lookup name, since QuantifyProteins reads PJConfidence back by it.
        private PropertyAccessor<T> CreateConfidenceChildProperty<T>(string title) where T : class
        {
            var propertyChild = PropertyAccessorFactory.CreateDynamicPropertyAccessor<T, MatchConfidence>(
                new PropertyDescription
                {
                    DisplayName = title,
                    Description = title,
                    DataPurpose = "Annotation"
                });
            propertyChild.GridDisplayOptions = new GridDisplayOptions()
            {
                DataVisibility = GridVisibility.Visible,
                TextHAlign = GridCellHAlign.Right
            };
            propertyChild.PlottingOptions = new PlottingOptions() { PlotType = PlotType.Pie };
            EntityDataService.RegisterProperty<T>(ProcessingNodeNumber, propertyChild);
            return propertyChild;
        }

        /// <summary>
        /// Creates a property for a given map and adds it to the entityDataService
        /// </summary>
        internal PropertyAccessor<T> CreatePropertyforMap<T>(DataDistributionMap map,
            bool showProperty, int visiblePosition, Guid guid, string displayName = null, string description = null,
            string formatString = null, string gridCellControlGuid = null, PlotType plotType = PlotType.Pie,
            int width = -1, GridCellHAlign textAlign = GridCellHAlign.Left)
            where T : class
        {
            // Builds a DataDistributionValue column for the map. A missing display name,
            // description or format falls back to the map's name, the map's description and an
            // empty string.
            var property = PropertyAccessorFactory.CreateDynamicPropertyAccessor<T, DataDistributionValue>(
            new PropertyDescription
            {
                DisplayName = displayName ?? map.Name,
                Description = description ?? map.Description,
                FormatString = formatString ?? string.Empty,
                DataPurpose = map.SemanticTerms
            });

            // When no grid control is given, one is picked from the map's data type, and Int,
            // String and any other type share the last control. The calls in this class all pass
            // null, so this switch always decides.
            if (gridCellControlGuid == null)
            {
                switch (map.CustomDataType)
                {
                    case CustomDataType.UserDefinedEnum:
                        gridCellControlGuid = "E1DBCC89-5060-4AD2-A957-411E42F891BB";
                        break;
                    case CustomDataType.Double:
                        gridCellControlGuid = "B4FF5180-00AE-42DC-8F5A-046B82CDAA19";
                        break;
                    case CustomDataType.String:
                    case CustomDataType.Int:
                    default:
                        gridCellControlGuid = "304EB6C2-4F7F-41C5-B994-CABBDA1E4013";
                        break;
                }
            }

            property.GridDisplayOptions = new GridDisplayOptions
            {
                DataVisibility = showProperty ? GridVisibility.Visible : GridVisibility.Hidden,
                GridCellControlGuid = gridCellControlGuid,
                TextHAlign = textAlign,
                VisiblePosition = visiblePosition,
                ColumnWidth = width
            };

            property.PlottingOptions = new PlottingOptions { PlotType = plotType };
            // this will ensure appropriate chart layout
            property.SpecialValueTypeName = "DataDistribution";
            // The map Id ties the column to the distribution map registered with the report.
            property.SpecialValueTypeId = map.Id;

            // A positive width is treated as the width of one box. For a map with 3 boxes, width
            // 80 and no groups, the column becomes 240.
            if (width > 0)
                property.GridDisplayOptions.ColumnWidth = GetColumnWidthForDataDistributionMap(map, width);

            // The caller's fixed GUID replaces the property's own.
            property.PropertyDescription.Guid = guid;

            return property;
        }

        // Width grows with the box count, plus padding for every group start after position 1,
        // with a floor of 60. For 4 boxes at 60 and no groups the result is 240, and an empty map
        // still gets 60.
        private static int GetColumnWidthForDataDistributionMap(DataDistributionMap map, int singleBoxWidth = 60)
        {
            var aCountOfGroups = map.Boxes.Count(b => b.Position > 1 && b.IsFirstInGroup);

            return Math.Max((map.Boxes.Length * singleBoxWidth) + (aCountOfGroups * 5), 60); // where 5 is additional space (padding) between groups
        }

        // Builds colour levels on decade boundaries between the two limits. For (1e4, 1e10), lower
        // is 4 and upper is 11. The span of 7 gives boundaries 1e5 to 1e10, then 1e11 is appended,
        // producing a leading "> 0" level with limit 1 and seven graded levels.
        private static IEnumerable<DataDistributionLevel<double>> CreateAreaLevels(double minValue, double maxValue)
        {
            // create category data and levels 
            List<DataDistributionLevel<double>> categoryData = new List<DataDistributionLevel<double>>();

            Range<double> initialRange = Range.Create(minValue, maxValue);
            // a noise should always be >0, but if it's 0 this might be a problem to calculate it
            int lower = initialRange.LowerLimit <= 0
                ? 0
                : Convert.ToInt32(Math.Floor(Math.Log10(initialRange.LowerLimit)));
            // upper is one decade above the maximum's decade, so a maximum of 1e10 gives 11.
            int upper = Convert.ToInt32(Math.Floor(Math.Log10(initialRange.UpperLimit))) + 1;
            List<double> boundaries = new List<double>();
            // Narrow spans also get 1.5× steps. (1e4, 1e7) has lower 4 and upper 8, giving 1e5,
            // 1.5e5, 1e6, 1.5e6, 1e7 and 1.5e7.
            if ((upper - lower) < 6)
            {
                for (int i = lower + 1; i < upper; i++)
                {
                    boundaries.Add(Math.Pow(10, i));
                    boundaries.Add(Math.Pow(10, i) * 1.5);
                }
            }
            else
            {
                for (int i = lower + 1; i < upper; i++)
                    boundaries.Add(Math.Pow(10, i));
            }
            // With no interior decade, for example limits 1 and 5 giving lower 0 and upper 1, a
            // single level with limit 10 is returned.
            if (boundaries.Count == 0)
            {
                categoryData.Add(new DataDistributionLevel<double>(1, "> 0", "> 0", String.Empty, Color.FromArgb(255, 64, 0), Math.Pow(10, upper)));
                return categoryData;
            }
            categoryData.Add(new DataDistributionLevel<double>(1, "> 0", "> 0", string.Empty, Color.FromArgb(0, Color.AliceBlue), 1.0));

            boundaries.Add(Math.Pow(10, upper));

            // At least two boundaries exist at this point, so the divisor is never zero; the red
            // and blue steps are zero.
            double stepR = (0 - 0) / (double)(boundaries.Count - 1);
            double stepG = (Byte.MaxValue - 64) / (double)(boundaries.Count - 1);
            double stepB = (0 - 0) / (double)(boundaries.Count - 1);

            for (int i = 0; i < boundaries.Count; i++)
            {
                string desc = "> ";
                // Each label names the previous boundary in e2 format, and the first one reads ">
                // 0".
                string mini = i == 0 ? desc + "0" : desc + boundaries[i - 1].ToString("e2");
                // Red stays at 255 and blue at 0, while green falls in equal steps from 255 to 64.
                // With 7 boundaries the step is about 31.8.
                var recValue = Convert.ToByte(Math.Max(Byte.MaxValue, 0 - (i * stepR)));
                var grecValue = Convert.ToByte(Math.Max(64, Byte.MaxValue - (i * stepG)));
                var brecValue = Convert.ToByte(Math.Max(0, 0 - (i * stepB)));

                categoryData.Add(new DataDistributionLevel<double>(i + 2, mini, mini, string.Empty,
                    Color.FromArgb(recValue, grecValue, brecValue), boundaries[i]));
            }

            return categoryData;
        }

        // Three fixed levels for the identification values that both quantification steps write: 0
        // (not identified), 1 (MBR) and 2 (MS/MS).
        private static IEnumerable<DataDistributionLevel<int>> CreateIdLevels()
        {
            // create category data and levels 
            List<DataDistributionLevel<int>> categoryData = new List<DataDistributionLevel<int>>();
            categoryData.Add(new DataDistributionLevel<int>(1, "no", "not identified", string.Empty, Color.FromArgb(0, 64, 0), 1));
            categoryData.Add(new DataDistributionLevel<int>(2, "mbr", "identified by MBR", string.Empty, Color.DarkKhaki, 2));
            categoryData.Add(new DataDistributionLevel<int>(3, "msms", "identified by MS/MS", string.Empty, Color.Turquoise, 3));

            return categoryData;
        }

        /// <summary>
        /// Adds buttons to the entityDataService. Button Value: "WorkflowId;TargetPSMid"
        /// </summary>
        private void AddButtons()
        {
            // Creates indexes for the three tables whose rows get a command column below.
            EntityDataService.CreateIndex<PjFeature>();
            EntityDataService.CreateIndex<PjDecoyFeature>();
            EntityDataService.CreateIndex<PjQuanResult>();
            SendAndLogMessage("Add feature buttons", true);
            // Each button column stores "WorkflowID;Id" per row, and the grid cell control named
            // by the GUID receives that string. Workflow 3 and row 42 give "3;42".
            var commandProperty = PropertyAccessorFactory.CreateDynamicPropertyAccessor<PjFeature, string>(
                new PropertyDescription
                {
                    DisplayName = "Show Spectrum"
                });
            commandProperty.GridDisplayOptions.GridCellControlGuid = "2C84728A-4D52-49A3-9D57-61FBBCF39360";
            commandProperty.GridDisplayOptions.VisiblePosition = 2;
            EntityDataService.RegisterProperties(ProcessingNodeNumber, commandProperty);

            // Only WorkflowID and Id are read, the two values the button string needs.
            var readerSettings =
                ReaderSettings.CreateForProperties(EntityDataService.GetProperty<PjFeature, int>(p => p.WorkflowID).Name,
                    EntityDataService.GetProperty<PjFeature, int>(p => p.Id).Name);

            var entityItems = new EntityPropertyValues<PjFeature>(EntityDataService, commandProperty);

            var reader = EntityDataService.CreateEntityItemReader();
            var iter = reader.ReadAll<PjFeature>(null, null, readerSettings);
            foreach (var item in iter)
            {
                var workflowId = item.WorkflowID;
                var psmId = item.Id;
                var buttonValue = string.Format("{0};{1}", workflowId, psmId);
                entityItems.Add(item, buttonValue);
            }
            // All feature button values are written in one update.
            EntityDataService.UpdateItems(entityItems);

            SendAndLogMessage("Add decoy buttons", true);
            // Decoy features get the same kind of column with a different grid control.
            var commandPropertyDecoy = PropertyAccessorFactory.CreateDynamicPropertyAccessor<PjDecoyFeature, string>(
                new PropertyDescription
                {
                    DisplayName = "Show Spectrum"
                });
            commandPropertyDecoy.GridDisplayOptions.GridCellControlGuid = "2D1E1FB1-7593-494F-B9A8-2942EB3BCB59";
            commandPropertyDecoy.GridDisplayOptions.VisiblePosition = 2;
            EntityDataService.RegisterProperties(ProcessingNodeNumber, commandPropertyDecoy);

            readerSettings =
                ReaderSettings.CreateForProperties(EntityDataService.GetProperty<PjDecoyFeature, int>(p => p.WorkflowID).Name,
                    EntityDataService.GetProperty<PjDecoyFeature, int>(p => p.Id).Name);

            var entityItemsDecoy = new EntityPropertyValues<PjDecoyFeature>(EntityDataService, commandPropertyDecoy);

            reader = EntityDataService.CreateEntityItemReader();
            foreach (var item in reader.ReadAll<PjDecoyFeature>(null, null, readerSettings))
            {
                var workflowId = item.WorkflowID;
                var psmId = item.Id;
                var buttonValue = string.Format("{0};{1}", workflowId, psmId);
                entityItemsDecoy.Add(item, buttonValue);
            }
            EntityDataService.UpdateItems(entityItemsDecoy);

            SendAndLogMessage("Add quanresult buttons", true);
            // Quan results get the same kind of column with their own grid control.
            var commandPropertyQuantification = PropertyAccessorFactory.CreateDynamicPropertyAccessor<PjQuanResult, string>(
                new PropertyDescription
                {
                    DisplayName = "Show Spectrum"
                });
            commandPropertyQuantification.GridDisplayOptions.GridCellControlGuid = "29A165CF-BF94-4D23-AFC8-472C7A9D2397";
            commandPropertyQuantification.GridDisplayOptions.VisiblePosition = 2;
            EntityDataService.RegisterProperties(ProcessingNodeNumber, commandPropertyQuantification);

            readerSettings =
                ReaderSettings.CreateForProperties(EntityDataService.GetProperty<PjQuanResult, int>(p => p.WorkflowID).Name,
                    EntityDataService.GetProperty<PjQuanResult, int>(p => p.Id).Name);

            var entityItemsQuantification = new EntityPropertyValues<PjQuanResult>(EntityDataService, commandPropertyQuantification);

            reader = EntityDataService.CreateEntityItemReader();
            foreach (var item in reader.ReadAll<PjQuanResult>(null, null, readerSettings))
            {
                var workflowId = item.WorkflowID;
                var psmId = item.Id;
                var buttonValue = string.Format("{0};{1}", workflowId, psmId);
                entityItemsQuantification.Add(item, buttonValue);
            }
            EntityDataService.UpdateItems(entityItemsQuantification);


            // Alignment buttons are added only when alignment entities exist; otherwise their
            // absence is logged.
            if (EntityDataService.ContainsEntity<PjAlignment>())
            {
                SendAndLogMessage("Add Alignment buttons", true);
                var commandPropertyPjAlignment = PropertyAccessorFactory.CreateDynamicPropertyAccessor<PjAlignment, string>(
                        new PropertyDescription
                        {
                            DisplayName = "Show Alignment"
                        });
                commandPropertyPjAlignment.GridDisplayOptions.GridCellControlGuid = "C1A2C43D-0769-40B3-8E11-F41A66AD60BC";
                // Placed at position 1 rather than 2, unlike the other button columns.
                commandPropertyPjAlignment.GridDisplayOptions.VisiblePosition = 1;
                EntityDataService.RegisterProperties(ProcessingNodeNumber, commandPropertyPjAlignment);

                readerSettings =
                    ReaderSettings.CreateForProperties(EntityDataService.GetProperty<PjAlignment, int>(p => p.WorkflowID).Name,
                        EntityDataService.GetProperty<PjAlignment, int>(p => p.Id).Name);

                var entityItemsPjAlignment = new EntityPropertyValues<PjAlignment>(EntityDataService, commandPropertyPjAlignment);

                reader = EntityDataService.CreateEntityItemReader();
                foreach (var item in reader.ReadAll<PjAlignment>(null, null, readerSettings))
                {
                    var workflowId = item.WorkflowID;
                    var psmId = item.Id;
                    var buttonValue = string.Format("{0};{1}", workflowId, psmId);
                    entityItemsPjAlignment.Add(item, buttonValue);
                }
                EntityDataService.UpdateItems(entityItemsPjAlignment);
            }
            else
            {
                SendAndLogMessage("No Alignment found - no buttons added", true);
            }
        }
        #endregion
    }
}
