/*
 * Holds the mutable state of one processing node between calls: received spectrum files, the
 * search and validation nodes seen, accessor objects for scores, areas, ids and confidence,
 * forward and decoy score lists, and the cutoffs derived from them. Two reset methods differ in
 * scope. PrepareForReusal clears only the accessors, score components, iteration and PhosphoRs
 * flag. Cleanup also empties the collected files and node lists and resets the flags.
 */
using GARSANO.apQuant.Utils;
using GARSANO.apQuant.Utils.FileTypes;
using System.Collections.Generic;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.Processing.Workflows;

namespace GARSANO.apQuant.Node
{
    public class Configuration
    {
        public bool AllSpectrumFilesReceived = false;
        public readonly List<IProcessingNode> SearchNodes = new List<IProcessingNode>();
        public readonly List<ProcessingNodeInfo> SearchNodeInfos = new List<ProcessingNodeInfo>();
		public readonly List<ProcessingNodeInfo> ValidateNodesInfos = new List<ProcessingNodeInfo>();
		
        //the scorename to use for normalization.
        public dynamic ScoreAccessor;
        public dynamic DecoyScoreAccessor;
        public object AreaAccessor;
        public object IdAccessor;
        public object ConfAccessor;
		public bool AllowCleanup = false;
        /// <summary>
        /// Starts true, but Cleanup sets it false, so a cleaned instance differs from a fresh one
        /// here.
        /// </summary>
        public bool AllAssignmentsRecieved = true;
        public bool PhosphoRs = true;

        public int Iteration = 0;

        /// <summary>
        /// Keeps SpectrumFiles, node lists, AllSpectrumFilesReceived, AllowCleanup and
        /// AllAssignmentsRecieved, so collected inputs survive into the next pass.
        /// </summary>
        public void PrepareForReusal()
        {
            ScoreAccessor = null;
            DecoyScoreAccessor = null;
            AreaAccessor = null;
            IdAccessor = null;
            ConfAccessor = null;
            Iteration = 0;
            ScoreComponents.Clear();
            PhosphoRs = true;
        }

        /// <summary>
        /// Neither this nor PrepareForReusal touches ForwardScores, DecoyScores or the three
        /// cutoffs; their values carry over.
        /// </summary>
        public void Cleanup()
        {
            SpectrumFiles.Clear();
            AllSpectrumFilesReceived = false;
            AllAssignmentsRecieved = false;
            SearchNodes.Clear();
            SearchNodeInfos.Clear();
            ValidateNodesInfos.Clear();
            PhosphoRs = true;

            Iteration = 0;
            AllowCleanup = false;

            ScoreComponents.Clear();
            ScoreAccessor = null;
            DecoyScoreAccessor = null;
            AreaAccessor = null;
            IdAccessor = null;
            ConfAccessor = null;
		}

        public List<ScoreComponent> ScoreComponents = new List<ScoreComponent>();
        public List<Thermo.Magellan.BL.DomainObjects.SpectrumFile> SpectrumFiles = new List<Thermo.Magellan.BL.DomainObjects.SpectrumFile>();
        public List<double> ForwardScores = new List<double>();
        public List<double> DecoyScores = new List<double>();
        public double ScoreCutoff;
        public double medCuttof;
        public double highCuttof;
    }
}
