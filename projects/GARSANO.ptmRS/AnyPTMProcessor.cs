/*
 * Runs the localisation: it pulls packages of up to 200 spectra from the data connection, scores
 * each isoform group in parallel with one shared PTMScorer, and pushes every result into a
 * blocking collection that a long-running save task drains while scoring goes on. The constructor
 * builds the modification map and the scorer once, and StartPTMLocalisation then loops until the
 * connection returns null. Its finally block completes the result collection, waits for the saver
 * and only then completes the progress queue. Failures from scoring or saving set ErrorHappened
 * and are rethrown after that cleanup: cancellations as they are, anything else wrapped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace GARSANO.ptmRS
{
    /// <summary>
    /// Localises the scored modifications of the PSMs that the data connection hands out. The results go into a
    /// collection consumed by the caller's save action on its own thread; the progress queue is completed at the end.
    /// </summary>
    public class AnyPTMProcessor : IDisposable
    {
        /// <summary>
        /// Batch size requested from GetNewDataPackage; the outer list it returns counts spectra,
        /// and that count is what is added to scoredSpectra.
        /// </summary>
        private const int PackageSize = 200;

        private readonly IDataConection dataConnection;
        private readonly CancellationTokenSource cancelationToken;
        private readonly int randomSeed;
        private readonly int maxThreads;
        private readonly int totalNumberOfSpectra;
        private readonly PTMScorer scorer;
        private bool disposed;

        public AnyPTMProcessor(IDataConection dataConnection, CancellationTokenSource cancelationToken, XDocument configuration, int randomSeed,
                               bool useDiagnosticIons, int maximalPeakDepth, int maximalIsoforms, int maximalNumberOfPTMs, ThreeStateEnum scoreNLPeaks,
                               double usedFragmentMassTolerance, List<AminoAcidModification> modifications, int totalNumberOfSpectra, int maxThreads)
        {
            this.dataConnection = dataConnection;
            // A missing source is replaced so that the one-argument StartPTMLocalisation always
            // has a token to pass on.
            this.cancelationToken = cancelationToken ?? new CancellationTokenSource();
            this.randomSeed = randomSeed;
            this.totalNumberOfSpectra = totalNumberOfSpectra;
            // Zero or a negative value means one worker per processor; the value becomes
            // Parallel.ForEach's MaxDegreeOfParallelism.
            this.maxThreads = maxThreads > 0 ? maxThreads : Environment.ProcessorCount;
            // Built before the scorer because the scorer is given this map.
            EquivalentModificationMap = new ModificationManagement(configuration, modifications ?? new List<AminoAcidModification>());
            scorer = new PTMScorer(configuration, EquivalentModificationMap, scoreNLPeaks, usedFragmentMassTolerance, maximalPeakDepth, maximalIsoforms);
        }

        public bool UseMassAccuracyCorrection { get; set; }

        public bool ErrorHappened { get; private set; }

        public ModificationManagement EquivalentModificationMap { get; private set; }

        public void StartPTMLocalisation(Action<BlockingCollection<PTMResultClass.IsoformGroup>> saveOutput)
        {
            StartPTMLocalisation(saveOutput, cancelationToken);
        }

        /// <summary>Scores all packages until the data connection returns null; returns when the save action has finished.</summary>
        public void StartPTMLocalisation(Action<BlockingCollection<PTMResultClass.IsoformGroup>> saveOutput, CancellationTokenSource cancellation)
        {
            BlockingCollection<progressMessage> progress = dataConnection.GetProgressMessageQueue();
            BlockingCollection<PTMResultClass.IsoformGroup> results = new BlockingCollection<PTMResultClass.IsoformGroup>();
            CancellationToken token = cancellation.Token;
            // The saver starts before any scoring, so results are consumed while they are
            // produced; LongRunning asks for a dedicated thread because saveOutput may block on
            // the collection for the whole run.
            Task saver = Task.Factory.StartNew(() => saveOutput(results), TaskCreationOptions.LongRunning);
            Exception error = null;
            // -2: isoforms in their order, -1: random seed, >= 0: fixed seed (one generator per isoform group)
            Random seeds = randomSeed == -2 ? null : randomSeed == -1 ? new Random() : new Random(randomSeed);
            int scoredSpectra = 0;
            try
            {
                progress.Add(new progressMessage(progressMessage.typeOfMessage.PDLog, string.Format("Localising modifications on {0} spectra.", totalNumberOfSpectra), 0));
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    int numberOfSpectra, numberOfPeptides;
                    List<List<SpectraPackageItem>> package = dataConnection.GetNewDataPackage(PackageSize, out numberOfSpectra, out numberOfPeptides);
                    if (package == null)
                        break;

                    // Seeds are drawn here, in one thread and in package order, before the
                    // parallel loop, so with a fixed seed every group gets the same generator
                    // however the threads are scheduled. With -2 every entry is -1 and the scorer
                    // gets null. With seed 5, each group gets new Random(n) for the next n from
                    // new Random(5).
                    var work = package.Select(spectrum => new { Items = spectrum, Seeds = spectrum.Select(w => seeds == null ? -1 : seeds.Next()).ToList() }).ToList();
                    // The isoform groups of one spectrum are scored in order on one thread.
                    // Cancelling the token stops the loop with an OperationCanceledException.
                    Parallel.ForEach(work, new ParallelOptions { MaxDegreeOfParallelism = maxThreads, CancellationToken = token }, spectrum =>
                    {
                        for (int i = 0; i < spectrum.Items.Count; i++)
                            results.Add(scorer.Score(spectrum.Items[i], spectrum.Seeds[i] < 0 ? null : new Random(spectrum.Seeds[i])));
                        // One PROGRESS message with value 1 per spectrum, not per isoform group.
                        progress.Add(new progressMessage(progressMessage.typeOfMessage.PROGRESS, null, 1));
                    });
                    scoredSpectra += package.Count;
                }
                progress.Add(new progressMessage(progressMessage.typeOfMessage.PDLog, string.Format("Localisation finished for {0} spectra.", scoredSpectra), 0));
            }
            catch (Exception e)
            {
                ErrorHappened = true;
                // Parallel.ForEach wraps exceptions from its body in an AggregateException; the
                // first inner one is kept so that the log line and the rethrow show the real
                // cause.
                error = e is AggregateException && e.InnerException != null ? e.InnerException : e;
                progress.Add(new progressMessage(progressMessage.typeOfMessage.PDLog, "Localisation failed: " + error.Message, 0));
            }
            finally
            {
                // Must come before saver.Wait: a saver that reads until the collection is
                // completed would otherwise wait forever.
                results.CompleteAdding();
                try
                {
                    saver.Wait();
                }
                catch (AggregateException e)
                {
                    ErrorHappened = true;
                    // An error from scoring takes priority; the saver's error is only kept when
                    // scoring did not fail.
                    error = error ?? e.InnerException;
                }
                // Completed last, so both log lines and any failure message are already in the
                // queue when the consumer sees it end.
                progress.CompleteAdding();
            }
            if (error != null)
                throw error is OperationCanceledException ? error : new InvalidOperationException("ptmRS localisation failed: " + error.Message, error);
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}
