/*
 * Hands out one random Guid per processing node number for each of four result kinds, and for site
 * probabilities one per node number and name. A Guid is created on the first request and returned
 * unchanged on every later request. Each lookup locks its own dictionary, so concurrent callers
 * asking for the same key share one Guid. Entries are never removed, and the private constructor
 * means only the static methods are used.
 */
using System;
using System.Collections.Generic;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using GARSANO.ptmRS;

namespace GARSANO.ptmRSNode
{
    /// Stores guids used for results of different processing nodes. It prevents the overriding of saved results.
    public class PTMSiteScorerGuids 
    {
        /// <summary>
        ///     Store the guid of the ptmRS processing node.
        /// </summary>
        private static Dictionary<int, Guid> ScoreGUID = new Dictionary<int, Guid>();

        /// <summary>
        ///     Store guid for the ptmRS processing node PSM probability result.
        /// </summary>
        private static Dictionary<int, Guid> ProbabilityGuid = new Dictionary<int, Guid>();

        /// <summary>
        ///     Stores the guid for the ptmScore processing node result for one site probability.
        /// </summary>
        private static Dictionary<int, Dictionary<string, Guid>> SiteProbabilities = new Dictionary<int,Dictionary<string,Guid>>();

        /// <summary>
        /// Per-node Guids for the isoform group report, filled lazily through GetGuid.
        /// </summary>
        private static Dictionary<int, Guid> IsoformGroupReportGuid = new Dictionary<int, Guid>();

        /// <summary>
        /// Per-node Guids for the best site probability, filled lazily through GetGuid.
        /// </summary>
        private static Dictionary<int, Guid> BestSiteProbabilityGuid = new Dictionary<int, Guid>();

        private PTMSiteScorerGuids()
        {
        }
        /// <summary>
        /// Lookup and creation share one lock, so two threads can't both miss the same node number;
        /// without it, the second Add would throw on a duplicate key.
        /// </summary>
        static public Guid GetScoreGuid(int processingNodeNumber)
        {
            lock(ScoreGUID)
            {
                Guid id;
                if (!ScoreGUID.TryGetValue(processingNodeNumber, out id))
                {
                    id = Guid.NewGuid();
                    ScoreGUID.Add(processingNodeNumber,id);
                }
                return id;
            }
        }

        static public Guid GetProbabilityGuid(int processingNodeNumber)
        {
            lock (ProbabilityGuid)
            {
                Guid id;
                if (!ProbabilityGuid.TryGetValue(processingNodeNumber, out id))
                {
                    id = Guid.NewGuid();
                    ProbabilityGuid.Add(processingNodeNumber,id);
                }

                return id;
            }
        }

        static public Guid GetIsoformGroupReportGUID(int processingNodeNumber)
        {
            return GetGuid(IsoformGroupReportGuid, processingNodeNumber);
        }

        static public Guid GetBestSiteProbability(int processingNodeNumber)
        {
            return GetGuid(BestSiteProbabilityGuid, processingNodeNumber);
        }

        /// <summary>
        /// Shared lock-and-create helper that locks the passed dictionary itself, so each
        /// dictionary is guarded separately from the others.
        /// </summary>
        private static Guid GetGuid(Dictionary<int, Guid> guids, int processingNodeNumber)
        {
            lock (guids)
            {
                Guid id;
                if (!guids.TryGetValue(processingNodeNumber, out id))
                {
                    id = Guid.NewGuid();
                    guids.Add(processingNodeNumber, id);
                }
                return id;
            }
        }

        /// <summary>
        /// Uses a two-level lookup under one lock on the outer dictionary, which also guards the
        /// inner ones. For example, node 3 with two different names gets two distinct Guids, and
        /// repeating either name returns its earlier Guid.
        /// </summary>
        static public Guid getPTMSiteProbabilityGUID(int processingNodeNumber, string name)
        {
            lock (SiteProbabilities)
            {
                Dictionary<string, Guid> currentNodeProbabilities;
                // Creates and registers the node's inner dictionary the first time this node
                // number is seen.
                if (!SiteProbabilities.TryGetValue(processingNodeNumber, out currentNodeProbabilities))
                {
                    currentNodeProbabilities = new Dictionary<string, Guid>();
                    SiteProbabilities.Add(processingNodeNumber, currentNodeProbabilities);
                }

                Guid id;
                if (!currentNodeProbabilities.TryGetValue(name, out id))
                {
                    id = Guid.NewGuid();
                    currentNodeProbabilities.Add(name, id);
                }

                return id;
            }
        }
    }
}
