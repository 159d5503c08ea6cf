using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace GARSANO.ptmRS
{
    /// <summary>Fragmentation of a spectrum; decides which fragment ion types are scored.</summary>
    public enum SpectrumType
    {
        CID,
        ETD,
        HCD,
        ETHCD
    }

    public enum FragmentIonTerminalType
    {
        N_Terminal,
        C_Terminal
    }

    /// <summary>Whether neutral loss peaks are scored: Automatic follows the configuration per activation type.</summary>
    public enum ThreeStateEnum
    {
        Automatic,
        Yes,
        No
    }

    public class Peak
    {
        public Peak(double mz, double intensity)
        {
            MZ = mz;
            Intensity = intensity;
        }

        public double MZ { get; private set; }
        public double Intensity { get; private set; }
    }

    /// <summary>A message from the processor to the node: a log line (PDLog, MESSAGE) or a progress step (PROGRESS).</summary>
    public class progressMessage
    {
        public enum typeOfMessage
        {
            PDLog,
            MESSAGE,
            PROGRESS
        }

        public typeOfMessage type;
        public string message;
        public double spectraProcessed;

        public progressMessage(typeOfMessage type, string message, double spectraProcessed)
        {
            this.type = type;
            this.message = message;
            this.spectraProcessed = spectraProcessed;
        }
    }

    /// <summary>The data source of the processor (the node).</summary>
    public interface IDataConection
    {
        BlockingCollection<progressMessage> GetProgressMessageQueue();

        /// <summary>Next batch: outer list = spectra, inner list = isoform groups of that spectrum; null at the end.</summary>
        List<List<SpectraPackageItem>> GetNewDataPackage(int desiredPackageSize, out int numberOfSpectraPacked, out int numberOfPeptidesPacked);
    }

    public class PeptideSpectrumMatch
    {
        public PeptideSpectrumMatch(int spectrumId, SpectrumType spectrumType, int charge, double precursorMz, Peak[] peaks, AminoAcidSequence sequence)
        {
            SpectrumID = spectrumId;
            SpectrumType = spectrumType;
            Charge = charge;
            PrecursorMZ = precursorMz;
            Peaks = peaks;
            Sequence = sequence;
        }

        public int SpectrumID { get; private set; }
        public SpectrumType SpectrumType { get; private set; }
        public int Charge { get; private set; }
        public double PrecursorMZ { get; private set; }
        public Peak[] Peaks { get; private set; }
        public AminoAcidSequence Sequence { get; private set; }
    }

    /// <summary>One isoform group of one spectrum: scored with its PSM, or carried unscored with a reason.</summary>
    public class SpectraPackageItem
    {
        public class ptmModificationPosition
        {
            public int PeptideID;
            public List<Tuple<int, AminoAcidModification>> ModificationMap;
        }

        public SpectraPackageItem(PeptideSpectrumMatch psm, double weight, List<ptmModificationPosition> modificationMaps)
        {
            PSM = psm;
            Weight = weight;
            ModificationMaps = modificationMaps;
            PeptideIDs = modificationMaps.ConvertAll(w => w.PeptideID);
        }

        public SpectraPackageItem(List<int> peptideIds, double weight, string reason, double score, double probability)
        {
            PeptideIDs = peptideIds;
            Weight = weight;
            Reason = reason;
            Score = score;
            Probability = probability;
        }

        public PeptideSpectrumMatch PSM { get; private set; }
        public double Weight { get; private set; }
        public List<ptmModificationPosition> ModificationMaps { get; private set; }
        public List<int> PeptideIDs { get; private set; }
        /// <summary>Why the group is not scored (null when it is).</summary>
        public string Reason { get; private set; }
        public double Score { get; private set; }
        public double Probability { get; private set; }
    }
}
