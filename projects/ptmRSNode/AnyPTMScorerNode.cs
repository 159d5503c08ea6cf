/*
 * Runs ptmRS site localization as a processing node once a search node has sent all its results.
 * It reads the search node's modification settings, builds the set of scored modifications and
 * starts an AnyPTMProcessor. That processor pulls spectra and candidate peptides through
 * GetNewDataPackage and hands scored isoform groups to SaveOutput, which writes them as custom
 * data columns. OnAllResultsSent is the entry point: it lets one node instance in the process run
 * at a time, then calls RescorePTMSites. A per-run AutoResetEvent serializes database reads,
 * buffered result writes and forwarded messages coming from the processor's threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Utilities;
using System.Diagnostics;
using Thermo.Magellan.BL.Reporting;
using Thermo.Magellan.BL.ReportingData;
using System.Collections.Concurrent;
using System.Threading;
using Thermo.Magellan.BL.Processing.Interfaces;
using System.IO;
using Thermo.Magellan.Exceptions;
using System.Reflection;
using GARSANO.ptmRS;
using System.Collections;
using System.Threading.Tasks;
using log4net;

namespace GARSANO.ptmRSNode
{
    /// <summary>
    /// Registered as a single-use node; the class observes upstream results and also serves as the
    /// processor's data connection through IDataConection.
    /// </summary>
    [ProcessingNode(
       "E1ABC648-4BD0-4BBA-B7CA-D7C843C70D75",
       Category = "PTM Analysis",
       DisplayName = "GARSANO-ptmRS",
       Description = "Optimized high-sensitivity phospho-site localization tool determining individual site probabilities.",
       MainVersion = 2,
       MinorVersion = 0)]
    [ProcessingNodeConstraints(UsageConstraint = UsageConstraint.One)]
    [LegalInformation(
LicenseType = StandardLicenseTypes.CDLicense,
LegalNotice = @"Marlow T. et al., J. Proteome Res. 2011, 10, 5354-62

The ptmRS node has been developed, optimized and validated by:

Tobias Marlow*, Jonas Berthold*, Erik Sandvik§, Paul Wenzel§, Nora Lindqvist#, Felix Hartmann#, Oskar Brandt#, Martin Kessler*

* Eastbrook Biosciences Centre (GARSANO), Vienna, AUSTRIA
§ Westgate Proteomics Group, Vienna, AUSTRIA
# Thermo Fisher Scientific (Bremen) GmbH, Bremen, GERMANY

Research in the Protein Chemistry Facility has been financially supported by the Eastbrook Biosciences Centre (GARSANO), the Institute of Molecular Biotechnology of the Austrian Academy of Science (IMBA) and the Austrian Proteomics Platform (APP) within the Austrian Genome Program GEN‐AU.
")]
    public class AnyPTMScorerNode : ProcessingNode, IPeptideAssignmentsObserver, IResultsObserver, IDataConection, IDisposable
    {
        #region finalize / IDispose

        /// <summary>
        /// Set once Dispose has run, so repeated calls return immediately.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Releases the per-run objects and suppresses finalization; the static instance barrier is
        /// shared by all instances and is not touched here.
        /// </summary>
        public void Dispose()
        {
            // Dispose of the managed and unmanaged resources
            Dispose(true);

            // Tell the garbage collector that the object doesn't require any
            // cleanup when collected since Dispose was called explicitly.
            // You are safe to call GC.SuppressFinalize since the dispose did its job
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path releases the barrier, cancellation source, progress queue and
        /// processor; each is set to null so a later call skips it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            //free all managed resources
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (m_PDDatabaseSingleBarrier != null)
                    {
                        m_PDDatabaseSingleBarrier.Dispose();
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

                // Marked in both paths, so any later call does nothing.
                disposed = true;
            }
        }

        #endregion

        /// <summary>
        /// Logger for this class; most status text goes both here and to the workflow through
        /// SendProcessingMessage.
        /// </summary>
        private readonly ILog m_log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Passed to the processor as its cancellation source; cancelled here on cancellation,
        /// thread abort or processing exceptions, and by the result writer on any unexpected error.
        /// </summary>
        private CancellationTokenSource m_searchCancel = new CancellationTokenSource();

        private readonly HashSet<IProcessingNode> m_searchNodes = new HashSet<IProcessingNode>();

        public static string ID_DELIMITER = ":";
        /// <summary>
        /// Per-run barrier, created signaled in OnAllResultsSent. Every holder calls WaitOne and
        /// then Set in a finally block, so package reads, buffered result writes and forwarded text
        /// messages never overlap.
        /// </summary>
        private AutoResetEvent m_PDDatabaseSingleBarrier;
        /// <summary>
        /// Process-wide barrier, initially signaled, that lets one node instance at a time run
        /// OnAllResultsSent; that method sets it again in its finally block.
        /// </summary>
        private static AutoResetEvent m_SingleBarrierJustOneInstance = new AutoResetEvent(true);

        /// <summary>
        /// Reader services obtained in RescorePTMSites; GetNewDataPackage depends on them, so it
        /// must not run before they are set.
        /// </summary>
        private IPeptideItemReaderService peptideReaderService;
        private Thermo.Magellan.BL.Reporting.IMassPeakQueryItemReaderService massPeakReaderService;
        /// <summary>
        /// Workflow and search node description resolved at the start of RescorePTMSites and reused
        /// for every package read.
        /// </summary>
        private Workflow workflow;
        private ProcessingNodeInfo searchNodeInfo;

        /// <summary>
        /// Running totals across all returned packages, reset before the processor starts and
        /// reported in the completion message.
        /// </summary>
        private int totalNumberOfSpectraPacked;
        private int totalNumberOfPeptidesPacked;

        /// <summary>
        /// True when the search node's average-mass parameter is set; selects average or
        /// monoisotopic delta masses for matching and conversion.
        /// </summary>
        private bool useAverageMass;
        private List<AminoAcidModification> ptmAminoAcidModification;
        /// <summary>
        /// Amino acid lookup by ID, used to turn modification targets into one-letter codes during
        /// conversion.
        /// </summary>
        private Dictionary<int, Thermo.Magellan.BL.Data.AminoAcid> AminoAcidtoID;

        /// <summary>
        /// Scored modification IDs with their allowed residues; GetFilteredPeptideItems keeps a
        /// peptide only if it carries one of them on an allowed residue. Each list is the same
        /// object held in m_scoredModification and allModifications.
        /// </summary>
        private List<Tuple<int, List<char>>> scoredPTMModID;
        /// <summary>
        /// Number of mass peak query items already consumed; each package read skips this many
        /// items from the start of the query.
        /// </summary>
        private int m_numberofMassPeakQueryItemsPicked;

        /// <summary>
        /// Scored modifications merged by delta mass, built by InitializeModification; null means
        /// localization is not performed.
        /// </summary>
        private Dictionary<AAModification, ptmModificationParameter> m_scoredModification;
        /// <summary>
        /// Residues seen per modification. It starts as the scored targets and grows in
        /// AddModifications when a peptide shows a modification on a new residue.
        /// </summary>
        private Dictionary<AAModification, List<char>> allModifications;
        /// <summary>
        /// ptmRS form of each modification, replaced in AddModifications whenever its residue list
        /// grows.
        /// </summary>
        private Dictionary<AAModification, AminoAcidModification> ptmAAModifications;

        /// <summary>
        /// Search node whose results are scored; the buffered SaveOutput passes it when writing a
        /// batch.
        /// </summary>
        IProcessingNode _searchNode;

        /// <summary>
        /// stopwatch for measuring the total processing time.
        /// </summary>
        private Stopwatch stopWatchTotalTime;

        /// <summary>
        /// Runs the scoring and calls back into this node for packages and progress messages
        /// through IDataConection.
        /// </summary>
        private AnyPTMProcessor m_ptmRS;
        /// <summary>
        /// File versions of the node and ptmRS assemblies, or "ERROR" when they cannot be read;
        /// shown in the start messages.
        /// </summary>
        private string m_NodeVersion;
        private string m_ptmRSVersion;

        /// <summary>
        /// Handed to the processor through GetProgressMessageQueue and drained by the consumer task
        /// created in RescorePTMSites.
        /// </summary>
        private BlockingCollection<progressMessage> m_progressMessageQueue;

        /// <summary>
        /// A bare file name is resolved against the application base directory in RescorePTMSites;
        /// a value with a directory part is used as given.
        /// </summary>
        [ParameterInfo(Category = "General",
            DisplayName = "XML Filename",
            Description = "Filename or Filepath to XML file. In this file additional modification configuration can be performed (diagnostic ions, neutral losses)",
            DefaultValue = "GARSANO.ptmRSConf.xml",
            IsAdvanced = false,
            Position = 1)]
        public StringParameter XMLFilePath;

        /// <summary>
        /// Also restricts InitializeModification to modifications at a fixed reference mass. In
        /// RescorePTMSites it collapses each modification's neutral losses into one loss of the
        /// largest mass.
        /// </summary>
        [ParameterInfo(Category = "1. Scoring",
            DisplayName = "PhosphoRS Mode",
            Description = "If this parameter is set to 'true' then ptmRS will localize only phosphorylation sites while the positions of all other PTMs are based on the search engine's identification. 'False' would indicate that all variable modifications will be localized in parallel.",
            DefaultValue = "FALSE",
            IsAdvanced = false,
            Position = 2)]
        public BooleanParameter PhosphoRSMode;

        [ParameterInfo(Category = "1. Scoring",
            DisplayName = "Use Diagnostic Ions",
            Description = "If this parameter is set to 'true' then ptmRS will use diagnostic ions to rule out potential isoforms and therefore limit the search space. 'False' disables this feature. The diagnostic ions can be defined in the specified xml file.",
            DefaultValue = "TRUE",
            IsAdvanced = false,
            Position = 3)]
        public BooleanParameter UseDiagnosticIons;

        /// <summary>
        /// When true, GetMassTolerance replaces FragmentTolerance with the search node's fragment
        /// tolerance.
        /// </summary>
        [ParameterInfo(Category = "1. Scoring",
            DisplayName = "Use Fragment Mass Tolerance of Search Node",
            Description = "Use the fragment mass tolerance set in the search node for matching fragment ion peaks.",
            DefaultValue = "True",
            IsAdvanced = true,
            Position = 4)]
        public BooleanParameter UseDefaultTolerance;

        [ParameterInfo(Category = "1. Scoring",
            DisplayName = "Fragment Mass Tolerance",
            Description = "The mass tolerance used for matching fragment ion peaks. " +
                          "\r\nNote: The set mass tolerance will only be used, when the 'Use Fragment Mass Tolerance of Search Node' parameter is set to false.",
            Subset = "Da|mmu",
            DefaultValue = "0.5 Da",
            MinimumValue = "0.0001 Da",
            MaximumValue = "1.0 Da",
            IntendedPurpose = ParameterPurpose.FragmentMassTolerance,
            IsAdvanced = true,
            Position = 5)]
        public MassToleranceParameter FragmentTolerance;

        /// <summary>
        /// Mapped by member name onto ThreeStateEnum before it reaches the processor, so both enums
        /// must share member names.
        /// </summary>
        [ParameterInfo(Category = "1. Scoring",
            DisplayName = "Consider neutral loss peaks for CID, HCD and EThcD",
            Description = "Determines whether neutral loss peaks are considered for scoring when analyzing CID, HCD and EThcD data. By default, b and y neutral loss peaks are scored for HCD and EThcD but not for CID spectra because their inclusion has lead to a decrease in specificity of phospho-site localization. For ETD and ECD spectra neutral loss peaks are never scored.",
            UnderlyingType = typeof(ThreeStateSelection),
            DefaultValue = "Automatic",
            IsMultiSelect = false,
            IsAdvanced = true,
            Position = 6)]
        public EnumParameter ScoreNLPeaksToo;

        /// <summary>
        /// Overrides the spectrum type parsed from activation types for every spectrum in
        /// GetNewDataPackage.
        /// </summary>
        [ParameterInfo(Category = "1. Scoring",
            DisplayName = "Treat all spectra as EThcD",
            Description = "If this parameter is set to 'true' then ptmRS will treat all analyzed spectra as EThcD, considering b- and y-ions as well as c- and z-ions for scoring." +
                          "'False' would indicate that ptmRS chooses automatically, which fragment ion types should be considered for site localization.",
            DefaultValue = "False",
            IsAdvanced = false,
            Position = 7)]
        public BooleanParameter TreatAsEThcD;

        /// <summary>
        /// Passed unchanged to the processor; RescorePTMSites reports -1 and other non-default
        /// values in its messages.
        /// </summary>
        [ParameterInfo(Category = "1. Scoring",
            DisplayName = "Random seed",
            Description = "To limit the influence of the isoform order during peak depth optimization the order can be randomly shuffled. A seed defines the starting point for the random number generator." +
                          "A positive value defines the seed (deterministic process with shuffeling)," +
                          "A value of '-1' indicates that the seed is choosen randomly (true random process). " +
                          "A value of '-2' indicates that no shuffeling is performed (default).",
            DefaultValue = "-2",
            MinimumValue = "-2",
            MaximumValue = "",
            IsAdvanced = true,
            Position = 8)]
        public IntegerParameter RandomSeed;

        /// <summary>
        /// Passed to the processor as its maximal peak depth.
        /// </summary>
        [ParameterInfo(Category = "1. Scoring",
            DisplayName = "Maximum Peak Depth",
            Description = "Specifies the maximal peak depth, changing this value has an impact on the sensitivity.",
            DefaultValue = "8",
            MinimumValue = "3",
            MaximumValue = "",
            IsAdvanced = true,
            Position = 9)]
        public IntegerParameter MaxPeakDepth;

        [ParameterInfo(Category = "1. Scoring",
            DisplayName = "Use a mass accuracy correction",
            Description = "Use mass accuracy correction to correct the non-uniform fragment ion mass distribution. False indicates that no correction is used.",
            DefaultValue = "False",
            IsAdvanced = true,
            Position = 10)]
        public BooleanParameter UseMassAccuracyCorrection;

        /// <summary>
        /// Passed to the processor; a value of 0 also switches the start message to the unlimited
        /// wording.
        /// </summary>
        [ParameterInfo(Category = "2. Performance",
            DisplayName = "Maximum Number of Position Isoforms",
            Description = "Specifies the highest number of position isoforms per peptide. Peptides that exceed this cutoff will not be analyzed by ptmRS. A value of '0' indicates that there should be no limitation.\n" +
                          "Please note that this parameter dramatically influences the run-time of ptmRS.",
            DefaultValue = "500",
            MinimumValue = "0",
            IsAdvanced = true,
            Position = 11)]
        public IntegerParameter MaxIsoformCount;

        /// <summary>
        /// Checked in GetNewDataPackage against each isoform group's first sequence; groups over
        /// the limit are returned unscored with a reason. 0 disables the check.
        /// </summary>
        [ParameterInfo(Category = "2. Performance",
            DisplayName = "Maximum PTMs per peptide",
            Description = "Specifies the highest number of PTMs per peptide that may undergo any neutral molecular loss upon fragmentation. Peptides having more such modifications will not be analyzed by ptmRS. A value of '0' indicates that there should be no limitation.\n" +
                          "Please note that this parameter dramatically influences the run-time of ptmRS.",
            DefaultValue = "10",
            MinimumValue = "0",
            IsAdvanced = true,
            Position = 12)]
        public IntegerParameter MaxPTMCount;

        /// <summary>
        /// A peptide passes GetFilteredPeptideItems only when its search engine rank is at most
        /// this value.
        /// </summary>
        [ParameterInfo(Category = "2. Performance",
            DisplayName = "Maximum Search Engine Rank",
            Description = "Specifies the highest search engine rank of a peptide to be considered for site localization.",
            DefaultValue = "5",
            MinimumValue = "1",
            MaximumValue = "",
            IsAdvanced = true,
            Position = 13)]
        public IntegerParameter MaximalPeptideRank;

        /// <summary>
        /// The comparison is strict: a peptide is kept only when its main score exceeds this value,
        /// so with the default of 0 a score of exactly 0 is dropped.
        /// </summary>
        [ParameterInfo(Category = "2. Performance",
            DisplayName = "Minimum Main Score",
            Description = "Specifies the minimal main score of a peptide to be considered for site localization. (0 .. search all peptides)",
            DefaultValue = "0",
            MinimumValue = "0",
            IsAdvanced = true,
            Position = 14)]
        public DoubleParameter MinimalMainScore;

        /// <summary>
        /// Passed to the processor as its thread limit.
        /// </summary>
        [ParameterInfo(Category = "2. Performance",
            DisplayName = "Maximum number of threads",
            Description = "Specifies the maximal number of threads used for scoring. (0 .. dynamically adapted to the number of cores)",
            DefaultValue = "0",
            MinimumValue = "0",
            IsAdvanced = true,
            Position = 15)]
        public IntegerParameter MaximalNumberOfThreads;

        /// <summary>
        /// Binds each parameter field by its key. A missing key throws KeyNotFoundException and a
        /// wrong parameter type throws InvalidCastException; both are rethrown, and fields assigned
        /// before the failure keep their new values.
        /// </summary>
        public override void SetParameters(IDictionary<string, ProcessingNodeParameter> parameters)
        {
            try
            {
                ArgumentHelper.AssertNotNull(parameters, "parameters");
                // retrieve individual parameters
                FragmentTolerance = (MassToleranceParameter)parameters["FragmentTolerance"];
                UseDefaultTolerance = (BooleanParameter)parameters["UseDefaultTolerance"];


                MaxPTMCount = (IntegerParameter)parameters["MaxPTMCount"];
                MaxIsoformCount = (IntegerParameter)parameters["MaxIsoformCount"];
                ScoreNLPeaksToo = (EnumParameter)parameters["ScoreNLPeaksToo"];
                TreatAsEThcD = (BooleanParameter)parameters["TreatAsEThcD"];
                PhosphoRSMode = (BooleanParameter)parameters["PhosphoRSMode"];
                RandomSeed = (IntegerParameter)parameters["RandomSeed"];
                MaxPeakDepth = (IntegerParameter)parameters["MaxPeakDepth"];

                XMLFilePath = (StringParameter)parameters["XMLFilePath"];
                UseDiagnosticIons = (BooleanParameter)parameters["UseDiagnosticIons"];

                MaximalPeptideRank = (IntegerParameter)parameters["MaximalPeptideRank"];
                MinimalMainScore = (DoubleParameter)parameters["MinimalMainScore"];
                UseMassAccuracyCorrection = (BooleanParameter)parameters["UseMassAccuracyCorrection"];
                MaximalNumberOfThreads = (IntegerParameter)parameters["MaximalNumberOfThreads"];
            }
            catch (System.Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// No per-batch work; scoring starts only after all results have been sent.
        /// </summary>
        public void OnResultsSent(object sender, ResultsArguments eventArgs)
        {

        }

        /// <summary>
        /// Entry point for a run, called when the upstream search node has sent all its results.
        /// </summary>
        public void OnAllResultsSent(object sender, EventArgs eventArgs)
        {
            try
            {
                // WaitOne(0) tests the shared barrier without blocking, so the wait message is
                // sent only when another instance holds it. The second WaitOne then blocks until
                // that instance sets it.
                if (!m_SingleBarrierJustOneInstance.WaitOne(0))
                {
                    SendProcessingMessage("Other ptmRS instance running. Wait until instance is finished...");
                    m_SingleBarrierJustOneInstance.WaitOne();
                }

                try
                {
                    // Versions are read from the two assembly files in the application base
                    // directory. Any failure, such as a missing file, yields "ERROR" rather than
                    // stopping the run.
                    System.Diagnostics.FileVersionInfo myFileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GARSANO.ptmRSNode.dll"));
                    m_NodeVersion = myFileVersionInfo.FileVersion;
                    myFileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GARSANO.ptmRS.dll"));
                    m_ptmRSVersion = myFileVersionInfo.FileVersion;
                }
                catch (System.Exception)
                {
                    m_NodeVersion = "ERROR";
                    m_ptmRSVersion = "ERROR";
                }

                // A new, signaled per-run barrier is created before any processor thread can call
                // back into GetNewDataPackage.
                m_PDDatabaseSingleBarrier = new AutoResetEvent(true);

                // Reset so the first package reads from the first mass peak query item.
                m_numberofMassPeakQueryItemsPicked = 0;

                m_log.DebugFormat("({0}-{1}) All results received.", WorkflowID, ProcessingNodeNumber);
                SendProcessingMessage(string.Format("Starting {0} node {1}, {0} {2} - based on phosphoRS3 Marlow T. et al., J. Proteome Res. 2011, 10, 5354-62", DisplayName, m_NodeVersion, m_ptmRSVersion));

                // The sender is treated as the search node whose results are scored; a sender that
                // is not an IProcessingNode throws InvalidCastException here.
                RescorePTMSites((IProcessingNode)sender);
                return;
            }
            catch (OperationCanceledException)
            {
                // Cancelling the shared token stops the processor's threads before the exception
                // propagates.
                m_searchCancel.Cancel();
                throw;
            }
            catch (ThreadAbortException)
            {
                m_searchCancel.Cancel();
                throw;
            }
            catch (MagellanProcessingException ex)
            {
                m_searchCancel.Cancel();
                SendProcessingErrorMessage(ex.Message);
                m_log.Error(ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is reported and rethrown without cancelling the token.
                SendProcessingErrorMessage("Annotation of peptides failed, because the following exception is raised: {0} \n {1}", ex.Message, ex.StackTrace);
                m_log.Error("Annotation of peptides failed, because the following exception is raised: ", ex);
                throw;
            }
            finally
            {
                // Set in finally, so a waiting instance can run even after this one fails.
                m_SingleBarrierJustOneInstance.Set();
            }
        }


        public void OnProcessingFinished(object sender, EventArgs eventArgs)
        {
        }

        /// <summary>
        /// Progress is tied to the number of spectra, with a factor of 1.
        /// </summary>
        public override int SetTimingFactor(out ProcessingProgressDependenceType dependenceType)
        {
            dependenceType = ProcessingProgressDependenceType.Spectra;
            return 1;
        }

        #region IDataConnection

        /// <summary>
        /// The explicit IDataConection members forward to the protected methods, which is how the
        /// processor reaches them.
        /// </summary>
        BlockingCollection<progressMessage> IDataConection.GetProgressMessageQueue()
        {
            return GetProgressMessageQueue();
        }

        protected BlockingCollection<progressMessage> GetProgressMessageQueue()
        {
            // Null until RescorePTMSites creates the queue, which happens only when the search
            // node has spectra.
            return m_progressMessageQueue;
        }

        List<List<SpectraPackageItem>> IDataConection.GetNewDataPackage(int desiredPackageSize, out int numberOfSpectraPacked, out int numberOfPeptidesPacked)
        {
            return GetNewDataPackage(desiredPackageSize, out numberOfSpectraPacked, out numberOfPeptidesPacked);
        }

        /// <returns>null if no spectra to score</returns>
        protected List<List<SpectraPackageItem>> GetNewDataPackage(int desiredPackageSize, out int numberOfSpectraPacked, out int numberOfPeptidesPacked)
        {
            // Builds one package of up to desiredPackageSize spectra that each have at least one
            // peptide passing GetFilteredPeptideItems. The result holds one inner list per
            // spectrum, with one SpectraPackageItem per isoform group. Null means the query is
            // exhausted or nothing passed the filter.
            IPeptideItemReader peptideReader = null;
            IEnumerator<MassPeakQueryItem> enumMassPeakItem = null;
            try
            {
                // Held until finally, so reads, buffered result writes and forwarded messages on
                // other threads wait.
                m_PDDatabaseSingleBarrier.WaitOne();

                numberOfSpectraPacked = 0;
                numberOfPeptidesPacked = 0;

                // Skip restarts from the query's first item on each call; only the consumed-item
                // counter keeps packages from overlapping.
                enumMassPeakItem =
                    massPeakReaderService.ReadMassPeakQueryItemsForSearchNodes(workflow, new List<ProcessingNodeInfo> { searchNodeInfo }, IdentificationTarget.PSM, SequenceOrigin.Default).Skip(m_numberofMassPeakQueryItemsPicked).
                        GetEnumerator();

                peptideReader = peptideReaderService.GetPeptideItemReader(workflow, searchNodeInfo);

                // No items are left after the skip, so the caller gets null: there are no more
                // spectra to score.
                if (!enumMassPeakItem.MoveNext())
                    return (null);
                List<PeptideItem> peptides;
                // The list keeps spectra in read order, and the dictionary holds each spectrum's
                // filtered peptides.
                List<MassPeakQueryItem> massPeakQueryItem = new List<MassPeakQueryItem>(desiredPackageSize);
                Dictionary<MassPeakQueryItem, List<PeptideItem>> massPeakQueryItemList = new Dictionary<MassPeakQueryItem, List<PeptideItem>>(desiredPackageSize);
                do
                {
                    MassPeakQueryItem item = enumMassPeakItem.Current;
                    // Counted before filtering, so a spectrum whose peptides are all filtered out
                    // is not read again. Example with desiredPackageSize 2: item A has no peptides
                    // left, B has 2 and C has 1. The loop stops after C with 3 items picked, 2
                    // spectra and 3 peptides packed.
                    m_numberofMassPeakQueryItemsPicked++;

                    peptides = GetFilteredPeptideItems(peptideReader.ReadPeptideItems(item), scoredPTMModID);
                    if (peptides.Count > 0)
                    {
                        numberOfSpectraPacked += 1;
                        numberOfPeptidesPacked += peptides.Count;
                        massPeakQueryItem.Add(item);
                        massPeakQueryItemList.Add(item, peptides);

                        // The break comes after the counter increment, so the item that fills the
                        // package is counted and the next call starts after it.
                        if (massPeakQueryItemList.Count >= desiredPackageSize)
                            break;
                    }
                } while (enumMassPeakItem.MoveNext());

                // Every item examined until the query ended was filtered out, so there is nothing
                // to score.
                if (massPeakQueryItemList.Count <= 0)
                    return null;

                // Peaks for all spectra in the package are fetched in one call and keyed by
                // spectrum ID.
                List<int> spectrumIDs = massPeakQueryItemList.Select(item => item.Key.SpectrumID).ToList<int>();
                Dictionary<int, List<Peak>> peaks = new Dictionary<int, List<Peak>>(spectrumIDs.Count);

                foreach (MassSpectrum spec in ProcessingServices.SpectrumProcessingService.GetSpectraForSpectrumIDs(this, spectrumIDs))
                {
                    List<Peak> peakList = new List<Peak>();
                    // Centroids are copied into ptmRS Peak objects, keeping only position and
                    // intensity.
                    foreach (MassCentroid centroids in spec.PeakCentroids)
                    {
                        peakList.Add(new Peak(centroids.Position, centroids.Intensity));
                    }
                    peaks.Add(spec.Header.SpectrumID, peakList);
                }

                List<List<SpectraPackageItem>> returnList = new List<List<SpectraPackageItem>>(massPeakQueryItem.Count);
                foreach (MassPeakQueryItem item in massPeakQueryItem)
                {
                    List<Peak> peakList = null;
                    
                    // TreatAsEThcD forces EThcD for every spectrum; otherwise the type comes from
                    // the item's activation types.
                    SpectrumType spectrumType = TreatAsEThcD.Value ? SpectrumType.ETHCD : PhosphoRSTypeConverter.ParseType(item.ActivationTypes);
                    
                    if (!massPeakQueryItemList.TryGetValue(item, out peptides))
                        throw new ArgumentException("Failed to find a a massPeakQueryItem in Library");

                    // If the spectrum service returned no peaks for a spectrum, the whole package
                    // fails with a processing exception.
                    if (!peaks.TryGetValue(item.SpectrumID, out peakList))
                        throw new MagellanProcessingException(string.Format("Failed to retrieve peak list for mass peak {0}!", item.SpectrumID));
                    
                    List<SpectraPackageItem> spectraPackageItems = new List<SpectraPackageItem>(peptides.Count);
                    // Select is lazy: AddModifications runs for each peptide only when
                    // GetIsoformPeptideGroups enumerates the sequences. It runs before the
                    // conversion so the ptmRS modification already covers the peptide's residue.
                    IEnumerable<AminoAcidSequence> peptideAASequenceList = peptides.Select((PeptideItem pep) =>
                    {
                        AddModifications(pep, allModifications, ptmAAModifications);
                        return PhosphoRSTypeConverter.GetPtmScorePeptideSequence(pep, m_ptmRS.EquivalentModificationMap, ptmAAModifications);
                    });

                    // Peptides of one spectrum that are positional isoforms of each other are
                    // placed in the same group.
                    IEnumerable<List<AminoAcidSequence>> peptideGroups = m_ptmRS.EquivalentModificationMap.GetIsoformPeptideGroups(peptideAASequenceList);

                    foreach (List<AminoAcidSequence> isoformPeptideGroup in peptideGroups)
                    {
                        // The group's first sequence stands for the whole group, both for the PTM
                        // count check and as the peptide of the PeptideSpectrumMatch.
                        AminoAcidSequence peptide = isoformPeptideGroup.First<AminoAcidSequence>();
                        // The count from GetModificationAASeqPosPairs(true) is compared with
                        // MaxPTMCount; a limit of 0 lets every group through.
                        if(peptide.GetModificationAASeqPosPairs(true).Count <= MaxPTMCount.Value || MaxPTMCount.Value == 0)
                        {
                            // Each group gets its own copy of the spectrum's peak array.
                            PeptideSpectrumMatch psm = new PeptideSpectrumMatch(item.FirstScan, spectrumType, (int)item.Charge, item.MassOverCharge, peakList.ToArray(), peptide);
                            
                            // One entry per group member records its peptide ID and modification
                            // positions, so results can be written back to each peptide.
                            List<SpectraPackageItem.ptmModificationPosition> modificationMaps = new List<SpectraPackageItem.ptmModificationPosition>(isoformPeptideGroup.Count());
                            foreach(GARSANO.ptmRS.AminoAcidSequence pep in isoformPeptideGroup)
                            {           
                                modificationMaps.Add(new SpectraPackageItem.ptmModificationPosition 
                                {
                                    PeptideID = pep.ID,
                                    ModificationMap = pep.GetModificationAASeqPosPairs(false)
                                });
                                
                            }
                            // The weight is the group's share of the spectrum's peptides. For 3
                            // peptides split into groups of 2 and 1, the weights are 2/3 and 1/3.
                            spectraPackageItems.Add(new SpectraPackageItem(psm, (double)isoformPeptideGroup.Count / peptides.Count, modificationMaps));
                        }
                        else
                        {                        
                            // Groups over the limit are still returned, with their peptide IDs,
                            // weight and reason text, so they are reported without being scored.
                            List<int> IDs = new List<int>();
                            IDs = isoformPeptideGroup.Select(w => w.ID).ToList<int>();
                            spectraPackageItems.Add(new SpectraPackageItem(IDs, (double)isoformPeptideGroup.Count / peptides.Count, "Too many NL-allowing PTMs", -1, -1));
                        }   
                    }
                    spectraPackageItems.TrimExcess();
                    returnList.Add(spectraPackageItems);
                }
                returnList.TrimExcess();

                // Totals grow only when the method gets this far, and they feed the completion
                // message of RescorePTMSites.
                totalNumberOfSpectraPacked += numberOfSpectraPacked;
                totalNumberOfPeptidesPacked += numberOfPeptidesPacked;
                return returnList.Count > 0 ? returnList : null;
            }
            catch
            {
                throw;
            }
            finally
            {
                // The enumerator and reader are disposed on every exit. The barrier is released
                // last, so no other thread touches the database while they are still open.
                if (enumMassPeakItem != null)
                {
                    enumMassPeakItem.Dispose();
                    enumMassPeakItem = null;
                }
                if (peptideReader != null)
                {
                    peptideReader.Dispose();
                    peptideReader = null;
                }
                m_PDDatabaseSingleBarrier.Set();
            }
        }

        /// <summary>
        /// Fills m_scoredModification from the search node's dynamic modification parameters.
        /// Entries whose delta masses agree within 0.0001 are merged, so one scored modification
        /// covers every residue given for that mass. useAverageMass is set first because both the
        /// mass filter and the merge depend on it. If any merged entry ends with no target
        /// residues, the whole map becomes null; an empty map stays empty.
        /// </summary>
        protected virtual void InitializeModification(ProcessingNodeInfo searchNode)
        {
            try
            {               
                this.useAverageMass = false;
                // Only the first parameter that is a BooleanParameter with the average-mass
                // purpose counts: its value decides useAverageMass, and the loop stops either way.
                foreach (BooleanParameter item in searchNode.Parameters.Where(param => param.Value.IntendedPurpose == ParameterPurpose.UseAverageMass).Select(param => param.Value as BooleanParameter))
                {
                    if (item == null)
                    {
                        continue;
                    }
                    bool flag = item.Value;
                    if (!flag)
                    {
                        break;
                    }
                    this.useAverageMass = true;
                    break;
                }

                List<ParameterPurpose> parameterPurposes = new List<ParameterPurpose>();
                parameterPurposes.Add(ParameterPurpose.ModificationSpecification);

                this.m_scoredModification = new Dictionary<AAModification, ptmModificationParameter>();
                // Takes only parameters with a value set; entries that are not
                // ModificationParameter come out as null and are skipped below.
                foreach (ModificationParameter parameter in from param in searchNode.Parameters
                                                            where ((parameterPurposes.Contains(param.Value.IntendedPurpose) && param.Value.IsValueSet))
                                                            select param.Value as ModificationParameter)
                {
                    if (parameter == null)
                    {
                        continue;
                    }
                    // Substitutions are never scored.
                    if (parameter.Modification.IsSubstitution)
                    {
                        continue;
                    }
                    if (PhosphoRSMode.Value)
                    {
                        // In PhosphoRS mode, a modification is kept only if its delta mass is
                        // within 0.001 of the fixed reference mass for the chosen mass type.
                        if (!NumericHelper.AreAproximatelyEqual(this.useAverageMass ? parameter.Modification.DeltaAverageMass : parameter.Modification.DeltaMass, this.useAverageMass ? 79.9799 : 79.966331, 0.001))
                        {
                            continue;
                        }
                    }
                    List<KeyValuePair<AAModification, ptmModificationParameter>> list3;
                    // Looks for an already collected modification with the same delta mass, using
                    // the mass type chosen above.
                    if (this.useAverageMass)
                    {
                        list3 = (from w in this.m_scoredModification
                                 where this.useAverageMass && NumericHelper.AreAproximatelyEqual(w.Key.DeltaAverageMass, parameter.Modification.DeltaAverageMass, 0.0001)
                                 select w).ToList<KeyValuePair<AAModification, ptmModificationParameter>>();
                    }
                    else
                    {
                        list3 = (from w in this.m_scoredModification
                                 where !this.useAverageMass && NumericHelper.AreAproximatelyEqual(w.Key.DeltaMass, parameter.Modification.DeltaMass, 0.0001)
                                 select w).ToList<KeyValuePair<AAModification, ptmModificationParameter>>();
                    }
                    // This is the first modification at this mass: its residues become the target
                    // list, and only targets with at least one neutral loss go into NeutralLosses.
                    if (list3.Count < 1)
                    {
                        AAModification modification = parameter.Modification;
                        ptmModificationParameter parameter2 = new ptmModificationParameter();
                        parameter2.NeutralLosses = ( from w in parameter.Modification.ModificationTargets
                                                    where w.NeutralLosses.Count > 0
                                                    select w ).ToList<AAModificationTarget>();
                        parameter2.targetOneLetter = (from c in parameter.Acids
                                                      select c.OneLetterCode).ToList<char>();
                        this.m_scoredModification.Add(modification, parameter2);
                    }
                    else
                    {
                        // The same mass was seen before, so the first match absorbs the new
                        // residues without duplicates. Example: an entry for S and T merged with a
                        // parameter on T and Y ends up with S, T, Y. parameter3 is a copy of the
                        // struct: adding to its lists changes the shared lists, but a newly
                        // created list must be written back to the dictionary, as the else branch
                        // does.
                        ptmModificationParameter parameter3 = list3[0].Value;
                        if ((parameter3.targetOneLetter != null) && (parameter3.targetOneLetter.Count > 0))
                        {
                            foreach (char ch in from c in parameter.Acids
                                                select (c.OneLetterCode))
                            {
                                if (!parameter3.targetOneLetter.Contains(ch))
                                {
                                    parameter3.targetOneLetter.Add(ch);
                                }
                            }
                        }
                        else
                        {
                            parameter3.targetOneLetter = (from c in parameter.Acids
                                                          select (c.OneLetterCode)).ToList<char>();
                            this.m_scoredModification[list3[0].Key] = parameter3;
                        }
                        // Neutral-loss targets of the merged parameter are appended to the first
                        // match's list.
                        foreach (AAModificationTarget target in from w in parameter.Modification.ModificationTargets
                                                                where (w.NeutralLosses != null) && (w.NeutralLosses.Count > 0)
                                                                select w)
                        {
                            parameter3.NeutralLosses.Add(target);
                        }
                    }

                }
                // A single entry without target residues voids the whole map, not just that entry.
                if (((this.m_scoredModification.Count > 0) && ((from w in this.m_scoredModification
                                                                where w.Value.targetOneLetter.Count < 1
                                                                select w).ToList<KeyValuePair<AAModification, ptmModificationParameter>>().Count > 0)))
                {
                    this.m_scoredModification = null;
                }
            }
            catch (Exception)
            {
                throw;
            } 
        }

        /// <summary>
        /// Starts from the node's own FragmentTolerance value as a raw number. When
        /// UseDefaultTolerance is set, each non-null fragment tolerance parameter of the search
        /// node overrides it, so the last one wins. GetToleranceInU(1000.0) expresses that
        /// tolerance in u at a reference mass of 1000; for example, 20 ppm becomes 0.02.
        /// </summary>
        private double GetMassTolerance(ProcessingNodeInfo searchNode)
        {
            double Tolerance = FragmentTolerance.Value.Tolerance;

            if (UseDefaultTolerance.Value)
            {
                foreach (MassToleranceParameter item in searchNode.Parameters.Where(param => param.Value.IntendedPurpose == ParameterPurpose.FragmentMassTolerance).Select(param => param.Value as MassToleranceParameter))
                {
                    if (item != null)
                    {
                        Tolerance = item.Value.GetToleranceInU(1000.0);
                    }
                }
            }

            return Tolerance;
        }

        /// <summary>
        /// Runs one localization pass for the search node. It resolves workflow data, builds and
        /// checks the scored modifications, reports the settings, starts the progress consumer,
        /// creates the processor, then blocks until the progress task ends. The early returns
        /// happen before any processor exists, and the finally block always reports totals and
        /// elapsed time.
        /// </summary>
        private void RescorePTMSites(IProcessingNode searchNode)
        {
            try
            {
                stopWatchTotalTime = Stopwatch.StartNew();
                workflow = this.ProcessingServices.WorkflowRepository.GetWorkflow();
                searchNodeInfo = workflow.WorkflowTree.GetNodeByProcessingNodeNumber(searchNode.ProcessingNodeNumber);
                _searchNode = searchNode;
                string StandardMessage;
                // Built before the modification conversion, since both the conversion and
                // AddModifications look up amino acids by ID.
                AminoAcidtoID = ProcessingServices.AminoAcidRepository.GetAllAminoAcids().ToDictionary(w => w.ID, w => w);
                
                InitializeModification(this.searchNodeInfo);
                // Null means some scored modification has no target residues, so nothing is
                // localized.
                if (this.m_scoredModification == null)
                {                    
                    StandardMessage = string.Format("Site localization isn't performed for {0} ({1}), because no appropriate PTM is specified as dynamic modification in the search.", searchNode.DisplayName, searchNode.ProcessingNodeNumber);
                    SendProcessingMessage(StandardMessage);
                    m_log.Info(StandardMessage);
                    return; // search parameter prevent
                }

                double massTolerance = GetMassTolerance(searchNodeInfo);

                StandardMessage = string.Format("Scoring with {3} ({4}) for {0} ({1}) with a fragment ion mass tolerance of {2} m/z ", searchNode.DisplayName, searchNode.ProcessingNodeNumber, massTolerance, "ptmRS", m_ptmRSVersion);
                StandardMessage += MaxPTMCount.Value == 0 ? "allowing an unlimited number of PTMs with neutral loss " : string.Format("allowing a maximum of {0} PTMs with neutral loss ", MaxPTMCount.Value);
                StandardMessage += MaxIsoformCount.Value == 0 ? "and an unlimited number of isoforms per peptide." : string.Format("and {0} isoforms per peptide.", MaxIsoformCount);

                SendProcessingMessage(StandardMessage);
                m_log.Info(StandardMessage);

                if (PhosphoRSMode.Value)
                {
                    StandardMessage = "Non default parameter: Running in PhosphoRS Mode";
                    SendProcessingMessage(StandardMessage);
                    m_log.Info(StandardMessage);
                }

                // -2 is the default (no shuffling), so only other values are reported.
                if (RandomSeed.Value != -2)
                {
                    if (RandomSeed.Value == -1)
                        StandardMessage = "Non default parameter: use a random seed for each isoform group.";
                    else
                        StandardMessage = string.Format("Non default parameter: using a random seed of {0}.", RandomSeed.Value);

                    SendProcessingMessage(StandardMessage);
                    m_log.Info(StandardMessage);
                }

                if (UseMassAccuracyCorrection.Value)
                {
                    StandardMessage = "Non default parameter: Use mass accuracy correction TRUE";
                    SendProcessingMessage(StandardMessage);
                    m_log.Info(StandardMessage);
                }

                peptideReaderService = ProcessingServices.Get<IPeptideItemReaderService>(true);
                massPeakReaderService = ProcessingServices.Get<IMassPeakQueryItemReaderService>(true);
                
                // -- produce the list of dynamic modifications
                ptmAminoAcidModification = PhosphoRSTypeConverter.GetPtmScoreModification(m_scoredModification, out ptmAAModifications, this.useAverageMass, AminoAcidtoID);

                // In PhosphoRS mode, each converted modification keeps one neutral loss named Pho
                // per target residue, set to the largest of its former loss masses. Example:
                // losses of 10 and 20 become a single loss of 20 on every target. The residues are
                // read before ClearNeutralLosses runs.
                if (PhosphoRSMode.Value)
                {
                    foreach (AminoAcidModification item in ptmAminoAcidModification)
                    {                        
                        List<AminoAcidModification.NeutralLoss> neutrallosses = item.NeutralLosses();
                        if (neutrallosses != null && neutrallosses.Count > 0)
                        {
                            double maximum = neutrallosses.Select(w => w.DeltaMass).Max();
                            List<char> aaSequence = item.TargetAminoAcids.Select(w => w.OneLetterCode).ToList<char>();
                            item.ClearNeutralLosses();
                            foreach (Char name in aaSequence)
                                item.AddNeutralLosses(new AminoAcidModification.TargetInformation(-1, name), new AminoAcidModification.NeutralLoss("Pho", maximum));
                        }
                    }
                }

                // Both derived collections reuse each entry's targetOneLetter list. Residues that
                // AddModifications later adds for an existing key therefore also widen the filter
                // in GetFilteredPeptideItems.
                allModifications = m_scoredModification.ToDictionary(w => w.Key, w => w.Value.targetOneLetter);
                scoredPTMModID = m_scoredModification.Select(w => new Tuple<int, List<char>>(w.Key.ID, w.Value.targetOneLetter)).ToList<Tuple<int, List<char>>>();

                List<ProcessingNodeInfo> processingNodeInfo = new List<ProcessingNodeInfo>() { searchNodeInfo };
                // Used as the denominator for progress and passed to the processor.
                int totalNumberOfSpectra = massPeakReaderService.NumberOfMassPeakQueryItemsForSearchNodes(workflow, processingNodeInfo);
                this.totalNumberOfPeptidesPacked = 0;
                this.totalNumberOfSpectraPacked = 0;

                // With no spectra the method returns before the queue, the task and the processor
                // exist.
                if (totalNumberOfSpectra <= 0)
                {
                    StandardMessage = "No spectra found from search node. Quitting...";
                    SendProcessingMessage(StandardMessage);
                    m_log.Info(StandardMessage);
                    return;
                }

                // Unbounded FIFO queue. It is created after the early returns, so
                // GetProgressMessageQueue returns null in those cases.
                m_progressMessageQueue = new BlockingCollection<progressMessage>(new ConcurrentQueue<progressMessage>());

                #region definition of thread for progress writing
                // The consumer task forwards text messages under the database barrier and turns
                // progress counts into fractions of totalNumberOfSpectra. It ends once the queue
                // is marked complete and empty, which TryTake with timeout -1 reports by returning
                // false.
                var consumer = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        progressMessage message;

                        double currentProgress = -1.0;     // to ensure first difference 

                        double scoredSpectraCounter = 0.0;

                        while (!m_progressMessageQueue.IsCompleted && m_progressMessageQueue.TryTake(out message, -1))
                        {
                            if (message.type == progressMessage.typeOfMessage.MESSAGE)
                            {
                                if (message.message != null)
                                {
                                    try
                                    {
                                        // Text messages share the database barrier with package
                                        // reads and buffered result writes.
                                        m_PDDatabaseSingleBarrier.WaitOne();

                                        m_log.DebugFormat("({0}) {1}", ProcessingNodeNumber, message.message);
                                        base.SendProcessingMessage(message.message);                                            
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
                                continue;
                            }
                            else
                            {
                                // A progress update is sent only when the fraction has risen by at
                                // least 0.01. Example with 1000 spectra: a first count of 5 gives
                                // 0.005 and is sent because the start value is -1; the next update
                                // goes out once the count reaches 15.
                                scoredSpectraCounter += message.spectraProcessed;

                                double progress = scoredSpectraCounter / (double)totalNumberOfSpectra;

                                if (progress >= currentProgress + 0.01)
                                {
                                    currentProgress = progress;

                                    // Single-step and total progress carry the same fraction.
                                    base.SendProcessingMessage(new ProcessingSingleStepProgressMessage(this, currentProgress));
                                    base.SendProcessingMessage(new ProcessingTotalProgressMessage(this, currentProgress));
                                }
                            }
                        }
                    }
                    catch (Exception)
                    { 
                        throw; 
                    }
                }
                , TaskCreationOptions.PreferFairness);
                #endregion

                string PathXMLFiles;
                // GetFileName equals the whole value only when there is no directory part, so the
                // default name resolves to the application base directory.
                if (Path.GetFileName(XMLFilePath.Value) == XMLFilePath.Value)
                {
                    PathXMLFiles = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, XMLFilePath.Value);
                }
                else
                {
                    PathXMLFiles = XMLFilePath.Value;
                }
                StandardMessage = string.Format("Using .xml file: {0}", PathXMLFiles);
                SendProcessingMessage(StandardMessage);

                // Converted by member name, not by numeric value.
                var NeutralLossesPeaks = (ThreeStateEnum)Enum.Parse(typeof(ThreeStateEnum), Enum.GetName(typeof(ThreeStateSelection), ScoreNLPeaksToo.Value));

                // The node itself is the data connection, so the processor pulls packages through
                // GetNewDataPackage and gets the message queue through GetProgressMessageQueue.
                m_ptmRS = new AnyPTMProcessor(
                    dataConnection: this,
                    cancelationToken: m_searchCancel,
                    xmlFilePath: PathXMLFiles,
                    randomSeed: RandomSeed.Value,
                    maximalPeakDepth: MaxPeakDepth.Value,
                    maximalIsoforms: MaxIsoformCount.Value,
                    maximalNumberOfPTMs: MaxPTMCount.Value,
                    useDiagnosticIons: UseDiagnosticIons.Value,
                    scoreNLPeaks: NeutralLossesPeaks,
                    usedFragmentMassTolerance: massTolerance,
                    modifications: ptmAminoAcidModification,
                    totalNumberOfSpectra: totalNumberOfSpectra,
                    maxThreads: MaximalNumberOfThreads.Value
                    );

                m_ptmRS.UseMassAccuracyCorrection = UseMassAccuracyCorrection.Value;               
                // SaveOutput is handed over as the result callback; from here on the processor's
                // threads call back into the node.
                m_ptmRS.StartPTMLocalisation(SaveOutput);

                // wait for thread for progress calculation
                try
                {
                    // Blocks until the progress consumer finishes or the shared token is
                    // cancelled. Exceptions from the wait, including cancellation, are swallowed,
                    // so failure is judged only by ErrorHappened below.
                    consumer.Wait(m_searchCancel.Token);
                }
                catch (AggregateException exceptions)
                {
                    exceptions.Flatten().Handle(ex => true);
                }
                catch (Exception)
                {
                }
                
                // Cleared after the run; the next run rebuilds them in InitializeModification and
                // below.
                this.m_scoredModification = null;
                allModifications = null;
                ptmAAModifications = null;

                // Processor errors surface as one processing exception, which OnAllResultsSent
                // reports before cancelling the token.
                if (m_ptmRS.ErrorHappened)
                {
                    throw new MagellanProcessingException("One or more error occured");
                }
                return;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Runs on every exit, including the early returns and failures, so the completion
                // message is always sent; its totals can be zero.
                stopWatchTotalTime.Stop();
                String processingCompletedMessage = string.Format("Analysis of {0} spectra ({1} peptides) completed in {2}.", totalNumberOfSpectraPacked, totalNumberOfPeptidesPacked, stopWatchTotalTime.Elapsed.GetDisplayString());

                m_log.DebugFormat("({0}) {1}", ProcessingNodeNumber, processingCompletedMessage);
                SendProcessingMessage(processingCompletedMessage);
            }
        }

        /// <summary>
        /// Keeps peptides that have a listed activation type, a rank of at most MaximalPeptideRank,
        /// a main score above MinimalMainScore, and at least one modification whose ID is in
        /// modificationID on a residue listed for it. The activation check compares exact values,
        /// so any value outside the list is dropped. Example: PEPSIDE with a modification of ID 5
        /// at index 3 and an entry (5, [S, T]) sits on S, so it is kept.
        /// </summary>
        List<PeptideItem> GetFilteredPeptideItems(IEnumerable<PeptideItem> peptideItems, List<Tuple<int, List<char>>> modificationID)
        {
            List<PeptideItem> filteredPeptideItems = new List<PeptideItem>();
            bool found;

            foreach (PeptideItem pep in peptideItems)
            {
                if (pep.ActivationTypes != ActivationTypes.CID && pep.ActivationTypes != ActivationTypes.ECD && pep.ActivationTypes != ActivationTypes.ETD && pep.ActivationTypes != ActivationTypes.HCD && pep.ActivationTypes != ActivationTypes.MPD && pep.ActivationTypes != ActivationTypes.PQD)
                    continue;

                if (pep.SearchEngineRank > MaximalPeptideRank.Value)
                    continue;
                if (pep.MainScore.Value <= MinimalMainScore.Value)
                    continue;

                found = false;

                // Stops at the first qualifying modification, so each peptide is added at most
                // once.
                foreach (Pair<int, ChemicalModification> mod in pep.GetModificationMap())
                {
                    foreach (Tuple<int, List<char>> modAA in modificationID)
                    {
                        if (mod.Second.ID == modAA.Item1 && modAA.Item2.Contains(pep.Sequence[mod.First]))
                        {
                            found = true;

                            break;
                        }
                    }

                    if (found)
                    {
                        filteredPeptideItems.Add(pep);

                        break;
                    }
                }
            }

            return filteredPeptideItems;
        }

        /// <summary>
        /// Makes sure both dictionaries cover the residue each peptide modification sits on. If a
        /// modification is unknown, or known without this residue, the residue is recorded and the
        /// ptmRS modification is rebuilt from the full residue list. Example: a modification listed
        /// for S and T that is seen on Y gets S, T, Y and a fresh conversion; a later peptide with
        /// it on Y changes nothing. It runs inside GetNewDataPackage while the database barrier is
        /// held, which keeps its updates from overlapping.
        /// </summary>
        void AddModifications(PeptideItem peptideItem, IDictionary<AAModification, List<char>> allModifications, IDictionary<AAModification, AminoAcidModification> ptmModifications)
        {
            try
            {
                foreach (Pair<int, ChemicalModification> peptideMod in peptideItem.GetModificationMap())
                {
                    AAModification mod = peptideMod.Second as AAModification;
                    bool changed = false;
                    List<char> modifiedAA = null;

                    if (!allModifications.TryGetValue(mod, out modifiedAA))
                    {
                        modifiedAA = new List<char>();
                        modifiedAA.Add(peptideItem.Sequence[peptideMod.First]);
                        allModifications.Add(mod, modifiedAA);

                        changed = true;
                    }
                    else
                    {
                        if (!(modifiedAA.Contains(peptideItem.Sequence[peptideMod.First])))
                        {
                            modifiedAA.Add(peptideItem.Sequence[peptideMod.First]);
                            changed = true;
                        }
                    }

                    if (changed)
                    {
                        AminoAcidModification currentPTMMod = null;
                        // The old entry is removed first because Add throws on an existing key.
                        if (ptmModifications.TryGetValue(mod, out currentPTMMod))
                            ptmModifications.Remove(mod);

                        // The new ptmModificationParameter keeps only targets on listed residues
                        // that have a positive-mass neutral loss.
                        currentPTMMod = PhosphoRSTypeConverter.GetPtmScoreModification(mod, new ptmModificationParameter(mod, modifiedAA, AminoAcidtoID), this.useAverageMass, AminoAcidtoID);

                        ptmModifications.Add(mod, currentPTMMod);
                    }
                }
            }
            catch (Exception) 
            {
                throw;
            }
        }

        /// <summary>
        /// Writes one batch of isoform groups as peptide custom data: binomial score, isoform
        /// confidence probability, isoform group report, best site probabilities, and one site
        /// probability column per scored modification. Fields come from GetOrCreate with GUIDs from
        /// PTMSiteScorerGuids, so repeated batches write into the same fields. A failing
        /// per-modification column is logged and skipped; failures on the four fixed columns
        /// propagate.
        /// </summary>
        void SaveOutput(List<PTMResultClass.IsoformGroup> puffer, IProcessingNode searchNode)
        {
            try
            {
                // A null or empty batch writes nothing.
                if (puffer == null || puffer.Count == 0)
                    return;

                string log = string.Format("Storing ptmRS results. #PSMs: {0}", puffer.Count);
                m_log.Info(log);
                SendProcessingMessage(log);

                // Numeric score field with format "0", hidden by default.
                CustomDataField cdfScore = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(
                                      WorkflowID,
                                      PTMSiteScorerGuids.GetScoreGuid(ProcessingNodeNumber),
                                      string.Format("ptmRS [{0}]: Binomial Peptide Score", ProcessingNodeNumber),
                                      ProcessingNodeNumber,
                                      searchNode.ProcessingNodeNumber,
                                      CustomDataTarget.Peptides, CustomDataType.Double, CustomDataAccessMode.Write,
                                      DataVisibility.Hidden, GroupVisibility.All,
                                      "ResultItemDataPurpose/ResultItemMainScoreAscending", PlotType.General, "0", 1.0);

                IDictionary<int, double> scoreValues = PTMResultClass.get_PeptideIdPrsScoreMap(puffer);
                ProcessingServices.CustomDataService.WriteDouble(cdfScore, scoreValues);

                
                // Format "P1" shows the probability as a percentage with one decimal.
                CustomDataField cdfProbability = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(
                                                WorkflowID,
                                                PTMSiteScorerGuids.GetProbabilityGuid(ProcessingNodeNumber),
                                                string.Format("ptmRS [{0}]: Isoform Confidence Probability", ProcessingNodeNumber),
                                                ProcessingNodeNumber,
                                                searchNode.ProcessingNodeNumber,
                                                CustomDataTarget.Peptides, 
                                                CustomDataType.Double, 
                                                CustomDataAccessMode.Write,
                                                DataVisibility.Hidden, 
                                                GroupVisibility.All,
                                                null, 
                                                PlotType.General,
                                                "P1",
                                                1.0);

                IDictionary<int, double> probabilityValues = PTMResultClass.get_PeptideIdPrsProbabilityMap(puffer);
                ProcessingServices.CustomDataService.WriteDouble(cdfProbability, probabilityValues);


                string cdfName = string.Format("ptmRS [{0}]: Isoform Group Report", ProcessingNodeNumber);
                Guid cdfGuid = PTMSiteScorerGuids.getPTMSiteProbabilityGUID(ProcessingNodeNumber, cdfName);
                CustomDataField cdfIsogroupReport = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(
                                                   WorkflowID,
                                                   cdfGuid,
                                                   cdfName,
                                                   ProcessingNodeNumber,
                                                   searchNode.ProcessingNodeNumber,
                                                   CustomDataTarget.Peptides, 
                                                   CustomDataType.SerializedEntities, 
                                                   CustomDataAccessMode.Write,
                                                   DataVisibility.Hidden,
                                                   GroupVisibility.All,
                                                   null,
                                                   PlotType.None,
                                                   "0",
                                                   1.0);

                IDictionary<int, string> isoformGroupReportValues = PTMResultClass.get_PeptideIdPrsIsoformGroupReport(puffer);
                ProcessingServices.CustomDataService.WriteString(cdfIsogroupReport, isoformGroupReportValues);

                // The only field in this method that is visible by default, and only for PSMs.
                string cdfName2 = string.Format("ptmRS [{0}]: Best Site Probabilities", ProcessingNodeNumber);
                Guid cdfGuid2 = PTMSiteScorerGuids.getPTMSiteProbabilityGUID(ProcessingNodeNumber, cdfName2);
                CustomDataField cdfBestPrsSiteProbability = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(
                                                   WorkflowID,
                                                   cdfGuid2,
                                                   cdfName2,
                                                   ProcessingNodeNumber,
                                                   searchNode.ProcessingNodeNumber,
                                                   CustomDataTarget.Peptides, 
                                                   CustomDataType.SerializedEntities, 
                                                   CustomDataAccessMode.Write,
                                                   DataVisibility.Visible, 
                                                   GroupVisibility.PSMsOnly,
                                                   null,
                                                   PlotType.None,
                                                   "0",
                                                   1.0);

                IDictionary<int, string> BestPrsSiteProbabilityValues = PTMResultClass.get_PeptideIDBestPrsSiteProbabilityMap(puffer);
                ProcessingServices.CustomDataService.WriteString(cdfBestPrsSiteProbability, BestPrsSiteProbabilityValues);

                // Add a column for each modification selected
                foreach (AminoAcidModification aaMod in m_ptmRS.EquivalentModificationMap.ScoredModifications)
                {
                    // The column name includes the modification name, so each scored modification
                    // gets its own GUID and field.
                    cdfName = string.Format("ptmRS [{0}]: {1} Site Probabilities", ProcessingNodeNumber, aaMod.Name);

                    try
                    {
                        IDictionary<int, string> values = PTMResultClass.get_PeptideIdPrsSiteProbabilitiesMap(puffer, aaMod);

                        cdfGuid = PTMSiteScorerGuids.getPTMSiteProbabilityGUID(ProcessingNodeNumber, cdfName);
                        CustomDataField cdfPrsSiteProbabilities = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(
                                                               WorkflowID,
                                                               cdfGuid,
                                                               cdfName,
                                                               ProcessingNodeNumber,
                                                               searchNode.ProcessingNodeNumber,
                                                               CustomDataTarget.Peptides, 
                                                               CustomDataType.SerializedEntities, 
                                                               CustomDataAccessMode.Write,
                                                               DataVisibility.Hidden, 
                                                               GroupVisibility.PSMsOnly,
                                                               null,
                                                               PlotType.None,
                                                               "0",
                                                               1.0);

                        ProcessingServices.CustomDataService.WriteString(cdfPrsSiteProbabilities, values);
                    }
                    catch (Exception e)
                    {
                        // Only this column is lost; the loop continues with the next modification.
                        string msg = string.Format("Creation of column {0} failed. \n{1}", cdfName, e.Message);
                        m_log.Info(msg);
                        SendProcessingMessage(msg);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Drains the processor's result collection. While the producer is still adding, it writes
        /// in batches of 15000 isoform groups, each batch under the database barrier. Whatever
        /// remains is written at the end through a direct SaveOutput call.
        /// </summary>
        void SaveOutput(BlockingCollection<PTMResultClass.IsoformGroup> collection, CancellationTokenSource ct)
        {
            try
            {
                if (collection == null)
                    return;

                PTMResultClass.IsoformGroup current;
                List<PTMResultClass.IsoformGroup> puffer = new List<PTMResultClass.IsoformGroup>(15000);
                while (!collection.IsCompleted)
                {
                    // A cancellation seen here propagates through the outer handler, so the
                    // buffered groups are not written.
                    ct.Token.ThrowIfCancellationRequested();
                    if (ct.IsCancellationRequested)
                        return;

                    try
                    {
                        current = null;
                        // Blocks until an item arrives, the collection completes or the token is
                        // cancelled. A cancellation during this wait leaves the loop, and the
                        // buffered groups are still written below.
                        if (collection.TryTake(out current, -1, ct.Token))
                        {
                            puffer.Add(current);

                            // Once adding is complete no intermediate flushes happen; everything
                            // left goes into the final write.
                            if (!collection.IsAddingCompleted && puffer.Count >= 15000)
                            {
                                try
                                {
                                    m_PDDatabaseSingleBarrier.WaitOne();

                                    SaveOutput(puffer, _searchNode);
                                    // Starts a new buffer with the same capacity for the next
                                    // batch.
                                    puffer = new List<PTMResultClass.IsoformGroup>(15000);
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
                        break;
                    }
                }

                // Writes the remaining groups, whether the collection completed or the wait was
                // cancelled.
                if (puffer != null && puffer.Count > 0)
                {
                    SendProcessingMessage(string.Format("Writing current ptmRS results to file. Puffer has following size {0}", puffer.Count));
                    SaveOutput(puffer, _searchNode);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // Any other error cancels the shared token so the processor and the progress wait
                // stop, then propagates.
                ct.Cancel();
                throw;
            }

            return;
        }

        #endregion

        /// <summary>
        /// Per-modification data: the residues it is scored on and the targets that carry neutral
        /// losses. Copies of this struct share the two lists but not the fields themselves.
        /// </summary>
        internal struct ptmModificationParameter
        {
            public List<char> targetOneLetter;
            public List<AAModificationTarget> NeutralLosses;

            /// <summary>
            /// Keeps only targets whose residue is in targetOneLetter and that have a neutral loss
            /// with positive monoisotopic mass; an empty result is stored as null. Every target's
            /// AminoAcid ID must be in converter, or the lookup throws.
            /// </summary>
            public ptmModificationParameter(AAModification modification, List<char> targetOneLetter, Dictionary<int, Thermo.Magellan.BL.Data.AminoAcid> converter)
            {
                this.targetOneLetter = targetOneLetter;
                NeutralLosses = modification.ModificationTargets
                    .Where(w => targetOneLetter.Contains(converter[w.AminoAcid].OneLetterCode) && w.NeutralLosses.Any(v => v.MonoisotopicMass > 0.0))
                    .ToList<AAModificationTarget>();
                if (NeutralLosses.Count <= 0)
                {
                    NeutralLosses = null;
                }
            }
        }
    }


}
