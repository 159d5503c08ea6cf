/*
 * Builds one retention-time mapping per ordered pair of spectrum files and converts times with it.
 * When addFirstAndLast is true, SetMaxTime must have been called for every file first, because
 * Init reads both files' maximum times to anchor the end of each curve. Init stores a
 * SplineInterpolator per pair, and CalcOtherRt looks it up by the same (from, to) key. Html, XML
 * and coefficient export are not supported and throw.
 */
namespace GARSANO.Peakjuggler.Core.Alignment
{
    using System;
    using System.Collections.Generic;

    public class CubicSplineAlignmentMethod : IRtAlignmentMethod
    {
        private Dictionary<Tuple<string, string>, SplineInterpolator> _splineInterpolators = new Dictionary<Tuple<string, string>, SplineInterpolator>();
        private Dictionary<string, double> _maxTimes = new Dictionary<string, double>();

        public CubicSplineAlignmentMethod()
        {
        }

        public void Init(Dictionary<Tuple<string, string>, List<Utils.FileTypes.SearchItem>> itemsToInit, bool addFirstAndLast = true)
        {
            foreach (KeyValuePair<Tuple<string, string>, List<Utils.FileTypes.SearchItem>> kvp in itemsToInit)
            {
                // Keys are source retention times and values are the matching target times; Add
                // throws on a repeated source time, hence the ContainsKey check below.
                Dictionary<double, double> data = new Dictionary<double, double>();
                if (addFirstAndLast)
                    data.Add(0, 0);

                string sourceFile = kvp.Key.Item1;
                string targetFile = kvp.Key.Item2;
                foreach (var searchItem in kvp.Value)
                {
                    var feats = searchItem.Features;
                    // Only features present and non-null in both files, identified by MS/MS and
                    // with a nonzero source apex time, become points; the nonzero test also keeps
                    // them off the (0, 0) anchor.
                    if (feats.ContainsKey(sourceFile) && feats[sourceFile] != null && feats.ContainsKey(targetFile) && feats[targetFile] != null
                        && feats[sourceFile].ApexC12.ApexRetentionTime != 0 && feats[sourceFile].IdSource == "MS/MS" && !data.ContainsKey(feats[sourceFile].ApexC12.ApexRetentionTime))
                    {
                        data.Add(feats[sourceFile].ApexC12.ApexRetentionTime, feats[targetFile].ApexC12.ApexRetentionTime);
                    }
                }
                if (addFirstAndLast)
                    data.Add(_maxTimes[sourceFile], _maxTimes[targetFile]);
                // Calling Init again with a pair already present throws, since Add rejects
                // duplicate keys.
                _splineInterpolators.Add(new Tuple<string, string>(sourceFile, targetFile), new SplineInterpolator(data));
            }
        }

        public Dictionary<Tuple<string, string>, string> GetCoefficients()
        {
            throw new NotSupportedException();
        }

        public double CalcOtherRt(string from, string to, double rtFrom)
        {
            // Throws KeyNotFoundException for a pair that Init did not set up.
            return _splineInterpolators[new Tuple<string, string>(from, to)].GetValue(rtFrom);
        }

        public void SetMaxTime(string file, double maxTime)
        {
            // Add makes a second call for the same file throw.
            _maxTimes.Add(file, maxTime);
        }

        public double GetMaxTime(string file)
        {
            // Unknown files yield 0 rather than an exception.
            double temp = 0;
            _maxTimes.TryGetValue(file, out temp);
            return temp;
        }

        public bool IsReady()
        {
            return true;
        }

        public string GetReason()
        {
            return string.Empty;
        }

        #region Html and Xml

        public Dictionary<Tuple<string, string>, string> GetHtml()
        {
            throw new NotSupportedException();
        }

        public Dictionary<Tuple<string, string>, string> GetXML()
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
