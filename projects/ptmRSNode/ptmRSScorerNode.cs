/*
 * Runs PTM site localization as a sub node behind a search node. When the parent finishes, it
 * finds the node that produced the PSMs, works out which variable modifications to score, and
 * passes this node, as an IDataConection, to an AnyPTMProcessor. GetNewDataPackage, exposed
 * through that interface, reads query items, filtered peptides and peak lists from the workflow
 * store and turns them into isoform-group packages. Results come back through SaveOutput, which
 * buffers them and writes per-peptide custom data columns. A static event lets one instance run at
 * a time, and the per-run m_PDDatabaseSingleBarrier makes package reads, result writes and queued
 * log messages take turns. RescorePTMSites must set the reader services, modification state, queue
 * and barrier before the processor starts, because the package and save paths read them.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;


using GARSANO.ptmRS;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Exceptions;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Utilities;

using AminoAcidModification = GARSANO.ptmRS.AminoAcidModification;
using AminoAcidSequence = GARSANO.ptmRS.AminoAcidSequence;
using PeptideSpectrumMatch = GARSANO.ptmRS.PeptideSpectrumMatch;
using Peak = GARSANO.ptmRS.Peak;
using SpectrumType = GARSANO.ptmRS.SpectrumType;
using PTMSiteScorerGuidManagment = GARSANO.ptmRSNode.PTMSiteScorerGuids;



namespace GARSANO.ptmRSNode
{
    // Registers the class as a processing node that may only run as a sub node. It takes PSMs
    // marked as validated on its Input point and declares PSMs scored with a site localization
    // probability as outgoing data. The scores themselves are written as custom data fields by the
    // SaveOutput methods, not returned from a method.
    [ProcessingNode("E1ABC648-4BD0-4BBA-B7CA-D7C843C70D75", Category = "PTM Analysis",
     DisplayName = "GARSANO-ptmRS", Description = "Optimized high-sensitivity phospho-site localization tool determining individual site probabilities.",
     MainVersion = 2, MinorVersion = 0)]
    [ProcessingNodeAppearance(ImageSmallSource = "garsano_16x16.png", ImageLargeSource = "garsano_32x32.png")]
    [ConnectionPointDataContract("Input",
                               @"http://thermo.magellan.com/owl/DataTypes/Psms",
                               DataTypeAttributes = new[] { @"http://thermo.magellan.com/owl/DataTypes/Validated" })]
    [ConnectionPointDataContract("OutgoingIdentifications", @"http://thermo.magellan.com/owl/DataTypes/Psms",
        DataTypeAttributes = new[] { @"http://thermo.magellan.com/owl/DataTypes/ScoredWithSiteLocalizationProbability" })]
    [LegalInformation(LicenseType = StandardLicenseTypes.ClosedSource, LegalNotice =
    "Doe J. et al., J. Proteome Res. 2011, 10, 5354-62\r\n" +
    "\r\n" +
    "The ptmRS node has been developed, optimized and validated by:\r\n" +
    "\r\n" +
    "Jane Doe*, John Roe*, Alex Poe§, Sam Moe§, Chris Loe#, Pat Hoe#, Kim Zoe#, Lee Foe*\r\n" +
    "\r\n" +
    "* Example Research Institute (GARSANO), Example City, EXAMPLELAND\r\n" +
    "§ Example Laboratory, Example University, Example City, EXAMPLELAND\r\n" +
    "# Example Instruments GmbH, Example Town, EXAMPLELAND\r\n" +
    "\r\n" +
    "Research in the Example Facility has been financially supported by the Example Research Institute (GARSANO), the Example Institute of Biotechnology (EIB) and the Example Proteomics Platform (EPP) within the Example Genome Program EGP.\r\n")]
    [ProcessingNodeConstraints(UsageConstraint = UsageConstraint.OnlyAsSubNode)]
    public class ptmRSScorerNode : ProcessingNode, IDisposable, IDataConection
    {

        #region Properties

        // XML text that RescorePTMSites parses with DTD processing prohibited and no resolver,
        // then passes to AnyPTMProcessor. Its default is DefaultModificationConfiguration.
        // Malformed text makes XDocument.Load throw, and the run then ends through the error path
        // of OnParentNodeFinished.
        [MultilineStringParameter(Category = "General",
        DisplayName = "Modification configuration",
        Description = "Additional modification configuration can be performed (diagnostic ions, neutral losses, targets, fragment ion types)",
        FileExtension = ".xml", FileExtensionDescription = ".xml File", DefaultValue = DefaultModificationConfiguration,
        EditorGuid = "6ED9DDD9-6372-4ED8-99B5-7EE61C3BE57C", EditorReadOnly = false, IsConfig = true, IsHidden = true)]
        public MultilineStringParameter ModificationConfigurations;


        #region Scoring Parameters

        // When true, GetScoredModifications and InitializeModification keep only modifications
        // whose mass delta lies within 0.0001 of the phospho constant, average or monoisotopic
        // depending on useAverageMass. The buffered writer then uses SavePhosphoRSOutput instead
        // of SaveOutput(List, IProcessingNode).
        [BooleanParameter(Category = "1. Scoring", DisplayName = "PhosphoRS Mode",
                    Description = "If this parameter is set to 'true' then ptmRS will localize only phosphorylation sites while the positions of all other PTMs are based on the search engine's identification. 'False' would indicate that all variable modifications will be localized in parallel.",
                    DefaultValue = "False", IsAdvanced = false, Position = 2)]
        public BooleanParameter PhosphoRSMode;

        // Passed unchanged to the AnyPTMProcessor constructor; nothing else in this class reads
        // it.
        [BooleanParameter(Category = "1. Scoring", DisplayName = "Use Diagnostic Ions",
                    Description = "If this parameter is set to 'true' then ptmRS will use diagnostic ions to rule out potential isoforms and therefore limit the search space. 'False' disables this feature. The diagnostic ions can be defined in the specified xml file.",
                    DefaultValue = "True", IsAdvanced = false, Position = 3)]
        public BooleanParameter UseDiagnosticIons;

        // Read by GetMassTolerance. When true, the search node's fragment tolerance parameter
        // replaces FragmentTolerance. When false, or when the search node has no such parameter,
        // FragmentTolerance stays in effect.
        [BooleanParameter(Category = "1. Scoring", DisplayName = "Use Fragment Mass Tolerance of Search Node",
                    Description = "Use the fragment mass tolerance set in the search node for matching fragment ion peaks.",
                    DefaultValue = "True", IsAdvanced = true, Position = 4)]
        public BooleanParameter UseDefaultTolerance;


        // Fallback fragment tolerance. GetMassTolerance converts it with GetToleranceInU(1000),
        // the same conversion applied to the search node's value, so the processor and the log
        // line always get one number in one unit.
        [MassToleranceParameter(Category = "1. Scoring", DisplayName = "Fragment Mass Tolerance",
                    Description = "The mass tolerance used for matching fragment ion peaks. " +
                    "\r\nNote: The set mass tolerance will only be used, when the 'Use Fragment Mass Tolerance of Search Node' parameter is set to false.",
                    Subset = "Da|mmu", DefaultValue = "0.5 Da", MinimumValue = "0.0001 Da", MaximumValue = "1.0 Da",
                    IntendedPurpose = ParameterPurpose.FragmentMassTolerance, IsAdvanced = true, Position = 5)]
        public MassToleranceParameter FragmentTolerance;

        // RescorePTMSites turns the selected ThreeStateSelection member into the ThreeStateEnum
        // member of the same name before handing it to the processor. Both enums must therefore
        // share member names, or Enum.Parse throws.
        [EnumParameter(Category = "1. Scoring", UnderlyingType = typeof(ThreeStateSelection), DefaultValue = "Automatic",
            DisplayName = "Consider neutral loss peaks for CID, HCD and EThcD",
            Description = "Determines whether neutral loss peaks are considered for scoring when analyzing CID, HCD and EThcD data. By default, b and y neutral loss peaks are scored for HCD and EThcD but not for CID spectra because their inclusion " +
                            "has lead to a decrease in specificity of phospho-site localization. For ETD and ECD spectra neutral loss peaks are never scored.",
            IsAdvanced = true, IsMultiSelect = false, Position = 6)]
        public EnumParameter ScoreNLPeaksToo;

        // Passed to the processor unchanged. RescorePTMSites logs it only when it differs from -2,
        // with a separate wording for -1.
        [IntegerParameter(Category = "1. Scoring", DisplayName = "Random seed",
                            Description = "To limit the influence of the isoform order during peak depth optimization the order can be randomly shuffled. A seed defines the starting point for the random number generator." +
                            "A positive value defines the seed (deterministic process with shuffeling)," +
                            "A value of '-1' indicates that the seed is choosen randomly (true random process). " +
                            "A value of '-2' indicates that no shuffeling is performed (default).",
                    DefaultValue = "-2", MinimumValue = "-2", MaximumValue = "", IsAdvanced = false, IsConfig = true, IsHidden = true, Position = 8)]
        public IntegerParameter RandomSeed;

        // Passed to the processor as its maximum peak depth; the attribute sets a lower bound of
        // 3.
        [IntegerParameter(Category = "1. Scoring", DisplayName = "Maximum Peak Depth",
                    Description = "Specifies the maximal peak depth, changing this value has an impact on the sensitivity.",
                    DefaultValue = "8", MinimumValue = "3", MaximumValue = "", IsAdvanced = true, Position = 9)]
        public IntegerParameter MaxPeakDepth;

        // Copied onto m_ptmRS.UseMassAccuracyCorrection right after the processor is built, and
        // logged as a non-default setting when true.
        [BooleanParameter(Category = "1. Scoring", DisplayName = "Use a mass accuracy correction",
                    Description = "Use mass accuracy correction to correct the non-uniform fragment ion mass distribution. False indicates that no correction is used.",
                    DefaultValue = "False", IsAdvanced = true, Position = 10)]
        public BooleanParameter UseMassAccuracyCorrection;

        #endregion

        #region Performance parameters

        // Passed to the processor. RescorePTMSites logs 0 as an unlimited number of isoforms per
        // peptide.
        [IntegerParameter(Category = "2. Performance", DisplayName = "Maximum Number of Position Isoforms",
                    Description = "Specifies the highest number of position isoforms per peptide. Peptides that exceed this cutoff will not be analyzed by ptmRS. A value of '0' indicates that there should be no limitation." +
                                    "\nPlease note that this parameter dramatically influences the run-time of ptmRS.",
                    DefaultValue = "500", MinimumValue = "0", IsAdvanced = true, Position = 11)]
        public IntegerParameter MaxIsoformCount;

        // Used in two places: it is passed to the processor, and GetNewDataPackage checks it.
        // There, an isoform group whose first sequence has more NL-allowing modification pairs
        // than this value is sent as a skipped item with a reason text instead of as a PSM. A
        // value of 0 turns that check off.
        [IntegerParameter(Category = "2. Performance", DisplayName = "Maximum PTMs per peptide",
                    Description = "Specifies the highest number of PTMs per peptide that may undergo any neutral molecular loss upon fragmentation. Peptides having more such modifications will not be analyzed by ptmRS. A value of '0' indicates that there should be no limitation." +
                                    "\nPlease note that this parameter dramatically influences the run-time of ptmRS.",
                    DefaultValue = "10", MinimumValue = "0", IsAdvanced = true, Position = 12)]
        public IntegerParameter MaxPTMCount;


        // GetFilteredPeptideItems drops peptides whose search engine rank is greater than this
        // value. With the default of 5, rank 5 is kept and rank 6 is dropped.
        [IntegerParameter(Category = "2. Performance", DisplayName = "Maximum Search Engine Rank",
                    Description = "Specifies the highest search engine rank of a peptide to be considered for site localization.",
                    DefaultValue = "5", MinimumValue = "1", MaximumValue = "", IsAdvanced = false, IsConfig = true, IsHidden = true, Position = 13)]
        public IntegerParameter MaximalPeptideRank;

        // GetFilteredPeptideItems keeps a peptide only if its main score is strictly greater than
        // this value, so with the default of 0 a peptide scoring exactly 0 is dropped.
        [DoubleParameter(Category = "2. Performance", DisplayName = "Minimum Main Score",
                    Description = "Specifies the minimal main score of a peptide to be considered for site localization. (0 .. search all peptides)",
                    DefaultValue = "0", MinimumValue = "0", IsAdvanced = false, IsConfig = true, IsHidden = true, Position = 14)]
        public DoubleParameter MinimalMainScore;

        // Passed as the last argument of the AnyPTMProcessor constructor.
        [IntegerParameter(Category = "2. Performance", DisplayName = "Maximum number of threads",
                    Description = "Specifies the maximal number of threads used for scoring. (0 .. dynamically adapted to the number of cores)",
                    DefaultValue = "0", MinimumValue = "0", IsAdvanced = false, IsConfig = true, IsHidden = true, Position = 15)]
        public IntegerParameter MaximalNumberOfThreads;
        #endregion

        #endregion

        #region Fields and Constants

        //special treatment of ambiguity due to id parameter names
        public static string ID_DELIMITER = ":";

        /// <summary>
        /// Contains the information about the scored modification: Target (one letter) and the appropriate neutral losses.
        /// This dictionary contains only modifications that could have possibligy a NL.
        /// </summary>
        internal struct ptmModificationParameter
        {
            //list with currently supported modification types
            /// <summary>
            /// Represents the target (residue) of a modification
            /// </summary>
            public List<char> targetOneLetter;
            /// <summary>
            /// Represents the list of targets that have possible neutral losses
            /// </summary>
            public List<AminoAcidModificationTarget> NeutralLosses;

            /// <summary>
            /// Keeps the given residue list by reference and collects only those modification
            /// targets whose residue is in the list and that carry at least one neutral loss with a
            /// positive monoisotopic mass. Example: targets S, T and Y, with losses only on S and
            /// T, and the list {S, Y} leave just the S target.
            /// </summary>
            public ptmModificationParameter(AminoAcidModificationDO modification, List<char> targetOneLetter)
            {
                this.targetOneLetter = targetOneLetter;
                this.NeutralLosses = modification.ModificationTargets.Where(w => targetOneLetter.Contains(w.AminoAcid.OneLetterCode) && w.NeutralLosses.Any(v => v.MonoisotopicMass > 0)).ToList();

                // An empty selection is stored as null, not as an empty list, so callers must test
                // NeutralLosses for null.
                if (this.NeutralLosses.Count <= 0)
                    this.NeutralLosses = null;
            }


            /// <summary>
            /// Makes the same selection as the list constructor, but for one residue. A null
            /// modification throws here, whereas CombineModification ignores one.
            /// </summary>
            public ptmModificationParameter(AminoAcidModificationDO modification, char targetOneLetter)
            {
                if (modification == null)
                    throw new ArgumentNullException("Modification is null");

                // A one-item list is created so that CombineModification can later append more
                // residues to it.
                this.targetOneLetter = new List<char>(1) { targetOneLetter };

                this.NeutralLosses = modification.ModificationTargets.Where(w => targetOneLetter == w.AminoAcid.OneLetterCode && w.NeutralLosses.Any(v => v.MonoisotopicMass > 0)).ToList();

                if (this.NeutralLosses.Count <= 0)
                    this.NeutralLosses = null;
            }

            /// <summary>
            /// Will include/add target information and neutral loss information to the existing object
            /// </summary>
            /// <param name="modification">The modification that will be checked for target and NLs</param>
            /// <param name="targetOneLetter">The targeted amino acid</param>
            public void CombineModification(AminoAcidModificationDO modification, char targetOneLetter)
            {
                // A null modification leaves the struct unchanged.
                if (modification == null)
                    return;

                // A default-constructed struct has a null residue list, so a list is created
                // before appending.
                if (this.targetOneLetter == null)
                    this.targetOneLetter = new List<char>(1);

                // The residue is appended even if it is already present, so repeated calls can
                // leave duplicates. Because this is a struct, a call on a copy, such as a value
                // read out of a dictionary, changes only that copy's fields. Appending to a list
                // that already exists is still seen by every copy sharing it.
                this.targetOneLetter.Add(targetOneLetter);


                // Unlike the constructors, this takes neutral-loss targets from every target of
                // the modification, not only those whose residue is in targetOneLetter.
                List<AminoAcidModificationTarget> curNLs = modification.ModificationTargets.Where(w => w.NeutralLosses.Any(v => v.MonoisotopicMass > 0)).ToList();

                if (curNLs != null && curNLs.Count > 0)
                {
                    if (this.NeutralLosses != null)
                    {
                        // Old and new targets are concatenated, and Distinct removes repeats using
                        // the default equality of AminoAcidModificationTarget.
                        this.NeutralLosses = this.NeutralLosses.Concat(curNLs).Distinct().ToList();
                    }
                    else
                        this.NeutralLosses = curNLs;
                }
            }

            /// <summary>
            /// Builds a one-line description such as "Target: S,T; Neutral losses: …". A dash
            /// stands for a missing or empty list, and neutral losses are flattened across all
            /// targets.
            /// </summary>
            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();
                builder.Append("Target: ");

                if (this.targetOneLetter == null || this.targetOneLetter.Count <= 0)
                    builder.Append("-");
                else
                    builder.Append(string.Join(",", this.targetOneLetter.Select(w => w.ToString())));

                builder.Append("; Neutral losses: ");
                if (this.NeutralLosses == null || this.NeutralLosses.Count <= 0)
                    builder.Append("-");
                else
                    builder.Append(string.Join(",", this.NeutralLosses.SelectMany(w => w.NeutralLosses.Select(v => v.ToString()))));

                return builder.ToString();
            }
        }

        #region Temporary fields

        /// <summary>
        /// Contains all modifications that could possibly have a neutral loss, the keys are scored modifications (residue + calculated mass shift)
        /// </summary>
        private Dictionary<AminoAcidModificationDO, ptmModificationParameter> m_scoredModification;
        // Modifications in the processor's own type, built by InitializeModification and passed to
        // the AnyPTMProcessor constructor. In PhosphoRS mode, each entry ends up with one merged
        // neutral loss per target residue.
        private List<AminoAcidModification> ptmAminoAcidModification;
        // Pairs of modification ID and allowed residues, used as the peptide filter in
        // GetFilteredPeptideItems. The residue lists are the same list objects held in
        // m_scoredModification and allModifications. Residues that AddModifications appends while
        // a package is built therefore also widen this filter for later packages.
        private List<Tuple<int, List<char>>> scoredPTMModID;
        // Residues seen for each modification. AddModifications adds modifications and residues
        // not yet present, and rebuilds the matching entry of ptmAAModifications when it does.
        private Dictionary<AminoAcidModificationDO, List<char>> allModifications;
        // Maps each search engine modification to its converted form.
        // PhosphoRSTypeConverter.GetPtmScoreModification fills it, GetPtmScorePeptideSequence
        // reads it, and AddModifications replaces entries when new residues appear.
        private Dictionary<AminoAcidModificationDO, AminoAcidModification> ptmAAModifications;
        #endregion

        // The search node whose PSMs are scored. It is set in OnParentNodeFinished and passed as
        // the target node when buffered results are written.
        private IProcessingNode m_SearchNode;
        // Per-run event, created signalled in RescorePTMSites. Each holder calls WaitOne and
        // releases it with Set in a finally block, so the package reads, result writes and queued
        // log messages that use it run one at a time. It stays null until RescorePTMSites passes
        // its early returns, so GetNewDataPackage and the buffered writer must not run before
        // that.
        private AutoResetEvent m_PDDatabaseSingleBarrier;
        // Static and created signalled, so it is shared by every instance in the process. The
        // first OnParentNodeFinished takes it, and later ones block until its finally block calls
        // Set.
        private static AutoResetEvent m_SingleBarrierJustOneInstance = new AutoResetEvent(true);
        // Started at the top of RescorePTMSites and stopped in its finally block, so the total
        // time is logged after early returns and exceptions as well.
        private Stopwatch stopWatchTotalTime;

        // File version read from the node assembly, or "ERROR" when reading fails.
        private string m_NodeVersion;
        // Created in RescorePTMSites. Its EquivalentModificationMap is read while grouping
        // isoforms, mapping modifications and naming site probability columns, and Dispose
        // disposes it.
        private AnyPTMProcessor m_ptmRS;
        // File version of the scoring library assembly. It appears in the start and scoring log
        // lines, and is "ERROR" when it cannot be read.
        private string m_ptmRSVersion;
        // Makes the cleanup in Dispose(bool) run only once.
        private bool disposed = false;


        #endregion
        #region Overrides of ProcessingNode

        // Called once the parent has delivered all results. It waits for any other running
        // instance, logs versions, finds the node that produced the PSMs and runs RescorePTMSites
        // for it. Every catch cancels m_searchCancel before rethrowing, and the finally block
        // releases the static barrier whatever happened.
        public override void OnParentNodeFinished(IProcessingNode sender, ResultsArguments eventArgs)
        {
            try
            {
                // WaitOne(0) tries the static barrier without blocking. Only when another instance
                // holds it is a message logged before the blocking wait.
                if (!m_SingleBarrierJustOneInstance.WaitOne(0))
                {
                    SendAndLogMessage("Waiting finish of other ptmRS instance", true);
                    m_SingleBarrierJustOneInstance.WaitOne();
                }




                WriteLogMessage(MessageLevel.Info, string.Format("({0}-{1}) All results received.",
                                                   WorkflowID, ProcessingNodeNumber));

                //get version of node
                try
                {
                    // Versions come from assembly files in the application base directory. Any
                    // failure, such as a missing file, sets both versions to "ERROR" instead of
                    // stopping the run.
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GARSANO.ptmRSNode.dll"));
                    m_NodeVersion = fileVersionInfo.FileVersion;

                    fileVersionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GARSANO.ptmRS.dll"));
                    m_ptmRSVersion = fileVersionInfo.FileVersion;
                }
                catch (Exception)
                {
                    m_NodeVersion = "ERROR";
                    m_ptmRSVersion = "ERROR";
                }

                SendAndLogMessage(string.Format("Starting {0} node {1}.{2}, {0} {3} - based on phosphoRS3 Doe J. et al., J. Proteome Res. 2011, 10, 5354-62",
                                    DisplayName, this.ProcessingNodeInfo.MainVersion, this.ProcessingNodeInfo.MinorVersion, m_ptmRSVersion), true);
                SendAndLogMessage(string.Format("More nodes and documentations can be found here {0}.", @"http://nodes.example/?goto=pd-nodes"), true);

                #region post processing

                // GetNewDataPackage skips this many query items on each call, so the count must
                // start at zero for every run.
                m_massPeakQueryItemsPacked = 0;

                // The workflow is stored for the reader services used later by RescorePTMSites and
                // GetNewDataPackage.
                m_workflow = ProcessingServices.CurrentWorkflow.GetWorkflow();
                IProcessingNode tmpProcessingNode = sender;
                ProcessingNodeInfo tmpProcessingNodeInfo = sender.ProcessingNodeInfo;

                // When the sender does not itself generate PSMs, the node that created the results
                // is taken from SingleResultsArguments instead.
                if (!IsSearchNode(tmpProcessingNodeInfo) && eventArgs is SingleResultsArguments)
                {
                    tmpProcessingNode = ((SingleResultsArguments)(eventArgs)).ResultsOriginNode;
                    tmpProcessingNodeInfo = ((SingleResultsArguments)(eventArgs)).ResultsOriginNode.ProcessingNodeInfo;
                }


                // A node is scored only if one of its generated data contracts matches the PSM
                // data type. Otherwise a warning is logged and no column is written.
                if (IsSearchNode(tmpProcessingNodeInfo))
                {
                    // Results from one search engine, recognised by a case-insensitive substring
                    // of the node's display name, are skipped with a warning.
                    if (tmpProcessingNodeInfo.DisplayName.Contains("Byonic", StringComparison.CurrentCultureIgnoreCase))
                    {
                        SendAndLogWarningMessage("ptmRS will not perform calculations on identifications from the Byonic search engine, as ptmRS was not tested with that.", true);
                    }
                    else
                    {
                        // Both the node and its info are kept. The readers need the info, and the
                        // save methods need the node's processing number.
                        m_SearchNode = tmpProcessingNode;
                        m_searchNodeInfo = tmpProcessingNodeInfo;
                        RescorePTMSites(m_SearchNode);
                    }
                }
                else
                {
                    SendAndLogWarningMessage("Site localization isn't performed, because search node cannot be identified!", true);
                }


                #endregion



            }
            catch (OperationCanceledException)
            {
                // Cancelling the shared token source signals the processor, which received the
                // source in its constructor, and ends the wait on the progress task before the
                // exception propagates.
                m_searchCancel.Cancel();
                throw;
            }
            catch (ThreadAbortException e)
            {
                // Same cancellation as above, plus an error message with the exception text.
                m_searchCancel.Cancel();
                SendAndLogErrorMessage("Exception raised: {0}", e.Message);
                throw;
            }
            catch (MagellanProcessingException e)
            {
                // Processing exceptions are logged with their message only, without a stack trace.
                m_searchCancel.Cancel();
                WriteLogMessage(MessageLevel.Error, e.Message);
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception is logged with its message and stack trace before being
                // rethrown.
                m_searchCancel.Cancel();
                SendAndLogErrorMessage(string.Format("Annotation of peptides failed, because the following exception is raised: {0} \n {1}", exception.Message, exception.StackTrace), MessageLevel.Error);
                throw;
            }
            finally
            {
                // Runs after success, an early return or an exception alike, so a failed instance
                // does not leave the next one waiting.
                m_SingleBarrierJustOneInstance.Set();
            }
        }

        #endregion

        #region Implementation of IDataConection

        #region Fields

        // Queue of progress and log messages. RescorePTMSites creates it, its progress task drains
        // it, and it is exposed through IDataConection.GetProgressMessageQueue. It is null before
        // a run starts and after Dispose.
        private BlockingCollection<progressMessage> m_progressMessageQueue = null;
        #endregion



        // Explicit interface implementation that forwards to the protected method, so a caller
        // holding only IDataConection can reach the queue.
        BlockingCollection<progressMessage> IDataConection.GetProgressMessageQueue()
        {
            return this.GetProgressMessageQueue();
        }

        protected BlockingCollection<progressMessage> GetProgressMessageQueue()
        {
            return m_progressMessageQueue;
        }


        // Builds the next package of up to desiredPackageSize spectra, or returns null when no
        // remaining query item yields a scored peptide. Each call reruns the query and skips the
        // m_massPeakQueryItemsPacked items already consumed, so that counter is the only cursor
        // between calls. Calls must therefore not overlap; holding the barrier for the whole body
        // prevents that and also keeps reads apart from result writes.
        protected List<List<SpectraPackageItem>> GetNewDataPackage(int desiredPackageSize, out int numberOfSpectraPacked, out int numberOfPeptidesPacked)
        {
            IEnumerator<MassPeakQueryItem> massPeakQueryItemEnumerator = null;
            IPeptideItemReader peptideItemReader = null;

            try
            {
                // Held until the finally block, which releases it on every return and exception
                // path.
                m_PDDatabaseSingleBarrier.WaitOne();

                // The out parameters must be assigned on every path, including the early null
                // returns below.
                numberOfSpectraPacked = 0;
                numberOfPeptidesPacked = 0;

                //Get the next package from the database
                massPeakQueryItemEnumerator = m_massPeakReaderService.ReadMassPeakQueryItemsForSearchNodes(m_workflow, new List<ProcessingNodeInfo> { m_searchNodeInfo },
                                                                                                                IdentificationTarget.PSM, SequenceOrigin.Unique).Skip(m_massPeakQueryItemsPacked).GetEnumerator();

                // A fresh peptide reader is opened per call and disposed in the finally block.
                peptideItemReader = m_peptideReaderService.GetPeptideItemReader(m_workflow, m_searchNodeInfo);

                // An enumerator that is already exhausted at the start means earlier calls
                // consumed every query item.
                if (!massPeakQueryItemEnumerator.MoveNext())
                {
                    //No more data available
                    return null;
                }

                var retrievedPeptideItems = new List<PeptideItem>();
                var retrievedMassPeakQueryItems = new List<MassPeakQueryItem>(desiredPackageSize);
                var massPeakIdPeptideItemMap = new Dictionary<MassPeakQueryItem, List<PeptideItem>>(desiredPackageSize);



                do
                {
                    MassPeakQueryItem massPeakQueryItem = massPeakQueryItemEnumerator.Current;
                    // The cursor advances for every item read, including items whose peptides are
                    // all filtered out, so those items are not read again on the next call.
                    m_massPeakQueryItemsPacked++;


                    //Read PeptideItems from database
                    retrievedPeptideItems = GetFilteredPeptideItems(peptideItemReader.ReadPeptideItems(massPeakQueryItem), scoredPTMModID);

                    // Only items with at least one scored peptide join the package and count as
                    // packed spectra.
                    if (retrievedPeptideItems.Count > 0)
                    {
                        numberOfSpectraPacked++;
                        numberOfPeptidesPacked += retrievedPeptideItems.Count;
                        retrievedMassPeakQueryItems.Add(massPeakQueryItem);
                        massPeakIdPeptideItemMap.Add(massPeakQueryItem, retrievedPeptideItems);

                        // The size limit counts spectra, not peptides. Example: with a desired
                        // size of 3 and items A (2 peptides), B (none), C (1) and D (1), the loop
                        // stops after D. The cursor then moves by 4, and 3 spectra with 4 peptides
                        // are packed.
                        if (massPeakIdPeptideItemMap.Count >= desiredPackageSize)
                        {
                            //go out of the loop as the desired package size is now reached.
                            break;
                        }
                    }



                }
                while (massPeakQueryItemEnumerator.MoveNext());

                // The map can be empty here only if the enumerator ran out, because the loop
                // breaks only right after an item was added. Returning null then tells the caller
                // that no data is left.
                if (massPeakIdPeptideItemMap.Count <= 0)
                {
                    return null;
                }


                // Peak lists for every spectrum in the package are read in a single call.
                List<int> curSpectrumIDs = massPeakIdPeptideItemMap.Select(item => item.Key.SpectrumID).ToList();
                Dictionary<int, List<Peak>> dictPeaks = new Dictionary<int, List<Peak>>(curSpectrumIDs.Count);
                // Centroids are converted to the processor's Peak type. Dictionary.Add throws if
                // the same spectrum ID comes back twice.
                foreach (MassSpectrum spectrum
                    in ProcessingServices.SpectrumProcessingService.ReadSpectraForSpectrumIDs(this, curSpectrumIDs))
                {
                    List<Peak> peakList = new List<Peak>();
                    foreach (MassCentroid peakCentroid in spectrum.PeakCentroids)
                    {
                        peakList.Add(new Peak(peakCentroid.Position, peakCentroid.Intensity));
                    }
                    dictPeaks.Add(spectrum.Header.SpectrumID, peakList);
                }




                //Convert the PeptideItems / MassPeakQueryItem to the ptmRS format (SpectraPackageItem)
                List<List<SpectraPackageItem>> packageItems = new List<List<SpectraPackageItem>>(retrievedMassPeakQueryItems.Count);
                // Produces one list of package items per retained query item, in read order, so
                // packageItems ends up with one entry per spectrum.
                foreach (MassPeakQueryItem massPeakQueryItem in retrievedMassPeakQueryItems)
                {
                    List<Peak> peakList = null;



                    // Activation types are mapped to the processor's spectrum type per query item,
                    // because spectra in one package can differ in fragmentation.
                    SpectrumType specType = PhosphoRSTypeConverter.ParseType(massPeakQueryItem.ActivationTypes);
                    // Every retained query item was added to the map above, so a miss here means
                    // inconsistent keys and aborts the package.
                    if (!massPeakIdPeptideItemMap.TryGetValue(massPeakQueryItem, out retrievedPeptideItems))
                        throw new ArgumentException("Failed to find a a massPeakQueryItem in Library");

                    // A spectrum with no peak list read back stops the run with a processing
                    // exception that names the spectrum ID.
                    if (!dictPeaks.TryGetValue(massPeakQueryItem.SpectrumID, out peakList))
                    {
                        throw new MagellanProcessingException(string.Format("Failed to retrieve peak list for mass peak {0}!", massPeakQueryItem.SpectrumID));
                    }



                    List<SpectraPackageItem> spectraPackageItemList = new List<SpectraPackageItem>(retrievedPeptideItems.Count);
                    // LINQ defers the Select, so AddModifications runs for each peptide only when
                    // GetIsoformPeptideGroups enumerates the sequence. Residues first seen on that
                    // peptide are thereby registered in ptmAAModifications before its sequence is
                    // converted. Peptides the converter returns as null are dropped.
                    IEnumerable<AminoAcidSequence> aaSeqList = retrievedPeptideItems.Select(pep =>
                    {
                        AddModifications(pep, allModifications, ptmAAModifications);
                        return PhosphoRSTypeConverter.GetPtmScorePeptideSequence(pep, m_ptmRS.EquivalentModificationMap, ptmAAModifications);
                    }).Where(p => p != null);

                    // Peptides that are position isoforms of each other are grouped. One PSM is
                    // built per group, and its result can be mapped back to every peptide ID in
                    // the group.
                    foreach (List<AminoAcidSequence> aaGroup in m_ptmRS.EquivalentModificationMap.GetIsoformPeptideGroups(aaSeqList))
                    {
                        // The first sequence stands for the whole group, both in the NL-allowing
                        // modification count and in the PSM itself.
                        AminoAcidSequence tmpseq = aaGroup.First();
                        // Example: with MaxPTMCount set to 2, a group whose first sequence yields
                        // 3 pairs from GetModificationAASeqPosPairs(true) is skipped, while a
                        // MaxPTMCount of 0 accepts any count.
                        if (tmpseq.GetModificationAASeqPosPairs(true).Count <= this.MaxPTMCount.Value ||
                            MaxPTMCount.Value == 0)
                        {
                            PeptideSpectrumMatch psm = new PeptideSpectrumMatch(massPeakQueryItem.SpectrumID, specType,
                                                                                (int)massPeakQueryItem.Charge,
                                                                                massPeakQueryItem.MassOverCharge,
                                                                                peakList.ToArray(), tmpseq);
                            // Each member's own modification positions are stored with its peptide
                            // ID, so the group's result can be written per peptide.
                            List<SpectraPackageItem.ptmModificationPosition> ptmModificationMaps = new List<SpectraPackageItem.ptmModificationPosition>(aaGroup.Count());
                            foreach (AminoAcidSequence tmpaaseq in aaGroup)
                            {
                                ptmModificationMaps.Add(new SpectraPackageItem.ptmModificationPosition()
                                                            {
                                                                PeptideID = tmpaaseq.ID,
                                                                ModificationMap = tmpaaseq.GetModificationAASeqPosPairs(false)
                                                            });
                            }
                            // The second argument is the group's share of the spectrum's filtered
                            // peptides: a group of 2 out of 4 retrieved peptides gives 0.5. The
                            // denominator also counts peptides the converter dropped, so the
                            // shares of one spectrum can add up to less than 1.
                            spectraPackageItemList.Add(new SpectraPackageItem(psm, aaGroup.Count / (double)retrievedPeptideItems.Count, ptmModificationMaps));
                        }
                        else
                        {
                            List<int> retrievedPeptideItemIDs = new List<int>();
                            retrievedPeptideItemIDs = aaGroup.Select(w => w.ID).ToList();

                            // Groups over the limit are still sent, with all their peptide IDs,
                            // the reason text and -1 for both numbers, so they stay in the package
                            // instead of vanishing.
                            spectraPackageItemList.Add(new SpectraPackageItem(retrievedPeptideItemIDs, aaGroup.Count / (double)retrievedPeptideItems.Count, "Too many NL-allowing PTMs", -1, -1));
                        }
                    }

                    // Capacity was reserved for every peptide, but grouping merges peptides into
                    // fewer items, so the excess is trimmed.
                    spectraPackageItemList.TrimExcess();
                    packageItems.Add(spectraPackageItemList);
                }

                packageItems.TrimExcess();



                // Running totals across calls; RescorePTMSites resets them to zero before the
                // processor starts.
                totalNumberOfSpectraPacked += numberOfSpectraPacked;
                totalNumberOfPeptidesPacked += numberOfPeptidesPacked;
                //send back the prepared data contract
                if (packageItems.Count <= 0)
                    return null;

                return packageItems;
            }
            catch
            {
                throw;
            }
            finally
            {
                // The enumerator and the peptide reader are disposed on every path before the
                // barrier is released, so no reader stays open while results are written.
                if (massPeakQueryItemEnumerator != null)
                {
                    massPeakQueryItemEnumerator.Dispose();
                    massPeakQueryItemEnumerator = null;
                }

                if (peptideItemReader != null)
                {
                    peptideItemReader.Dispose();
                    peptideItemReader = null;
                }
                m_PDDatabaseSingleBarrier.Set();
            }
        }


        // Explicit interface form of the method above, through which an IDataConection holder
        // requests packages.
        List<List<SpectraPackageItem>> IDataConection.GetNewDataPackage(int desiredPackageSize, out int numberOfSpectraPacked, out int numberOfPeptidesPacked)
        {
            return GetNewDataPackage(desiredPackageSize, out numberOfSpectraPacked, out numberOfPeptidesPacked);
        }

        // Reader services taken from ProcessingServices in RescorePTMSites; they are null until
        // then.
        private IPeptideSpectrumMatchService m_peptideReaderService;
        private IMassPeakQueryItemReaderService m_massPeakReaderService;


        #endregion


        #region Fields

        // Phospho mass deltas, compared against with an absolute tolerance of 0.0001 in PhosphoRS
        // mode. useAverageMass decides which of the two applies.
        private const double AveragePhosphoMass = 79.9799;
        private const double MonoIsotopicPhosphoMass = 79.966331;

        // Default value of ModificationConfigurations, and a sample of the layout the processor
        // reads. Each modification lists its scoring targets, optional neutral losses with their
        // own targets and factors, and diagnostic ions. It also lists equivalent search engine
        // modifications, mapped onto it with a factor and optional avoided targets. A
        // FragmentIonCompositionPreference section picks fragment and neutral-loss fragment ion
        // types per activation type, and the text labels its second modification as an example.
        private const string DefaultModificationConfiguration = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
"\r\n<AnyPTM>" +
"\r\n  <!-- This defines a modifications. The unimodID can be found in (path can be slightly different\r\n" +
"\t\t C:\\ProgramData\\Thermo\\Proteome Discoverer 2.0\\MagellanDBs\\unimod.xml\r\n" +
"\t-->\r\n" +
"  <modification name=\"Methyl\" abbreviation=\"Methyl\" searchdefined=\"FALSE\" mass=\"14.015650\" unimodId=\"34\">\r\n" +
"    <!-- Targets of the modification -->\r\n" +
"    <target aminoacid=\"K\"/>\r\n" +
"    <target aminoacid=\"R\"/>\r\n" +
"    <!--\r\n" +
"\t\t\tThe modifications below this comment are substituted with the modification above this comment. \r\n" +
"\t\t\tHence, the name of the modifications below have to be identical to the name defined by the search engine.\r\n" +
"\t\t\tTrivial substitution (Methyl = 1xMethyl) can also be performed (therefore all modifications will be scored together.\r\n" +
"\t\t-->\r\n" +
"    <equivalentmodification name=\"Methyl\" factor=\"1\"/>\r\n" +
"    <equivalentmodification name=\"Dimethyl\" factor=\"2\"/>\r\n" +
"    <!--Since arginine does not carry 3 methyls avoid this target-->\r\n" +
"    <equivalentmodification name=\"Trimethyl\" factor=\"3\" avoidTarget=\"R\"/>\r\n" +
"    <equivalentmodification name=\"Methyl (K)\" factor=\"1\"/>\r\n" +
"    <equivalentmodification name=\"Dimethyl (K)\" factor=\"2\"/>\r\n" +
"  </modification>\r\n" +
"\r\n" +
"  <!--EXAMPLE EXAMPLE EXAMPLE EXAMPLE EXAMPLE EXAMPLE EXAMPLE EXAMPLE EXAMPLE EXAMPLE-->\r\n" +
"  <modification name=\"ptmRS_BaseTestModification\" abbreviation=\"baseTestMod\" searchdefined=\"FALSE\" mass=\"69.235469\" unimodId=\"-9999\">\r\n" +
"    <!-- Specifies a modification Test, which will, if on a peptide be used by ptmRS -->\r\n" +
"    <!-- Specify the targets for current modification. It is important to highlight that this targets are taken for scoring! -->\r\n" +
"    <target aminoacid=\"M\"/>\r\n" +
"    <target aminoacid=\"P\"/>\r\n" +
"    <target aminoacid=\"E\"/>\r\n" +
"\r\n" +
"    <!--\r\n" +
"\t\t\tSpecify neutral losses. This NL will be used while scoring. Also NLs defined by the search engine will \r\n" +
"\t\t\tbe used. Each <target /> specifies an amino acid (and a number of modification) pair where this NL is possible\r\n" +
"\t\t-->\r\n" +
"    <neutralloss abbreviation=\"NLofM\" mass=\"98.12345\">\r\n" +
"      <target aminoacid=\"M\" factor =\"3\"/>\r\n" +
"      <target aminoacid=\"M\" factor =\"2\"/>\r\n" +
"      <target aminoacid=\"M\" factor =\"1\"/>\r\n" +
"    </neutralloss>\r\n" +
"    <neutralloss abbreviation=\"NLofPE\" mass=\"59.3256\">\r\n" +
"      <target aminoacid=\"P\"/>\r\n" +
"      <target aminoacid=\"E\"/>\r\n" +
"    </neutralloss>\r\n" +
"\r\n" +
"    <!--\r\n" +
"\t\t\tDiagnostic ions (DI) can be defined. Currently 3 types of diagnostic ions are supported. \r\n" +
"\t\t\t\t* First, ions giving evidence for a specific target (e.g. DI found, modification is on Lysine) \r\n" +
"\t\t\t\t* Second ions giving evidence for the number of modification on a target (e.g. DI found, modification is on any target with the a factor of 2, dimethyl on Lysine/Arginin). \r\n" +
"\t\t\t\t* Third, combinations of both like in this example\r\n" +
"\t\t\t\t* Last, just the report it.\r\n" +
"\t\t-->\r\n" +
"    <diagnosticion name=\"Diagnostic Ion1\" mass=\"55\" peakdepth=\"8\">\r\n" +
"      <!-- This diagnostic ions is an evidence that modification is bind to target M -->\r\n" +
"      <Evidence_Target>M</Evidence_Target>\r\n" +
"      <!-- This diagnostic ions is an evidence for this modification of a factor 3 -->\r\n" +
"      <Evidence_Factor>3</Evidence_Factor>\r\n" +
"      <!-- \r\n" +
"\t\t\t\tDefines the relativity of the given mass: \r\n" +
"\t\t\t\t* Precursor: DI searched at: precursor + mass\r\n" +
"\t\t\t\t* ExistingPrecursor (default): DI searched if the precursor was measured in MS2 at: precursor + mass \r\n" +
"\t\t\t\t* ImoniumIon: The given mass is absolute, therefore here: mass \r\n" +
"\t\t\t-->\r\n" +
"      <Relativity>ExistingPrecursor</Relativity>\r\n" +
"    </diagnosticion>\r\n" +
"\r\n" +
"    <!-- \r\n" +
"        Following modifications are mapped onto the ptmRS_BaseTestModification:\r\n" +
"        Modification on PSMs with the name \"ptmRS_SearchengineTestMod1\" are mapped onto 1x ptmRS_BaseTestModification\r\n" +
"    -->\r\n" +
"    <equivalentmodification name=\"ptmRS_SearchengineTestMod1\" factor=\"1\" new=\"FALSE\"/>\r\n" +
"    <!-- Modification on PSMs with the name \"ptmRS_SearchengineTestMod2\" are mapped onto 2x ptmRS_BaseTestModification (this 2x mod cannot be found on P,E)-->\r\n" +
"    <equivalentmodification name=\"ptmRS_SearchengineTestMod2\" factor=\"2\" new=\"FALSE\" avoidTarget=\"PE\"/>\r\n" +
"    <!-- Modification on PSMs with the name \"ptmRS_SearchengineTestMod3\" are mapped onto 3x ptmRS_BaseTestModification (this 3x mod cannot be found on P,E)-->\r\n" +
"    <equivalentmodification name=\"ptmRS_SearchengineTestMod3\" factor=\"3\" new=\"FALSE\" avoidTarget=\"PE\"/>\r\n" +
"  </modification>\r\n" +
"\r\n" +
"  <!-- Defines which fragment ions are used during the scoring in dependence of the activation type -->\r\n" +
"  <FragmentIonCompositionPreference>\r\n" +
"    <FragmentIonComposition ActivationType=\"CID\" FragmentIonComposition=\"b,y\" NeutralLossFragmentIonComposition=\"\"/>\r\n" +
"    <FragmentIonComposition ActivationType=\"HCD\" FragmentIonComposition=\"b,y\" NeutralLossFragmentIonComposition=\"b,y\"/>\r\n" +
"    <FragmentIonComposition ActivationType=\"ETHcD\" FragmentIonComposition=\"b,y,c,zPrime,zRadical\" NeutralLossFragmentIonComposition=\"b,y\"/>\r\n" +
"    <FragmentIonComposition ActivationType=\"ETD\" FragmentIonComposition=\"c,zPrime,zRadical\" NeutralLossFragmentIonComposition=\"\"/>\r\n" +
"  </FragmentIonCompositionPreference>\r\n" +
"</AnyPTM>";
        // Created with the node. It is cancelled in every catch of OnParentNodeFinished, passed to
        // the processor, and its token bounds the wait on the progress task.
        private CancellationTokenSource m_searchCancel = new CancellationTokenSource();

        private readonly HashSet<IProcessingNode> m_searchNodes = new HashSet<IProcessingNode>();
        // Info of the search node, used for reader queries, for the tolerance lookup and for the
        // modification list in MapModificationsForPD.
        private ProcessingNodeInfo m_searchNodeInfo;
        // Number of query items GetNewDataPackage has consumed in this run; OnParentNodeFinished
        // resets it.
        private int m_massPeakQueryItemsPacked;
        // Totals accumulated by GetNewDataPackage; RescorePTMSites resets them.
        private int totalNumberOfSpectraPacked = 0;
        private int totalNumberOfPeptidesPacked = 0;

        // Workflow handle set in OnParentNodeFinished and passed to every reader service query.
        private IWorkflow m_workflow;

        #endregion


        #region Private methods

        // A node counts as a search node when any data type it generates matches the PSM type URI.
        // OnParentNodeFinished uses this test both for the sender and for the result origin.
        private bool IsSearchNode(ProcessingNodeInfo node)
        {
            return node.GetDataContractsForGeneratedDataTypes().MatchedBy(@"http://thermo.magellan.com/owl/DataTypes/Psms");
        }


        // False means monoisotopic deltas are compared. InitializeModification sets it before any
        // modification is collected.
        private bool useAverageMass = false;

        // Returns the value of the first boolean search node parameter marked for average
        // precursor mass calculation. It returns false when there is none, or when the matching
        // parameters are not boolean.
        private bool GetUseAverageMass(ProcessingNodeInfo searchNode)
        {

            foreach (var paramItem in searchNode.Parameters.Where(param => param.Value.IntendedPurpose == ParameterPurpose.AnnotationNodeAveragePrecursorMassCalculation))
            {

                var parameter = paramItem.Value as BooleanParameter;
                if (parameter != null)
                {
                    return parameter.Value;
                }
            }

            // return default value;
            return false;
        }

        /// <returns>Key: AminoAcidModification, Value: List of possible neutral losses that can appear with this value</returns>
        private Dictionary<AminoAcidModificationDO, ptmModificationParameter> GetScoredModifications(IPeptideItemReader peptideItemReader)
        {

            // Fallback used when the search node's parameters yield no modifications. It scans
            // every PSM of the search node and collects each non-fixed, non-substitution
            // modification, with all of its targets as residues.
            try
            {
                // Keyed by ID, so a modification found on many peptides is stored once, and the
                // first AminoAcidModificationDO instance seen for an ID is the one kept.
                Dictionary<int, Tuple<AminoAcidModificationDO, ptmModificationParameter>> retValue = new Dictionary<int, Tuple<AminoAcidModificationDO, ptmModificationParameter>>();

                foreach (PeptideItem pepItem in peptideItemReader.ReadPeptideItems())
                {
                    ReadOnlyCollection<Pair<int, AminoAcidModificationDO>> modificationMap = pepItem.GetModificationMap();

                    if (modificationMap != null && modificationMap.Count > 0)
                    {
                        foreach (Pair<int, AminoAcidModificationDO> curMod in modificationMap)
                        {
                            Tuple<AminoAcidModificationDO, ptmModificationParameter> ptmModfication;
                            if (curMod.Second.ModificationKind != ModificationKind.Fixed
                                && !curMod.Second.IsSubstitution)
                                if (!retValue.TryGetValue(curMod.Second.ID, out ptmModfication))
                                {
                                    ptmModfication = new Tuple<AminoAcidModificationDO, ptmModificationParameter>(curMod.Second,
                                                                                                                    new ptmModificationParameter(curMod.Second, curMod.Second.ModificationTargets.Select(w => w.AminoAcid.OneLetterCode).ToList()));
                                    retValue.Add(curMod.Second.ID, ptmModfication);
                                }
                        }
                    }
                }

                // The result is re-keyed by the stored AminoAcidModificationDO objects, matching
                // the shape of the other overload.
                return retValue.ToDictionary(w => w.Value.Item1, w => w.Value.Item2);
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Returns all dynamic modifications the user has selected in the search node's modification parameters, together with their targets and neutral losses.
        /// </summary>
        private Dictionary<AminoAcidModificationDO, ptmModificationParameter> GetScoredModifications(IProcessingNode searchNode)
        {
            try
            {
                // Collects the modifications set in the search node's modification parameters. A
                // parameter whose mass delta matches an entry already collected (within 0.0001,
                // average or monoisotopic per useAverageMass) is merged into that entry instead of
                // added. Example: two parameters for the same delta, one on S and one on T, give
                // one entry with targets S and T.
                Dictionary<AminoAcidModificationDO, ptmModificationParameter> retValue = new Dictionary<AminoAcidModificationDO, ptmModificationParameter>();

                // If there are no modification parameters at all, the result is an empty
                // dictionary, and InitializeModification then falls back to reading the PSMs.
                if (searchNode.ProcessingNodeInfo.GetParametersForPurpose(ParameterPurpose.AminoAcidModifications).Count() <= 0)
                    return retValue;

                foreach (var moduleParam in searchNode.ProcessingNodeInfo.GetParametersForPurpose(ParameterPurpose.AminoAcidModifications).Where(w => w.IsValueSet))
                {
                    ModificationParameter modPara = moduleParam as ModificationParameter;

                    // Substitutions, and parameters that are not ModificationParameter, are
                    // ignored.
                    if (modPara != null && !modPara.Modification.IsSubstitution)
                    {
                        List<KeyValuePair<AminoAcidModificationDO, ptmModificationParameter>> containingMods;
                        if (useAverageMass)
                        {
                            // In PhosphoRS mode, anything away from the phospho delta is skipped
                            // before it can be merged.
                            if (PhosphoRSMode.Value)
                                if (!NumericHelper.AreAproximatelyEqual(modPara.Modification.DeltaAverageMass, AveragePhosphoMass, 0.0001))
                                    continue;


                            containingMods = retValue.Where(w => NumericHelper.AreAproximatelyEqual(w.Key.DeltaAverageMass, modPara.Modification.DeltaAverageMass, 0.0001)).ToList();
                        }
                        else
                        {
                            if (PhosphoRSMode.Value)
                                if (!NumericHelper.AreAproximatelyEqual(modPara.Modification.DeltaMonoisotopicMass, MonoIsotopicPhosphoMass, 0.0001))
                                    continue;

                            containingMods = retValue.Where(w => NumericHelper.AreAproximatelyEqual(w.Key.DeltaMonoisotopicMass, modPara.Modification.DeltaMonoisotopicMass, 0.0001)).ToList();
                        }

                        if (containingMods.Count <= 0)
                        {
                            AminoAcidModificationDO curMod = modPara.Modification;
                            // A new entry takes the acids chosen in the parameter as residues. As
                            // neutral-loss targets it takes every modification target that has any
                            // neutral loss, whatever its residue or loss mass, unlike the
                            // constructors of ptmModificationParameter.
                            ptmModificationParameter value = new ptmModificationParameter();
                            value.NeutralLosses = modPara.Modification.ModificationTargets.Where(w => w.NeutralLosses.Count() > 0).ToList();
                            value.targetOneLetter = modPara.Acids.Select(c => c.OneLetterCode).ToList();
                            retValue.Add(curMod, value);
                        }
                        else
                        {
                            // values is a copy of the struct, but its lists are shared references,
                            // so adding residues or neutral-loss targets to them updates the entry
                            // stored in retValue.
                            ptmModificationParameter values = containingMods[0].Value;

                            if (values.targetOneLetter != null && values.targetOneLetter.Count > 0)
                            {
                                foreach (char c in modPara.Acids.Select(c => c.OneLetterCode))
                                {
                                    // Residues are added only if missing, so merged entries keep
                                    // each residue once.
                                    if (!values.targetOneLetter.Contains(c))
                                        values.targetOneLetter.Add(c);
                                }
                            }
                            else
                            {
                                values.targetOneLetter = modPara.Acids.Select(c => c.OneLetterCode).ToList();
                            }

                            foreach (AminoAcidModificationTarget curAcid in modPara.Modification.ModificationTargets.Where(
                                w => w.NeutralLosses != null &&
                                w.NeutralLosses.Count() > 0))
                            {
                                values.NeutralLosses.Add(curAcid);
                            }
                        }


                    }
                }

                if (retValue.Count > 0)
                {
                    // If any entry ends up with no residues, the whole result becomes null, and
                    // InitializeModification then skips the PSM fallback.
                    if (retValue.Where(w => w.Value.targetOneLetter.Count <= 0).ToList().Count > 0)
                    {
                        retValue = null;
                    }
                }

                return retValue;
            }
            catch (Exception)
            {

                throw;
            }
        }


        // Prepares every modification structure used later. It reads the mass mode, collects the
        // scored modifications (from search parameters, or else from the PSMs), converts them to
        // the processor's type and derives the filter lists. It returns false when nothing
        // scorable remains, and RescorePTMSites then stops with a log message.
        protected virtual bool InitializeModification(ProcessingNodeInfo searchNode, IPeptideItemReader peptideItemReader, IProcessingNode processingNode)
        {
            
            try
            {
                m_scoredModification = null;

                // Must come first, because both modification collectors and the converter read
                // useAverageMass.
                useAverageMass = GetUseAverageMass(searchNode);

                m_scoredModification = GetScoredModifications(processingNode);

                // Only an empty result triggers the PSM scan; a null result does not.
                if (m_scoredModification != null && m_scoredModification.Count == 0)
                {
                    m_scoredModification = GetScoredModifications(peptideItemReader);
                }


                // Returns the processor's modification list and, through the out parameter, the
                // map from each search engine modification to its converted form.
                ptmAminoAcidModification = PhosphoRSTypeConverter.GetPtmScoreModification(m_scoredModification, out ptmAAModifications, useAverageMass);

                if (ptmAAModifications == null || ptmAAModifications.Count <= 0)
                    return false;

                if (PhosphoRSMode.Value)
                {
                    // In PhosphoRS mode, all three structures are narrowed to modifications whose
                    // delta is within 0.0001 of the phospho constant, compared with Math.Abs. If
                    // any of them is then empty, the method returns false.
                    ptmAminoAcidModification = ptmAminoAcidModification.Where(w => (useAverageMass ? Math.Abs(w.MassDelta - AveragePhosphoMass) <= 0.0001 : Math.Abs(w.MassDelta - MonoIsotopicPhosphoMass) <= 0.0001)).ToList();
                    ptmAAModifications = ptmAAModifications.Where(w => (useAverageMass ? Math.Abs(w.Value.MassDelta - AveragePhosphoMass) <= 0.0001 : Math.Abs(w.Value.MassDelta - MonoIsotopicPhosphoMass) <= 0.0001)).ToDictionary(w => w.Key, w => w.Value);
                    m_scoredModification = m_scoredModification.Where(w => (useAverageMass ? Math.Abs(w.Key.DeltaAverageMass - AveragePhosphoMass) <= 0.0001 : Math.Abs(w.Key.DeltaMonoisotopicMass - MonoIsotopicPhosphoMass) <= 0.0001)).ToDictionary(w => w.Key, w => w.Value);

                    if (ptmAminoAcidModification == null || ptmAminoAcidModification.Count <= 0)
                        return false;

                    if (ptmAAModifications == null || ptmAAModifications.Count <= 0)
                        return false;

                    if (m_scoredModification == null || m_scoredModification.Count <= 0)
                        return false;

                    //Merge all the neutral losses into one, because all modifications collapse onto one after the fragment loss
                    foreach (var curModificationPack in ptmAminoAcidModification)
                    {
                        // Each modification's losses are replaced by one loss named "Pho",
                        // carrying the largest delta and attached to each target residue with -1
                        // as the first TargetInformation argument. Example: losses of 10 and 20 on
                        // targets S and T become one loss of 20 on S and one of 20 on T.
                        List<AminoAcidModification.NeutralLoss> curNLs = curModificationPack.NeutralLosses();
                        if (curNLs != null && curNLs.Count > 0)
                        {
                            double phosphoNLs = curNLs.Select(w => w.DeltaMass).Max();
                            List<char> oneLetters = curModificationPack.TargetAminoAcids.Select(w => w.OneLetterCode).ToList();
                            curModificationPack.ClearNeutralLosses();

                            foreach (char curChar in oneLetters)
                            {
                                curModificationPack.AddNeutralLosses(new AminoAcidModification.TargetInformation(-1, curChar),
                                                                    new AminoAcidModification.NeutralLoss("Pho", phosphoNLs));
                            }
                        }
                    }
                }



                // Built from the final m_scoredModification, so in PhosphoRS mode the peptide
                // filter passes only phospho-modified peptides. Both structures share their
                // residue lists with m_scoredModification.
                scoredPTMModID = m_scoredModification.Select(w => new Tuple<int, List<char>>(w.Key.ID, w.Value.targetOneLetter)).ToList();
                allModifications = m_scoredModification.ToDictionary(w => w.Key, w => w.Value.targetOneLetter);

                return true;
            }
            catch (Exception)
            {

                throw;
            }
        }

        // Starts from FragmentTolerance. When UseDefaultTolerance is set, each matching search
        // node parameter overwrites it in turn, so the last one wins. Both are converted with
        // GetToleranceInU(1000) into the single value used for logging and scoring.
        private double GetMassTolerance(ProcessingNodeInfo searchNode)
        {
            var tolerance = FragmentTolerance.Value.GetToleranceInU(1000);

            if (UseDefaultTolerance.Value)
                foreach (var moduleParam in searchNode.Parameters.Where(param => param.Value.IntendedPurpose == ParameterPurpose.FragmentMassTolerance))
                {

                    var parameter = moduleParam.Value as MassToleranceParameter;
                    if (parameter != null)
                    {
                        tolerance = parameter.Value.GetToleranceInU(1000);
                    }
                }
            return tolerance;

        }

        // Runs one localization pass for a search node. It logs the settings, prepares
        // modifications, counts spectra, starts the progress task, builds and starts the
        // processor, then waits for the progress task and clears per-run modification state. The
        // early returns, for no scorable modification or no spectra, happen before the queue,
        // barrier and processor are created.
        private void RescorePTMSites(IProcessingNode searchNode)
        {
            try
            {
                stopWatchTotalTime = Stopwatch.StartNew();

                string LoggingText;

                int totalNumberOfSpectra;
                double tolerance = GetMassTolerance(m_searchNodeInfo);



                LoggingText = string.Format("Scoring with {3} ({4}) for {0} ({1}) with a fragment ion mass tolerance of {2} m/z ",
                                        searchNode.DisplayName, searchNode.ProcessingNodeNumber, tolerance, "ptmRS", m_ptmRSVersion);
                // Zero limits are spelled out as unlimited in the log line instead of printing 0.
                LoggingText += MaxPTMCount.Value == 0 ? "allowing an unlimited number of PTMs with neutral loss " : string.Format("allowing a maximum of {0} PTMs with neutral loss ", MaxPTMCount.Value);
                LoggingText += MaxIsoformCount.Value == 0 ? "and an unlimited number of isoforms per peptide." : string.Format("and {0} isoforms per peptide.", MaxIsoformCount.Value);
                SendAndLogMessage(LoggingText, true);

                if (PhosphoRSMode.Value)
                {
                    LoggingText = "Non default parameter: Running in PhosphoRS Mode";
                    SendAndLogMessage(LoggingText, true);
                }


                if (RandomSeed.Value != -2)
                {

                    if (RandomSeed.Value == -1)
                        LoggingText = "Non default parameter: use a random seed for each isoform group.";
                    else
                        LoggingText = string.Format("Non default parameter: using a random seed of {0}.", RandomSeed.Value);
                    SendAndLogMessage(LoggingText, true);


                }

                if (UseMassAccuracyCorrection.Value)
                {
                    LoggingText = "Non default parameter: Use mass accuracy correction.";
                    SendAndLogMessage(LoggingText, true);
                }

                // The reader services must be set before InitializeModification and before
                // GetNewDataPackage can be reached.
                m_peptideReaderService = ProcessingServices.PeptideSpectrumMatchService;
                m_massPeakReaderService = ProcessingServices.MassPeakQueryItemReaderService;

                // This reader is used only by the PSM fallback scan in InitializeModification.
                var peptideIItemReader = m_peptideReaderService.GetPeptideItemReader(m_workflow, m_searchNodeInfo);

                if (!InitializeModification(m_searchNodeInfo, peptideIItemReader, searchNode))
                {
                    LoggingText = string.Format("Site localization isn't performed for {0} ({1}), because no appropriate PTM is specified as dynamic modification in the search.", searchNode.DisplayName, searchNode.ProcessingNodeNumber);
                    SendAndLogMessage(LoggingText, true);
                    return;
                }





                // Total query items for the search node. It is the progress denominator and is
                // also passed to the processor.
                totalNumberOfSpectra = m_massPeakReaderService.NumberOfMassPeakQueryItemsForSearchNodes(m_workflow,
                                                                                                                new List<ProcessingNodeInfo> { m_searchNodeInfo });
                totalNumberOfPeptidesPacked = 0;
                totalNumberOfSpectraPacked = 0;

                if (totalNumberOfSpectra <= 0)
                {
                    LoggingText = "No spectra found from search node. Quitting...";
                    SendAndLogMessage(LoggingText, true);
                    return;
                }


                // Created only after the early returns and before the progress task and the
                // processor start, since both read the queue and the barrier.
                m_progressMessageQueue = new BlockingCollection<progressMessage>();
                // Created signalled, so the first WaitOne passes immediately.
                m_PDDatabaseSingleBarrier = new AutoResetEvent(true);



                //The workflow for the progress writer: Receive a message and add the progress, or receive a PDLog message and write the message into PD
                Task progressWriter = Task.Factory.StartNew(() =>
                {
                    // The task loops until the queue is marked complete and empty. Any exception
                    // ends it without reaching the node.
                    try
                    {
                        progressMessage tmpProgressMessage;

                        // Starting at -1 means the first progress message is always reported.
                        double progressPrevCombined = -1.0;
                        double curProgressCount = 0.0;
                        while (!m_progressMessageQueue.IsCompleted)
                        {

                            // A timeout of -1 waits indefinitely. TryTake returns false only once
                            // the queue has been completed and emptied, and the loop condition
                            // then ends the task.
                            if (!m_progressMessageQueue.TryTake(out tmpProgressMessage, -1))
                                continue;

                            if (tmpProgressMessage.type == progressMessage.typeOfMessage.PDLog)
                            {
                                if (tmpProgressMessage.message != null)
                                {
                                    try
                                    {
                                        // Log messages take the database barrier so they do not
                                        // interleave with package reads or result writes.
                                        m_PDDatabaseSingleBarrier.WaitOne();
                                        SendAndLogMessage(string.Format("({0}) {1}", ProcessingNodeNumber, tmpProgressMessage.message), true);
                                    }
                                    catch (Exception)
                                    {
                                        throw;
                                    }
                                    finally
                                    {
                                        m_PDDatabaseSingleBarrier.Set();
                                    }
                                }
                            }
                            else
                            {
                                // Progress is cumulative processed spectra over the total, and it
                                // is reported in steps of at least 0.01. Example: with 1000
                                // spectra in batches of 4, reports happen at 4, 16 and 28 spectra,
                                // because each report needs at least 10 more spectra than the last
                                // reported count.
                                curProgressCount += tmpProgressMessage.spectraProcessed;
                                double curProgress = curProgressCount / totalNumberOfSpectra;

                                if (curProgress >= (progressPrevCombined + 0.01))
                                {
                                    progressPrevCombined = curProgress;
                                    ReportSingleStepProgress(progressPrevCombined, "Progress");
                                    ReportTotalProgress(progressPrevCombined);

                                }
                            }



                        }

                    }
                    catch (Exception)
                    {

                    }
                }, TaskCreationOptions.PreferFairness);


                //mapping of groups
                ThreeStateEnum ptmRSScoreNLPeaksToo = (ThreeStateEnum)Enum.Parse(typeof(ThreeStateEnum), Enum.GetName(typeof(ThreeStateSelection), ScoreNLPeaksToo.Value));
                XDocument ptmModificationConfiguration;
                // The configuration text is parsed with DTD processing prohibited and no resolver,
                // then held as an XDocument for the processor.
                using (XmlReader configurationReader = XmlReader.Create(new StringReader(ModificationConfigurations.Value),
                                                                        new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    ptmModificationConfiguration = XDocument.Load(configurationReader);
                }

                // This node is passed as the processor's data source, together with the
                // cancellation source, the parsed configuration, the scoring settings, the
                // converted modifications and the spectrum total.
                m_ptmRS = new AnyPTMProcessor(this, m_searchCancel, ptmModificationConfiguration, RandomSeed.Value,
                                                UseDiagnosticIons.Value, MaxPeakDepth.Value,
                                                MaxIsoformCount.Value, MaxPTMCount.Value, ptmRSScoreNLPeaksToo, tolerance,
                                                ptmAminoAcidModification, totalNumberOfSpectra, MaximalNumberOfThreads.Value);

                m_ptmRS.UseMassAccuracyCorrection = (bool)UseMassAccuracyCorrection.Value;

                // Runs after the processor exists, because it reads
                // m_ptmRS.EquivalentModificationMap.
                this.MapModificationsForPD();



                // SaveOutput is handed to the processor as its result callback.
                m_ptmRS.StartPTMLocalisation(SaveOutput);



                try
                {
                    // Blocks until the progress task ends. Cancelling m_searchCancel ends the wait
                    // early with an exception, which the catches below swallow, as they also
                    // swallow any aggregate of task failures.
                    progressWriter.Wait(m_searchCancel.Token);
                }
                catch (AggregateException e)
                {
                    e.Flatten().Handle((ex) =>
                    {
                        return true;
                    });
                }
                catch (Exception)
                {
                }


                // Per-run modification maps are released after the wait; scoredPTMModID and
                // ptmAminoAcidModification keep their values.
                m_scoredModification = null;
                allModifications = null;
                ptmAAModifications = null;



            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                stopWatchTotalTime.Stop();

                SendAndLogTotalExecutionTime(stopWatchTotalTime.Elapsed);

            }
        }

        // Records how search engine modifications map onto the scored ones, in a string custom
        // data field for this node. It reads any mapping already stored under the node number,
        // lets PhosphoRSTypeConverter merge it with the current equivalence map, and writes the
        // result back.
        private void MapModificationsForPD()
        {
            AminoAcidModificationDO[] allMods = ProcessingServices.AminoAcidModificationService.GetAllModifications();
            // Only search node modification parameters with an ID other than -1 are passed as
            // modifications used in the search.
            AminoAcidModificationDO[] usedModsInSearch = m_searchNodeInfo.GetParametersForPurpose(ParameterPurpose.AminoAcidModifications).Select(w => w as ModificationParameter).Where(w => w != null && w.Modification.ID != -1).Select(w => w.Modification).ToArray();

            CustomDataField modMapping = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
                                                                                            new Guid("A79F72C8-C6D9-4FC5-B0DE-23CC66E895AE"),
                                                                                            "ModificationMappingInfo",
                                                                                            base.ProcessingNodeNumber,
                                                                                            base.ProcessingNodeNumber,
                                                                                            CustomDataTarget.FilterGroup,
                                                                                            CustomDataType.String,
                                                                                            CustomDataAccessMode.ReadWrite,
                                                                                            DataVisibility.InternalUse,
                                                                                            GroupVisibility.NoGroups,
                                                                                            "ResultItemDataPurpose/ModificationMappingInfo",
                                                                                            PlotType.None,
                                                                                            null,
                                                                                            "0",
                                                                                            null,
                                                                                            1.0f);
            

            //merge with existing data
            var existingData = ProcessingServices.CustomDataService.ReadString(modMapping);
            string prevModificationMap = string.Empty;
            // With no stored entry for this node, the previous mapping stays an empty string.
            if (existingData.Count > 0 && existingData.ContainsKey(ProcessingNodeNumber))
                prevModificationMap = existingData[ProcessingNodeNumber];
            

            string modificationMapData = PhosphoRSTypeConverter.WriteModificationManagementToPD(m_ptmRS.EquivalentModificationMap, allMods, usedModsInSearch, useAverageMass, prevModificationMap);

            ProcessingServices.CustomDataService.WriteString(modMapping, ProcessingNodeNumber, modificationMapData);
        }


        // Keeps the peptides that may be localized. A peptide needs a listed activation type, a
        // rank no higher than MaximalPeptideRank, and a main score above MinimalMainScore. It also
        // needs at least one modification whose ID is in the list and sits on one of that ID's
        // residues. Example: with the pair (ID 5, [S, T]), a peptide carrying modification 5 only
        // on Y is dropped.
        private List<PeptideItem> GetFilteredPeptideItems(IEnumerable<PeptideItem> peptideItems, List<Tuple<int, List<char>>> modificationID)
        {
            List<PeptideItem> retValue = new List<PeptideItem>();
            foreach (PeptideItem item in peptideItems)
            {
                // ActivationTypes is compared for equality with each listed value, so a value not
                // exactly equal to one of them is not scored.
                if (item.ActivationTypes == ActivationTypes.CollisionInducedDissociation ||
                    item.ActivationTypes == ActivationTypes.HigherEnergyCollisionInducedDissociation ||
                    item.ActivationTypes == ActivationTypes.ElectronTransferDissociation ||
                    item.ActivationTypes == ActivationTypes.ElectronCaptureDissociation ||
                    item.ActivationTypes == ActivationTypes.SupplementalCollisionInducedDissociation ||
                    item.ActivationTypes == ActivationTypes.CollisionInducedDissociationMultiStage ||
                    item.ActivationTypes == ActivationTypes.ETHCD)
                {
                    if (item.SearchEngineRank > MaximalPeptideRank.Value)
                        continue;

                    if (item.MainScore.Value <= MinimalMainScore.Value)
                        continue;
                    bool isScored = false;
                    foreach (Pair<int, AminoAcidModificationDO> modificationMap in item.GetModificationMap())
                    {
                        foreach (Tuple<int, List<char>> curMod in modificationID)
                        {
                            // The residue is read from the peptide sequence at the modification's
                            // position index.
                            if (modificationMap.Second.ID == curMod.Item1 && curMod.Item2.Contains(item.Sequence[modificationMap.First]))
                            {
                                isScored = true;
                                break;
                            }
                        }
                        if (isScored)
                        {

                            retValue.Add(item);
                            // One qualifying modification is enough; the peptide is added once and
                            // the scan of its other modifications stops.
                            break;
                        }
                    }
                }
            }
            return retValue;
        }

        // Registers residues not seen before for each modification on a peptide. A new
        // modification gets a list holding this residue, and a known one gets the residue appended
        // if missing. Whenever something was added, the converted modification in ptmModifications
        // is rebuilt from the updated residue list, so later sequence conversion knows the new
        // residue. If the converter returns null, the old entry is removed and nothing replaces
        // it.
        private void AddModifications(PeptideItem peptideItem, IDictionary<AminoAcidModificationDO, List<char>> allModifications, IDictionary<AminoAcidModificationDO, AminoAcidModification> ptmModifications)
        {


            try
            {
                foreach (Pair<int, AminoAcidModificationDO> curMod in peptideItem.GetModificationMap())
                {
                    AminoAcidModificationDO modification = curMod.Second;
                    int pos = curMod.First;
                    bool existing = false;
                    List<char> AcidsFound = null;
                    if (!allModifications.TryGetValue(modification, out AcidsFound))
                    {
                        AcidsFound = new List<char>();
                        AcidsFound.Add(peptideItem.Sequence[curMod.First]);

                        allModifications.Add(modification, AcidsFound);
                        // Set whenever a residue was added, which triggers the rebuild below.
                        existing = true;

                    }
                    else
                    {
                        if (AcidsFound.Contains(peptideItem.Sequence[pos]) == false)
                        {
                            AcidsFound.Add(peptideItem.Sequence[pos]);
                            existing = true;
                        }

                    }

                    if (existing)
                    {
                        AminoAcidModification modificationRef = null;

                        if (ptmModifications.TryGetValue(modification, out modificationRef))
                            ptmModifications.Remove(modification);

                        // The list constructor keeps only targets on the listed residues that
                        // carry a positive-mass neutral loss.
                        modificationRef = PhosphoRSTypeConverter.GetPtmScoreModification(modification, new ptmModificationParameter(modification, AcidsFound), useAverageMass);
                        if (modificationRef != null) ptmModifications.Add(modification, modificationRef);

                    }

                }
            }
            catch (Exception)
            {

                throw;
            }


        }

        // Writes one buffer of isoform group results as custom data columns for unique peptides of
        // the search node. The columns are the binomial peptide score, the isoform confidence
        // probability, the isoform group report, the best site probabilities and one site
        // probability column per scored modification. It is the PhosphoRS-mode counterpart of
        // SaveOutput(List, IProcessingNode): it uses the same GUID helpers, headlines starting
        // with "PhosphoRS:", and different semantic term URIs for some columns.
        private void SavePhosphoRSOutput(List<PTMResultClass.IsoformGroup> puffer, IProcessingNode searchNode)
        {
            try
            {
                // A null or empty buffer returns before any column is created.
                if (puffer == null || puffer.Count == 0)
                    return;

                // data score data field
                CustomDataField scoreDataField =
                    base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
                                                                                           PTMSiteScorerGuidManagment.
                                                                                               GetScoreGuid(
                                                                                               base.ProcessingNodeNumber),
                                                                                           "PhosphoRS: Binomial Peptide Score",
                                                                                           base.ProcessingNodeNumber,
                                                                                           searchNode.ProcessingNodeNumber,
                                                                                           CustomDataTarget.UniquePeptide,
                                                                                           CustomDataType.Double,
                                                                                           CustomDataAccessMode.ReadWrite,
                                                                                           DataVisibility.User,
                                                                                           GroupVisibility.All,
                                                                                           Score.GetSemanticScoreTerms(false,
                                                                                               ProcessingNodeScores
                                                                                                   .ScoreCategoryType
                                                                                                   .SequenceScore,
                                                                                               @"http://thermo.magellan.com/owl/Scores/phosphoRsBinomialPeptideScore")
                                                                                               .Aggregate(
                                                                                                   (total, itemToConcat) =>
                                                                                                   total + ";" + itemToConcat),
                                                                                           PlotType.HeatMap,
                                                                                           null,
                                                                                           "0",
                                                                                           null,
                                                                                           1.0f);

                // store and add the calculated scores for this run to the custom data store
                IDictionary<int, double> scoreDataValues = PTMResultClass.get_PeptideIdPrsScoreMap(puffer);
                // Values are written as a map from peptide ID to score, built from the buffered
                // groups.
                base.ProcessingServices.CustomDataService.WriteDouble(scoreDataField, scoreDataValues);




                //ptmRS PEL Probability
                CustomDataField probDataField =
                       base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
                                                                                              PTMSiteScorerGuidManagment.
                                                                                                  GetProbabilityGuid(base.
                                                                                                                         ProcessingNodeNumber),
                                                                                              "PhosphoRS: Isoform Confidence Probability [Probability]",
                                                                                              base.ProcessingNodeNumber,
                                                                                              searchNode.ProcessingNodeNumber,
                                                                                              CustomDataTarget.UniquePeptide,
                                                                                              CustomDataType.Double,
                                                                                              CustomDataAccessMode.ReadWrite,
                                                                                              DataVisibility.User,
                                                                                              GroupVisibility.All,
                                                                                              Score.GetSemanticScoreTerms(false,
                                                                                                  ProcessingNodeScores.
                                                                                                      ScoreCategoryType.
                                                                                                      SequenceScore,
                                                                                                  @"http://thermo.magellan.com/owl/Scores/phosphoRsProbability")
                                                                                                  .Aggregate((total, itemToConcat) => total + ";" + itemToConcat),
                                                                                              PlotType.HeatMap,
                                                                                              null,
                                                                                              "F3",
                                                                                              null,
                                                                                              1.0f);

                // store and add the calculated scores for this run to the custom data store
                IDictionary<int, double> probDataValues = PTMResultClass.get_PeptideIdPrsProbabilityMap(puffer);
                // The probability column is written the same way as the score column.
                base.ProcessingServices.CustomDataService.WriteDouble(probDataField, probDataValues);



                string curHeadline = "PhosphoRS: Isoform Group Report";

                CustomDataField isoformGroupReportField =
                      base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
                                                                                             PTMSiteScorerGuidManagment.GetIsoformGroupReportGUID(
                                                                                                 base.ProcessingNodeNumber),
                                                                                             curHeadline,
                                                                                             base.ProcessingNodeNumber,
                                                                                             searchNode.ProcessingNodeNumber,
                                                                                             CustomDataTarget.UniquePeptide,
                                                                                             CustomDataType.String,
                                                                                             CustomDataAccessMode.ReadWrite,
                                                                                             DataVisibility.User,
                                                                                             GroupVisibility.AllowFiltering,
                                                                                             Score.GetSemanticScoreTerms(false,
                                                                                                 ProcessingNodeScores.
                                                                                                     ScoreCategoryType.
                                                                                                     SequenceScore,
                                                                                                 @"http://thermo.magellan.com/owl/Scores/PtmRsIsoformGroupReport")
                                                                                                 .Aggregate((total, itemToConcat) => total + ";" + itemToConcat),
                                                                                             PlotType.None,
                                                                                             null,
                                                                                             "0",
                                                                                             null);

                IDictionary<int, string> phosphoRSIsoformGroupReport = PTMResultClass.get_PeptideIdPrsIsoformGroupReport(puffer);
                // Report strings per peptide ID go into a string column that allows filtering.
                ProcessingServices.CustomDataService.WriteString(isoformGroupReportField, phosphoRSIsoformGroupReport);


                //best phospho site return



                string bestSiteProbabilityHeadline = "PhosphoRS: Best Site Probabilities";

                CustomDataField bestSiteProbabilityField =
                            base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
                                                                                                   PTMSiteScorerGuidManagment.GetBestSiteProbability(
                                                                                                       base.ProcessingNodeNumber),
                                                                                                   bestSiteProbabilityHeadline,
                                                                                                   base.ProcessingNodeNumber,
                                                                                                   searchNode.ProcessingNodeNumber,
                                                                                                   CustomDataTarget.UniquePeptide,
                                                                                                   CustomDataType.String,
                                                                                                   CustomDataAccessMode.ReadWrite,
                                                                                                   DataVisibility.User,
                                                                                                   GroupVisibility.AllowFiltering,
                                                                                                   Score.GetSemanticScoreTerms(false,
                                                                                                       ProcessingNodeScores.
                                                                                                           ScoreCategoryType.
                                                                                                           SequenceScore,
                                                                                                       @"http://thermo.magellan.com/owl/Scores/PtmRsBestSiteProbabilities")
                                                                                                       .Aggregate((total, itemToConcat) => total + ";" + itemToConcat),
                                                                                                   PlotType.None,
                                                                                                   null,
                                                                                                   "0",
                                                                                                   null);

                IDictionary<int, string> phosphoRS_BestPStyProb =
                    PTMResultClass.get_PeptideIDBestPrsSiteProbabilityMap(puffer);

                ProcessingServices.CustomDataService.WriteString(bestSiteProbabilityField, phosphoRS_BestPStyProb);


                //scored peptide modifications


                foreach (
                    AminoAcidModification modification in m_ptmRS.EquivalentModificationMap.ScoredModifications)
                {
                    curHeadline = string.Format("PhosphoRS: {0} Site Probabilities", modification.Name);

                    // A failure on one modification's column is logged, and the loop goes on to
                    // the others. Failures in the four earlier columns propagate instead.
                    try
                    {
                        IDictionary<int, string> dict_pep_ID_prsSiteProbabilities = PTMResultClass.get_PeptideIdPrsSiteProbabilitiesMap(puffer, modification);

                        // The GUID is derived from the node number and the headline, so each
                        // modification name gets its own column.
                        Guid siteProbabilityGUID = PTMSiteScorerGuidManagment.getPTMSiteProbabilityGUID(ProcessingNodeNumber, curHeadline);

                        CustomDataField probabilitiesField = base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
                                                                                               siteProbabilityGUID,
                                                                                               curHeadline,
                                                                                               base.ProcessingNodeNumber,
                                                                                               searchNode.ProcessingNodeNumber,
                                                                                               CustomDataTarget.UniquePeptide,
                                                                                               CustomDataType.String,
                                                                                               CustomDataAccessMode.ReadWrite,
                                                                                               DataVisibility.User,
                                                                                               GroupVisibility.AllowFiltering,
                                                                                               @"http://thermo.magellan.com/owl/Scores/phosphoRsSiteProbabilities",
                                                                                               PlotType.None,
                                                                                               "0F37CA66-47D1-4784-A5B7-0BB2877B6E1D");

                        ProcessingServices.CustomDataService.WriteString(probabilitiesField, dict_pep_ID_prsSiteProbabilities);
                    }
                    catch (Exception e)
                    {
                        string msg = string.Format("Creation of column {0} failed. \n{1}", curHeadline, e.Message);
                        SendAndLogErrorMessage(msg, true);
                    }
                }
            }
            catch (Exception)
            {

                throw;
            }

        }


        // Default-mode writer for one buffer. It creates the same five kinds of columns as
        // SavePhosphoRSOutput, with headlines starting with "ptmRS:".
        private void SaveOutput(List<PTMResultClass.IsoformGroup> puffer, IProcessingNode searchNode)
        {
            try
            {
                // Nothing is created or written for a null or empty buffer.
                if (puffer == null || puffer.Count == 0)
                    return;

                // data score data field
                CustomDataField scoreDataField =
                    base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
                                                                                           PTMSiteScorerGuidManagment.GetScoreGuid(
                                                                                               base.ProcessingNodeNumber),
                                                                                           "ptmRS: Binomial Peptide Score",
                                                                                           base.ProcessingNodeNumber,
                                                                                           searchNode.ProcessingNodeNumber,
                                                                                           CustomDataTarget.UniquePeptide,
                                                                                           CustomDataType.Double,
                                                                                           CustomDataAccessMode.ReadWrite,
                                                                                           DataVisibility.User,
                                                                                           GroupVisibility.All,
                                                                                           Score.GetSemanticScoreTerms(false,
                                                                                               ProcessingNodeScores.
                                                                                                   ScoreCategoryType.
                                                                                                   SequenceScore,
                                                                                               @"http://thermo.magellan.com/owl/Scores/PtmRsBinomialPeptideScore")
                                                                                               .Aggregate(
                                                                                                   (total, itemToConcat) =>
                                                                                                   total + ";" + itemToConcat),
                                                                                           PlotType.HeatMap,
                                                                                           null,
                                                                                           "0",
                                                                                           null,
                                                                                           1.0f);

                // store and add the calculated scores for this run to the custom data store
                IDictionary<int, double> scoreDataValues = PTMResultClass.get_PeptideIdPrsScoreMap(puffer);
                base.ProcessingServices.CustomDataService.WriteDouble(scoreDataField, scoreDataValues);




                //ptmRS PEL Probability
                CustomDataField probDataField =
                       base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
                                                                                              PTMSiteScorerGuidManagment.
                                                                                                  GetProbabilityGuid(base.
                                                                                                                         ProcessingNodeNumber),
                                                                                              "ptmRS: Isoform Confidence Probability [Probability]",
                                                                                              base.ProcessingNodeNumber,
                                                                                              searchNode.ProcessingNodeNumber,
                                                                                              CustomDataTarget.UniquePeptide,
                                                                                              CustomDataType.Double,
                                                                                              CustomDataAccessMode.ReadWrite,
                                                                                              DataVisibility.User,
                                                                                              GroupVisibility.All,
                                                                                              Score.GetSemanticScoreTerms(false,
                                                                                                  ProcessingNodeScores.
                                                                                                      ScoreCategoryType.
                                                                                                      SequenceScore,
                                                                                                  @"http://thermo.magellan.com/owl/Scores/PtmRsIsoformConfidenceProbability")
                                                                                                  .Aggregate((total, itemToConcat) => total + ";" + itemToConcat),
                                                                                              PlotType.HeatMap,
                                                                                              null,
                                                                                              "F3",
                                                                                              null,
                                                                                              1.0f);

                // store and add the calculated scores for this run to the custom data store
                IDictionary<int, double> probDataValues = PTMResultClass.get_PeptideIdPrsProbabilityMap(puffer);
                // Probabilities are written per peptide ID, as for the score column above.
                base.ProcessingServices.CustomDataService.WriteDouble(probDataField, probDataValues);



                string curHeadline = "ptmRS: Isoform Group Report";

                CustomDataField isoformGroupReportField =
                      base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
                                                                                             PTMSiteScorerGuidManagment.GetIsoformGroupReportGUID(
                                                                                                 base.ProcessingNodeNumber),
                                                                                             curHeadline,
                                                                                             base.ProcessingNodeNumber,
                                                                                             searchNode.ProcessingNodeNumber,
                                                                                             CustomDataTarget.UniquePeptide,
                                                                                             CustomDataType.String,
                                                                                             CustomDataAccessMode.ReadWrite,
                                                                                             DataVisibility.User,
                                                                                             GroupVisibility.AllowFiltering,
                                                                                             Score.GetSemanticScoreTerms(false,
                                                                                                 ProcessingNodeScores.
                                                                                                     ScoreCategoryType.
                                                                                                     SequenceScore,
                                                                                                 @"http://thermo.magellan.com/owl/Scores/PtmRsIsoformGroupReport")
                                                                                                 .Aggregate((total, itemToConcat) => total + ";" + itemToConcat),
                                                                                             PlotType.None,
                                                                                             null,
                                                                                             "0",
                                                                                             null);

                IDictionary<int, string> phosphoRSIsoformGroupReport = PTMResultClass.get_PeptideIdPrsIsoformGroupReport(puffer);
                ProcessingServices.CustomDataService.WriteString(isoformGroupReportField, phosphoRSIsoformGroupReport);


                //best phospho site return

                string bestSiteProbabilityHeadline = "ptmRS: Best Site Probabilities";

                CustomDataField bestSiteProbabilityField =
                            base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
                                                                                                   PTMSiteScorerGuidManagment.GetBestSiteProbability(
                                                                                                       base.ProcessingNodeNumber),
                                                                                                   bestSiteProbabilityHeadline,
                                                                                                   base.ProcessingNodeNumber,
                                                                                                   searchNode.ProcessingNodeNumber,
                                                                                                   CustomDataTarget.UniquePeptide,
                                                                                                   CustomDataType.String,
                                                                                                   CustomDataAccessMode.ReadWrite,
                                                                                                   DataVisibility.User,
                                                                                                   GroupVisibility.AllowFiltering,
                                                                                                   Score.GetSemanticScoreTerms(false,
                                                                                                       ProcessingNodeScores.
                                                                                                           ScoreCategoryType.
                                                                                                           SequenceScore,
                                                                                                           @"http://thermo.magellan.com/owl/Scores/PtmRsBestSiteProbabilities")
                                                                                                           .Aggregate((total, itemToConcat) => total + ";" + itemToConcat),
                                                                                                   PlotType.None,
                                                                                                   null,
                                                                                                   "0",
                                                                                                   null);

                IDictionary<int, string> phosphoRS_BestPStyProb =
                    PTMResultClass.get_PeptideIDBestPrsSiteProbabilityMap(puffer);

                // Best site probabilities per peptide ID go into a string column that allows
                // filtering.
                ProcessingServices.CustomDataService.WriteString(bestSiteProbabilityField, phosphoRS_BestPStyProb);

                //scored peptide modifications

                foreach (AminoAcidModification modification in m_ptmRS.EquivalentModificationMap.ScoredModifications)
                {
                    curHeadline = string.Format("ptmRS: {0} Site Probabilities", modification.Name);

                    // Per-modification columns fail independently: the error is logged with the
                    // headline and the next modification is tried.
                    try
                    {
                        IDictionary<int, string> dict_pep_ID_prsSiteProbabilities = PTMResultClass.get_PeptideIdPrsSiteProbabilitiesMap(puffer, modification);

                        Guid siteProbabilityGUID = PTMSiteScorerGuidManagment.getPTMSiteProbabilityGUID(ProcessingNodeNumber, curHeadline);

                        CustomDataField probabilitiesField = base.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(base.WorkflowID,
                                                                                               siteProbabilityGUID,
                                                                                               curHeadline,
                                                                                               base.ProcessingNodeNumber,
                                                                                               searchNode.ProcessingNodeNumber,
                                                                                               CustomDataTarget.UniquePeptide,
                                                                                               CustomDataType.String,
                                                                                               CustomDataAccessMode.ReadWrite,
                                                                                               DataVisibility.User,
                                                                                               GroupVisibility.AllowFiltering,
                                                                                               @"http://thermo.magellan.com/owl/Scores/PtmRsSiteProbabilities",
                                                                                               PlotType.None,
                                                                                               "0F37CA66-47D1-4784-A5B7-0BB2877B6E1D");

                        ProcessingServices.CustomDataService.WriteString(probabilitiesField, dict_pep_ID_prsSiteProbabilities);
                    }
                    catch (Exception e)
                    {
                        string msg = string.Format("Creation of column {0} failed. \n{1}", curHeadline, e.Message);
                        SendAndLogErrorMessage(msg, true);
                    }
                }


            }
            catch (Exception)
            {

                throw;
            }


        }

        // Consumes isoform groups from the given collection and writes them in buffers. Items are
        // taken with a one-second timeout. A buffer is written under the database barrier once it
        // holds more than PufferSize items or the collection is completed, and then it is cleared.
        // Anything left when the loop ends is written afterwards, and PhosphoRSMode chooses the
        // writer.
        private void SaveOutput(BlockingCollection<PTMResultClass.IsoformGroup> collection)
        {


            // Example: with 65000 items and no completion in between, writes happen at 30001 and
            // at 60002 items taken, leaving 4998 for the final write.
            const int PufferSize = 30000;
            try
            {
                // A null collection returns without writing anything.
                if (collection == null)
                    return;

                List<PTMResultClass.IsoformGroup> puffer = new List<PTMResultClass.IsoformGroup>(PufferSize);
                PTMResultClass.IsoformGroup isoform;
                while (!collection.IsCompleted)
                {
                    try
                    {
                        isoform = null;
                        // TryTake returns false after one second without items, and the outer loop
                        // then checks whether the collection has been completed.
                        while (collection.TryTake(out isoform, 1000))
                        {



                            puffer.Add(isoform);
                            // Checking IsCompleted here writes the last items as soon as the
                            // producer finishes, instead of waiting for the buffer to fill.
                            if (collection.IsCompleted || puffer.Count > PufferSize)
                            {
                                try
                                {
                                    m_PDDatabaseSingleBarrier.WaitOne();
                                    if (PhosphoRSMode.Value)
                                    {
                                        string log = string.Format("Writing current phosphoRS results to file. Puffer has following size {0}", puffer.Count);
                                        SendAndLogMessage(log, true);
                                        SavePhosphoRSOutput(puffer, m_SearchNode);
                                    }
                                    else
                                    {

                                        string log = string.Format("Writing current ptmRS results to file. Puffer has following size {0}", puffer.Count);
                                        SendAndLogMessage(log, true);
                                        SaveOutput(puffer, m_SearchNode);

                                    }
                                    // The buffer is cleared only after a successful write; an
                                    // exception from the writer leaves the method.
                                    puffer.Clear();
                                }
                                catch (Exception)
                                {

                                    throw;
                                }
                                finally
                                {
                                    m_PDDatabaseSingleBarrier.Set();
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled take ends the consuming loop, and buffered items are still
                        // written below.
                        break;
                    }
                }


                // Writes whatever remained in the buffer after the loop ended.
                if (puffer != null && puffer.Count > 0)
                {
                    if (PhosphoRSMode.Value)
                    {
                        string log = string.Format("Writing current phosphoRS results to file. Puffer has following size {0}", puffer.Count);
                        SendAndLogMessage(log, true);
                        SavePhosphoRSOutput(puffer, m_SearchNode);
                    }
                    else
                    {

                        string log = string.Format("Writing current ptmRS results to file. Puffer has following size {0}", puffer.Count);
                        SendAndLogMessage(log, true);
                        SaveOutput(puffer, m_SearchNode);
                    }
                }




            }
            catch (OperationCanceledException)
            {

                throw;
            }

        }




        #endregion

        // Releases per-run resources and suppresses finalization, following the standard dispose
        // pattern.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag turns repeated calls into no-ops, and each field is set to null
            // after disposal.
            if (!disposed)
            {
                // Managed resources are touched only when called through Dispose(), not when
                // disposing is false.
                if (disposing)
                {
                    if (m_PDDatabaseSingleBarrier != null)
                    {
                        this.m_PDDatabaseSingleBarrier.Dispose();
                        m_PDDatabaseSingleBarrier = null;
                    }

                    if (m_searchCancel != null)
                    {
                        m_searchCancel.Dispose();
                        m_searchCancel = null;
                    }



                    if (m_progressMessageQueue != null)
                    {
                        m_progressMessageQueue.Dispose();
                        m_progressMessageQueue = null;
                    }

                    if (m_ptmRS != null)
                    {
                        m_ptmRS.Dispose();
                        m_ptmRS = null;
                    }
                }
                disposed = true;
            }
        }
    }
}
