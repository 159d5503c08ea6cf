/*
 * Holds the run options that PeakjugglerCore reads, with defaults set in the constructor; Dispose
 * clears the three list properties.
 */
using System;
using System.Collections.Generic;
using GARSANO.Peakjuggler.Utils.FileTypes;
using GARSANO.Peakjuggler.Core.Alignment;

namespace GARSANO.Peakjuggler.Core
{
    public class PeakjugglerSettings:IDisposable
    {
        /// <summary>
        /// Properties not set here keep language defaults: SelectionMethod and AlignmentMethod get
        /// their enums' zero value, WorkingDirectory, Name and PeakParams stay null, and HighConf
        /// and LowConf stay 0.
        /// </summary>
        public PeakjugglerSettings()
        {
            PlotPeaks = false;
            MinimumProfilePoints = 3;

            // Off by default; PeakjugglerCore.InitializeAlignment also sets it back to false when
            // the alignment method is not ready.
            RtCorrection = false;
            SequencesToFilter = new List<string>();
            AccessionsToFilter = new List<string>();
            // Each entry is reduced to its bare file name when InitializeAlignment sets the
            // alignment time limits.
            SpectrumFiles = new List<string>();
            SequenceFiltering = false;
            AccessionFiltering = false;
            ReadingWindow = 10;
            // PTM
            NumberOfThreads = 2;
            ProbabilityThreshold = 75;
            PtmRsColumn = string.Empty;
            MassTolerance = 5;
            MaxSearchEngineRank = 1;
            MinSequenceLenght = 7;
            MinScore = 150;
            ConfidenceLevel = "High";
            MatchBetweenRuns = false;
            WriteSqlite = false;
            WriteCsv = false;
            UseSmoothenedValues = false;
            UseMedian = false;

            NoiseLevel = 50000;
            MinTimeForPeak = 0.1;
        }

        public double NoiseLevel { get; set; }
        public double MinTimeForPeak { get; set; }
        public bool MatchBetweenRuns { get; set; }
        public string ConfidenceLevel { get; set; }
        public int MinSequenceLenght { get; set; }
        public int MaxSearchEngineRank { get; set; }
        public double MassTolerance { get; set; }
        public string PtmRsColumn { get; set; }
        public double ProbabilityThreshold { get; set; }
        public int NumberOfThreads { get; set; }
        public double ReadingWindow { get; set; }
        public bool AccessionFiltering { get; set; }
        public bool SequenceFiltering { get; set; }
        public List<string> AccessionsToFilter { get; set; }
        public List<string> SequencesToFilter { get; set; }
        public bool RtCorrection { get; set; }
        public SelectionMethod SelectionMethod { get; set; }
        public AlignmentMethod AlignmentMethod { get; set; }
        public int MinimumProfilePoints { get; set; }
        public bool PlotPeaks { get; set; }
        public List<string> SpectrumFiles { get; set; }
        public string WorkingDirectory { get; set; }
        public string Name { get; set; }
        public bool WriteSqlite { get; set; }
        public bool WriteCsv { get; set; }
        public double MinScore { get; set; }
        public bool UseSmoothenedValues { get; set; }
        public bool UseMedian { get; set; }
        public double HighConf { get; set; }
        public double LowConf { get; set; }
        /// <summary>
        /// Passed unchanged to every Peak3D built in CalculateAreasForTraces; the constructor
        /// leaves it null.
        /// </summary>
        public PeakParameters PeakParams { get; set; }

        /// <summary>
        /// Empties the lists in place instead of replacing them, so any holder of the same list
        /// objects also sees them empty.
        /// </summary>
        public void Dispose()
        {
            SequencesToFilter.Clear();
            AccessionsToFilter.Clear();
            SpectrumFiles.Clear();
            GC.SuppressFinalize(this);
        }
    }
}
