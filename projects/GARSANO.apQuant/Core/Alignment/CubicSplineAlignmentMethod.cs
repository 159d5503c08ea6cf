/*
 * Maps retention times from one file to another, using one spline per ordered file pair fitted
 * through apex times that both files share. SetMaxTime must run for each file before Init whenever
 * end points are added. Init then builds the interpolators, and CalcOtherRt evaluates the one for
 * the requested direction. Coefficient, HTML and XML export are not supported and throw. IsReady
 * always reports true, with an empty reason.
 */
using System;
using System.Collections.Generic;
using GARSANO.apQuant.Utils.FileTypes;

namespace GARSANO.apQuant.Core.Alignment
{
    public class CubicSplineAlignmentMethod:IRtAlignmentMethod
    {
        /// <summary>
        /// Keyed by (source file, target file), so a mapping from b to a is separate from a to b
        /// and needs its own entry.
        /// </summary>
        private Dictionary<Tuple<int, int>, SplineInterpolator> _splineInterpolators = new Dictionary<Tuple<int, int>, SplineInterpolator>();
        /// <summary>
        /// Holds the per-file maximum time that Init uses as the far end point of each spline.
        /// </summary>
        private Dictionary<int, double> _maxTimes = new Dictionary<int, double>();

        /// <summary>
        /// The spline runs through the apex times of the items identified by MS/MS in the first
        /// file. With addFirstAndLast, SetMaxTime must already have been called for both files of
        /// every pair, or the lookup throws. A max time of 0 collides with the origin point and
        /// Add throws. Initialising a pair twice also throws.
        /// </summary>
        public void Init(Dictionary<int, string> idToFile, Dictionary<Tuple<int, int>, List<SearchItem>> itemsToInit, bool addFirstAndLast = true)
        {

            foreach (var itemToInit in itemsToInit)
            {
                // Keys are first-file times. Each distinct time may appear only once, because Add
                // rejects a duplicate key.
                var points = new Dictionary<double, double>();
                if (addFirstAndLast)
                {
                    points.Add(0,0);
                }

                var file1 = itemToInit.Key.Item1;
                var file2 = itemToInit.Key.Item2;

                if (addFirstAndLast)
                {
                    points.Add(_maxTimes[file1], _maxTimes[file2]);
                }

                foreach (var searchItem in itemToInit.Value)
                {
                    var features = searchItem.Features;
                    // Skips items missing either file, items with a zero apex time, and first-file
                    // times already used. When two items share a first-file time, the one seen
                    // first is kept.
                    if (features.ContainsKey(file1) && features[file1] != null && features.ContainsKey(file2) && features[file2] != null
                        && features[file1].ApexC12.ApexRetentionTime != 0.0 && features[file1].IdSource == "MS/MS" && !points.ContainsKey(features[file1].ApexC12.ApexRetentionTime))
                    {
                        points.Add(features[file1].ApexC12.ApexRetentionTime, features[file2].ApexC12.ApexRetentionTime);
                    }
                }
                _splineInterpolators.Add(new Tuple<int, int>(file1, file2), new SplineInterpolator(points));
            }
        }

        public Dictionary<Tuple<int, int>, string> GetCoefficientsString()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A pair that was never initialised throws KeyNotFoundException.
        /// </summary>
        public double CalcOtherRt(int @from, int to, double rtFrom)
        {

            return _splineInterpolators[new Tuple<int, int>(from, to)].GetValue(rtFrom);
            
        }

        public void SetMaxTime(int file, double maxTime)
        {
            // Setting the same file twice throws, because Add rejects a duplicate key.
            _maxTimes.Add(file, maxTime);
        }

        /// <summary>
        /// An unknown file returns 0 instead of throwing.
        /// </summary>
        public double GetMaxTime(int file)
        {
            double maxTime = 0.0;
            _maxTimes.TryGetValue(file, out maxTime);
            return maxTime;
        }

        public bool IsReady()
        {
            return true;
        }

        public string GetReason()
        {
            return string.Empty; ;
        }

        public Dictionary<Tuple<int, int>, string> GetHtml()
        {
            throw new NotSupportedException();
        }

        public Dictionary<Tuple<int, int>, string> GetXML()
        {
            throw new NotSupportedException();
        }
    }
}
