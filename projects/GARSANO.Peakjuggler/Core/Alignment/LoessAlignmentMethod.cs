/*
 * Maps retention times from one run onto another for each ordered file pair by smoothing matched
 * apex times and joining the smoothed points with straight line pieces. For each pair, Init
 * gathers apex times of features identified by MS/MS in the first file and present in both files.
 * It smooths them and stores one linear piece per pair of neighbouring points, and CalcOtherRt
 * then picks the piece that covers a given time. SetMaxTime must be called for both files of every
 * pair before Init, which samples the mapping up to the larger length to build a chart. A failed
 * fit stores an identity mapping and clears the ready flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GARSANO.Peakjuggler.Core.Interfaces;
using GARSANO.Peakjuggler.Utils.FileTypes;
using GARSANO.Peakjuggler.Utils.Output;
using MathNet.Numerics;


namespace GARSANO.Peakjuggler.Core.Alignment
{
    public class LoessAlignmentMethod : IRtAlignmentMethod
    {

        private IMessageBroker _messageBroker;

        public LoessAlignmentMethod(IMessageBroker mb)
        {
            _messageBroker = mb;
        }
        /// <summary>
        /// Per ordered file pair, the linear pieces in ascending order of start time; each holds
        /// the first-file time where it begins and the line's coefficients as [intercept, slope].
        /// </summary>
        private Dictionary<Tuple<string, string>, List<Tuple<double, double[]>>> _parameters =
            new Dictionary<Tuple<string, string>, List<Tuple<double, double[]>>>();


        private ConcurrentDictionary<Tuple<string, string>, string> AlignmentImagesAsHtml =
            new ConcurrentDictionary<Tuple<string, string>, string>();

        private Dictionary<Tuple<string, string>, string> AlignmentCharts =
            new Dictionary<Tuple<string, string>, string>();

        private string _reason = string.Empty;

        private bool _ready = true;

        /// <summary>
        /// Run length per file, with the first value kept; Init reads it to size the range over
        /// which the chart is sampled.
        /// </summary>
        private Dictionary<string, double> _maxTimes = new Dictionary<string, double>();

        public void Init(Dictionary<Tuple<string, string>, List<SearchItem>> itemsToInit, bool addFirstAndLast = false)
        {
            foreach (var p in itemsToInit)
            {
                // Keyed by first-file apex time, so when two items share that time only the first
                // pairing is kept and later ones are just written to the console.
                var merged = new Dictionary<double, double>();
                var file1 = p.Key.Item1;
                var file2 = p.Key.Item2;
                
                foreach (var searchItem in p.Value)
                {
                    var feats = searchItem.Features;
                    if (feats.ContainsKey(file1) && feats[file1] != null && feats.ContainsKey(file2) &&
                        feats[file2] != null)
                    {
                        // Only MS/MS-identified features with a nonzero first-file apex time
                        // become anchor points; the second file's apex time is taken as it is.
                        if (feats[file1].ApexC12.ApexRetentionTime != 0 && feats[file1].IdSource == "MS/MS")
                        {
                            if (!merged.ContainsKey(feats[file1].ApexC12.ApexRetentionTime))
                            {
                                merged.Add(feats[file1].ApexC12.ApexRetentionTime, feats[file2].ApexC12.ApexRetentionTime);
                            }
                            else
                            {
                                Console.WriteLine("Key: {0}, Value 1: {1}, Value 2: {2}",
                                    feats[file1].ApexC12.ApexRetentionTime, merged[feats[file1].ApexC12.ApexRetentionTime],
                                    feats[file2].ApexC12.ApexRetentionTime);
                            }
                        }
                        else
                        {
                            Console.WriteLine("ApexRT is zero or IdSource not MS/MS");
                        }
                    }
                }
                try
                {
                    var interpolator = new LoessInterpolator(0.4, 0);
                    // Sorting by first-file time makes consecutive points bound adjacent pieces,
                    // which the FindLast lookup in CalcOtherRt relies on.
                    var coords = merged.OrderBy(q => q.Key);
                    var x = coords.Select(q => q.Key).ToArray();
                    var y = coords.Select(q => q.Value).ToArray();

                    var ys = interpolator.Smooth(x, y);

                    var parameters = new List<Tuple<double, double[]>>();

                    // Each pair of neighbouring smoothed points gets an order-1 fit, which is the
                    // line through both, so n points give n-1 pieces; for x=[10,20,30] and
                    // ys=[11,22,31] this stores (10,[0,1.1]) and (20,[4,0.9]).
                    for (int i = 0; i < ys.Length-1; i++)
                    {
                        parameters.Add(new Tuple<double, double[]>(x[i], Fit.Polynomial(new[] {x[i], x[i+1]}, new[] {ys[i], ys[i+1]}, 1)));
                    }

                    _parameters.Add(p.Key, parameters);
                }
                catch (Exception e)
                {
                    // Falls back to a single identity piece starting at 0 (y = 0 + 1x) so that
                    // CalcOtherRt still answers for this pair.
                    _parameters.Add(p.Key, new List<Tuple<double, double[]>> {new Tuple<double, double[]>(0.0, new double[]{0, 1})});
                    var sb = new StringBuilder("Unable to calculate correction between ");
                    sb.Append(p.Key.Item1);
                    sb.Append(" and ");
                    sb.Append(p.Key.Item2);
                    sb.Append($" Reason: {e.Message}");
                    _reason = sb.ToString();
                    _ready = false;
                    _messageBroker.SendWarningMessage(sb.ToString());
                }

                // Samples the mapping at whole times from 0 to one below the ceiling of the larger
                // run length, so 59.3 gives 0..59; a missing SetMaxTime for either file makes the
                // indexer throw.
                var coeffs = Enumerable.Range(0, (int) Math.Ceiling(Math.Max(_maxTimes[file1], _maxTimes[file2])))
                    .Select(q => new Tuple<double, double>(q, CalcOtherRt(file1, file2, q))).ToList();

                // The chart pairs the raw anchor points with the sampled curve.
                AlignmentCharts.Add(p.Key, PlotTools.PlotToXMLChart(merged.Select(q => new Tuple<double, double>(q.Key, q.Value)).ToList(), coeffs, file1, file2));
                
            }
        }

        public Dictionary<Tuple<string, string>, string> GetCoefficients()
        {
            // Joins each piece's coefficients with commas and the pieces with semicolons, so the
            // example pieces above give "0,1.1;4,0.9".
            return _parameters.ToDictionary(q => q.Key,
                q => string.Join(";", q.Value.Select(w=>string.Join(",", w.Item2))));
        }

        public Dictionary<Tuple<string, string>, string> GetHtml()
        {
            return AlignmentImagesAsHtml.ToDictionary(q=>q.Key, q=>q.Value);
        }

        public double CalcOtherRt(string from, string to, double rtFrom)
        {
            // Because pieces are sorted by start, the last one starting at or before rtFrom is the
            // one covering it, and times past the last start extend the last piece's line.
            var polyToUse = _parameters[new Tuple<string, string>(from, to)].FindLast(q=>q.Item1 <= rtFrom);
            // At or before the first start, the first piece is used so that its line extends
            // backwards.
            if (rtFrom <= _parameters[new Tuple<string, string>(from,to)].Select(q => q.Item1).Min())
            {
                polyToUse = _parameters[new Tuple<string, string>(from, to)].First();
            }
            // Coefficients are in ascending order, so with piece (20,[4,0.9]) a time of 25 gives 4
            // + 0.9*25 = 26.5.
            var transformedDy = Evaluate.Polynomial(rtFrom, polyToUse.Item2);
            return transformedDy;
        }

        public void SetMaxTime(string file, double maxTime)
        {
            // Only the first length reported for a file is kept, and later calls are ignored.
            if(!_maxTimes.ContainsKey(file))
                _maxTimes.Add(file, maxTime);
            
        }

        public double GetMaxTime(string file)
        {
            var rv = 1.0;
            // TryGetValue writes 0 into rv when the key is absent, so the default of 1.0 has to be
            // set again here.
            if (!_maxTimes.TryGetValue(file, out rv))
                rv = 1.0;
            return rv;
        }

        public bool IsReady()
        {
            return _ready;
        }

        public string GetReason()
        {
            return _reason;
        }

        /// <summary>
        /// Renders the points and line as a base64 PNG through PlotTools and wraps it in an HTML
        /// image tag as a data URI.
        /// </summary>
        private string CreateHtmlString(List<Tuple<double, double>> datapoints, List<Tuple<double, double>> linepoints,
            string file1, string file2)
        {
            var base64Png = PlotTools.PlotToString(datapoints, linepoints, file1, file2);
            return "<html><img alt=\"Embedded Image\" src=\"data: image/png; base64," + base64Png + "\"/></html>";
        }


        public Dictionary<Tuple<string, string>, string> GetXML()
        {
            return AlignmentCharts.ToDictionary(q => q.Key, q => q.Value);
        }
    }
}
