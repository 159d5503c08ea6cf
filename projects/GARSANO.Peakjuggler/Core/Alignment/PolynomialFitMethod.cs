/*
 * Maps retention times between the runs of each ordered file pair with a single quadratic
 * least-squares curve fitted to matched apex times. For each pair, Init collects apex times of
 * features identified by MS/MS in the first file and present in both, and can optionally anchor
 * (0,0). It then fits the curve and stores its coefficients, which CalcOtherRt evaluates. Run
 * lengths from SetMaxTime must exist for both files before Init, which samples the curve over that
 * range for a chart. A failed fit falls back to the identity mapping and clears the ready flag.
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
    public class PolynomialFitMethod : IRtAlignmentMethod
    {
        private IMessageBroker _messageBroker;
        public PolynomialFitMethod(IMessageBroker mb)
        {
            _messageBroker = mb;
        }
        private Dictionary<Tuple<string, string>, Func<double, double>> Functions =
            new Dictionary<Tuple<string, string>, Func<double, double>>();

        /// <summary>
        /// Quadratic coefficients per ordered pair in ascending order as [a0, a1, a2]; CalcOtherRt
        /// and GetCoefficients read them from here.
        /// </summary>
        private Dictionary<Tuple<string, string>, double[]> _parameters = new Dictionary<Tuple<string, string>, double[]>();

        /// <summary>
        /// Longest run length seen per file, read by Init and GetMaxTime.
        /// </summary>
        private Dictionary<string, double> _maxTimes= new Dictionary<string, double>();

        private ConcurrentDictionary<Tuple<string, string>, string> AlignmentImagesAsHtml =
            new ConcurrentDictionary<Tuple<string, string>, string>(); 

        private Dictionary<Tuple<string, string>, string> AlignmentCharts =
            new Dictionary<Tuple<string, string>, string>();

        private bool _ready = true;

        private string _reason = string.Empty;

        public void Init(Dictionary<Tuple<string, string>, List<SearchItem>> itemsToInit, bool addFirstAndLast = false)
        {
           

            foreach (var p in itemsToInit)
            {
                var merged = new Dictionary<double, double>();
                // An optional anchor that pins time 0 to time 0; no collected point can clash with
                // it because zero first-file apex times are skipped below.
                if (addFirstAndLast)
                    merged.Add(0, 0);
                var file1 = p.Key.Item1;
                var file2 = p.Key.Item2;
                foreach (var searchItem in p.Value)
                {
                    var feats = searchItem.Features;
                    if (feats.ContainsKey(file1) && feats[file1] != null && feats.ContainsKey(file2) &&
                        feats[file2] != null)
                    {
                        if (feats[file1].ApexC12.ApexRetentionTime != 0 && feats[file1].IdSource == "MS/MS")
                        {
                            // The first pairing for a given first-file time wins, and duplicates
                            // are only logged.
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
                    // Order-2 least-squares fit of second-file time against first-file time; the
                    // same points are fitted twice, once as a callable and once as coefficients.
                    Functions.Add(p.Key, Fit.PolynomialFunc(merged.Select(q => q.Key).ToArray(), merged.Select(q => q.Value).ToArray(), 2));
                    _parameters.Add(p.Key, Fit.Polynomial(merged.Select(q => q.Key).ToArray(), merged.Select(q => q.Value).ToArray(), 2));
                } catch(Exception)
                {
                    // Identity fallback, so that the pair still maps each time to itself.
                    Functions.Add(p.Key, d=>d);
                    var sb = new StringBuilder("Unable to calculate correction between ");
                    sb.Append(p.Key.Item1);
                    sb.Append(" and ");
                    sb.Append(p.Key.Item2);
                    _reason = sb.ToString();
                    _ready = false;
                    _messageBroker.SendWarningMessage(sb.ToString());
                    // Fitting y = x at 1..5 with order 2 gives coefficients close to [0, 1, 0],
                    // which is an identity quadratic, so CalcOtherRt matches the identity
                    // fallback.
                    _parameters.Add(p.Key, Fit.Polynomial(new[] {1.0, 2, 3, 4, 5}, new[] {1.0, 2.0, 3.0, 4.0, 5.0}, 2));
                }

                // Samples the curve at whole times from 0 to ceiling(max run length) - 1; reading
                // _maxTimes throws if SetMaxTime was not called for both files.
                var coeffs =  Enumerable.Range(0, (int)Math.Ceiling(Math.Max(_maxTimes[file1], _maxTimes[file2]))).Select(q => new Tuple<double, double>(q, CalcOtherRt(file1, file2, q))).ToList();

                AlignmentCharts.Add(p.Key, PlotTools.PlotToXMLChart(merged.Select(q=>new Tuple<double, double>(q.Key, q.Value)).ToList(), coeffs, file1, file2));
                    
            }
        }

        public Dictionary<Tuple<string, string>, string> GetCoefficients()
        {
            return _parameters.ToDictionary(q=>q.Key, q => getFunctionString(q.Value));
        }

        /// <summary>
        /// Writes terms with the lowest power first, so [0.5, 1.02, 0.001] gives "0.5*x^0 +
        /// 1.02*x^1 + 0.001*x^2".
        /// </summary>
        private string getFunctionString(double[] parameters)
        {
            var res = new List<string>();
            for (int i = 0; i < parameters.Length; i++)
            {
                res.Add(String.Format("{0}*x^{1}", parameters[i],i));
            }
            return String.Join(" + ", res);
        }

        public double CalcOtherRt(string from, string to, double rtFrom)
        {
            // Only the (from, to) direction fitted in Init is stored, so asking for the reverse or
            // an unknown pair throws; with [0.5, 1.02, 0.001], a time of 10 gives 0.5 + 10.2 + 0.1
            // = 10.8.
            return Evaluate.Polynomial(rtFrom, _parameters[new Tuple<string, string>(from, to)]);
        }

        public void SetMaxTime(string file, double maxTime)
        {
            if (_maxTimes.ContainsKey(file))
            {
                // Repeated calls keep the largest length, so the chart range can only grow.
                _maxTimes[file] = Math.Max(_maxTimes[file], maxTime);
            }
            else
            {
                _maxTimes.Add(file, maxTime);
            }
        }

        public double GetMaxTime(string file)
        {
            // There is no default here, so a file never passed to SetMaxTime makes the indexer
            // throw.
            return _maxTimes[file];
        }

       

        public bool IsReady()
        {
            return _ready;
        }

        public string GetReason()
        {
            return _reason;
        }

        public Dictionary<Tuple<string, string>, string> GetHtml()
        {
            return AlignmentImagesAsHtml.ToDictionary(q=>q.Key, q=>q.Value);
        }

        /// <summary>
        /// Builds an HTML fragment that embeds a base64 PNG of the points and line from PlotTools
        /// as a data URI.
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
