/*
 * Holds one named score component: a Guid, a name, an on/off flag, two normalizing methods and two
 * delegates that work on a Feature.
 */
using System;
using System.Collections.Generic;
using GARSANO.Peakjuggler.Utils.Normalizing;
using GARSANO.Tools.Csv;
using RDotNet;

namespace GARSANO.Peakjuggler.Utils.FileTypes
{
    public class ScoreComponent
    {
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        public NormalizingMethod NormalizingMethod { get; set; }
        public NormalizingMethod RobustNormalizingMethod { get; set; }

        public Func<Feature, List<double>, double> CalculateScore;

        /// <summary>
        /// Returns 0 for every Feature until replaced. CalculateScore has no default and stays null
        /// until assigned.
        /// </summary>
        public Func<Feature, double> GatherParams = (f) => 0.0;

        public ScoreComponent()
        {

        }

    }
}
